using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.InShopModuleInterface;
using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.Misc.Exceptions;
using SM = Quaretix.InShop.ShopManager.ShopManager;

namespace Quaretix.InShop.Modules.Modules.Frontend
{
    /// <summary>
    /// The shop's front-end module: the tags the shop manager, the parser and the layout
    /// templates call by name (values, variables, configuration, cart data, the catalogue
    /// collections) and the visitor actions (level, language, currency, product detail, cart,
    /// admin login, registration, error page). Named in the configuration (Shop.Modules / Modules) as
    /// "Quaretix.InShop.Modules.Modules.Frontend.FrontendModule".
    /// </summary>
    public partial class FrontendModule : IInShopModule
    {
        /// <summary>Page identifiers of the layout (dbo.LAY_Layout) the actions lead to.</summary>
        public const string PageProductList = "productlist";
        public const string PageProductDetail = "productdetail";
        public const string PageCart = "cart";
        public const string PageWelcome = "welcome";
        public const string PageStatic = "staticpage";
        public const string PageAdminLogin = "adminlogin";

        /// <summary>The shop page the search and its list's links go to (ShopManager.GetOrderingFormData).</summary>
        public const string ShopScript = "~/scripts/shop.aspx";

        private InShopModuleInfrastructure _infrastructure;
        private FrontendCart _cart;

        public void Init(InShopModuleInfrastructure infrastructure, IInShopModuleRegistrar registrar)
        {
            _infrastructure = infrastructure;

            // tags the shop manager, the page and the parser call by name
            registrar.RegisterTag(new FrontendTag("GetValue", getValue));
            registrar.RegisterTag(new FrontendTag("Config", getConfig));
            registrar.RegisterTag(new FrontendTag("GetVarValue", p => ResolveVariable(p.GetValue("Name", typeof(string), null) as string)));
            registrar.RegisterTag(new FrontendTag("GetTemplateParameter", getTemplateParameter));
            registrar.RegisterTag(new FrontendTag("getstaticurl", getStaticUrl));
            registrar.RegisterTag(new FrontendTag("GetProductListProperty", getProductListProperty));
            registrar.RegisterTag(new FrontendTag("GetFriendlyFilterTranslator", p => new FriendlyFilterTranslator(Shop)));
            registrar.RegisterTag(new FrontendTag("ErrorMessages", getErrorMessages));
            registrar.RegisterTag(new FrontendTag("IsEETActive", p => Shop.GetConfigValue("EET", "Enabled", false)));
            registrar.RegisterTag(new FrontendTag("GetCart", getCart));
            registrar.RegisterTag(new FrontendTag("SetCartData", setCartData));
            registrar.RegisterTag(new FrontendTag("SetCartDataSet", setCartDataSet));
            registrar.RegisterTag(new FrontendTag("SaveUpdatedCart", p => Cart.SaveUpdated()));

            // collections of the layout templates
            registrar.RegisterTag(new FrontendCollectionTag("Languages", getLanguages));
            registrar.RegisterTag(new FrontendCollectionTag("Currencies", getCurrencies));
            registrar.RegisterTag(new FrontendCollectionTag("LevelTree", getLevelTree));
            registrar.RegisterTag(new FrontendCollectionTag("ProductList", getProductList));
            registrar.RegisterTag(new FrontendCollectionTag("SelectedProduct", getSelectedProduct));
            registrar.RegisterTag(new FrontendCollectionTag("CartItems", p => new ItemListCollection(Cart.Items.ConvertAll(i => (IInShopItem)i))));

            // visitor actions
            registrar.RegisterActionProcessor(new FrontendAction("DoChangeLevel", doChangeLevel));
            registrar.RegisterActionProcessor(new FrontendAction("DoSearch", doSearch));
            registrar.RegisterActionProcessor(new FrontendAction("DoChangeLanguage", doChangeLanguage));
            registrar.RegisterActionProcessor(new FrontendAction("DoChangeCurrency", doChangeCurrency));
            registrar.RegisterActionProcessor(new FrontendAction("DoViewProductDetail", doViewProductDetail));
            registrar.RegisterActionProcessor(new FrontendAction("DoLoginAsAdmin", doLoginAsAdmin));
            registrar.RegisterActionProcessor(new FrontendAction("AdminLogin", adminLogin));
            registrar.RegisterActionProcessor(new FrontendAction("RefreshCartContentTag", refreshCartContent));
            registrar.RegisterActionProcessor(new FrontendAction("ShowCart", p => new InShopModuleActionProcessorResult(true, PageCart)));
            registrar.RegisterActionProcessor(new FrontendAction("ShowPage", showPage));
            registrar.RegisterActionProcessor(new FrontendAction("ShowError", showError));
            registrar.RegisterActionProcessor(new FrontendAction("DoAddToCart", doAddToCart));
            registrar.RegisterActionProcessor(new FrontendAction("DoRemoveFromCart", doRemoveFromCart));
            registrar.RegisterActionProcessor(new FrontendAction("DoCreateAccount", doCreateAccount));
        }

        private SM Shop
        {
            get { return (SM)_infrastructure.BaseShopManager; }
        }

        private BusinessCore Core
        {
            get { return Shop.BusinessCore; }
        }

        private FrontendCart Cart
        {
            get
            {
                // a shared cart (?share_id) changes the cart's session during the request
                string sessionID = Shop.MainCartSessionID;
                if (_cart == null || _cart.SessionID != sessionID)
                    _cart = new FrontendCart(Core, sessionID);
                return _cart;
            }
        }

        #region Values and variables

        private object getValue(InShopModuleParametersTable p)
        {
            if (p.ContainsKey("Expression"))
                return p["Expression"];
            string propertyName = p.GetValue("PropertyName", typeof(string), null) as string;
            return string.IsNullOrEmpty(propertyName) ? null : ResolveVariable(propertyName);
        }

        /// <summary>
        /// Value of "Section.Property" of the layout configuration; null when not configured.
        /// The section "Texts" gives the layout's text of that ID in the visitor's language.
        /// </summary>
        private object getConfig(InShopModuleParametersTable p)
        {
            string config = p.GetValue("config", typeof(string), null) as string;
            if (string.IsNullOrEmpty(config))
                return null;
            int dot = config.IndexOf('.');
            if (dot <= 0 || dot == config.Length - 1)
                return null;
            if (string.Equals(config.Substring(0, dot), "Texts", StringComparison.OrdinalIgnoreCase))
                return Shop.GetTextValue(config.Substring(dot + 1));
            return Shop.GetConfigValue(config.Substring(0, dot), config.Substring(dot + 1));
        }

        /// <summary>
        /// A variable of the templates: a value of the current item of the innermost open
        /// collection, else a property of the shop manager; "A.B" reads B of the value of A.
        /// </summary>
        public object ResolveVariable(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            string[] parts = name.Split('.');
            object value = null;
            IInShopCollection collection = Shop.ActualCollection;
            if (collection != null && !collection.Eof())
            {
                IInShopItem item = collection.CurrentItem();
                if (item != null)
                    value = readItemValue(item, parts[0]);
            }
            if (value == null)
                value = InShopItem.ReadProperty(Shop, parts[0]);
            for (int i = 1; i < parts.Length && value != null; i++)
            {
                IInShopItem item = value as IInShopItem;
                value = item != null ? readItemValue(item, parts[i]) : InShopItem.ReadProperty(value, parts[i]);
            }
            return value;
        }

        private object readItemValue(IInShopItem item, string name)
        {
            // a draft on the page (listed in preview mode only) marks it as showing unpublished data
            if (item is Product && ((Product)item).IsDraft)
                Shop.SaveDataToPageCache("IsDraftProductUsed", true);
            object value = item.GetValue(name);
            if (value != null)
                return value;
            SelectedProduct selected = item as SelectedProduct;
            Product product = selected != null ? selected.Product : item as Product;
            if (product != null)
            {
                if (selected != null)
                    value = product.GetValue(name);
                if (value == null && string.Equals(name, "Price", StringComparison.OrdinalIgnoreCase))
                {
                    // with the price log asked for (?pricelog=1) the steps go to the page's log
                    System.Text.StringBuilder log = Shop.ShowPriceLog ? new System.Text.StringBuilder() : null;
                    double? price = FrontendPrices.GetPrice(Core, product, log);
                    value = price.HasValue ? FrontendPrices.Format(price.Value) : null;
                    if (log != null)
                        Shop.SaveDataToPageCache("PriceCalcLog", Shop.LoadDataFromPageCache("PriceCalcLog") as string + log);
                }
            }
            return value;
        }

        /// <summary>A parameter of the request (query string or form) the page was made for.</summary>
        private object getTemplateParameter(InShopModuleParametersTable p)
        {
            string name = p.GetValue("Parameter", typeof(string), null) as string;
            InShopModuleParametersTable request = Shop.LoadDataFromPageCache("parameters") as InShopModuleParametersTable;
            if (string.IsNullOrEmpty(name) || request == null || !request.ContainsKey(name))
                return null;
            return request[name];
        }

        private object getStaticUrl(InShopModuleParametersTable p)
        {
            string url = p.GetValue("url", typeof(string), null) as string;
            if (string.IsNullOrEmpty(url))
                return url;
            return UrlPath.MakeVirtualPathAppAbsolute(url.Replace('\\', '/'));
        }

        private object getErrorMessages(InShopModuleParametersTable p)
        {
            List<string> messages = new List<string>();
            ErrorList errors = Shop.ErrorList;
            if (errors != null && errors.Count > 0)
            {
                Error first = errors.GetFirstError();
                Error last = errors.GetLastError();
                if (first != null)
                    addErrorMessage(messages, first);
                if (last != null && !ReferenceEquals(last, first))
                    addErrorMessage(messages, last);
            }
            if (messages.Count == 0 && Shop.SystemMessage != null)
            {
                // a message code shows its text in the visitor's language, {0} the action's msgConst
                string message = Convert.ToString(Shop.SystemMessage);
                string text = Shop.GetTextValue(message);
                messages.Add(string.IsNullOrEmpty(text) ? message : text.Replace("{0}", Convert.ToString(Shop.SystemMessageConsts["msgconst"])));
            }
            return string.Join("\n", messages);
        }

        private static void addErrorMessage(List<string> messages, Error error)
        {
            string text = !string.IsNullOrEmpty(error.UserMessage) ? error.UserMessage
                : (error.LastException != null ? error.LastException.Message : null);
            if (!string.IsNullOrEmpty(text) && !messages.Contains(text))
                messages.Add(text);
        }

        #endregion

        #region Catalogue

        /// <summary>
        /// URL of the product list of the actual level: "pageurl" (page "pageindex") or
        /// "orderingurl" (the listing with the ordering "Ordering", direction "OrderType" =
        /// true for descending), made from ShopManager.GetOrderingFormData.
        /// </summary>
        private object getProductListProperty(InShopModuleParametersTable p)
        {
            string property = (p.GetValue("Property", typeof(string), string.Empty) as string ?? string.Empty).ToLowerInvariant();
            switch (property)
            {
                case "pageurl":
                    {
                        int pageIndex = p.GetInt("pageindex", 1);
                        if (Shop.IsTextSearch || Shop.IsParamSearch())
                            return UrlPath.MakeVirtualPathAppAbsolute(ShopScript) + "?action=dosearch" + Shop.GetBasicSearchQueryForListingAsString(false, false)
                                + "&PageIdx=" + pageIndex.ToString(CultureInfo.InvariantCulture);
                        return ListUrl(Shop.ActualLevelID, pageIndex);
                    }
                case "orderingurl":
                    {
                        Dictionary<string, string> query;
                        string url = Shop.GetOrderingFormData(false, out query);
                        query["ordering"] = p.GetValue("Ordering", typeof(string), string.Empty) as string;
                        query["ordertype"] = p.GetBool("OrderType", false) ? "true" : "false";
                        query.Remove("PageIdx");
                        return UrlPath.MakeVirtualPathAppAbsolute(UrlPath.RemoveParameters(url)) + "?" + UrlPath.CreateQSFromDictionary(query);
                    }
                default:
                    return null;
            }
        }

        /// <summary>The address of a page of the level's product list.</summary>
        public static string ListUrl(int idLevel, int pageIndex)
        {
            return UrlPath.MakeVirtualPathAppAbsolute("~/") + "?action=DoChangeLevel&Level=" + idLevel.ToString(CultureInfo.InvariantCulture)
                + "&PageIdx=" + pageIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The products of the actual level and its sub-levels; paged by
        /// ShopManager.ProcessCollectionTag.
        /// </summary>
        private IInShopCollection getProductList(InShopModuleParametersTable p)
        {
            int idLevel = Shop.ActualLevelID;
            if (idLevel <= 0)
            {
                Level root = Shop.GetLevelRoot();
                idLevel = root != null ? root.IDLevel : 0;
            }
            ProductCollection products = productList(idLevel);
            Shop.ProductListLevelID = idLevel;
            return products;
        }

        /// <summary>
        /// The products of the level and its sub-levels (drafts in preview mode only) with the
        /// shop manager's filters and ordering (ApplyAllFilters), the search's constraints
        /// (ApplySearchFilters) and its parameter constraints (ApplyParamSearch).
        /// </summary>
        private ProductCollection productList(int idLevel)
        {
            ProductCollection products = new ProductCollection(Core, "ProductList", Core.PreviewMode);
            products.setFilterConditionIn("InLevelID", FrontendLevels.Load(Core).GetSubtreeIDs(idLevel));
            Shop.ApplyAllFilters(products, true, true, true, false, true);
            Shop.ApplySearchFilters(products, true, false, null, null);
            Shop.ApplyParamSearch(products);
            Shop.OverrideCacheOnProductsCollection(idLevel, false, products);
            return products;
        }

        private IInShopCollection getSelectedProduct(InShopModuleParametersTable p)
        {
            List<IInShopItem> items = new List<IInShopItem>();
            SelectedProduct selected = Shop.ActualSelectedProduct;
            if (selected != null && selected.Product != null)
                items.Add(selected.Product);
            return new ItemListCollection(items);
        }

        /// <summary>
        /// The level tree for navigation: the levels under the root, with the sub-levels of
        /// each level on the way to the actual level.
        /// </summary>
        private IInShopCollection getLevelTree(InShopModuleParametersTable p)
        {
            FrontendLevels levels = FrontendLevels.Load(Core);
            Level root = Shop.GetLevelRoot();
            List<IInShopItem> items = new List<IInShopItem>();
            if (root != null)
            {
                HashSet<int> path = new HashSet<int>(levels.GetPathIDs(Shop.ActualLevelID));
                addLevels(levels, root.IDLevel, 0, path, items);
            }
            return new ItemListCollection(items);
        }

        private void addLevels(FrontendLevels levels, int idParent, int depth, HashSet<int> path, List<IInShopItem> items)
        {
            foreach (int id in levels.GetChildIDs(idParent))
            {
                Level level = Core.GetLevel(id, false);
                if (level == null)
                    continue;
                items.Add(new LevelTreeItem(level, depth, id == Shop.ActualLevelID));
                if (path.Contains(id))
                    addLevels(levels, id, depth + 1, path, items);
            }
        }

        #endregion

        #region Languages and currencies

        private IInShopCollection getLanguages(InShopModuleParametersTable p)
        {
            List<IInShopItem> items = new List<IInShopItem>();
            Profile profile = Core.ActiveProfile as Profile;
            if (profile != null && profile.ProfileLanguages.Count > 0)
            {
                foreach (ProfileLanguage pl in profile.ProfileLanguages)
                    items.Add(pl.Language);
            }
            else
            {
                List<int> ids = new List<int>();
                using (SqlDataReader r = Core.DBEngineMod.ExecuteReader(CommandType.Text, "SELECT intIDLanguage FROM dbo.Language ORDER BY intOrder, intIDLanguage"))
                {
                    while (r.Read())
                        ids.Add(Convert.ToInt32(r.GetValue(0)));
                }
                foreach (int id in ids)
                    items.Add(Core.GetLanguage(id));
            }
            return new ItemListCollection(items);
        }

        private IInShopCollection getCurrencies(InShopModuleParametersTable p)
        {
            List<IInShopItem> items = new List<IInShopItem>();
            Profile profile = Core.ActiveProfile as Profile;
            foreach (Currency currency in Core.PriceModule.Currencies)
            {
                if (profile == null || profile.IsCurrencyEnabled(currency))
                    items.Add(currency);
            }
            return new ItemListCollection(items);
        }

        #endregion

        #region Cart data

        private object getCart(InShopModuleParametersTable p)
        {
            string property = p.GetValue("Property", typeof(string), string.Empty) as string ?? string.Empty;
            if (property.StartsWith("Data-", StringComparison.OrdinalIgnoreCase))
            {
                string value;
                return Cart.GetData(string.Empty).TryGetValue(property.Substring(5), out value) ? value : null;
            }
            if (property.StartsWith("dataset-", StringComparison.OrdinalIgnoreCase))
                return Cart.GetData(dataSetPrefix(property.Substring(8)));

            switch (property.ToLowerInvariant())
            {
                case "itemscount":
                    return Cart.ItemsCount.ToString("0.##", CultureInfo.InvariantCulture);
                case "totalprice":
                    return FrontendPrices.Format(Cart.TotalPrice);
                case "currency":
                    Currency currency = FrontendPrices.ActiveCurrency(Core);
                    return currency != null ? currency.Code : null;
                case "idcart":
                    return Cart.IDCart;
                default:
                    return null;
            }
        }

        private static string dataSetPrefix(string prefix)
        {
            if (!string.IsNullOrEmpty(prefix) && !prefix.EndsWith(".", StringComparison.Ordinal))
                prefix += ".";
            return prefix ?? string.Empty;
        }

        private static DateTime? validTo(InShopModuleParametersTable p)
        {
            if (p.IsDefined("validforminutes", 0))
                return DateTime.Now.AddMinutes(p.GetInt("validforminutes", 5));
            if (p.IsDefined("validfordays", 0))
            {
                int days = p.GetInt("validfordays", 0);
                if (days < 0 || days > 7305)
                    throw new ArgumentOutOfRangeException("validfordays", "Cart data are valid for 0 - 7305 days.");
                return DateTime.Now.AddDays(days);
            }
            return null;
        }

        private object setCartData(InShopModuleParametersTable p)
        {
            string name = p.GetValue("name", typeof(string), null) as string;
            object value = p.ContainsKey("value") ? p["value"] : null;
            Cart.SetData(name, value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null, validTo(p));
            return true;
        }

        private object setCartDataSet(InShopModuleParametersTable p)
        {
            string prefix = dataSetPrefix(p.GetValue("prefix", typeof(string), string.Empty) as string);
            IDictionary<string, string> data = p["data"] as IDictionary<string, string> ?? new Dictionary<string, string>();
            DateTime? valid = validTo(p);
            if (p.GetBool("clearExisting", false))
            {
                foreach (string name in Cart.GetData(prefix).Keys)
                {
                    if (!data.ContainsKey(name))
                        Cart.SetData(prefix + name, null, null);
                }
            }
            foreach (KeyValuePair<string, string> entry in data)
                Cart.SetData(prefix + entry.Key, entry.Value, valid);
            return true;
        }

        #endregion

        #region Actions

        private string actualPageIdentifier()
        {
            string page = Shop.FrontEndSession != null ? Shop.FrontEndSession["ActualPageIdentifier"] as string : null;
            return string.IsNullOrEmpty(page) ? PageWelcome : page;
        }

        /// <summary>
        /// A failed action with its message code: the ID of the message's text (dbo.LAY_Text) in
        /// the visitor's language.
        /// </summary>
        private static InShopModuleActionProcessorResult failed(string pageIdentifier, string messageCode)
        {
            InShopModuleActionProcessorResult result = new InShopModuleActionProcessorResult(false, pageIdentifier);
            result.SystemMessage = messageCode;
            result.ResultData["msgcode"] = messageCode;
            return result;
        }

        /// <summary>A failed action with its message code and the value of the message's {0}.</summary>
        private static InShopModuleActionProcessorResult failed(string pageIdentifier, string messageCode, string messageConst)
        {
            InShopModuleActionProcessorResult result = failed(pageIdentifier, messageCode);
            result.ResultData["msgConst"] = messageConst;
            return result;
        }

        /// <summary>The message code of an exception: "Msg" and the exception's type name.</summary>
        private static string messageCode(Exception exception)
        {
            return "Msg" + exception.GetType().Name;
        }

        /// <summary>
        /// A static page: the template formtemplate (e.g. info.ascx of ~/layout/pages) in the main
        /// bar of the page identifier "staticpage" (ShopManager.AssignActionResult).
        /// </summary>
        private static InShopModuleActionProcessorResult showPage(InShopModuleParametersTable p)
        {
            InShopModuleActionProcessorResult result = new InShopModuleActionProcessorResult(true, PageStatic);
            SM.AssignActionResult(result, p);
            return result;
        }

        /// <summary>
        /// The shop's error page (page identifier "error") with the message of the error the page
        /// saved in the session ("error", ShopBasePage.OnError) before it redirected here.
        /// </summary>
        private InShopModuleActionProcessorResult showError(InShopModuleParametersTable p)
        {
            Exception error = Shop.LoadDataFromSession("error") as Exception;
            return failed(SM.DEFAULT_ERROR_PAGEIDENTIFIER, error != null ? messageCode(error) : null);
        }

        /// <summary>
        /// Level (ID) becomes the actual level; "ordering" / "ordertype" (true = descending)
        /// set the ordering of the product list. Shows the product list.
        /// </summary>
        private InShopModuleActionProcessorResult doChangeLevel(InShopModuleParametersTable p)
        {
            int idLevel = p.GetInt("Level", Shop.ActualLevelID);
            if (Core.GetLevel(idLevel, false) == null)
                return failed(PageProductList, "MsgCategoryNotFound");
            Shop.SetActualLevelID(idLevel);
            // the category is listed without the last search
            Shop.SearchFilters.Clear();
            if (!setOrdering(p))
                return failed(PageProductList, "MsgUnknownOrdering");
            return new InShopModuleActionProcessorResult(true, PageProductList);
        }

        /// <summary>
        /// "ordering" / "ordertype" (true = descending) become the product list's ordering; false
        /// for an unknown ordering.
        /// </summary>
        private bool setOrdering(InShopModuleParametersTable p)
        {
            string ordering = p.GetValue("ordering", typeof(string), null) as string;
            if (string.IsNullOrEmpty(ordering))
                return true;
            string orderType = p.GetBool("ordertype", false) ? "true" : "false";
            if (Core.Config.GetConstraint(ordering) == null)
                return false;
            // merged into the applied ordering: first the constraint, then the direction
            Shop.SetOrderingConstraint(ordering);
            Shop.SetOrderingType(orderType);
            Hashtable orderingQuery = new Hashtable();
            orderingQuery["ordering"] = ordering;
            orderingQuery["ordertype"] = orderType;
            Shop.OrderingTypeQueryString = orderingQuery;
            return true;
        }

        /// <summary>
        /// SEARCHPHRASE: the products whose name or code holds every word of the phrase;
        /// ParamID_&lt;IDProperty&gt;: the products with that parameter value; "ordering" /
        /// "ordertype" as in DoChangeLevel. The search (ShopManager.SetSearchFilters) lists the
        /// whole catalogue and holds for the list's pages until the next search or level change.
        /// </summary>
        private InShopModuleActionProcessorResult doSearch(InShopModuleParametersTable p)
        {
            string phrase = (p.GetValue("SEARCHPHRASE", typeof(string), string.Empty) as string ?? string.Empty).Trim();
            Hashtable query = new Hashtable();
            InshopSearchTable searchTable = new InshopSearchTable();
            if (phrase.Length > 0)
            {
                query["SEARCHPHRASE"] = phrase;
                InshopSearchTableOperator nameOrCode = new InshopSearchTableOperator("OR");
                nameOrCode.Items.Add(new InshopSearchTableItem(new ArrayList { "ProductName" }, new ArrayList { phrase }, (int)EnumSearchOperator.Contains));
                nameOrCode.Items.Add(new InshopSearchTableItem(new ArrayList { "ProductCatalogueNumber" }, new ArrayList { phrase }, (int)EnumSearchOperator.Contains));
                searchTable.Add(nameOrCode);
            }
            // each parameter is a pair of items: the property, then its value
            InshopSearchTable paramSearchTable = new InshopSearchTable();
            foreach (DictionaryEntry entry in p.GetParamsWithKeyPrefix("ParamID_"))
            {
                string value = Convert.ToString(entry.Value, CultureInfo.InvariantCulture).Trim();
                int idProperty;
                if (value.Length == 0 || !int.TryParse(((string)entry.Key).Substring(8), NumberStyles.Integer, CultureInfo.InvariantCulture, out idProperty))
                    continue;
                query[entry.Key] = value;
                paramSearchTable.Add(new InshopSearchTableItem(new ArrayList { "PropertyID" }, new ArrayList { idProperty.ToString(CultureInfo.InvariantCulture) }, (int)EnumSearchOperator.Equal));
                paramSearchTable.Add(new InshopSearchTableItem(new ArrayList { "PropertyTextValue" }, new ArrayList { value }, (int)EnumSearchOperator.Equal));
            }

            InShopModuleActionProcessorResult result = new InShopModuleActionProcessorResult(true, PageProductList);
            if (query.Count == 0)
            {
                Shop.SearchFilters.Clear();
                result.SystemMessage = "MsgEnterSearchPhrase";
                return result;
            }
            Shop.SetSearchFilters(searchTable, paramSearchTable, null);
            Shop.AssignBasicSearchQueryForListing(query);
            Shop.SetActualLevelID(Shop.GetLevelRoot().IDLevel);
            if (!setOrdering(p))
                return failed(PageProductList, "MsgUnknownOrdering");
            if (productList(Shop.ActualLevelID).Count == 0)
                result.SystemMessage = "MsgNoSearchResults";
            return result;
        }

        /// <summary>LangID: the language (and its currency) of the visitor.</summary>
        private InShopModuleActionProcessorResult doChangeLanguage(InShopModuleParametersTable p)
        {
            int idLanguage = p.GetInt("LangID", 0);
            Language language;
            try
            {
                language = Core.GetLanguage(idLanguage);
            }
            catch (EdbItmNotExists)
            {
                language = null;
            }
            Profile profile = Core.ActiveProfile as Profile;
            if (language == null || (profile != null && !profile.IsLanguageEnabled(language)))
                return failed(actualPageIdentifier(), "MsgLanguageNotAvailable");

            Currency currency = language.Currency;
            if (currency != null && profile != null && !profile.IsCurrencyEnabled(currency))
                currency = null;
            Shop.SetLanguageAndCurrencyToBusinessCore(language, currency);
            Shop.SetCartData("IDLanguage", Shop.ActualLanguageID.ToString(CultureInfo.InvariantCulture), 1);
            if (currency != null)
                Shop.SetCartData("IDCurrency", Shop.ActualCurrencyID.ToString(CultureInfo.InvariantCulture), 1);
            // the visitor's copies of pages in the former language are no longer answered 304
            Shop.InvalidateClientCache(false);
            return new InShopModuleActionProcessorResult(true, actualPageIdentifier());
        }

        /// <summary>CurrID: the currency prices are shown in.</summary>
        private InShopModuleActionProcessorResult doChangeCurrency(InShopModuleParametersTable p)
        {
            int idCurrency = p.GetInt("CurrID", 0);
            Currency currency = Core.PriceModule.Currencies.FindByPrimaryKey(idCurrency);
            Profile profile = Core.ActiveProfile as Profile;
            if (currency == null || (profile != null && !profile.IsCurrencyEnabled(currency)))
                return failed(actualPageIdentifier(), "MsgCurrencyNotAvailable");
            Shop.SetLanguageAndCurrencyToBusinessCore(null, currency);
            Shop.SetCartData("IDCurrency", Shop.ActualCurrencyID.ToString(CultureInfo.InvariantCulture), 1);
            // the visitor's copies of pages with prices in the former currency are no longer answered 304
            Shop.InvalidateClientCache(false);
            return new InShopModuleActionProcessorResult(true, actualPageIdentifier());
        }

        /// <summary>IDProduct: the product shown in detail (and added to the last viewed).</summary>
        private InShopModuleActionProcessorResult doViewProductDetail(InShopModuleParametersTable p)
        {
            int idProduct = p.GetInt("IDProduct", 0);
            Product product;
            try
            {
                product = new Product(Core, idProduct);
            }
            catch (EdbItmNotExists)
            {
                product = null;
            }
            if (product == null || product.IsDeleted || (product.IsDraft && !Core.PreviewMode))
            {
                Shop.ActualProductID = 0;
                return failed(PageProductDetail, "MsgProductNotFound");
            }
            Shop.ActualProductID = product.IDProduct;
            Shop.ActualSelectedProduct = new SelectedProduct(Core, product);
            // the visitor's copy from within the client caching interval is answered 304
            InShopModuleActionProcessorResult result = new InShopModuleActionProcessorResult(true, PageProductDetail);
            result.ReturnNotChanged = Shop.IsClientCacheValid();
            return result;
        }

        /// <summary>
        /// The admin login form (page "adminlogin"); the posted form (UserName, Password) logs
        /// in through ShopManager.DoAdminLogin.
        /// </summary>
        private InShopModuleActionProcessorResult adminLogin(InShopModuleParametersTable p)
        {
            if (!p.ContainsKey("UserName"))
                return new InShopModuleActionProcessorResult(true, PageAdminLogin);
            if (Shop.DoAdminLogin())
                return new InShopModuleActionProcessorResult(true, PageWelcome);
            return failed(PageAdminLogin, "MsgLoginFailed");
        }

        /// <summary>
        /// username / password of an administrator account (role 2 or 3): the session is given
        /// to that account; a failed login leaves the visitor a guest and is recorded by the
        /// shop's login protector, which refuses logins from an address or to an account with
        /// too many recent failures.
        /// </summary>
        private InShopModuleActionProcessorResult doLoginAsAdmin(InShopModuleParametersTable p)
        {
            string username = p.GetValue("username", typeof(string), string.Empty) as string;
            string password = p.GetValue("password", typeof(string), string.Empty) as string;
            if (string.IsNullOrEmpty(username))
                return failed(actualPageIdentifier(), "MsgMissingUserName");
            IInShopLoginProtector protector = Shop.LoginProtector;
            string ip = System.Web.HttpContext.Current.Request.UserHostAddress;
            if (protector != null && !protector.CanLogin(ip))
                return failed(actualPageIdentifier(), "MsgLoginBlocked");

            Core.LogOut();
            Session session = null;
            try
            {
                session = Core.Login(username, password);
            }
            catch (UnauthorizedAccessException)
            {
                session = null;
            }
            if (session != null && ((session.UserAccount.IDRole != 2 && session.UserAccount.IDRole != 3)
                || (protector != null && !protector.CanLogin(session.UserAccount))))
            {
                Core.LogOut();
                session = null;
            }
            if (session == null)
            {
                if (protector != null)
                    protector.WriteFailedLogin("password", username, ip);
                openSession(Core.Login("Guest", "guest"), false);
                return failed(actualPageIdentifier(), "MsgLoginFailed");
            }
            openSession(session, true);
            return new InShopModuleActionProcessorResult(true, actualPageIdentifier());
        }

        private void openSession(Session session, bool withLanguage)
        {
            session.UserNest = Core.GetNest("Server");
            Shop.UpdateSessionParams(session, withLanguage);
        }

        /// <summary>Drops the cart content read in this request (prices follow the new currency).</summary>
        private InShopModuleActionProcessorResult refreshCartContent(InShopModuleParametersTable p)
        {
            if (_cart != null)
                _cart.Refresh();
            return new InShopModuleActionProcessorResult(true, null);
        }

        /// <summary>IDProduct, Amount (1): puts the product into the cart and reserves it.</summary>
        private InShopModuleActionProcessorResult doAddToCart(InShopModuleParametersTable p)
        {
            int idProduct = p.GetInt("IDProduct", 0);
            // a given amount that is not a number is refused like a negative one
            double amount = p.IsDefined("Amount", null) ? (double)p.GetValue("Amount", typeof(double), 0.0) : 1.0;
            if (amount <= 0)
                return failed(PageCart, "MsgAmountNotPositive");
            Product product;
            try
            {
                product = new Product(Core, idProduct);
            }
            catch (EdbItmNotExists)
            {
                return failed(PageCart, "MsgProductNotFound");
            }
            if (product.IsDeleted || product.IsDraft || product.Forbidden)
                return failed(PageCart, "MsgProductNotForSale");

            FrontendCartItem before = Cart.Items.Find(i => i.IDProduct == idProduct);
            double previousAmount = before != null ? before.Amount : 0;
            FrontendCartItem item = Cart.AddItem(product, amount);
            // the reservation follows the shop's rules (free stock, validity per setting)
            IProductReservationTransaction transaction = Shop.CreateNewProductReservationTransaction();
            try
            {
                if (transaction != null)
                {
                    if (previousAmount > 0)
                        Shop.PrepareUpdateTempProductReservation(item, transaction);
                    else
                        Shop.PrepareAddTempProductReservation(item, transaction);
                    transaction.Commit(Shop);
                }
            }
            catch (ENotEnoughFreeAmount)
            {
                transaction.Cancel();
                if (previousAmount > 0)
                    Cart.SetAmount(item.IDCartItem, previousAmount);
                else
                    Cart.RemoveItem(item.IDCartItem);
                return failed(PageCart, "MsgNotEnoughFreeAmount");
            }
            cartChanged();
            return new InShopModuleActionProcessorResult(true, PageCart);
        }

        /// <summary>IDCartItem: removes the line from the cart with its reservation.</summary>
        private InShopModuleActionProcessorResult doRemoveFromCart(InShopModuleParametersTable p)
        {
            int idCartItem = p.GetInt("IDCartItem", 0);
            FrontendCartItem item = Cart.Items.Find(i => i.IDCartItem == idCartItem);
            if (item == null)
                return failed(PageCart, "MsgCartItemNotFound");
            Shop.RemoveTempProductReservations(new List<ICartItem> { item }, true);
            Cart.RemoveItem(idCartItem);
            cartChanged();
            return new InShopModuleActionProcessorResult(true, PageCart);
        }

        /// <summary>
        /// Stamps the cart's change in the visitor's session: a copy of a page from before it is
        /// no longer answered 304 (ShopManager.IsClientCacheValid).
        /// </summary>
        private void cartChanged()
        {
            Shop.FrontEndSession["CartModificationTime"] = DateTime.Now;
        }

        #endregion
    }

    /// <summary>A tag of the module processed by a function.</summary>
    internal sealed class FrontendTag : IInShopTag
    {
        private readonly Func<InShopModuleParametersTable, object> _process;

        public FrontendTag(string tagName, Func<InShopModuleParametersTable, object> process)
        {
            TagName = tagName;
            _process = process;
        }

        public string TagName { get; private set; }

        public object ProcessTag(string parentIdentity, InShopModuleParametersTable parameters)
        {
            return _process(parameters);
        }
    }

    /// <summary>A collection tag of the module made by a function.</summary>
    internal sealed class FrontendCollectionTag : IInShopCollectionTag
    {
        private readonly Func<InShopModuleParametersTable, IInShopCollection> _collection;

        public FrontendCollectionTag(string tagName, Func<InShopModuleParametersTable, IInShopCollection> collection)
        {
            TagName = tagName;
            _collection = collection;
        }

        public string TagName { get; private set; }

        public object ProcessTag(string parentIdentity, InShopModuleParametersTable parameters)
        {
            return _collection(parameters);
        }

        public IInShopCollection GetCollection(string identity, InShopModuleParametersTable parameters)
        {
            return _collection(parameters);
        }
    }

    /// <summary>An action of the module processed by a function.</summary>
    internal sealed class FrontendAction : IInShopModuleActionProcessor
    {
        private readonly Func<InShopModuleParametersTable, InShopModuleActionProcessorResult> _process;

        public FrontendAction(string actionName, Func<InShopModuleParametersTable, InShopModuleActionProcessorResult> process)
        {
            ActionName = actionName;
            _process = process;
        }

        public string ActionName { get; private set; }

        public InShopModuleActionProcessorResult ProcessAction(InShopModuleParametersTable parameters)
        {
            return _process(parameters);
        }
    }

    /// <summary>
    /// The shop's translator of catalogue filters to friendly URL parts (GetFriendlyFilterTranslator).
    /// </summary>
    public class FriendlyFilterTranslator : IFriendlyFilterTranslator
    {
        private readonly SM _shop;

        public FriendlyFilterTranslator(SM shop)
        {
            _shop = shop;
        }

        public string Translate(string action, Hashtable parameters)
        {
            int id;
            string url = null;
            if (string.Equals(action, "DoViewProductDetail", StringComparison.OrdinalIgnoreCase) && int.TryParse(Convert.ToString(parameters["IDProduct"]), out id))
                url = SM.CreateFriendlyUrl(_shop, _shop.BusinessCore.GetSelectedProduct(id), action, parameters);
            else if (string.Equals(action, "DoChangeLevel", StringComparison.OrdinalIgnoreCase) && int.TryParse(Convert.ToString(parameters["Level"]), out id))
                url = SM.CreateFriendlyUrl(_shop, _shop.BusinessCore.GetLevel(id, false), action, parameters);
            // without a friendly name CreateFriendlyUrl gives the plain page address
            return url != null && url.StartsWith("/") ? url : null;
        }
    }

    /// <summary>A level in the navigation tree: the level, its depth and whether it is the actual one.</summary>
    public class LevelTreeItem : InShopItem
    {
        public LevelTreeItem(Level level, int depth, bool isSelected)
        {
            Level = level;
            Depth = depth;
            IsSelected = isSelected;
        }

        public Level Level { get; private set; }

        public int IDLevel
        {
            get { return Level.IDLevel; }
        }

        public string Name
        {
            get { return Level.Name; }
        }

        public int Depth { get; private set; }

        public bool IsSelected { get; private set; }

        /// <summary>CSS class of the entry: "level depth-N" (plus " selected").</summary>
        public string CssClass
        {
            get { return "level depth-" + Depth.ToString(CultureInfo.InvariantCulture) + (IsSelected ? " selected" : string.Empty); }
        }
    }

    /// <summary>
    /// Parent links of the catalogue's levels (dbo.Level, not deleted), for sub-trees and paths.
    /// </summary>
    internal class FrontendLevels
    {
        private readonly Dictionary<int, int> _parents = new Dictionary<int, int>();
        private readonly List<int> _order = new List<int>();

        public static FrontendLevels Load(BusinessCore core)
        {
            FrontendLevels levels = new FrontendLevels();
            using (SqlDataReader r = core.DBEngineMod.ExecuteReader(CommandType.Text,
                "SELECT Level.intIDLevel, Level.intIDParentLevel FROM dbo.Level AS Level INNER JOIN dbo.ISObject AS ISObject ON ISObject.intIDISObject = Level.intIDISObject WHERE ISObject.bitIsDeleted = 0 ORDER BY Level.intOrder, Level.intIDLevel"))
            {
                while (r.Read())
                {
                    int id = Convert.ToInt32(r.GetValue(0));
                    levels._parents[id] = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1));
                    levels._order.Add(id);
                }
            }
            return levels;
        }

        public List<int> GetChildIDs(int idParent)
        {
            return _order.FindAll(id => _parents[id] == idParent);
        }

        /// <summary>The level and all levels under it.</summary>
        public List<int> GetSubtreeIDs(int idLevel)
        {
            List<int> result = new List<int> { idLevel };
            for (int i = 0; i < result.Count; i++)
            {
                foreach (int child in GetChildIDs(result[i]))
                {
                    if (!result.Contains(child))
                        result.Add(child);
                }
            }
            return result;
        }

        /// <summary>The level and its ancestors.</summary>
        public List<int> GetPathIDs(int idLevel)
        {
            List<int> result = new List<int>();
            int parent;
            while (idLevel > 0 && !result.Contains(idLevel) && _parents.TryGetValue(idLevel, out parent))
            {
                result.Add(idLevel);
                idLevel = parent;
            }
            return result;
        }
    }

    /// <summary>
    /// Product prices in the active currency (dbo.Price through ProductPriceCollection; a price
    /// in another currency is converted by the exchange rates).
    /// </summary>
    public static class FrontendPrices
    {
        public static Currency ActiveCurrency(BusinessCore core)
        {
            return core.PriceModule.ActiveCurrency ?? core.PriceModule.DefaultCurrency;
        }

        /// <summary>
        /// Unit price of the product in the active currency; null when it has none. The steps
        /// of the calculation are appended to the log when one is given.
        /// </summary>
        public static double? GetPrice(BusinessCore core, Product product, System.Text.StringBuilder log = null)
        {
            return GetPrice(core, product.IDProduct, log);
        }

        /// <summary>Unit price of the product (by its ID) in the active currency; null when it has none.</summary>
        public static double? GetPrice(BusinessCore core, int idProduct, System.Text.StringBuilder log = null)
        {
            Currency active = ActiveCurrency(core);
            ProductPriceCollection prices = ProductPriceCollection.LoadForProduct(core, idProduct);
            if (log != null)
                log.AppendFormat(CultureInfo.InvariantCulture, "IDProduct={0}: currency {1}, {2} price(s); ", idProduct, active != null ? active.Code : "none", prices.Count);
            double? result = null;
            ProductPrice own = active != null ? prices.Find(pr => pr.IDCurrency == active.IDCurrency) : null;
            if (own != null)
            {
                result = own.Price;
                if (log != null)
                    log.AppendFormat(CultureInfo.InvariantCulture, "own price {0}", Format(own.Price));
            }
            else if (active != null)
            {
                foreach (ProductPrice price in prices)
                {
                    Currency currency = core.PriceModule.Currencies.FindByPrimaryKey(price.IDCurrency);
                    if (currency != null && currency.ExchangeRate > 0 && active.ExchangeRate > 0)
                    {
                        result = Math.Round(price.Price * currency.ExchangeRate / active.ExchangeRate, 2);
                        if (log != null)
                            log.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} * rate {2} / rate {3} = {4}",
                                Format(price.Price), currency.Code, currency.ExchangeRate, active.ExchangeRate, Format(result.Value));
                        break;
                    }
                }
            }
            if (log != null)
                log.Append(result.HasValue ? "\n" : "no price\n");
            return result;
        }

        public static string Format(double value)
        {
            return value.ToString("#,##0.00", CultureInfo.InvariantCulture);
        }
    }
}
