/*
 * Loads lists of rows with an SQL SELECT whose parts subclasses supply through FromClause,
 * SelectColumns, GetColumn and CreateItem; callers narrow the list with filter and ordering calls.
 * Each filter call stores one condition under a field-and-kind key and drops the loaded list. The
 * next read of Count, the indexer, enumeration or Add goes through ensureLoaded, which runs load
 * once and caches the rows. Column names come from GetColumn and are written into the statement,
 * while filter values travel as parameters @f0, @f1 and so on. In manual mode the list is never
 * queried and holds only the items added to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A list of business objects read from one table (or join) with simple filter conditions on
    /// named fields and an ordering, loaded on first use. Changing a filter or the ordering drops
    /// the loaded items, so the next read queries again. A manually filled collection is never
    /// loaded: it holds just the items added to it.
    /// </summary>
    public abstract class DBFilteredCollection<T> : IEnumerable<T> where T : class
    {
        private readonly BusinessCore _businessCore;
        private readonly string _name;
        // one condition per field and operator; setting the same pair again replaces it
        private readonly List<KeyValuePair<string, FilterCondition>> _filters = new List<KeyValuePair<string, FilterCondition>>();
        private string _orderColumn;
        private bool _orderDescending;
        private int _maxCount;
        private bool _manuallyFilled;
        /// <summary>
        /// Null means not loaded yet; ensureLoaded fills it on the next read.
        /// </summary>
        private List<T> _items;

        protected DBFilteredCollection(BusinessCore businessCore, string name)
        {
            _businessCore = businessCore;
            _name = name;
        }

        /// <summary>
        /// FROM part of the query, e.g. "dbo.X AS x LEFT JOIN dbo.Y AS y ON ...".
        /// </summary>
        protected abstract string FromClause { get; }

        /// <summary>
        /// Columns of the query, read by CreateItem.
        /// </summary>
        protected abstract string SelectColumns { get; }

        /// <summary>
        /// The column behind a field name the callers filter or order by; null for an unknown
        /// field.
        /// </summary>
        protected abstract string GetColumn(string field);

        protected abstract T CreateItem(SqlDataReader reader);

        /// <summary>
        /// When true, the collection is not read from the database and holds only added items.
        /// </summary>
        public bool ManuallyFilled
        {
            get { return _manuallyFilled; }
            set
            {
                _manuallyFilled = value;
                // Switching manual mode on keeps an already loaded list, so those rows become the
                // manual contents. Switching it off does not drop the list; the next filter or
                // ordering change does.
                if (value && _items == null)
                    _items = new List<T>();
            }
        }

        public int Count
        {
            get { return ensureLoaded().Count; }
        }

        public T this[int index]
        {
            get { return ensureLoaded()[index]; }
        }

        public void Add(T item)
        {
            // On a database-backed collection this loads first and then appends to the cached
            // rows, so the added item is gone after the next filter or ordering change reloads.
            ensureLoaded().Add(item);
        }

        /// <summary>
        /// Field compared with value by the operator (any compare-operator enum: EQ, NE, GT, GE,
        /// LT, LE, LIKE or their long names).
        /// </summary>
        public void setFilterCondition(string field, object value, Enum compareOperator)
        {
            string sqlOperator = toSqlOperator(compareOperator);
            // The operator is resolved before the column, so an unsupported operator throws before
            // an unknown field is checked.
            setCondition(field, sqlOperator, new FilterCondition(getColumnOrThrow(field), sqlOperator, value, false));
        }

        public void setBoolFilterCondition(string field, bool value)
        {
            // The kind "bool" keeps this condition apart from an "=" condition on the same field,
            // so both can be in force at once.
            setCondition(field, "bool", new FilterCondition(getColumnOrThrow(field), "=", value, false));
        }

        /// <summary>
        /// Like setBoolFilterCondition, but a NULL value in the table counts as false.
        /// </summary>
        public void setBoolFilterConditionNullable(string field, bool value)
        {
            // The orNull flag is !value. Asking for false gives "(column = @fN OR column IS
            // NULL)"; asking for true matches only stored true.
            setCondition(field, "bool", new FilterCondition(getColumnOrThrow(field), "=", value, !value));
        }

        public void setOrdering(string field, bool descending)
        {
            _orderColumn = getColumnOrThrow(field);
            _orderDescending = descending;
            reset();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ensureLoaded().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private void setCondition(string field, string kind, FilterCondition condition)
        {
            string key = field.ToLowerInvariant() + "|" + kind;
            int index = _filters.FindIndex(f => f.Key == key);
            if (index >= 0)
                _filters[index] = new KeyValuePair<string, FilterCondition>(key, condition);
            else
                _filters.Add(new KeyValuePair<string, FilterCondition>(key, condition));
            reset();
        }

        private void reset()
        {
            // A manual list holds the only copy of its items, so it is never dropped.
            if (!_manuallyFilled)
                _items = null;
        }

        private string getColumnOrThrow(string field)
        {
            // A null field counts as unknown and throws here instead of being passed to GetColumn.
            string column = field != null ? GetColumn(field) : null;
            if (column == null)
                throw new ArgumentException("Unknown field '" + field + "' in " + GetType().Name);
            return column;
        }

        private List<T> ensureLoaded()
        {
            if (_items == null)
                _items = _manuallyFilled ? new List<T>() : load();
            return _items;
        }

        private List<T> load()
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            StringBuilder sql = new StringBuilder("SELECT ");
            // TOP is written only for a positive limit; with 0 every matching row is read.
            if (_maxCount > 0)
                sql.Append("TOP ").Append(_maxCount).Append(' ');
            sql.Append(SelectColumns).Append(" FROM ").Append(FromClause);

            for (int i = 0; i < _filters.Count; i++)
            {
                FilterCondition condition = _filters[i].Value;
                string parameterName = "@f" + i;
                // Conditions are joined with AND; for example, two filters give " WHERE a = @f0
                // AND b > @f1".
                sql.Append(i == 0 ? " WHERE " : " AND ");
                if (condition.OrNull)
                    sql.Append('(').Append(condition.Column).Append(' ').Append(condition.Operator).Append(' ').Append(parameterName)
                        .Append(" OR ").Append(condition.Column).Append(" IS NULL)");
                else
                    sql.Append(condition.Column).Append(' ').Append(condition.Operator).Append(' ').Append(parameterName);
                parameters.Add(new SqlParameter(parameterName, condition.Value ?? DBNull.Value));
            }

            if (_orderColumn != null)
                sql.Append(" ORDER BY ").Append(_orderColumn).Append(_orderDescending ? " DESC" : " ASC");

            List<T> result = new List<T>();
            // The reader is disposed once every row is read, before ensureLoaded caches the list.
            using (SqlDataReader reader = _businessCore.DBEngineMod.ExecuteReader(CommandType.Text, sql.ToString(), parameters.ToArray()))
            {
                while (reader.Read())
                    result.Add(CreateItem(reader));
            }
            return result;
        }

        private static string toSqlOperator(Enum compareOperator)
        {
            if (compareOperator == null)
                return "=";
            // The operator is chosen by the enum member's name in upper case, so any enum type
            // works. For example, a member named GreaterOrEqual gives ">=", and an unknown name
            // throws ArgumentException.
            switch (compareOperator.ToString().ToUpperInvariant())
            {
                case "EQ":
                case "EQUAL":
                case "EQUALS":
                    return "=";
                case "NE":
                case "NOTEQUAL":
                case "NOTEQUALS":
                    return "<>";
                case "GT":
                case "GREATERTHAN":
                    return ">";
                case "GE":
                case "GREATEROREQUAL":
                case "GREATERTHANOREQUAL":
                case "GREATEREQUAL":
                    return ">=";
                case "LT":
                case "LESSTHAN":
                    return "<";
                case "LE":
                case "LESSOREQUAL":
                case "LESSTHANOREQUAL":
                case "LESSEQUAL":
                    return "<=";
                case "LIKE":
                    return "LIKE";
                default:
                    throw new ArgumentException("Unsupported compare operator " + compareOperator.ToString());
            }
        }

        private class FilterCondition
        {
            public FilterCondition(string column, string sqlOperator, object value, bool orNull)
            {
                Column = column;
                Operator = sqlOperator;
                Value = value;
                OrNull = orNull;
            }

            public string Column { get; private set; }
            public string Operator { get; private set; }
            public object Value { get; private set; }
            public bool OrNull { get; private set; }
        }

        #region reading helpers

        /// <summary>
        /// These helpers map a database NULL to a default: 0, null, DateTime.MinValue or null.
        /// Other values go through Convert, so ReadInt also accepts a numeric column of another
        /// integer type.
        /// </summary>
        protected static int ReadInt(SqlDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
        }

        protected static string ReadString(SqlDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal));
        }

        protected static DateTime ReadDateTime(SqlDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? DateTime.MinValue : Convert.ToDateTime(reader.GetValue(ordinal));
        }

        protected static bool? ReadNullableBool(SqlDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
                return null;
            return Convert.ToBoolean(reader.GetValue(ordinal));
        }

        #endregion
    }
}
