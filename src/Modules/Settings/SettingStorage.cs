using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Quaretix.InShop.Modules.Settings
{
    /// <summary>
    /// Where one setting property (section / subsection / property) is read and written; given
    /// out by a setting storage provider (IInshopSettingStorageProvider.GetStorage).
    /// </summary>
    public interface ISettingStorage
    {
        /// <summary>Computes properties of list items that are not stored (null when none).</summary>
        IPropertyCalculator PropertyCalculator { get; set; }

        object GetValue();

        /// <summary>The list value with add/delete/update operations (null when not a list property).</summary>
        IUpdatableList GetUpdatableList();
    }

    /// <summary>
    /// Computes a property of an object (e.g. a list item) instead of reading it from the storage.
    /// </summary>
    public interface IPropertyCalculator
    {
        object CalculateObjectProperty(object Item, string path, string property);
    }

    /// <summary>
    /// Scheme (description) of the object whose properties a storage provider serves.
    /// </summary>
    public class ObjectScheme
    {
        public ObjectScheme(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// Arguments of the list events: the item, its path in the setting and the object the list
    /// belongs to. An OnItemAdding handler supplies the new item through <see cref="Item"/>.
    /// </summary>
    public class ItemEventArgs : EventArgs
    {
        public ItemEventArgs(object item, string objectPath, object parentObject)
        {
            Item = item;
            ObjectPath = objectPath;
            ParentObject = parentObject;
        }

        public object Item { get; set; }

        public string ObjectPath { get; private set; }

        public object ParentObject { get; private set; }
    }

    /// <summary>
    /// A list item with its default (built-in) version.
    /// </summary>
    public class ListItemHolder<T>
    {
        public ListItemHolder(T item, T defaultItem, bool isNew, bool isBuiltIn)
        {
            Item = item;
            DefaultItem = defaultItem;
            IsNew = isNew;
            IsBuiltIn = isBuiltIn;
        }

        public T Item { get; private set; }

        /// <summary>The built-in default of the item (default(T) for user items).</summary>
        public T DefaultItem { get; private set; }

        /// <summary>True for an item added in this editing session.</summary>
        public bool IsNew { get; private set; }

        /// <summary>True for a built-in item (cannot be deleted).</summary>
        public bool IsBuiltIn { get; private set; }
    }

    /// <summary>
    /// A list setting that can be edited item by item; the storage does the work in the
    /// list's event handlers.
    /// </summary>
    public interface IUpdatableList
    {
        /// <summary>The items (as stored; may be ListItemHolder wrappers).</summary>
        IList Items { get; }

        /// <summary>Adds a new item created by the OnItemAdding handlers; null when none was created.</summary>
        object AddItem(string objectPath, object parentObject);

        /// <summary>Deletes the item; false when it is not in the list.</summary>
        bool DeleteItem(object item);

        /// <summary>Reports a changed item.</summary>
        void UpdateItem(object item);

        /// <summary>The item whose primary key values (joined by ';') equal the key; null when none.</summary>
        object FindItem(string key);
    }

    /// <summary>
    /// Editable list setting: raises OnItemAdding (the handler creates the item), OnItemDeleted
    /// and OnItemUpdated; a read-only list refuses adding and deleting.
    /// </summary>
    public class UpdatableList : IUpdatableList
    {
        private readonly List<object> _items = new List<object>();
        private readonly ListSetting _setting;

        public UpdatableList(IEnumerable items, ListSetting setting)
        {
            if (items != null)
            {
                foreach (object item in items)
                    _items.Add(item);
            }
            _setting = setting ?? new ListSetting();
        }

        public event EventHandler<ItemEventArgs> OnItemAdding;

        public event EventHandler<ItemEventArgs> OnItemDeleted;

        public event EventHandler<ItemEventArgs> OnItemUpdated;

        public IList Items
        {
            get { return _items.AsReadOnly(); }
        }

        public object AddItem(string objectPath, object parentObject)
        {
            if (_setting.ReadOnly)
                throw new InvalidOperationException("The list is read-only.");
            ItemEventArgs args = new ItemEventArgs(null, objectPath, parentObject);
            if (OnItemAdding != null)
                OnItemAdding(this, args);
            if (args.Item != null)
                _items.Add(args.Item);
            return args.Item;
        }

        public bool DeleteItem(object item)
        {
            if (_setting.ReadOnly)
                throw new InvalidOperationException("The list is read-only.");
            if (!_items.Remove(item))
                return false;
            if (OnItemDeleted != null)
                OnItemDeleted(this, new ItemEventArgs(unwrap(item), null, null));
            return true;
        }

        public void UpdateItem(object item)
        {
            if (OnItemUpdated != null)
                OnItemUpdated(this, new ItemEventArgs(item, null, null));
        }

        public object FindItem(string key)
        {
            foreach (object item in _items)
            {
                if (string.Equals(GetItemKey(item), key, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// The item's primary key: the values of the ListSetting.PrimaryKeys properties (read
        /// from the held item of a ListItemHolder) joined by ';'.
        /// </summary>
        public string GetItemKey(object item)
        {
            object target = unwrap(item);
            if (target == null || _setting.PrimaryKeys == null)
                return null;
            List<string> values = new List<string>();
            foreach (string keyName in _setting.PrimaryKeys)
            {
                PropertyInfo property = target.GetType().GetProperty(keyName);
                object value = property != null ? property.GetValue(target, null) : null;
                values.Add(Convert.ToString(value));
            }
            return string.Join(";", values.ToArray());
        }

        private static object unwrap(object item)
        {
            if (item == null)
                return null;
            Type type = item.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ListItemHolder<>))
                return type.GetProperty("Item").GetValue(item, null);
            return item;
        }

        /// <summary>
        /// How a list is edited: the properties that identify an item, read-only, and the
        /// settings of child lists by property name.
        /// </summary>
        public class ListSetting
        {
            private readonly Dictionary<string, ListSetting> _childrenListSetting = new Dictionary<string, ListSetting>(StringComparer.OrdinalIgnoreCase);

            public string[] PrimaryKeys { get; set; }

            public bool ReadOnly { get; set; }

            public Dictionary<string, ListSetting> ChildrenListSetting
            {
                get { return _childrenListSetting; }
            }
        }
    }
}
