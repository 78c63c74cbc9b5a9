using System;
using System.Collections;
using System.Collections.ObjectModel;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// A visitor's filters of product lists (full-time, applied, search, account filters): the
    /// constraint tree, the parameter constraint tree, the ordering (OrderCondition items) and the
    /// search tables they were built from.
    /// </summary>
    public class LayoutFilters
    {
        private readonly InshopTreeContainer _constraints = new InshopTreeContainer();
        private readonly InshopTreeContainer _paramsConstraints = new InshopTreeContainer();
        private ArrayList _ordering = new ArrayList();

        /// <summary>Tree of constraints (SelectConditionNode groups, SelectCondition leaves).</summary>
        public InshopTreeContainer Constraints
        {
            get { return _constraints; }
        }

        /// <summary>Tree of parameter (property value) constraints.</summary>
        public InshopTreeContainer ParamsConstraints
        {
            get { return _paramsConstraints; }
        }

        /// <summary>Ordering, OrderCondition items by position (never null).</summary>
        public ArrayList Ordering
        {
            get { return _ordering; }
            set { _ordering = value ?? new ArrayList(); }
        }

        /// <summary>The search table the constraints were built from.</summary>
        public InshopSearchTable SearchTable { get; set; }

        /// <summary>The search table the parameter constraints were built from.</summary>
        public InshopSearchTable ParamSearchTable { get; set; }

        public bool HasConstraints
        {
            get { return _constraints.Nodes.Count > 0; }
        }

        public bool HasParamsConstraints
        {
            get { return _paramsConstraints.Nodes.Count > 0; }
        }

        public bool HasOrdering
        {
            get { return _ordering.Count > 0; }
        }

        /// <summary>
        /// Removes the constraints, the parameter constraints and the ordering; the search tables
        /// stay (callers set them before rebuilding the trees).
        /// </summary>
        public void Clear()
        {
            _constraints.Nodes.Clear();
            _paramsConstraints.Nodes.Clear();
            _ordering.Clear();
        }
    }

    /// <summary>
    /// A node of a filter tree (BusinessLayer.InshopTreeContainer): its data (a SelectCondition or
    /// a SelectConditionNode group), an optional key and the child nodes. A node joins the tree
    /// (<see cref="TreeContainer"/>) of the node it is added to.
    /// </summary>
    public class InshopTreeNode
    {
        private readonly InshopTreeNodeCollection _nodes;
        private InshopTreeContainer _treeContainer;

        public InshopTreeNode(object data)
            : this(data, null)
        {
        }

        public InshopTreeNode(object data, string key)
        {
            Data = data;
            Key = key;
            _nodes = new InshopTreeNodeCollection(this);
        }

        public object Data { get; set; }

        /// <summary>Key by which InshopTreeContainer.FindNode finds the node (null when none).</summary>
        public string Key { get; private set; }

        public InshopTreeNodeCollection Nodes
        {
            get { return _nodes; }
        }

        /// <summary>
        /// The tree the node belongs to (null until it is added to a tree); setting it sets it
        /// on the whole subtree.
        /// </summary>
        public InshopTreeContainer TreeContainer
        {
            get { return _treeContainer; }
            set
            {
                _treeContainer = value;
                foreach (InshopTreeNode child in _nodes)
                    child.TreeContainer = value;
            }
        }
    }

    /// <summary>
    /// Child nodes of a tree node.
    /// </summary>
    public class InshopTreeNodeCollection : Collection<InshopTreeNode>
    {
        private readonly InshopTreeNode _owner;

        internal InshopTreeNodeCollection(InshopTreeNode owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, InshopTreeNode item)
        {
            base.InsertItem(index, item);
            attach(item);
        }

        protected override void SetItem(int index, InshopTreeNode item)
        {
            detach(this[index]);
            base.SetItem(index, item);
            attach(item);
        }

        protected override void RemoveItem(int index)
        {
            detach(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (InshopTreeNode node in this)
                detach(node);
            base.ClearItems();
        }

        private void attach(InshopTreeNode node)
        {
            node.TreeContainer = _owner.TreeContainer;
        }

        private static void detach(InshopTreeNode node)
        {
            node.TreeContainer = null;
        }
    }
}
