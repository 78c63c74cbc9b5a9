using System;
using System.Collections;
using System.Collections.Generic;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A search request: items (conditions on constraints, or operator groups of items) that
    /// ShopManager turns into a condition tree.
    /// </summary>
    public class InshopSearchTable : IEnumerable<InshopSearchTableItem>
    {
        private readonly List<InshopSearchTableItem> _items = new List<InshopSearchTableItem>();

        /// <summary>
        /// Adds an item.
        /// </summary>
        public void Add(InshopSearchTableItem item)
        {
            _items.Add(item);
        }

        /// <summary>
        /// True when there is no item.
        /// </summary>
        public bool IsEmpty
        {
            get { return _items.Count == 0; }
        }

        /// <summary>
        /// Enumerates the items.
        /// </summary>
        public IEnumerator<InshopSearchTableItem> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    /// <summary>
    /// One search item: the constraints searched (several = each of them must match), the
    /// phrases (a leading bind operator name such as "AND"/"OR"/"LIKE" joins the following
    /// phrases; an EnumSearchOperator among them changes the operator of the later ones) and the
    /// search operator (EnumSearchOperator as a number).
    /// </summary>
    public class InshopSearchTableItem
    {
        /// <summary>
        /// Creates a search item.
        /// </summary>
        public InshopSearchTableItem(ArrayList constraints, ArrayList phrases, int searchOperator)
        {
            Constraints = constraints ?? new ArrayList();
            Phrases = phrases ?? new ArrayList();
            Operator = searchOperator;
        }

        /// <summary>
        /// Constraint names.
        /// </summary>
        public ArrayList Constraints { get; private set; }

        /// <summary>
        /// Phrases (values and bind operator names).
        /// </summary>
        public ArrayList Phrases { get; private set; }

        /// <summary>
        /// EnumSearchOperator as a number.
        /// </summary>
        public int Operator { get; set; }
    }

    /// <summary>
    /// A group of search items joined by a bind operator ("AND", "OR", "NOT").
    /// </summary>
    public class InshopSearchTableOperator : InshopSearchTableItem
    {
        private readonly List<InshopSearchTableItem> _items = new List<InshopSearchTableItem>();

        /// <summary>
        /// Creates an empty group joined by the named bind operator.
        /// </summary>
        public InshopSearchTableOperator(string bindOperator)
            : base(null, null, (int)EnumSearchOperator.Equal)
        {
            BindOperator = bindOperator;
        }

        /// <summary>
        /// Name of the bind operator.
        /// </summary>
        public string BindOperator { get; private set; }

        /// <summary>
        /// Members of the group.
        /// </summary>
        public List<InshopSearchTableItem> Items
        {
            get { return _items; }
        }
    }
}
