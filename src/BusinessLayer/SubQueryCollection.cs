using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Quaretix.InShop.BusinessLayer.DynSql;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A query of one column (usually ids) that another query uses as a sub-query
    /// ("field IN (SELECT ...)"), with its own filter and parameter filter. It can also read its
    /// values.
    /// </summary>
    public class SubQueryCollection
    {
        private readonly BusinessCore _businessCore;
        private readonly DynamicSql _dynamicSql;

        /// <summary>
        /// Creates the sub-query of the column from the FROM part.
        /// </summary>
        public SubQueryCollection(BusinessCore businessCore, string name, string column, string fromSql, string paramsSubQuery)
        {
            _businessCore = businessCore;
            Name = name ?? GetType().Name;
            _dynamicSql = new DynamicSql(column, fromSql, paramsSubQuery);
        }

        /// <summary>
        /// Name (used in logs).
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The query.
        /// </summary>
        public DynamicSql DynamicSql
        {
            get { return _dynamicSql; }
        }

        /// <summary>
        /// The SELECT of the sub-query (parameters go to the context of the outer statement).
        /// </summary>
        public string BuildSql(SqlBuildContext context)
        {
            return _dynamicSql.BuildSelect(context, null, new OrderingSet(), 0);
        }

        /// <summary>
        /// Reads the values of the column.
        /// </summary>
        public List<object> LoadValues()
        {
            SqlBuildContext ctx = new SqlBuildContext("s");
            string sql = BuildSql(ctx);
            List<object> values = new List<object>();
            using (SqlDataReader reader = _businessCore.DBEngineMod.ExecuteReader(Name, CommandType.Text, sql, ctx.Parameters.ToArray()))
            {
                while (reader.Read())
                    values.Add(reader.GetValue(0));
            }
            return values;
        }
    }
}
