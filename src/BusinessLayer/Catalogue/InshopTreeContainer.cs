using System;
using System.Collections.Generic;
using Quaretix.InShop.BusinessLayer.DynSql;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A tree of filter conditions (layout filters, search constraints): a root group (an AND
    /// condition group) whose nodes hold condition groups (SelectConditionNode) or conditions
    /// (SelectCondition). Nodes are found by their key.
    /// </summary>
    public class InshopTreeContainer
    {
        public InshopTreeContainer()
        {
            Root = new InshopTreeNode(new SelectConditionNode(EnumBindOperator.AND));
            Root.TreeContainer = this;
        }

        /// <summary>
        /// The root group.
        /// </summary>
        public InshopTreeNode Root { get; private set; }

        /// <summary>
        /// The top nodes (the root's children).
        /// </summary>
        public InshopTreeNodeCollection Nodes
        {
            get { return Root.Nodes; }
        }

        /// <summary>
        /// The node with the given key (depth-first, the root included); null when there is none.
        /// </summary>
        public InshopTreeNode FindNode(string key)
        {
            return find(Root, key);
        }

        private static InshopTreeNode find(InshopTreeNode node, string key)
        {
            if (node == null)
                return null;
            if (string.Equals(node.Key, key, StringComparison.Ordinal))
                return node;
            foreach (InshopTreeNode child in node.Nodes)
            {
                InshopTreeNode found = find(child, key);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
