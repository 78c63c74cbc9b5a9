/*
 * Builds a parameterized SQL query from the subclass's SelectSql, BaseCondition, named-field
 * filters and OrderBy, then lazily reads the rows into T objects that are cached in _items. The
 * synchronous and asynchronous readers share that cache, and any filter change discards it so the
 * next access reads again. Remove takes an item out of the cache, marks it deleted and queues it
 * in _removed. SaveCollection saves the queued items first, which deletes them, and then saves
 * every remaining item, which inserts new ones and updates loaded ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading.Tasks;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A list of business objects read from the database on first use, filtered by named fields
    /// (equal / one of), walkable as an IInShopCollection. Removed items are deleted and new or
    /// changed items are written by SaveCollection.
    /// </summary>
    public abstract class BusinessObjectCollection<T> : InShopCursorCollection, IEnumerable<T> where T : BaseBusinessObject
    {
        private readonly BusinessCore _businessCore;
        private readonly string _name;
        /// <summary>
        /// One entry per column. Setting a column again replaces its values in place, so the entry
        /// keeps its index and therefore its parameter names.
        /// </summary>
        private readonly List<KeyValuePair<string, object[]>> _filters = new List<KeyValuePair<string, object[]>>();
        /// <summary>
        /// Items Remove took out and marked deleted. They are kept until SaveCollection so that
        /// their Save can run the delete.
        /// </summary>
        private readonly List<T> _removed = new List<T>();
        /// <summary>
        /// Null means not yet loaded. Both setFilter and SaveCollectionAsync with reload reset it
        /// to null.
        /// </summary>
        private List<T> _items;

        protected BusinessObjectCollection(BusinessCore businessCore, string name)
        {
            _businessCore = businessCore;
            _name = name;
        }

        public BusinessCore BusinessCore
        {
            get { return _businessCore; }
        }

        /// <summary>
        /// SELECT ... FROM ... of the query (without WHERE).
        /// </summary>
        protected abstract string SelectSql { get; }

        /// <summary>
        /// Condition every loaded row meets (null for none); may use parameters added by
        /// AddBaseParameters.
        /// </summary>
        protected virtual string BaseCondition
        {
            get { return null; }
        }

        /// <summary>
        /// Called only when BaseCondition is non-empty, right after that condition is added to the
        /// query.
        /// </summary>
        protected virtual void AddBaseParameters(List<SqlParameter> parameters)
        {
        }

        protected virtual string OrderBy
        {
            get { return null; }
        }

        /// <summary>
        /// Column behind a field name used in setFilterCondition; null for an unknown field.
        /// </summary>
        protected abstract string GetColumn(string field);

        /// <summary>
        /// Receives the reader positioned on the current row. The loader marks the returned item as
        /// loaded afterwards.
        /// </summary>
        protected abstract T CreateItem(SqlDataReader reader);

        #region filters

        /// <summary>
        /// Field equals value (an enum value compares by its number).
        /// </summary>
        public void setFilterCondition(string field, object value)
        {
            setFilter(field, new object[] { value });
        }

        /// <summary>
        /// Field equals one of the values.
        /// </summary>
        public void setFilterConditionIn(string field, IEnumerable values)
        {
            // The values are copied once into an array, so later changes to the source sequence do
            // not affect the filter.
            List<object> list = new List<object>();
            foreach (object v in values)
                list.Add(v);
            setFilter(field, list.ToArray());
        }

        private void setFilter(string field, object[] values)
        {
            string column = GetColumn(field);
            if (column == null)
                throw new ArgumentException("Unknown field '" + field + "' in " + GetType().Name);

            // Matching is by column, not field name, so two field names that map to the same
            // column replace each other.
            int idx = _filters.FindIndex(f => f.Key == column);
            if (idx >= 0)
                _filters[idx] = new KeyValuePair<string, object[]>(column, values);
            else
                _filters.Add(new KeyValuePair<string, object[]>(column, values));
            // The cached list is dropped, so the next access reloads with the new filters. Items
            // added but not yet saved go with it.
            _items = null;
        }

        private static object toDbValue(object value)
        {
            if (value == null)
                return DBNull.Value;
            if (value is Enum)
                return Convert.ToInt32(value);
            return value;
        }

        private string buildQuery(List<SqlParameter> parameters)
        {
            StringBuilder sql = new StringBuilder(SelectSql);
            List<string> conditions = new List<string>();
            string baseCondition = BaseCondition;
            if (!string.IsNullOrEmpty(baseCondition))
            {
                conditions.Add("(" + baseCondition + ")");
                AddBaseParameters(parameters);
            }

            for (int i = 0; i < _filters.Count; i++)
            {
                object[] values = _filters[i].Value;
                // An empty value list adds a condition that matches no row, instead of producing
                // an invalid "IN ()".
                if (values.Length == 0)
                {
                    conditions.Add("1 = 0");
                    continue;
                }
                List<string> names = new List<string>();
                for (int j = 0; j < values.Length; j++)
                {
                    // Names come from the filter and value indexes. For example, a two-value
                    // filter followed by a one-value filter gives "col1 IN (@cf0_0, @cf0_1) AND
                    // col2 = @cf1_0".
                    string p = "@cf" + i + "_" + j;
                    names.Add(p);
                    parameters.Add(new SqlParameter(p, toDbValue(values[j])));
                }
                if (names.Count == 1)
                    conditions.Add(_filters[i].Key + " = " + names[0]);
                else
                    conditions.Add(_filters[i].Key + " IN (" + string.Join(", ", names) + ")");
            }

            // The base condition is wrapped in parentheses so an OR inside it cannot combine with
            // the AND-joined filters.
            if (conditions.Count > 0)
                sql.Append(" WHERE ").Append(string.Join(" AND ", conditions));
            if (!string.IsNullOrEmpty(OrderBy))
                sql.Append(" ORDER BY ").Append(OrderBy);
            return sql.ToString();
        }

        #endregion

        #region loading

        protected List<T> Items
        {
            get
            {
                // The first access runs the query, and later accesses reuse the same list until a
                // filter change or a reload clears it.
                if (_items == null)
                    _items = load();
                return _items;
            }
        }

        private List<T> load()
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            string sql = buildQuery(parameters);
            List<T> result = new List<T>();
            using (SqlDataReader reader = _businessCore.DBEngineMod.ExecuteReader(CommandType.Text, sql, parameters.ToArray()))
            {
                while (reader.Read())
                {
                    T item = CreateItem(reader);
                    // Clears IsInserted so that a later Save updates the row instead of inserting
                    // it.
                    item.MarkAsLoaded();
                    result.Add(item);
                }
            }
            return result;
        }

        private async Task<List<T>> loadAsync()
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            string sql = buildQuery(parameters);
            List<T> result = new List<T>();
            using (SqlDataReader reader = await _businessCore.DBEngineMod.ExecuteReaderAsync(CommandType.Text, sql, parameters.ToArray()))
            {
                while (await reader.ReadAsync())
                {
                    T item = CreateItem(reader);
                    item.MarkAsLoaded();
                    result.Add(item);
                }
            }
            return result;
        }

        private async Task<List<T>> ensureLoadedAsync()
        {
            // Shares the same cache as Items, so loading one way also serves the other.
            if (_items == null)
                _items = await loadAsync();
            return _items;
        }

        #endregion

        public override int Count
        {
            get { return Items.Count; }
        }

        public T this[int index]
        {
            get { return Items[index]; }
        }

        public async Task<int> GetCountAsync()
        {
            return (await ensureLoadedAsync()).Count;
        }

        public async Task<BaseBusinessObject> GetObjectAsync(int index)
        {
            return (await ensureLoadedAsync())[index];
        }

        public void Add(T item)
        {
            // Loads the existing items first if needed. The new item still has IsInserted set, so
            // SaveCollection inserts it.
            Items.Add(item);
        }

        /// <summary>
        /// The loaded items as a separate list (removing from it leaves the collection as it is).
        /// </summary>
        public BaseBusinessObjectList GetItems()
        {
            // Copies the item references into a new list. Changes to the items themselves are
            // still seen by the collection.
            BaseBusinessObjectList list = new BaseBusinessObjectList();
            foreach (T item in Items)
                list.Add(item);
            return list;
        }

        public async Task<BaseBusinessObjectList> GetItemsAsync()
        {
            BaseBusinessObjectList list = new BaseBusinessObjectList();
            foreach (T item in await ensureLoadedAsync())
                list.Add(item);
            return list;
        }

        /// <summary>
        /// Takes the item out of the collection; SaveCollection deletes it from the database.
        /// </summary>
        public void Remove(T item)
        {
            if (item == null)
                return;
            // Only an item actually found in the list is marked and queued, so removing the same
            // item twice queues it once.
            if (Items.Remove(item))
            {
                item.SignedAsDeleted(true);
                _removed.Add(item);
            }
        }

        public void Remove(BaseBusinessObjectList items)
        {
            foreach (BaseBusinessObject o in items)
            {
                // Objects of another type are skipped without error.
                T item = o as T;
                if (item != null)
                    Remove(item);
            }
        }

        /// <summary>
        /// Deletes the removed items and saves the new and changed ones.
        /// </summary>
        public void SaveCollection()
        {
            // Removals run first. A removed item that was never saved only has its state reset by
            // Save, with no database call.
            foreach (T item in _removed)
                item.Save();
            _removed.Clear();
            // When the collection was never loaded, only the removals are written.
            if (_items != null)
            {
                foreach (T item in _items)
                    item.Save();
            }
        }

        /// <summary>
        /// SaveCollection on a worker thread; with reload the items are read again afterwards.
        /// </summary>
        public async Task SaveCollectionAsync(bool reload)
        {
            await Task.Run(() => SaveCollection());
            // Clearing the cache after the save makes the next access read the saved state back
            // from the database.
            if (reload)
                _items = null;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #region IInShopCollection

        /// <summary>
        /// Index access used by the cursor base class. The first call triggers the load like any
        /// other access.
        /// </summary>
        protected override IInShopItem ItemAt(int index)
        {
            return Items[index];
        }

        #endregion
    }
}
