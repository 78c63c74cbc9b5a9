using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A price list of the shop (dbo.PriceList).
    /// </summary>
    public class PriceList : InShopItem
    {
    }

    /// <summary>
    /// One price of a product in a currency (dbo.Price).
    /// </summary>
    public class ProductPrice : InShopItem
    {
        public int IDPrice { get; set; }

        public int IDProduct { get; set; }

        public int IDCurrency { get; set; }

        public double Price { get; set; }
    }

    /// <summary>
    /// A set of prices; the licence restricts the currencies they may be in
    /// (see <see cref="PricesCollectionValidator"/>).
    /// </summary>
    public class PriceCollection : List<ProductPrice>
    {
    }

    /// <summary>
    /// The prices of one product.
    /// </summary>
    public class ProductPriceCollection : PriceCollection
    {
        /// <summary>
        /// Loads the prices of the product.
        /// </summary>
        public static ProductPriceCollection LoadForProduct(BusinessCore businessCore, int idProduct)
        {
            ProductPriceCollection result = new ProductPriceCollection();
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                "SELECT intIDPrice, intIDProduct, intIDCurrency, numPrice FROM dbo.Price WHERE intIDProduct = @intIDProduct ORDER BY intIDPrice",
                new SqlParameter("@intIDProduct", idProduct)))
            {
                while (r.Read())
                {
                    result.Add(new ProductPrice
                    {
                        IDPrice = BaseBusinessObject.ReadInt(r, "intIDPrice"),
                        IDProduct = BaseBusinessObject.ReadInt(r, "intIDProduct"),
                        IDCurrency = BaseBusinessObject.ReadInt(r, "intIDCurrency"),
                        Price = BaseBusinessObject.ReadDouble(r, "numPrice")
                    });
                }
            }
            return result;
        }
    }
}
