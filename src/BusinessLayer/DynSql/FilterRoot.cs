using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using Quaretix.InShop.BusinessLayer.BusinessConfig;

namespace Quaretix.InShop.BusinessLayer.DynSql
{
    /// <summary>
    /// Collects the SqlParameters of a statement being built and hands out their names.
    /// </summary>
    public class SqlBuildContext
    {
        private readonly List<SqlParameter> _parameters = new List<SqlParameter>();
        private readonly string _prefix;

        /// <summary>
        /// Creates a context whose parameters are named @{prefix}0, @{prefix}1, ...
        /// </summary>
        public SqlBuildContext(string prefix)
        {
            _prefix = string.IsNullOrEmpty(prefix) ? "p" : prefix;
        }

        /// <summary>
        /// Parameters added so far.
        /// </summary>
        public List<SqlParameter> Parameters
        {
            get { return _parameters; }
        }

        /// <summary>
        /// Adds a parameter with the value and returns its name (with @).
        /// </summary>
        public string AddParameter(object value)
        {
            string name = "@" + _prefix + _parameters.Count.ToString();
            _parameters.Add(new SqlParameter(name, value ?? DBNull.Value));
            return name;
        }
    }

    /// <summary>
    /// A node of a filter tree: a group (<see cref="FilterRoot"/>) or a value (<see cref="WhereFilterValue"/>).
    /// </summary>
    public abstract class FilterNode
    {
        private FilterBindOperator _parent;

        /// <summary>
        /// The group this node belongs to. A tree's top group is its own parent: members added
        /// "beside the root" go into the root itself.
        /// </summary>
        public FilterBindOperator Parent
        {
            get { return _parent ?? (this as FilterBindOperator); }
            internal set { _parent = value; }
        }

        /// <summary>
        /// Appends the node's SQL condition (parameters go to the context); returns false when
        /// the node adds nothing.
        /// </summary>
        public abstract bool BuildSql(StringBuilder sql, SqlBuildContext context);
    }

    /// <summary>
    /// A group of filter nodes that new groups can be added to.
    /// </summary>
    public abstract class FilterRoot : FilterNode
    {
        private readonly List<FilterNode> _nodes = new List<FilterNode>();

        /// <summary>
        /// Members of the group, in the order they were added.
        /// </summary>
        public IList<FilterNode> Nodes
        {
            get { return _nodes; }
        }

        /// <summary>
        /// Adds a sub-group joined by the given operator and returns it.
        /// </summary>
        public FilterBindOperator AddFilterOperator(EnumBindOperator bindOperator)
        {
            FilterBindOperator op = new FilterBindOperator(bindOperator);
            AddNode(op);
            return op;
        }

        /// <summary>
        /// Adds a member.
        /// </summary>
        protected void AddNode(FilterNode node)
        {
            node.Parent = this as FilterBindOperator;
            _nodes.Add(node);
        }
    }

    /// <summary>
    /// A filter group whose members are joined by an operator (AND, OR, NOT of AND). Filter
    /// values in it compare constraints (configured fields) with values; all values become
    /// SqlParameters. A group may be marked as paired: its members then form pairs (e.g. a
    /// property id and the property's value) that are tested together in one EXISTS sub-query.
    /// </summary>
    public class FilterBindOperator : FilterRoot
    {
        /// <summary>
        /// Creates an empty group.
        /// </summary>
        public FilterBindOperator(EnumBindOperator bindOperator)
        {
            Operator = bindOperator;
        }

        /// <summary>
        /// How the members are joined.
        /// </summary>
        public EnumBindOperator Operator { get; set; }

        /// <summary>
        /// When set, the members are taken in pairs and each pair becomes
        /// EXISTS (PairedSubQuery AND (first) AND (second)); the pairs are joined by Operator.
        /// </summary>
        public string PairedSubQuery { get; set; }

        /// <summary>
        /// Adds a value condition on the constraint and returns it (its operator, value etc. are
        /// set by the caller).
        /// </summary>
        public WhereFilterValue AddFilterValue(ConstraintDef constraint)
        {
            if (constraint == null)
                throw new EConstraintMissing("A filter value needs a constraint.");
            WhereFilterValue value = new WhereFilterValue(constraint);
            AddNode(value);
            return value;
        }

        /// <summary>
        /// The first filter value (in this group or below) whose constraint name, in lower case,
        /// is one of the given names; null when there is none.
        /// </summary>
        public WhereFilterValue IsAppliedAnyConstrLowercase(string[] constraintNames)
        {
            if (constraintNames == null)
                return null;
            foreach (FilterNode node in Nodes)
            {
                WhereFilterValue value = node as WhereFilterValue;
                if (value != null)
                {
                    if (Array.IndexOf(constraintNames, value.Constraint.Name.ToLowerInvariant()) > -1)
                        return value;
                }
                else
                {
                    FilterBindOperator group = node as FilterBindOperator;
                    if (group != null)
                    {
                        WhereFilterValue found = group.IsAppliedAnyConstrLowercase(constraintNames);
                        if (found != null)
                            return found;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Appends the group's condition.
        /// </summary>
        public override bool BuildSql(StringBuilder sql, SqlBuildContext context)
        {
            if (!string.IsNullOrEmpty(PairedSubQuery))
                return buildPaired(sql, context);

            string joiner = Operator == EnumBindOperator.OR ? " OR " : " AND ";
            StringBuilder inner = new StringBuilder();
            int count = 0;
            foreach (FilterNode node in Nodes)
            {
                StringBuilder part = new StringBuilder();
                if (node.BuildSql(part, context))
                {
                    if (count > 0)
                        inner.Append(joiner);
                    inner.Append(part);
                    count++;
                }
            }
            if (count == 0)
                return false;

            if (Operator == EnumBindOperator.NOT)
                sql.Append("NOT (").Append(inner).Append(')');
            else
                sql.Append('(').Append(inner).Append(')');
            return true;
        }

        private bool buildPaired(StringBuilder sql, SqlBuildContext context)
        {
            List<FilterNode> members = new List<FilterNode>(Nodes);
            // When the pairs were added inside one group (a tree whose root node is a group),
            // that group's members are paired.
            while (members.Count == 1 && members[0] is FilterBindOperator && ((FilterBindOperator)members[0]).Nodes.Count > 1)
                members = new List<FilterNode>(((FilterBindOperator)members[0]).Nodes);

            string joiner = Operator == EnumBindOperator.OR ? " OR " : " AND ";
            StringBuilder inner = new StringBuilder();
            int count = 0;
            for (int i = 0; i < members.Count; i += 2)
            {
                // A pair whose first member adds nothing (e.g. its property was left out) is
                // left out whole.
                StringBuilder pair = new StringBuilder();
                if (!members[i].BuildSql(pair, context))
                    continue;
                if (i + 1 < members.Count)
                {
                    StringBuilder second = new StringBuilder();
                    if (members[i + 1].BuildSql(second, context))
                        pair.Append(" AND ").Append(second);
                }
                if (count > 0)
                    inner.Append(joiner);
                inner.Append("EXISTS (").Append(PairedSubQuery).Append(" AND ").Append(pair).Append(')');
                count++;
            }
            if (count == 0)
                return false;
            if (Operator == EnumBindOperator.NOT)
                sql.Append("NOT (").Append(inner).Append(')');
            else
                sql.Append('(').Append(inner).Append(')');
            return true;
        }
    }
}
