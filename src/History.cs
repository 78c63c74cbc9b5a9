/*
 * Keeps a most-recent-first list of distinct items, with an optional capacity limit. Add moves an
 * item that is already present to the front, or inserts a new one there. It then drops items from
 * the end while the count exceeds a positive capacity. The dictionary records which items are
 * present, so Add and Remove can tell them apart from new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaretix.InShop.ShopManager
{
    class History<T> : List<T>
    {
        /// <summary>
        /// A value of zero or less means there is no limit.
        /// </summary>
        private int _capacity = -1;
        public int Capacity {
            get { return _capacity; }
            set {
                _capacity = value;

                // Trimming must come before setting base.Capacity, because List<T> throws when its
                // capacity is set below its count.
                if (_capacity > 0 && _capacity < this.Count && this.Count > 0)
                {
                    this.enforceCapacityLimit();
                }
                if (_capacity > 0)
                    base.Capacity = value;
            }
        }
        private Dictionary<T, Boolean> _existsTable = new Dictionary<T, Boolean>();

        private void enforceCapacityLimit()
        {
            if (!(_capacity > 0)) return;

            while (_capacity < this.Count && this.Count > 0)
                this.Remove(this.LastValue);
        }

        public new void Add(T item)
        {
            // remove it from existing index then insert it as first
            if (_existsTable.ContainsKey(item))
                base.Remove(item);
            else
                _existsTable.Add(item, true);

            base.Insert(0, item);
            enforceCapacityLimit();
        }

        public new void Remove(T item)
        {
            if (_existsTable.ContainsKey(item))
            {
                base.Remove(item);
                _existsTable.Remove(item);
            }
        }

        public T FirstValue { 
            get {
                if (this.Count > 0)
                    return this[0];
                else
                    return default(T);
            } 
        }

        public T LastValue {
            get {
                if (this.Count > 0)
                    return this[this.Count - 1];
                else
                    return default(T);
            }
        }

        // skips first item in history
        internal List<T> TrimFirst() 
        {
            List<T> newList = new List<T>();

            // Starts at index 1, so an empty or one-item history yields an empty list.
            for (int i = 1; i < this.Count; i++)
			{
			 newList.Add(this[i]);   
			}

            return newList;
        }
    }
}
