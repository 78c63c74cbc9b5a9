using System;
using System.Collections.Generic;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// The collections opened on the current page, in opening order (the last one is the
    /// innermost / current). Tags inside a collection find it by its item name.
    /// </summary>
    public class InshopCollectionTable
    {
        private readonly List<InshopCollectionItem> _items = new List<InshopCollectionItem>();
        // keys whose removal waits for the collection to be unlocked
        private readonly HashSet<string> _pendingRemovals = new HashSet<string>(StringComparer.Ordinal);

        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// Adds an opened collection (an existing entry of the key is replaced).
        /// </summary>
        public InshopCollectionItem Add(string id, IInShopCollection collection, string itemName, int pageSize, int pageCount, int pageIndex)
        {
            int index = indexOf(id);
            if (index >= 0)
                _items.RemoveAt(index);
            _pendingRemovals.Remove(id);
            InshopCollectionItem item = new InshopCollectionItem(id, collection, itemName, pageSize, pageCount, pageIndex);
            _items.Add(item);
            return item;
        }

        /// <summary>
        /// Removes the collection; a locked one is removed when it is unlocked.
        /// </summary>
        public void Remove(string id)
        {
            int index = indexOf(id);
            if (index < 0)
                return;
            if (_items[index].Locked)
                _pendingRemovals.Add(id);
            else
                _items.RemoveAt(index);
        }

        /// <summary>
        /// Locks or unlocks the collection; unlocking carries out a pending removal.
        /// </summary>
        public void LockOrUnlock(string id, bool lockCollection)
        {
            int index = indexOf(id);
            if (index < 0)
                return;
            InshopCollectionItem item = _items[index];
            item.Locked = lockCollection;
            if (!lockCollection && _pendingRemovals.Remove(id))
                _items.RemoveAt(index);
        }

        /// <summary>The collection of the key; null when none.</summary>
        public IInShopCollection GetCollection(string id)
        {
            int index = indexOf(id);
            return index >= 0 ? _items[index].Collection : null;
        }

        public IInShopCollection GetCollectionByType(Type type)
        {
            return GetCollectionByType(type, false);
        }

        /// <summary>
        /// The most recently opened collection of the type (or of a type derived from it);
        /// null when none.
        /// </summary>
        public IInShopCollection GetCollectionByType(Type type, bool withInheritedTypes)
        {
            if (type == null)
                return null;
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                IInShopCollection collection = _items[i].Collection;
                if (collection == null)
                    continue;
                Type collectionType = collection.GetType();
                if (collectionType == type || (withInheritedTypes && type.IsAssignableFrom(collectionType)))
                    return collection;
            }
            return null;
        }

        /// <summary>
        /// Key of the most recently opened collection whose item name is the tag name or its
        /// prefix before a dot ("Product" for "Product.Name"); empty when none.
        /// </summary>
        public string GetCollectionIdentity(string tagName)
        {
            if (string.IsNullOrEmpty(tagName))
                return string.Empty;
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                string itemName = _items[i].ItemName;
                if (string.IsNullOrEmpty(itemName))
                    continue;
                if (string.Equals(tagName, itemName, StringComparison.OrdinalIgnoreCase)
                    || (tagName.Length > itemName.Length
                        && tagName[itemName.Length] == '.'
                        && tagName.StartsWith(itemName, StringComparison.OrdinalIgnoreCase)))
                    return _items[i].UniqueKey;
            }
            return string.Empty;
        }

        /// <summary>Key of the most recently opened collection; empty when none.</summary>
        public string GetCollectionIdentity()
        {
            return _items.Count > 0 ? _items[_items.Count - 1].UniqueKey : string.Empty;
        }

        /// <summary>The most recently opened collection; null when none.</summary>
        public IInShopCollection GetLastCollection()
        {
            return _items.Count > 0 ? _items[_items.Count - 1].Collection : null;
        }

        /// <summary>The entry of the most recently opened collection; null when none.</summary>
        public InshopCollectionItem GetLastRecord()
        {
            return _items.Count > 0 ? _items[_items.Count - 1] : null;
        }

        private int indexOf(string id)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                if (string.Equals(_items[i].UniqueKey, id, StringComparison.Ordinal))
                    return i;
            }
            return -1;
        }
    }
}
