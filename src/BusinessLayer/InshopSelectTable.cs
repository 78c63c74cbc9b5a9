using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// One choice of a select list: the shown name and the value.
    /// </summary>
    public class InshopSelectTableItem
    {
        /// <summary>
        /// Creates a choice.
        /// </summary>
        public InshopSelectTableItem(string name, string value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Shown text (bound as "name").
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Value (bound as "value").
        /// </summary>
        public string Value { get; private set; }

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
        /// Creates an empty table.
        /// </summary>
        public InshopSelectTable()
        {
        }

        /// <summary>
        /// Fills the table from the rows of the reader (name, value, optionally selected).
        /// </summary>
        public InshopSelectTable(SqlDataReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");
            while (reader.Read())
            {
                string name = reader.IsDBNull(0) ? string.Empty : Convert.ToString(reader.GetValue(0));
                string value = reader.FieldCount > 1
                    ? (reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture))
                    : name;
                InshopSelectTableItem item = new InshopSelectTableItem(name, value);
                // an optional third column marks the selected choice
                item.IsSelected = reader.FieldCount > 2 && !reader.IsDBNull(2) && Convert.ToBoolean(reader.GetValue(2));
                _items.Add(item);
            }
        }

        /// <summary>
        /// Adds a choice.
        /// </summary>
        public void Add(string name, string value)
        {
            _items.Add(new InshopSelectTableItem(name, value));
        }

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
