using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Quaretix.InShop.BusinessLayer.BusinessConfig;
using Quaretix.InShop.BusinessLayer.DynSql;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// One search or filter condition: a constraint name, the value(s) and the search operator
    /// (<see cref="EnumSearchOperator"/> as a number). Stored conditions of profile filters are
    /// read from dbo.DYN_SelectCondition.
    /// </summary>
    public class SelectCondition : InShopItem
    {
        /// <summary>
        /// Creates a condition whose value is sent as a statement parameter.
        /// </summary>
        public SelectCondition(string constraint, string possibleValues, int searchOperator)
            : this(constraint, possibleValues, searchOperator, true)
        {
        }

        /// <summary>
        /// Creates a condition.
        /// </summary>
        /// <param name="constraint">Constraint (field) name.</param>
        /// <param name="possibleValues">Value, or a comma separated list.</param>
        /// <param name="searchOperator">EnumSearchOperator as a number.</param>
        /// <param name="valueAsParameter">The value must be sent as a statement parameter (the
        /// filters send every value so).</param>
        public SelectCondition(string constraint, string possibleValues, int searchOperator, bool valueAsParameter)
        {
            Constraint = constraint;
            PossibleValues = possibleValues;
            SearchOperator = searchOperator;
            ValueAsParameter = valueAsParameter;
        }

        /// <summary>
        /// Id of the stored condition (0 for a condition made in code).
        /// </summary>
        public int IDSelectCondition { get; internal set; }

        /// <summary>
        /// Constraint (field) name.
        /// </summary>
        public string Constraint { get; set; }

        /// <summary>
        /// Value, or a comma separated list of values.
        /// </summary>
        public string PossibleValues { get; set; }

        /// <summary>
        /// EnumSearchOperator as a number.
        /// </summary>
        public int SearchOperator { get; set; }

        /// <summary>
        /// The value must be sent as a statement parameter.
        /// </summary>
        public bool ValueAsParameter { get; set; }
    }

    /// <summary>
    /// A group of conditions joined by an operator, with sub-groups. Groups made in code hold
    /// their members in memory; stored groups (dbo.DYN_SelectConditionNode) read their members
    /// from the database on first use.
    /// </summary>
    public class SelectConditionNode : InShopItem
    {
        private readonly BusinessCore _businessCore;
        private List<SelectCondition> _conditions;
        private List<SelectConditionNode> _nodes;

        /// <summary>
        /// Creates an empty group joined by the operator.
        /// </summary>
        public SelectConditionNode(EnumBindOperator bindOperator)
        {
            Operator = bindOperator;
            _conditions = new List<SelectCondition>();
            _nodes = new List<SelectConditionNode>();
        }

        /// <summary>
        /// A stored group; its members are read when first asked for.
        /// </summary>
        public SelectConditionNode(BusinessCore businessCore, int idSelectConditionNode, EnumBindOperator bindOperator)
        {
            _businessCore = businessCore;
            IDSelectConditionNode = idSelectConditionNode;
            Operator = bindOperator;
        }

        /// <summary>
        /// Id of the stored group (0 for a group made in code).
        /// </summary>
        public int IDSelectConditionNode { get; private set; }

        /// <summary>
        /// How the members are joined.
        /// </summary>
        public EnumBindOperator Operator { get; set; }

        /// <summary>
        /// The conditions of the group.
        /// </summary>
        public List<SelectCondition> SelectConditions
        {
            get
            {
                if (_conditions == null)
                {
                    List<SelectCondition> list = new List<SelectCondition>();
                    SelectConditionForParentCollection coll = new SelectConditionForParentCollection(_businessCore, "SelectConditionForParentCollection", this);
                    for (int i = 0; i < coll.Count; i++)
                        list.Add(coll[i]);
                    _conditions = list;
                }
                return _conditions;
            }
        }

        /// <summary>
        /// The sub-groups of the group.
        /// </summary>
        public List<SelectConditionNode> SelectConditionNodes
        {
            get
            {
                if (_nodes == null)
                {
                    List<SelectConditionNode> list = new List<SelectConditionNode>();
                    SelectConditionNodeForParentCollection coll = new SelectConditionNodeForParentCollection(_businessCore, "SelectConditionNodeForParentCollection", this);
                    for (int i = 0; i < coll.Count; i++)
                        list.Add(coll[i]);
                    _nodes = list;
                }
                return _nodes;
            }
        }

        /// <summary>
        /// True when neither the group nor a sub-group has a condition.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (SelectConditions.Count > 0)
                    return false;
                foreach (SelectConditionNode node in SelectConditionNodes)
                {
                    if (!node.IsEmpty)
                        return false;
                }
                return true;
            }
        }
    }

    /// <summary>
    /// The stored conditions of one condition group (dbo.DYN_SelectCondition), in their order.
    /// </summary>
    public class SelectConditionForParentCollection : BasicCollection
    {
        /// <summary>
        /// Reads the conditions of the given stored group.
        /// </summary>
        public SelectConditionForParentCollection(BusinessCore businessCore, string name, SelectConditionNode parent)
            : base(businessCore, name,
                "sc.intIDSelectCondition, sc.strConstraint, sc.strPossibleValues, sc.intSearchOperator, sc.bitValueAsParameter",
                "dbo.DYN_SelectCondition AS sc", null)
        {
            DefineConstraint("IDSelectConditionNode", "sc.intIDSelectConditionNode", EnumConstraintDataType.Integer);
            DefineConstraint("Order", "sc.intOrder", EnumConstraintDataType.Integer);
            DefineConstraint("IDSelectCondition", "sc.intIDSelectCondition", EnumConstraintDataType.Integer);
            setFilterCondition("IDSelectConditionNode", parent.IDSelectConditionNode);
            setOrdering("Order", false);
            addOrdering("IDSelectCondition", false);
        }

        /// <summary>
        /// Condition by position.
        /// </summary>
        public SelectCondition this[int index]
        {
            get { return (SelectCondition)GetObject(index); }
        }

        /// <summary>
        /// Makes a condition of a row.
        /// </summary>
        protected override IInShopItem CreateItem(SqlDataReader reader)
        {
            SelectCondition c = new SelectCondition(
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetInt32(3),
                !reader.IsDBNull(4) && reader.GetBoolean(4));
            c.IDSelectCondition = reader.GetInt32(0);
            return c;
        }
    }

    /// <summary>
    /// The stored sub-groups of one condition group (dbo.DYN_SelectConditionNode), in their order.
    /// </summary>
    public class SelectConditionNodeForParentCollection : BasicCollection
    {
        /// <summary>
        /// Reads the sub-groups of the given stored group.
        /// </summary>
        public SelectConditionNodeForParentCollection(BusinessCore businessCore, string name, SelectConditionNode parent)
            : base(businessCore, name,
                "n.intIDSelectConditionNode, n.intOperator",
                "dbo.DYN_SelectConditionNode AS n", null)
        {
            DefineConstraint("IDParentNode", "n.intIDParentNode", EnumConstraintDataType.Integer);
            DefineConstraint("Order", "n.intOrder", EnumConstraintDataType.Integer);
            DefineConstraint("IDSelectConditionNode", "n.intIDSelectConditionNode", EnumConstraintDataType.Integer);
            setFilterCondition("IDParentNode", parent.IDSelectConditionNode);
            setOrdering("Order", false);
            addOrdering("IDSelectConditionNode", false);
        }

        /// <summary>
        /// Sub-group by position.
        /// </summary>
        public SelectConditionNode this[int index]
        {
            get { return (SelectConditionNode)GetObject(index); }
        }

        /// <summary>
        /// Makes a (stored) group of a row.
        /// </summary>
        protected override IInShopItem CreateItem(SqlDataReader reader)
        {
            return new SelectConditionNode(BusinessCore, reader.GetInt32(0), (EnumBindOperator)reader.GetInt32(1));
        }
    }
}
