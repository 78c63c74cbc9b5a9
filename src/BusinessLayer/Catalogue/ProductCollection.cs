using System;
using System.Data.SqlClient;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A list of products read through the dynamic query (filters and orderings by the
    /// configured constraints, parameter search in dbo.ProductPropertyValue AS ppv). Deleted
    /// products are never listed; drafts only when asked for, by default in preview or server
    /// mode (the shop's pages run in server mode and list drafts only in preview mode).
    /// </summary>
    public class ProductCollection : BasicCollection
    {
        private const string paramsSubQuery = "SELECT 1 FROM dbo.ProductPropertyValue AS ppv WHERE ppv.intIDProduct = Product.intIDProduct";

        public ProductCollection(BusinessCore businessCore, string name)
            : this(businessCore, name, businessCore.PreviewMode || businessCore.ServerMode)
        {
        }

        public ProductCollection(BusinessCore businessCore, string name, bool withDrafts)
            : base(businessCore, name, Product.SelectColumns, Product.FromSql, paramsSubQuery)
        {
            DynamicSql.BaseCondition = withDrafts
                ? "ISObject.bitIsDeleted = 0"
                : "ISObject.bitIsDeleted = 0 AND ISObject.bitIsDraft = 0";
        }

        protected override IInShopItem CreateItem(SqlDataReader reader)
        {
            return new Product(BusinessCore, reader);
        }
    }
}
