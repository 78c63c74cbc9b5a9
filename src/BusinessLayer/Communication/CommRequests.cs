/*
 * Reads data about outside services: CommService looks up one service row by its ident, and
 * CommRequestCollection loads the logged requests under filters. Filters are kept as keyed
 * conditions, and setting a filter or MaxCount drops the cached list. The next Count or
 * enumeration builds one SELECT with a parameter for each compared value, runs it and caches the
 * result. Conditions are joined with AND, and the two columns of an OR filter are joined with OR
 * inside their own brackets. Field names map to columns through a fixed table, so only known
 * columns reach the SQL text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Quaretix.InShop.BusinessLayer.DynSql;

namespace Quaretix.InShop.BusinessLayer.Communication
{
    /// <summary>
    /// An outside service the shop talks to (dbo.CommService), by its ident (e.g. "BALIKOBOT").
    /// </summary>
    public class CommService
    {
        /// <summary>
        /// When no row matches, IDCommService stays 0, Name stays null and Active stays false; a
        /// null ident is looked up as an empty string.
        /// </summary>
        public CommService(BusinessCore businessCore, string ident)
        {
            Ident = ident;
            using (SqlDataReader reader = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                "SELECT intIDCommService, strName, bitActive FROM dbo.CommService WHERE strIdent = @strIdent",
                new SqlParameter("@strIdent", ident ?? string.Empty)))
            {
                if (reader.Read())
                {
                    IDCommService = Convert.ToInt32(reader.GetValue(0));
                    // A null name falls back to the ident, and a null active flag counts as false.
                    Name = reader.IsDBNull(1) ? ident : Convert.ToString(reader.GetValue(1));
                    Active = !reader.IsDBNull(2) && Convert.ToBoolean(reader.GetValue(2));
                }
            }
        }

        /// <summary>0 when the service is not registered.</summary>
        public int IDCommService { get; private set; }

        public string Ident { get; private set; }

        public string Name { get; private set; }

        public bool Active { get; private set; }
    }

    /// <summary>
    /// One logged request to an outside service (dbo.CommRequest).
    /// </summary>
    public class CommRequest
    {
        public int IDCommRequest { get; internal set; }

        public int IDCommService { get; internal set; }

        /// <summary>Result code: 0 or more success, negative failure (e.g. -10, -100).</summary>
        public int Status { get; internal set; }

        public DateTime DateCreated { get; internal set; }
    }

    /// <summary>
    /// Logged requests to outside services, newest first, filtered by IDCommService, Status and
    /// DateCreated; loaded on first use, again after a filter changes.
    /// </summary>
    public class CommRequestCollection : IEnumerable<CommRequest>
    {
        private readonly BusinessCore _businessCore;
        // one condition per key (field and operator, or the OR pair); setting it again replaces it
        private readonly List<KeyValuePair<string, Condition>> _conditions = new List<KeyValuePair<string, Condition>>();
        private int _maxCount;
        private List<CommRequest> _items;

        public CommRequestCollection(BusinessCore businessCore, string name)
        {
            _businessCore = businessCore;
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>Upper limit of loaded requests; 0 means no limit.</summary>
        public int MaxCount
        {
            get { return _maxCount; }
            set
            {
                _maxCount = value;
                // Dropping the cache makes the next read use the new limit.
                _items = null;
            }
        }

        public int Count
        {
            // Counting runs the whole query when the list isn't cached yet.
            get { return ensureLoaded().Count; }
        }

        /// <summary>Field compared with the value by the operator.</summary>
        public void setFilterCondition(string field, object value, EnumCompareOperator compareOperator)
        {
            // The key joins the field in lower case with the SQL operator. For example, status
            // with ">" gets the key "status|>", so a status range kept with ">" and "<" holds two
            // conditions, while a second ">" filter on status replaces the first.
            string sqlOperator = toSqlOperator(compareOperator);
            // getColumn throws for an unknown field before setCondition runs, so a bad field
            // leaves the stored conditions and the cache unchanged.
            setCondition(field.ToLowerInvariant() + "|" + sqlOperator, new Condition(new string[] { getColumn(field) }, sqlOperator, new object[] { value }));
        }

        /// <summary>field1 = value1 OR field2 = value2.</summary>
        public void setOrFilterCondition(string field1, object value1, string field2, object value2)
        {
            // Both values are compared with "="; the key keeps the field order, so (status,
            // idcommservice) and (idcommservice, status) are stored as two separate conditions.
            setCondition("or|" + field1.ToLowerInvariant() + "|" + field2.ToLowerInvariant(),
                new Condition(new string[] { getColumn(field1), getColumn(field2) }, "=", new object[] { value1, value2 }));
        }

        public IEnumerator<CommRequest> GetEnumerator()
        {
            return ensureLoaded().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private void setCondition(string key, Condition condition)
        {
            // Replacing an entry in place keeps its position, so its parameter names stay the
            // same.
            int index = _conditions.FindIndex(c => c.Key == key);
            if (index >= 0)
                _conditions[index] = new KeyValuePair<string, Condition>(key, condition);
            else
                _conditions.Add(new KeyValuePair<string, Condition>(key, condition));
            _items = null;
        }

        private List<CommRequest> ensureLoaded()
        {
            if (_items != null)
                return _items;

            StringBuilder sql = new StringBuilder("SELECT ");
            // A MaxCount of 0 or less adds no TOP, so every matching row is loaded.
            if (_maxCount > 0)
                sql.Append("TOP ").Append(_maxCount).Append(' ');
            sql.Append("intIDCommRequest, intIDCommService, intStatus, datDateCreated FROM dbo.CommRequest");

            List<SqlParameter> parameters = new List<SqlParameter>();
            for (int i = 0; i < _conditions.Count; i++)
            {
                Condition condition = _conditions[i].Value;
                // With "status >= -100" first and an OR pair second, this builds WHERE (intStatus
                // >= @c0_0) AND (intIDCommService = @c1_0 OR intStatus = @c1_1).
                sql.Append(i == 0 ? " WHERE (" : " AND (");
                for (int j = 0; j < condition.Columns.Length; j++)
                {
                    // The name combines the condition index and the column index, so each value
                    // gets its own parameter.
                    string parameterName = "@c" + i + "_" + j;
                    if (j > 0)
                        sql.Append(" OR ");
                    sql.Append(condition.Columns[j]).Append(' ').Append(condition.Operator).Append(' ').Append(parameterName);
                    // A null value is sent as DBNull.
                    parameters.Add(new SqlParameter(parameterName, condition.Values[j] ?? DBNull.Value));
                }
                sql.Append(')');
            }
            sql.Append(" ORDER BY datDateCreated DESC");

            List<CommRequest> items = new List<CommRequest>();
            using (SqlDataReader reader = _businessCore.DBEngineMod.ExecuteReader(CommandType.Text, sql.ToString(), parameters.ToArray()))
            {
                while (reader.Read())
                {
                    CommRequest request = new CommRequest();
                    request.IDCommRequest = Convert.ToInt32(reader.GetValue(0));
                    // Null columns are read as 0 or DateTime.MinValue, so a request with a null
                    // status reads as status 0.
                    request.IDCommService = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
                    request.Status = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));
                    request.DateCreated = reader.IsDBNull(3) ? DateTime.MinValue : Convert.ToDateTime(reader.GetValue(3));
                    items.Add(request);
                }
            }
            // The list stays cached until a filter or MaxCount changes, so rows added to the table
            // later are not seen until then.
            _items = items;
            return items;
        }

        private static string getColumn(string field)
        {
            switch ((field ?? string.Empty).ToLowerInvariant())
            {
                case "idcommrequest": return "intIDCommRequest";
                case "idcommservice": return "intIDCommService";
                case "status": return "intStatus";
                case "datecreated": return "datDateCreated";
                // An unknown field throws here, before any condition is stored.
                default: throw new ArgumentException("Unknown field '" + field + "' in CommRequestCollection");
            }
        }

        private static string toSqlOperator(EnumCompareOperator compareOperator)
        {
            switch (compareOperator)
            {
                case EnumCompareOperator.Equal: return "=";
                case EnumCompareOperator.NotEqual: return "<>";
                case EnumCompareOperator.GreaterThan: return ">";
                case EnumCompareOperator.GreaterEqual: return ">=";
                case EnumCompareOperator.LessThan: return "<";
                case EnumCompareOperator.LessEqual: return "<=";
                case EnumCompareOperator.Like: return "LIKE";
                default: throw new ArgumentException("Unsupported compare operator " + compareOperator);
            }
        }

        /// <summary>
        /// Columns and Values run in parallel: value j is compared with column j, and all
        /// comparisons use the one operator.
        /// </summary>
        private class Condition
        {
            public Condition(string[] columns, string sqlOperator, object[] values)
            {
                Columns = columns;
                Operator = sqlOperator;
                Values = values;
            }

            public string[] Columns { get; private set; }
            public string Operator { get; private set; }
            public object[] Values { get; private set; }
        }
    }
}
