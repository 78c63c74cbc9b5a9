/*
 * Builds product feed files for the search engines. FeedCatalog.Load reads every product whose
 * object is not deleted into FeedProduct records, with its manufacturer, listing flags, a category
 * path and parameters. FeedContext carries what differs per domain: the base address, currency,
 * price lookup, settings, and the cancel and progress callbacks. FeedWriter.Write filters the
 * catalogue for one feed with isListed and writes each kept product as a SHOPITEM or as a Google
 * item. Write only reads the catalogue, so one loaded catalogue can serve several feeds and
 * domains.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    /// <summary>
    /// The products of the shop as the feeds need them (not deleted products with their
    /// manufacturer, listing flags, category path and parameters), read once per export.
    /// </summary>
    internal sealed class FeedCatalog
    {
        /// <summary>
        /// Filled in product id order by the first query. Write walks this list, so feeds list
        /// products in that order, and progress counts against its size.
        /// </summary>
        internal readonly List<FeedProduct> Products = new List<FeedProduct>();

        internal static FeedCatalog Load(BusinessCore businessCore)
        {
            FeedCatalog catalog = new FeedCatalog();
            var db = businessCore.DBEngineMod;
            // Points at the same FeedProduct objects as Products, so the category and parameter
            // queries below fill the records in place. Rows for ids not loaded here, such as
            // products of deleted objects, find no entry and are skipped.
            Dictionary<int, FeedProduct> byID = new Dictionary<int, FeedProduct>();

            // Nullable columns fall back to empty text, zero or false. intProtectedFiles counts
            // protected references of type 0, and any count above zero marks the product as
            // electronic, which can make it available with no stock.
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT p.intIDProduct, p.strCode, p.strName, p.numAmountInStore, p.bitForbidden, o.bitIsDraft, m.strName AS strManufacturer, " +
                "p.bitXmlForbidden, p.bitHidden, p.bitSaleForbidden, " +
                // electronic goods: a product with a protected file (downloaded by its buyers)
                "(SELECT COUNT(*) FROM dbo.URLReference AS u WHERE u.intIDISObject = p.intIDISObject AND u.bitProtected = 1 AND u.intReferenceType = 0) AS intProtectedFiles " +
                "FROM dbo.Product AS p INNER JOIN dbo.ISObject AS o ON o.intIDISObject = p.intIDISObject " +
                "LEFT JOIN dbo.Manufacturer AS m ON m.intIDManufacturer = p.intIDManufacturer " +
                "WHERE o.bitIsDeleted = 0 ORDER BY p.intIDProduct"))
            {
                while (r.Read())
                {
                    FeedProduct product = new FeedProduct
                    {
                        IDProduct = Convert.ToInt32(r.GetValue(0)),
                        Code = r.IsDBNull(1) ? string.Empty : Convert.ToString(r.GetValue(1)),
                        Name = r.IsDBNull(2) ? string.Empty : Convert.ToString(r.GetValue(2)),
                        AmountInStore = r.IsDBNull(3) ? 0 : Convert.ToDouble(r.GetValue(3), CultureInfo.InvariantCulture),
                        Forbidden = !r.IsDBNull(4) && Convert.ToBoolean(r.GetValue(4)),
                        Draft = !r.IsDBNull(5) && Convert.ToBoolean(r.GetValue(5)),
                        Manufacturer = r.IsDBNull(6) ? string.Empty : Convert.ToString(r.GetValue(6)),
                        XmlForbidden = Convert.ToBoolean(r.GetValue(7)),
                        Hidden = Convert.ToBoolean(r.GetValue(8)),
                        SaleForbidden = Convert.ToBoolean(r.GetValue(9)),
                        Electronic = Convert.ToInt32(r.GetValue(10)) > 0
                    };
                    catalog.Products.Add(product);
                    byID[product.IDProduct] = product;
                }
            }

            // category path of each product: its first category with the parents above it
            Dictionary<int, KeyValuePair<int?, string>> levels = new Dictionary<int, KeyValuePair<int?, string>>();
            // Every level is kept in memory by id, with its parent id (null for the root) and its
            // name, so paths are built without a query per product.
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDLevel, intIDParentLevel, strName FROM dbo.Level"))
            {
                while (r.Read())
                    levels[Convert.ToInt32(r.GetValue(0))] = new KeyValuePair<int?, string>(
                        r.IsDBNull(1) ? (int?)null : Convert.ToInt32(r.GetValue(1)), Convert.ToString(r.GetValue(2)));
            }
            // Rows are ordered by product and then level id, and only a product whose CategoryPath
            // is still null takes one. Each product therefore gets the path of its category with
            // the lowest id. A product with no row keeps a null path and gets no category element.
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDProduct, intIDLevel FROM dbo.Inlevels ORDER BY intIDProduct, intIDLevel"))
            {
                while (r.Read())
                {
                    FeedProduct product;
                    if (byID.TryGetValue(Convert.ToInt32(r.GetValue(0)), out product) && product.CategoryPath == null)
                        product.CategoryPath = categoryPath(levels, Convert.ToInt32(r.GetValue(1)));
                }
            }

            // Parameters are appended per product in property-name order. A row with a null text
            // value is skipped, so that property gives no PARAM.
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT v.intIDProduct, pr.strName, v.strTextValue FROM dbo.ProductPropertyValue AS v " +
                "INNER JOIN dbo.Property AS pr ON pr.intIDProperty = v.intIDProperty ORDER BY v.intIDProduct, pr.strName"))
            {
                while (r.Read())
                {
                    FeedProduct product;
                    if (byID.TryGetValue(Convert.ToInt32(r.GetValue(0)), out product) && !r.IsDBNull(2))
                        product.Parameters.Add(new KeyValuePair<string, string>(Convert.ToString(r.GetValue(1)), Convert.ToString(r.GetValue(2))));
                }
            }
            return catalog;
        }

        /// <summary>
        /// Walks up from the given level, inserting each name at the front. It stops at a level
        /// without a parent (the root, which is not added), at an id missing from levels, or after
        /// 20 names, which ends the loop even if parents form a cycle. Example: level 5 "Phones"
        /// under 3 "Electronics" under root 1 gives "Electronics | Phones"; a level directly under
        /// the root gives "Electronics" alone, and the root itself gives an empty string.
        /// </summary>
        private static string categoryPath(Dictionary<int, KeyValuePair<int?, string>> levels, int idLevel)
        {
            List<string> names = new List<string>();
            int? id = idLevel;
            // the root (a category without a parent) is the shop itself and is left out
            while (id.HasValue && levels.ContainsKey(id.Value) && names.Count < 20)
            {
                KeyValuePair<int?, string> level = levels[id.Value];
                if (!level.Key.HasValue)
                    break;
                names.Insert(0, level.Value);
                id = level.Key;
            }
            return string.Join(" | ", names.ToArray());
        }

        /// <summary>
        /// The currency of a domain: its start condition "Currency" (code) or "CurrID", else
        /// the shop's default currency.
        /// </summary>
        internal static Currency CurrencyForDomain(BusinessCore businessCore, InShopModuleParametersTable conditions)
        {
            // Tried in order: the Currency code, then the numeric CurrID, then the default
            // currency. A null table, a blank or unresolved code, a non-numeric CurrID, or an id
            // for which GetCurrency gives null each fall through to the next step.
            if (conditions != null)
            {
                string code = Convert.ToString(conditions["Currency"]);
                Currency byCode = string.IsNullOrEmpty(code) ? null : businessCore.GetCurrency(code.Trim());
                if (byCode != null)
                    return byCode;
                int id;
                Currency byID = int.TryParse(Convert.ToString(conditions["CurrID"]), out id) ? businessCore.GetCurrency(id) : null;
                if (byID != null)
                    return byID;
            }
            return businessCore.PriceModule.DefaultCurrency;
        }
    }

    /// <summary>
    /// One product row as read by FeedCatalog.Load. CategoryPath stays null until the category
    /// query sets it, and Parameters holds name/value pairs in the order read.
    /// </summary>
    internal sealed class FeedProduct
    {
        internal int IDProduct;
        internal string Code;
        internal string Name;
        internal double AmountInStore;
        internal bool Forbidden;
        internal bool Draft;
        internal string Manufacturer;
        internal string CategoryPath;
        internal bool XmlForbidden;
        internal bool Hidden;
        internal bool SaleForbidden;
        internal bool Electronic;
        internal readonly List<KeyValuePair<string, string>> Parameters = new List<KeyValuePair<string, string>>();
    }

    /// <summary>
    /// What one feed file is written for: domain, its web address (protocol and domain),
    /// currency, the shop's prices, friendly addresses, feed and electronic goods settings and
    /// the cancel/progress hooks of the run.
    /// </summary>
    internal sealed class FeedContext
    {
        internal string Domain;
        internal string BaseUrl;
        internal Currency Currency;
        /// <summary>
        /// Gives null when the product has no price; Write then skips the product unless the feed
        /// shows products without a price.
        /// </summary>
        internal Func<FeedProduct, double?> Price;
        internal IFriendlyFilterTranslator Translator;
        internal XmlFeedSettings Settings;
        internal ElectronicGoodsSetting ElectronicGoods;
        /// <summary>
        /// Polled by Write once every 50 products, just before Progress is called.
        /// </summary>
        internal Func<bool> Cancelled;
        internal Action<long, long> Progress;

        /// <summary>
        /// Link of the product detail on the domain: its friendly address, else the page's action.
        /// </summary>
        internal string ProductUrl(FeedProduct product)
        {
            string id = product.IDProduct.ToString(CultureInfo.InvariantCulture);
            // Key lookup ignores case.
            System.Collections.Hashtable parameters = new System.Collections.Hashtable(StringComparer.OrdinalIgnoreCase) { { "IDProduct", id } };
            string friendly = Translator != null ? Translator.Translate("DoViewProductDetail", parameters) : null;
            // Without a friendly address the plain action link is used, e.g. BaseUrl +
            // "/?action=DoViewProductDetail&IDProduct=42".
            return BaseUrl + (friendly ?? "/?action=DoViewProductDetail&IDProduct=" + id);
        }

        /// <summary>
        /// True when the product can be delivered at once: in store, or electronic goods while
        /// the shop sells them.
        /// </summary>
        internal bool Available(FeedProduct product)
        {
            // Any stock above zero counts. Zero or negative stock counts only for electronic
            // goods, and only while ElectronicGoodsEnabled is set.
            return product.AmountInStore > 0 || (product.Electronic && ElectronicGoods != null && ElectronicGoods.ElectronicGoodsEnabled);
        }
    }

    /// <summary>
    /// Writes one feed file in the format of the feed (heureka, zbozi, google).
    /// </summary>
    internal static class FeedWriter
    {
        private const string ZboziNamespace = "http://www.zbozi.cz/ns/offer/1.0";
        private const string GoogleNamespace = "http://base.google.com/ns/1.0";

        /// <summary>
        /// Writes the products the feed lists to the file (through a temporary file) and returns
        /// how many were written. Throws OperationCanceledException when the run is stopped.
        /// </summary>
        internal static int Write(string fileName, SettingItem feed, FeedCatalog catalog, FeedContext context)
        {
            string directory = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // The XML goes to fileName.tmp first and replaces the target only after the writer is
            // disposed. If writing throws, including on cancel, the target file is not touched.
            string temp = fileName + ".tmp";
            int count = 0;

            // UTF-8 without a byte order mark, indented.
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (XmlWriter w = XmlWriter.Create(temp, settings))
            {
                // Matched against FeedFormats.Google and FeedFormats.Zbozi after trimming and
                // lowering. Any other value, including null, gets the plain SHOP root with no
                // namespace.
                string type = (feed.Type ?? string.Empty).Trim().ToLowerInvariant();
                w.WriteStartDocument();
                if (type == FeedFormats.Google)
                {
                    // The Google form is an RSS 2.0 document whose channel has a title, link and
                    // description before the items. The description falls back to the feed name
                    // when it is empty.
                    w.WriteStartElement("rss");
                    w.WriteAttributeString("version", "2.0");
                    w.WriteAttributeString("xmlns", "g", null, GoogleNamespace);
                    w.WriteStartElement("channel");
                    w.WriteElementString("title", context.Domain);
                    w.WriteElementString("link", context.BaseUrl + "/");
                    w.WriteElementString("description", string.IsNullOrEmpty(feed.Description) ? feed.Name : feed.Description);
                }
                else if (type == FeedFormats.Zbozi)
                    w.WriteStartElement("SHOP", ZboziNamespace);
                else
                    w.WriteStartElement("SHOP");

                int total = catalog.Products.Count;
                int done = 0;
                foreach (FeedProduct product in catalog.Products)
                {
                    // Checks before each block of 50 products. done is 0, 50, 100... when tested
                    // and 1, 51, 101... when reported, so the first report happens before any
                    // product is written.
                    if ((done++ % 50) == 0)
                    {
                        if (context.Cancelled != null && context.Cancelled())
                            throw new OperationCanceledException("The export was stopped.");
                        if (context.Progress != null)
                            context.Progress(done, total);
                    }
                    if (!isListed(feed, product))
                        continue;
                    // The price is asked only for listed products. DefShowWithNullPrice must be
                    // exactly true to keep a product without a price; null counts as false.
                    double? price = context.Price(product);
                    if (!price.HasValue && feed.DefShowWithNullPrice != true)
                        continue;

                    if (type == FeedFormats.Google)
                        writeGoogleItem(w, product, price, context);
                    else
                        writeShopItem(w, product, price, context, type == FeedFormats.Zbozi ? ZboziNamespace : null, feed);
                    // Counts products written, not products walked.
                    count++;
                }

                // The Google form closes channel here and rss on the next line; the SHOP forms
                // close only their root.
                if (type == FeedFormats.Google)
                    w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndDocument();
            }

            // File.Move does not overwrite an existing target, so the old feed is deleted first.
            if (File.Exists(fileName))
                File.Delete(fileName);
            File.Move(temp, fileName);
            return count;
        }

        /// <summary>
        /// Each flag hides the product unless the feed shows that kind. ShowForbidden and
        /// ShowXmlForbidden are plain bools, but the Def* settings must be exactly true, so null
        /// hides. DefShowOnlyInStore drops zero and negative stock. MinAmountInStore of
        /// int.MinValue means no minimum; with a minimum of 2, a product with 1.5 in store is left
        /// out.
        /// </summary>
        private static bool isListed(SettingItem feed, FeedProduct product)
        {
            if (product.Forbidden && !feed.ShowForbidden)
                return false;
            if (product.XmlForbidden && !feed.ShowXmlForbidden)
                return false;
            if (product.Hidden && feed.DefShowHidden != true)
                return false;
            if (product.SaleForbidden && feed.DefShowSaleForbidden != true)
                return false;
            if (product.Draft && feed.DefShowPreparing != true)
                return false;
            if (feed.DefShowOnlyInStore == true && product.AmountInStore <= 0)
                return false;
            if (feed.MinAmountInStore != int.MinValue && product.AmountInStore < feed.MinAmountInStore)
                return false;
            return true;
        }

        private static void writeShopItem(XmlWriter w, FeedProduct product, double? price, FeedContext context, string ns, SettingItem feed)
        {
            w.WriteStartElement("SHOPITEM", ns);
            // The code, or the numeric id when the code is empty. A product 42 with no code gets
            // ITEM_ID 42 and no PRODUCTNO.
            w.WriteElementString("ITEM_ID", ns, string.IsNullOrEmpty(product.Code) ? product.IDProduct.ToString(CultureInfo.InvariantCulture) : product.Code);
            w.WriteElementString("PRODUCTNAME", ns, product.Name);
            w.WriteElementString("PRODUCT", ns, product.Name);
            w.WriteElementString("URL", ns, context.ProductUrl(product));
            if (price.HasValue)
                w.WriteElementString("PRICE_VAT", ns, price.Value.ToString("0.##", CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(product.Manufacturer))
                w.WriteElementString("MANUFACTURER", ns, product.Manufacturer);
            if (!string.IsNullOrEmpty(product.CategoryPath))
                w.WriteElementString("CATEGORYTEXT", ns, product.CategoryPath);
            if (!string.IsNullOrEmpty(product.Code))
                w.WriteElementString("PRODUCTNO", ns, product.Code);
            // 0 = deliverable now; other products carry no date
            if (context.Available(product))
                w.WriteElementString("DELIVERY_DATE", ns, "0");

            // ns is non-null only for the Zbozi type. Parameters are written for every other SHOP
            // type, but for Zbozi only when ZboziczParametersEnabled is set.
            bool zbozi = ns != null;
            if (!zbozi || context.Settings.ZboziczParametersEnabled)
            {
                foreach (KeyValuePair<string, string> parameter in product.Parameters)
                {
                    w.WriteStartElement("PARAM", ns);
                    w.WriteElementString("PARAM_NAME", ns, parameter.Key);
                    w.WriteElementString("VAL", ns, parameter.Value);
                    w.WriteEndElement();
                }
            }
            if (zbozi)
            {
                if (context.Settings.ZboziczDeliveriesEnabled)
                {
                    // One DELIVERY per entry of the mapping for this feed's name, with the price
                    // in the same "0.##" form.
                    foreach (KeyValuePair<string, double> delivery in context.Settings.GetDeliveryMapping(feed.Name))
                    {
                        w.WriteStartElement("DELIVERY", ns);
                        w.WriteElementString("DELIVERY_ID", ns, delivery.Key);
                        w.WriteElementString("DELIVERY_PRICE", ns, delivery.Value.ToString("0.##", CultureInfo.InvariantCulture));
                        w.WriteEndElement();
                    }
                }
                // MAX_CPC is written only when the pay-click setting reads as yes and a value is
                // set. VISIBILITY is written whenever its setting is not empty, as 1 for a yes
                // value and 0 otherwise.
                string payClick = context.Settings.ZboziczPayClickEnabled;
                if (isYes(payClick) && !string.IsNullOrEmpty(context.Settings.ZboziczPayClickValue))
                    w.WriteElementString("MAX_CPC", ns, context.Settings.ZboziczPayClickValue.Trim());
                string showOnFirmy = context.Settings.ZboziczShowOnFirmyCz;
                if (!string.IsNullOrEmpty(showOnFirmy))
                    w.WriteElementString("VISIBILITY", ns, isYes(showOnFirmy) ? "1" : "0");
            }
            w.WriteEndElement();
        }

        private static void writeGoogleItem(XmlWriter w, FeedProduct product, double? price, FeedContext context)
        {
            w.WriteStartElement("item");
            // Only id, price, availability, condition, brand and product_type carry the g
            // namespace; title and link are plain RSS elements.
            w.WriteElementString("id", GoogleNamespace, string.IsNullOrEmpty(product.Code) ? product.IDProduct.ToString(CultureInfo.InvariantCulture) : product.Code);
            w.WriteElementString("title", product.Name);
            w.WriteElementString("link", context.ProductUrl(product));
            // Two decimals and the currency code: 1299.5 in EUR gives "1299.50 EUR". Left out when
            // the context has no currency.
            if (price.HasValue && context.Currency != null)
                w.WriteElementString("price", GoogleNamespace, price.Value.ToString("0.00", CultureInfo.InvariantCulture) + " " + context.Currency.Code);
            w.WriteElementString("availability", GoogleNamespace, context.Available(product) ? "in stock" : "out of stock");
            w.WriteElementString("condition", GoogleNamespace, "new");
            if (!string.IsNullOrEmpty(product.Manufacturer))
                w.WriteElementString("brand", GoogleNamespace, product.Manufacturer);
            if (!string.IsNullOrEmpty(product.CategoryPath))
                w.WriteElementString("product_type", GoogleNamespace, product.CategoryPath.Replace(" | ", " > "));
            w.WriteEndElement();
        }

        /// <summary>
        /// Accepts true, 1, yes and ano in any case and with surrounding spaces. Null, empty and
        /// everything else are no.
        /// </summary>
        private static bool isYes(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;
            string v = value.Trim().ToLowerInvariant();
            return v == "true" || v == "1" || v == "yes" || v == "ano";
        }
    }
}
