using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;

namespace Quaretix.InShop.BusinessLayer.DynSql
{
    /// <summary>
    /// The query of a collection: columns, FROM part (table and joins), a fixed condition, the
    /// filter tree, the parameter filter (pairs tested in an EXISTS sub-query) and the ordering.
    /// Builds parameterised SELECT and SELECT COUNT(*) statements; paging is done with TOP and by
    /// skipping rows in the reader (no OFFSET).
    /// </summary>
    public class DynamicSql
    {
        private readonly FilterBindOperator _filterRoot = new FilterBindOperator(EnumBindOperator.AND);
        private readonly FilterBindOperator _paramsFilterRoot = new FilterBindOperator(EnumBindOperator.AND);
        private readonly OrderingSet _ordering = new OrderingSet();
        private readonly List<SqlParameter> _baseParameters = new List<SqlParameter>();

        /// <summary>
        /// Creates the query of the given columns from the given FROM part.
        /// </summary>
        /// <param name="selectList">Columns, e.g. "p.intIDProduct, p.strName".</param>
        /// <param name="fromSql">FROM part without FROM, e.g. "dbo.Product AS p".</param>
        /// <param name="paramsSubQuery">Sub-query that parameter filter pairs are tested in
        /// (SELECT ... WHERE link to the row), or null when the rows have no parameters.</param>
        public DynamicSql(string selectList, string fromSql, string paramsSubQuery)
        {
            SelectList = selectList;
            FromSQL = fromSql;
            _paramsFilterRoot.PairedSubQuery = paramsSubQuery;
        }

        /// <summary>
        /// Columns of the SELECT.
        /// </summary>
        public string SelectList { get; set; }

        /// <summary>
        /// FROM part (tables and joins).
        /// </summary>
        public string FromSQL { get; set; }

        /// <summary>
        /// Condition every row meets (may use parameters from BaseParameters); null for none.
        /// </summary>
        public string BaseCondition { get; set; }

        /// <summary>
        /// Top group of the collection's own filter.
        /// </summary>
        public FilterRoot FilterRoot
        {
            get { return _filterRoot; }
        }

        /// <summary>
        /// Top group of the parameter filter: its members are (parameter, value) pairs.
        /// </summary>
        public FilterRoot ParamsFilterRoot
        {
            get { return _paramsFilterRoot; }
        }

        /// <summary>
        /// Ordering of the rows.
        /// </summary>
        public OrderingSet Ordering
        {
            get { return _ordering; }
        }

        /// <summary>
        /// Texts are needed in the current language only (a collection that joins translated
        /// texts joins just the active language's).
        /// </summary>
        public bool ForCurrentLang { get; set; }

        /// <summary>
        /// Builds the WHERE condition from the fixed condition, the filters and the given extra
        /// filter (e.g. a view filter); null when there is none.
        /// </summary>
        public string BuildWhere(SqlBuildContext context, ViewFilter viewFilter)
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(BaseCondition))
            {
                parts.Add("(" + BaseCondition + ")");
                foreach (SqlParameter p in _baseParameters)
                    context.Parameters.Add(cloneParameter(p));
            }
            StringBuilder sb = new StringBuilder();
            if (_filterRoot.BuildSql(sb, context))
                parts.Add(sb.ToString());
            sb.Length = 0;
            if (_paramsFilterRoot.BuildSql(sb, context))
                parts.Add(sb.ToString());
            if (viewFilter != null)
            {
                string view = viewFilter.BuildSql(context);
                if (view != null)
                    parts.Add(view);
            }
            return parts.Count == 0 ? null : string.Join(" AND ", parts.ToArray());
        }

        /// <summary>
        /// SELECT [TOP n] columns FROM ... WHERE ... ORDER BY ...; top 0 means all rows.
        /// </summary>
        public string BuildSelect(SqlBuildContext context, ViewFilter viewFilter, OrderingSet ordering, int top)
        {
            StringBuilder sql = new StringBuilder("SELECT ");
            if (top > 0)
                sql.Append("TOP ").Append(top).Append(' ');
            sql.Append(SelectList).Append(" FROM ").Append(FromSQL);
            string where = BuildWhere(context, viewFilter);
            if (where != null)
                sql.Append(" WHERE ").Append(where);
            string orderBy = (ordering ?? _ordering).BuildSql();
            if (orderBy.Length > 0)
                sql.Append(" ORDER BY ").Append(orderBy);
            return sql.ToString();
        }

        /// <summary>
        /// SELECT COUNT(*) FROM ... WHERE ...
        /// </summary>
        public string BuildCount(SqlBuildContext context, ViewFilter viewFilter)
        {
            StringBuilder sql = new StringBuilder("SELECT COUNT(*) FROM ");
            sql.Append(FromSQL);
            string where = BuildWhere(context, viewFilter);
            if (where != null)
                sql.Append(" WHERE ").Append(where);
            return sql.ToString();
        }

        private static SqlParameter cloneParameter(SqlParameter p)
        {
            SqlParameter copy = new SqlParameter(p.ParameterName, p.SqlDbType);
            copy.Value = p.Value ?? DBNull.Value;
            copy.Size = p.Size;
            return copy;
        }
    }

    /// <summary>
    /// Filter and ordering that the presentation (catalogue pages, search, profile and account
    /// filters) lays over a collection's own query: a filter tree, a parameter filter, an inner
    /// filter and an ordering that replaces the collection's own.
    /// </summary>
    public class ViewFilter
    {
        private readonly FilterBindOperator _filterRoot = new FilterBindOperator(EnumBindOperator.AND);
        private readonly FilterBindOperator _paramFilterRoot = new FilterBindOperator(EnumBindOperator.AND);
        private FilterBindOperator _innerFilterRoot;
        private readonly OrderingSet _ordering = new OrderingSet();

        /// <summary>
        /// Creates an empty view filter; parameter pairs are tested in the given sub-query.
        /// </summary>
        public ViewFilter(string paramsSubQuery)
        {
            _paramFilterRoot.PairedSubQuery = paramsSubQuery;
        }

        /// <summary>
        /// Top group of the view's filter (groups are added to its Parent, the group itself).
        /// </summary>
        public FilterRoot FilterRoot
        {
            get { return _filterRoot; }
        }

        /// <summary>
        /// Top group of the parameter filter.
        /// </summary>
        public FilterRoot ParamFilterRoot
        {
            get { return _paramFilterRoot; }
        }

        /// <summary>
        /// Top group of the inner filter; null until EnsureInnerFilterRoot.
        /// </summary>
        public FilterRoot InnerFilterRoot
        {
            get { return _innerFilterRoot; }
        }

        /// <summary>
        /// Creates the inner filter's top group when there is none.
        /// </summary>
        public void EnsureInnerFilterRoot()
        {
            if (_innerFilterRoot == null)
                _innerFilterRoot = new FilterBindOperator(EnumBindOperator.AND);
        }

        /// <summary>
        /// Ordering that replaces the collection's own when not empty.
        /// </summary>
        public OrderingSet Ordering
        {
            get { return _ordering; }
        }

        /// <summary>
        /// The view's condition, or null when it adds none.
        /// </summary>
        public string BuildSql(SqlBuildContext context)
        {
            List<string> parts = new List<string>();
            StringBuilder sb = new StringBuilder();
            if (_filterRoot.BuildSql(sb, context))
                parts.Add(sb.ToString());
            sb.Length = 0;
            if (_paramFilterRoot.BuildSql(sb, context))
                parts.Add(sb.ToString());
            sb.Length = 0;
            if (_innerFilterRoot != null && _innerFilterRoot.BuildSql(sb, context))
                parts.Add(sb.ToString());
            return parts.Count == 0 ? null : string.Join(" AND ", parts.ToArray());
        }
    }
}
