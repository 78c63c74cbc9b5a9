using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Quaretix.InShop.BusinessLayer.BusinessConfig;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Ordering of a collection by one constraint (configured field).
    /// </summary>
    public class Ordering
    {
        /// <summary>
        /// Ascending ordering by the constraint.
        /// </summary>
        public Ordering(ConstraintDef constraint)
        {
            if (constraint == null)
                throw new EConstraintMissing("An ordering needs a constraint.");
            Constraint = constraint;
        }

        /// <summary>
        /// The field ordered by.
        /// </summary>
        public ConstraintDef Constraint { get; private set; }

        /// <summary>
        /// Descending when true.
        /// </summary>
        public bool IsDesc { get; set; }
    }

    /// <summary>
    /// The orderings of a collection, first one first; builds the ORDER BY list.
    /// </summary>
    public class OrderingSet : IEnumerable<Ordering>
    {
        private readonly List<Ordering> _items = new List<Ordering>();

        /// <summary>
        /// Number of orderings.
        /// </summary>
        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// Ordering by position.
        /// </summary>
        public Ordering this[int index]
        {
            get { return _items[index]; }
        }

        /// <summary>
        /// Appends an ordering.
        /// </summary>
        public void Add(Ordering ordering)
        {
            _items.Add(ordering);
        }

        /// <summary>
        /// Removes all orderings.
        /// </summary>
        public void Clear()
        {
            _items.Clear();
        }

        /// <summary>
        /// Replaces the orderings with copies of another set's.
        /// </summary>
        public void CopyFrom(OrderingSet other)
        {
            _items.Clear();
            foreach (Ordering o in other)
            {
                Ordering copy = new Ordering(o.Constraint);
                copy.IsDesc = o.IsDesc;
                _items.Add(copy);
            }
        }

        /// <summary>
        /// The ORDER BY list ("field1 DESC, field2 ASC"), or an empty string. Constraints whose
        /// field lies in a related table (EXISTS sub-query) cannot be ordered by and are skipped.
        /// </summary>
        public string BuildSql()
        {
            StringBuilder sb = new StringBuilder();
            List<string> used = new List<string>();
            foreach (Ordering o in _items)
            {
                if (o.Constraint.ExistsSQL != null)
                    continue;
                string field = o.Constraint.FieldSQL;
                if (used.Contains(field))
                    continue;
                used.Add(field);
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(field).Append(o.IsDesc ? " DESC" : " ASC");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Enumerates the orderings.
        /// </summary>
        public IEnumerator<Ordering> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
