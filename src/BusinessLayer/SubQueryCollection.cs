using Quaretix.InShop.BusinessLayer.DynSql;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A query of one column (usually ids) that another query uses as a sub-query
    /// ("field IN (SELECT ...)"), with its own filter and parameter filter.
    /// </summary>
    public class SubQueryCollection
    {
        /// <summary>
        /// The query.
        /// </summary>
        public DynamicSql DynamicSql { get; private set; }
    }
}
