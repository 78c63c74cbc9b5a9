using System.Collections;
using System.Collections.Generic;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// One choice of a select list: the shown name and the value.
    /// </summary>
    public class InshopSelectTableItem
    {
        /// <summary>
        /// The choice is selected when the list is filled.
        /// </summary>
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// Choices of a list control (data source with the fields "name" and "value"), filled by
    /// hand or from a query whose first column is the name and second the value.
    /// </summary>
    public class InshopSelectTable : IEnumerable<InshopSelectTableItem>
    {
        private readonly List<InshopSelectTableItem> _items = new List<InshopSelectTableItem>();

        /// <summary>
        /// Number of choices.
        /// </summary>
        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// Choice by position.
        /// </summary>
        public InshopSelectTableItem this[int index]
        {
            get { return _items[index]; }
        }

        /// <summary>
        /// Enumerates the choices.
        /// </summary>
        public IEnumerator<InshopSelectTableItem> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
