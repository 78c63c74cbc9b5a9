/*
 * Answers shop-manager questions for a web request, using the request, session, application state,
 * web.config settings and the licence restriction manager. Module activation is looked up in the
 * database, with a suffixed retry, and the answer is cached through cacheManager. The stored
 * listing query and the ordering tables are turned into query strings and into the redirect URL
 * used after a sort change. Page caching on the client is allowed only while the browser's
 * If-Modified-Since time is recent and newer than several invalidation times. Tax ID verification
 * results are kept in session, copied onto a firm and its invoice address, and the CheckTaxID
 * action is called when nothing usable is stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.Configuration;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.ShopManager
{
    public partial class ShopManager : System.IDisposable, IBaseShopManager
    {
        #region Module processors
        /// <summary>
        /// Checks if the specified module is activated.
        /// </summary>
        /// <param name="moduleName">Module name.</param>
        /// <returns>True if is activated.</returns>
        public bool ModuleIsActivated(string moduleName)
        {
            // Lower-casing first makes the cache key and the SQL parameter match whatever case the
            // caller used; a null moduleName throws here.
            moduleName = moduleName.ToLower();

            // A cached entry is used only when it holds a bool; a miss or any other type falls
            // through to the database query.
            if (cacheManager != null)
            {
                object IsActivated = cacheManager.Get("IsModuleActivated", moduleName, 0, 0, 0, 0, 0);
                if (IsActivated != null && IsActivated is bool)
                    return (bool)IsActivated;
            }

            //zeptame se primo v databazi
            string sql = "select intModuleID from SMA_InshopModule WHERE strModuleName like @moduleName";

            // The value is compared with LIKE, so any % or _ in the name act as wildcards; only
            // whether a row comes back matters, not the intModuleID itself.
            object res = BusinessCore.DBEngineMod.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@moduleName", moduleName));

            // Retry with the suffix added, e.g. "paging" not found is tried again as
            // "pagingmodule"; names already ending in "module" get only the first query.
            if (res == null && !moduleName.EndsWith("module"))
            {
                moduleName = moduleName + "module";
                sql = "select intModuleID from SMA_InshopModule WHERE strModuleName like @moduleName";
                res = BusinessCore.DBEngineMod.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@moduleName", moduleName));
            }

            // Both outcomes are cached, so a module found absent is also answered as false from
            // the cache on a later call with the same key.
            bool isActivated = res != null;
            if (cacheManager != null)
                cacheManager.Add("IsModuleActivated", moduleName, isActivated, 0, 0, 0, 0, 0, 5, 6);

            return isActivated;
        }
        #endregion Module processors

        public bool ResponseExpirySet { get { return _ResponseExpirySet; } set { _ResponseExpirySet = value; } }

        /// <summary>
        /// vraci kopii
        /// </summary>
        public Hashtable BasicSearchQueryForListing
        {
            get
            {
                // A new Hashtable is built on each read, so callers can change the result without
                // touching the stored dictionary; with nothing assigned it is empty, not null.
                Hashtable h = new Hashtable();
                if (basicSearchQueryForListing != null)
                {
                    foreach (string str in basicSearchQueryForListing.Keys)
                    {
                        h[str] = basicSearchQueryForListing[str];
                    }
                }
                return h;
            }
        }

        public Hashtable OrderingQueryString
        {
            get { return _OrderingQueryString; }
            set { _OrderingQueryString = value; }
        }

        public bool IsTextSearch
        {
            // True only when filters exist, have constraints, and somewhere in the constraint tree
            // there is a SelectCondition whose constraint name appears in ProductTextConstraints.
            get { return SearchFilters != null && SearchFilters.HasConstraints && hasTextConstraints(SearchFilters.Constraints); }
        }

        bool hasTextConstraints(InshopTreeContainer constraints)
        {
            // The container carries no condition of its own, so only its child nodes are searched.
            foreach (InshopTreeNode child in constraints.Nodes)
            {
                if (hasTextConstraints(child))
                    return true;
            }
            return false;
        }

        bool hasTextConstraints(InshopTreeNode node)
        {
            // Depth-first: this node's own condition is tested before its children, and the first
            // match returns at once without visiting the rest of the tree.
            if (node.Data is SelectCondition)
            {
                SelectCondition condition = node.Data as SelectCondition;
                // Only the condition's name is lower-cased, so ProductTextConstraints entries must
                // be lower-case to ever match.
                if (Array.IndexOf<string>(ProductTextConstraints, condition.Constraint.ToLower()) != -1)
                    return true;
            }

            foreach (InshopTreeNode child in node.Nodes)
            {
                if (hasTextConstraints(child))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// vraci url query stringu se stranou a strankovanim
        /// </summary>
        /// <param name="encodeUrl">encode to send to client</param>
        /// <returns></returns>
        public string GetOrderingFormData(bool encodeUrl, out Dictionary<string, string> parameters)
        {
            // Case-insensitive keys make "Level" and "level" from different sources overwrite one
            // another instead of both being sent.
            parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string resUrl = string.Empty;

            bool hasBuiltUrl = false;
            // A level change is treated as non-text even if text constraints remain, so sorting
            // after switching category goes back to the category URL rather than to the search.
            bool isTextSearch = IsTextSearch && CurrectAction.ToLower() != "dochangelevel";
            if (!isTextSearch)
            {
                // when invoking atom ctl:ProductListProperty.GetProductListProperty some parameters for this ctl may be present - however, we may NOT
                // in this case redirect back to such an url (with complete list of parameters), we have to redirect to a clean "non-parameterized" url of a category you invoked sorting from
                InShopModuleParametersTable par = new InShopModuleParametersTable();
                // Requests the page URL of the current product list at page 1, so the redirect
                // after a sort change starts on the first page.
                par.Add("Property", "pageurl");
                par.Add("pageindex", 1);
                par.Add("encoded", encodeUrl);
                par.Add("queryrequired", false);

                resUrl = ProcessTag("GetProductListProperty", par) as string;
                // Fallback when the tag returns nothing: the generic shop script with a
                // dochangelevel action for the selected level; SelectedLevel must be set at this
                // point or the next lines throw.
                if (string.IsNullOrEmpty(resUrl))
                {
                    resUrl = "~/scripts/shop.aspx";
                    parameters[URL_ACTION_PARAM_NAME] = "dochangelevel";
                    parameters["level"] = this.SelectedLevel.IDLevel.ToString();
                }
                else
                {
                    // Marks the URL as complete, which keeps the search and ordering-type pairs
                    // below from being merged into the parameters.
                    hasBuiltUrl = true;
                    Dictionary<string, string> urlParameters = Quaretix.InShop.Modules.UrlPath.GetQueryParameters(resUrl);
                    if (urlParameters != null && urlParameters.Count > 0)
                    {
                        // Previous sort keys are dropped so neither the returned URL nor the
                        // parameters carry the old sort order.
                        if (urlParameters.ContainsKey("ordering"))
                            urlParameters.Remove("ordering");
                        if (urlParameters.ContainsKey("ordertype"))
                            urlParameters.Remove("ordertype");

                        // This replaces the case-insensitive dictionary created above; the key
                        // comparison is now whatever GetQueryParameters gave its dictionary.
                        parameters = urlParameters;

                        string startUrl = Quaretix.InShop.Modules.UrlPath.RemoveParameters(resUrl);
                        // The count can be zero after the removals, e.g. a URL whose only query
                        // was "?ordering=price" comes back as its bare path.
                        if (urlParameters.Count > 0)
                        {
                            string queryString = Quaretix.InShop.Modules.UrlPath.CreateQSFromDictionary(urlParameters);
                            if (!string.IsNullOrEmpty(queryString) && !queryString.StartsWith("?"))
                                queryString = "?" + queryString;
                            resUrl = startUrl + queryString;
                        }
                        else
                            resUrl = startUrl;
                    }
                }
            }
            else
            {
                // Text searches always go back through the search action, and the stored search
                // pairs added below rebuild the result list.
                resUrl = "~/scripts/shop.aspx";
                parameters[URL_ACTION_PARAM_NAME] = "dosearch";
            }

            // Reached for the fallback shop.aspx URL and for text searches. Search pairs go in
            // first, then ordering-type pairs, so the ordering-type value wins on a shared key.
            if (!hasBuiltUrl)
            {
                if (BasicSearchQueryForListing != null)
                {
                    foreach (string key in BasicSearchQueryForListing.Keys)
                    {
                        // Each value goes through ToString, so a null value in the stored search
                        // dictionary would throw here; the Hashtable overload of
                        // AssignBasicSearchQueryForListing leaves such entries out.
                        parameters[key] = BasicSearchQueryForListing[key].ToString();
                    }
                }

                if (OrderingTypeQueryString != null)
                {
                    foreach (string key in OrderingTypeQueryString.Keys)
                    {
                        // The foreach casts every Hashtable key to string, so a non-string key
                        // throws InvalidCastException.
                        parameters[key] = OrderingTypeQueryString[key].ToString();
                    }
                }
            }
            
            return resUrl;
        }

        public Hashtable OrderingTypeQueryString
        {
            get { return _OrderingTypeQueryString; }
            set { _OrderingTypeQueryString = value; }
        }

        /// <summary>
        /// vraci query stringy trideni ve forme '&amp;keyname=value&amp;keyname=value'
        /// </summary>
        public string OrderingTypeQueryStringAsString
        {
            get
            {
                string queryString = string.Empty;
                if (_OrderingTypeQueryString != null)
                {
                    foreach (string key in _OrderingTypeQueryString.Keys)
                    {
                        // Each pair starts with "&", so the result can be appended after an
                        // existing query, e.g. {sort: price} gives "&sort=price"; a null or empty
                        // table gives an empty string. Hashtable enumeration order is not fixed,
                        // so the order of pairs may vary.
                        queryString += string.Format("&{0}={1}", UrlPath.UrlEncode(key), UrlPath.UrlEncode(_OrderingTypeQueryString[key].ToString()));
                    }
                }
                return queryString;
            }
        }

        public string OrderingQueryStringAsString
        {
            get
            {
                string queryString = string.Empty;
                if (_OrderingQueryString != null)
                {
                    foreach (string key in _OrderingQueryString.Keys)
                    {
                        // Built the same way as the ordering-type string, from the ordering table:
                        // "&key=value" per entry, URL-encoded, empty when the table is null.
                        queryString += string.Format("&{0}={1}", UrlPath.UrlEncode(key), UrlPath.UrlEncode(_OrderingQueryString[key].ToString()));
                    }
                }
                return queryString;
            }
        }

        public string BasicSearchQueryForListingAsString
        {
            get
            {
                string queryString = string.Empty;
                if (basicSearchQueryForListing != null)
                {
                    foreach (string key in basicSearchQueryForListing.Keys)
                    {
                        // Values are strings already, so no ToString is needed; a null stored
                        // dictionary yields an empty string.
                        queryString += string.Format("&{0}={1}", UrlPath.UrlEncode(key), UrlPath.UrlEncode(basicSearchQueryForListing[key]));
                    }
                }
                return queryString;
            }
        }

        public string GetBasicSearchQueryForListingAsString(bool ignoreViewType, bool encode)
        {
            string queryString = string.Empty;
            if (basicSearchQueryForListing != null)
            {
                // With encode set, pairs are joined with "&amp;" for use inside HTML. Keys and
                // values are URL-encoded either way.
                string delimiter = "&";
                if (encode)
                    delimiter = "&amp;";
                foreach (string key in basicSearchQueryForListing.Keys)
                {
                    // With ignoreViewType set, the viewtype key is skipped in any letter case;
                    // every other pair is kept.
                    if (key.ToLower() == "viewtype" & ignoreViewType) continue;
                    queryString += string.Format(delimiter+"{0}={1}", UrlPath.UrlEncode(key), UrlPath.UrlEncode(basicSearchQueryForListing[key]));
                }
            }
            return queryString;
        }

        public void AssignBasicSearchQueryForListing(Dictionary<string, string> list)
        {
            // The field and the session entry are set together, so
            // LoadBasicSearchQueryForListingFromSession can restore the same query on a later
            // request.
            this.basicSearchQueryForListing = list;
            FrontEndSession[SESSION_BASICSEARCHQUERYFORLISTING] = list;
        }

        public void AssignBasicSearchQueryForListing(Hashtable list)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            // Keys and values are converted with ToString and entries with null values are left
            // out; two distinct keys whose ToString is equal would make Add throw.
            foreach (object key in list.Keys)
            {
                string skey = key.ToString();
                if (list[key] != null)
                {
                    string svalue = list[key].ToString();
                    param.Add(skey, svalue);
                }
            }
            AssignBasicSearchQueryForListing(param);
        }

        public void LoadBasicSearchQueryForListingFromSession()
        {
            // If the session holds nothing or another type, the field becomes null and
            // SearchPhrase keeps its current value.
            this.basicSearchQueryForListing = this.FrontEndSession[SESSION_BASICSEARCHQUERYFORLISTING] as Dictionary<string, string>;
            // The lookup uses the stored dictionary's comparer; one built by the Hashtable
            // overload uses the default case-sensitive comparer, so only the key spelled
            // "SEARCHPHRASE" matches.
            if (basicSearchQueryForListing != null && basicSearchQueryForListing.ContainsKey("SEARCHPHRASE"))
            {
                this.SearchPhrase = basicSearchQueryForListing["SEARCHPHRASE"];
            }
        }

        public bool AbsoluteUrlsRequired { get; set; }

        #region ClientCaching

        /// <summary>
        /// Urci, zda-li je mozno pouzit klientskou cache stranky
        /// </summary>
        /// <returns></returns>
        public bool IsClientCacheValid()
        {
            // With no page or request there is no header to compare against, so client caching is
            // refused.
            if (Page == null || Page.Request == null)
                return false;

            DateTime clientTime;
            // Besides the recency test, the helper hands back the browser's If-Modified-Since
            // time, which the checks below compare with.
            bool clientCacheValid = isClientCacheValid(Page.Request, out clientTime);
            if (clientCacheValid)
            {
                // The client's copy must be no older than each of four times: creation of the shop
                // cache, the application-wide invalidation, this session's invalidation and the
                // last cart change. E.g. a client time of 10:00 with a cart change at 10:05
                // returns false.
                DateTime shopCacheCreated = CacheManager.CacheStateAndStatistics.CacheCreatedOn;
                if (clientTime < shopCacheCreated)
                    return false;

                //kdy je provedeno ruseni cache (bud na celem webu, nebo jen cache z nastaveni shop manageru)?
                DateTime cacheInvalidation = Quaretix.InShop.Misc.General.StaticFunctions.ConvertToDateTime(Page.Application["CacheInvalidatedTime"], shopCacheCreated);
                if (clientTime < cacheInvalidation)
                    return false;

                cacheInvalidation = Quaretix.InShop.Misc.General.StaticFunctions.ConvertToDateTime(FrontEndSession["CacheInvalidatedTime"], shopCacheCreated);
                if (clientTime < cacheInvalidation)
                    return false;

                //v kosiku, v sessions, je cas posledni zmeny, ten musim taky testnout
                DateTime cartModifiedOn = Quaretix.InShop.Misc.General.StaticFunctions.ConvertToDateTime(FrontEndSession["CartModificationTime"], shopCacheCreated);
                if (clientTime < cartModifiedOn)
                    return false;

                return true;
            }
            return false;
        }

        /// <summary>
        /// invaliduje se client cache, nastavi se da kesovani neni pouzitelne
        /// </summary>
        /// <param name="forAll">Pokud je true, invaliduje se client cache pro vsechny uzivatele, v opacnem pripade jen pro aktualni</param>
        public void InvalidateClientCache(bool forAll)
        {
            // Returns early even for the per-session case, which does not itself use Page.
            if (Page == null)
                return;

            // The Application entry affects every visitor and the session entry only the current
            // one; IsClientCacheValid checks both.
            if (forAll)
                Page.Application["CacheInvalidatedTime"] = DateTime.Now;
            else FrontEndSession["CacheInvalidatedTime"] = DateTime.Now;
        }

        private bool isClientCacheValid(HttpRequest request, out DateTime clientTime)
        {
            // Now is only a placeholder; the caller reads clientTime only when true is returned,
            // which needs a parsed header.
            clientTime = DateTime.Now;
            if (request != null)
            {
                string modifiedSince = request.Headers["If-Modified-Since"];
                if (modifiedSince != null)
                {
                    DateTime modifiedSinceDateTime;
                    // Only the RFC 1123 form ("r" pattern) is accepted; any other header format
                    // makes the client cache invalid.
                    if (DateTime.TryParseExact(modifiedSince, "r", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeUniversal, out modifiedSinceDateTime))
                    {
                        clientTime = modifiedSinceDateTime;
                        // Valid while the header is at most the configured number of minutes old:
                        // with the default of 3, a header 2 minutes old passes and one 4 minutes
                        // old fails.
                        return DateTime.Now.AddMinutes(-CatalogueClientCachingInterval) <= modifiedSinceDateTime;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// interval v minutach
        /// </summary>
        int CatalogueClientCachingInterval
        {
            get
            {
                // The setting is read from web.config once and then kept in the nullable field for
                // the life of this instance.
                if (_catalogueClientCachingInterval != null)
                    return _catalogueClientCachingInterval.Value;
                else
                {
                    _catalogueClientCachingInterval = getClientCachingIntervalSetting("Catalogue");
                    return _catalogueClientCachingInterval.Value;
                }
            }
        }

        private int getClientCachingIntervalSetting(string configName)
        {
            // Used when the key is absent or its value cannot be converted to an int.
            int catalogueCacheDefault = 3;

            if (string.IsNullOrEmpty(configName))
                configName = "Catalogue";

            // Builds the key "ClientCaching.<name>.Interval", e.g.
            // "ClientCaching.Catalogue.Interval" for the catalogue.
            object catalogueInterval = WebConfigurationManager.AppSettings["ClientCaching." + configName + ".Interval"];
            if (catalogueInterval != null)
            {
                try
                {
                    // Any exception from the conversion is caught and replaced by the default
                    // rather than passed to the caller.
                    return (int)Quaretix.InShop.Misc.General.StaticFunctions.ConvertToSystemType(catalogueInterval, typeof(int));
                }
                catch
                {
                    return catalogueCacheDefault;
                }
            }
            return catalogueCacheDefault;
        }

        #endregion ClientCaching
        #region Restrictions

        /// <summary>
        /// Urci, zda-li je na shopu povolen demo mod
        /// </summary>
        /// <returns>true - v IS je povolen demo mod</returns>
        public bool IsDemo()
        {
            return RestrictionManager.Instance.IsDemo;
        }

        /// <summary>
        /// Vrati licencni cislo.
        /// </summary>
        /// <returns></returns>
        public string GetLicence()
        {
            return RestrictionManager.Instance.Licence;
        }

        /// <summary>
        /// vraci proxy restrikci serveru
        /// </summary>
        /// <param name="all">ma-li se vratit seznam vsech restrikci, ci jen tech spatnych</param>
        public List<RestrictionValidityInfoProxy> GetServerRestrictions(bool all)
        {
            // Restrictions are checked again on every call against the business core and database;
            // all chooses between the full list and only the failing ones.
            RestrictionsInfo restrictions = RestrictionManager.Instance.CheckRestrictions(this.BusinessCore, DBEngine);
            List<RestrictionValidityInfoProxy> retList = null;
            if (all)
                retList = RestrictionManager.Instance.ExportForWS(restrictions.AllRestrictions);
            else
                retList = RestrictionManager.Instance.ExportForWS(restrictions.InvalidRestrictions);

            return retList;
        }

        /// <summary>
        /// Test, ze je povolena restrikce
        /// </summary>
        /// <param name="restrictionName">Name of the restriction</param>
        /// <returns></returns>
        public bool CheckRestriction(string restrictionName)
        {
            bool isEnabled = RestrictionManager.Instance.IsEnabled(restrictionName, true);
            return isEnabled;
        }

        /// <summary>
        /// Test, ze je povolena restrikce pro danou hodnotu
        /// </summary>
        /// <param name="restrictionName">Name of the restriction</param>
        /// <param name="currentValue">current value</param>
        /// <returns></returns>
        public bool CheckRestriction(string restrictionName, string currentValue)
        {
            // In demo mode every value is permitted, before the restriction is even read.
            if (RestrictionManager.Instance.IsDemo)
                return true;

            // A null restriction value means no limit and falls through to true.
            object restrictionValue = GetRestriction(restrictionName);
            if (restrictionValue != null)
            {
                string restValueString = restrictionValue.ToString();
                // "all" in any case permits every value.
                if (restValueString.ToLower() == "all")
                    return true;
                else
                {
                    // The list is split on commas and semicolons and compared upper-case, e.g.
                    // "CZ;SK" allows "sk" but not "de". Entries are not trimmed, so "CZ, SK"
                    // yields " SK", which does not match "SK". A null currentValue throws.
                    string[] restrictionValuesString = restValueString.ToUpper().Split(',', ';');
                    int foundIndex = Array.IndexOf<string>(restrictionValuesString, currentValue.ToUpper());
                    return foundIndex != -1;
                }
            }

            return true;
        }

        /// <summary>
        /// Vrati hodnotu restrikce. Je-li restrikce v demo modu, vraci Null
        /// </summary>
        /// <param name="restrictionName"></param>
        /// <returns></returns>
        public object GetRestriction(string restrictionName)
        {
            // Returns whatever RestrictionManager holds; CheckRestriction treats null as no
            // restriction.
            object value = RestrictionManager.Instance.GetRestriction(restrictionName);

            return value;
        }

        /// <summary>
        /// Zaregistruje validatory core restrikci
        /// </summary>
        public void CreateCoreRestrictionValidators()
        {
            // pocet povolenych produktu
            this.BusinessCore.RegisterMaxCountValidator(typeof(Product), new MaxEnabledProductCountRestrictionValidator(BusinessCore));

            // pocet price listu
            this.BusinessCore.RegisterMaxCountValidator(typeof(PriceList), new MaxPriceListCountRestrictionValidator(BusinessCore));

            // pocet skupin uctu
            this.BusinessCore.RegisterMaxCountValidator(typeof(AccountGroup), new MaxAccountGroupCountRestrictionValidator(BusinessCore));

            // povolene ceny
            PricesCollectionValidator pricesValidator = new PricesCollectionValidator(BusinessCore);
            // One PricesCollectionValidator instance serves both price collection types.
            this.BusinessCore.RegisterCollectionValidator(typeof(ProductPriceCollection), pricesValidator);
            this.BusinessCore.RegisterCollectionValidator(typeof(PriceCollection), pricesValidator);

            // povolene jazyky profilu
            this.BusinessCore.RegisterCollectionValidator(typeof(ProfileLanguageCollection), new ProfileLanguagesValidator(BusinessCore));
        }

        /// <summary>
        /// Zaregistruje validatory core restrikci - asynchronni verze
        /// </summary>
        public async Task CreateCoreRestrictionValidatorsAsync()
        {
            // pocet povolenych produktu
            this.BusinessCore.RegisterMaxCountValidator(typeof(Product), await MaxEnabledProductCountRestrictionValidator.CreateAsync(BusinessCore));

            // pocet price listu
            this.BusinessCore.RegisterMaxCountValidator(typeof(PriceList), await MaxPriceListCountRestrictionValidator.CreateAsync(BusinessCore));

            // pocet skupin uctu
            this.BusinessCore.RegisterMaxCountValidator(typeof(AccountGroup), await MaxAccountGroupCountRestrictionValidator.CreateAsync(BusinessCore));

            // povolene ceny
            PricesCollectionValidator pricesValidator = new PricesCollectionValidator(BusinessCore);
            // The types registered are the same as in the synchronous method, but the three count
            // validators are built through their awaited CreateAsync factories.
            this.BusinessCore.RegisterCollectionValidator(typeof(ProductPriceCollection), pricesValidator);
            this.BusinessCore.RegisterCollectionValidator(typeof(PriceCollection), pricesValidator);

            // povolene jazyky profilu
            this.BusinessCore.RegisterCollectionValidator(typeof(ProfileLanguageCollection), new ProfileLanguagesValidator(BusinessCore));
        }
        #endregion Restrictions

        public bool JSONResult
        {
            get
            {
                return _jsonResult;
            }
            set
            {
                _jsonResult = value;
            }
        }

        /// <summary>
        /// nastavi se verifikovany DIC pro daneho zakaznika, da se navazat na JS
        /// </summary>
        /// <param name="verifiedOnLevel">uroven, na ktery je verifikovany - pri checkobut podle nej poznam, ze se mel provest tak force re-verification</param>
        public void SetTaxPayerVerification(string taxID, string countryCode, EnumTaxPayerVerificationLevel verifiedOnLevel, EnumTaxIDVerificationState state)
        {
            // All five values are written together. IsTaxIDVerified and IsTaxIDDeclined compare
            // against the stored tax ID after stripping the country prefix from their own input,
            // so taxID must be stored without that prefix to match later.
            SaveDataToSession("TaxIDVerification_TaxID", taxID);
            SaveDataToSession("TaxIDVerification_CountryCode", countryCode);
            SaveDataToSession("TaxIDVerification_Level", verifiedOnLevel);
            SaveDataToSession("TaxIDVerification_State", state);
            SaveDataToSession("TaxIDVerification_Date", DateTime.Now);
        }

        /// <summary>
        /// test na jeste neznam - pouzit v situacich, kdy je v session verifikovany DIC na dane urovni, jen se zkontroluje
        /// </summary>
        /// <param name="verificationState">state will be returned, if no application for verification has been created yet (NONE)</param>
        public bool IsTaxIDVerified(string taxID, string countryCode, out EnumTaxIDVerificationState verificationState)
        {
            // Stays NONE whenever the method returns false before the stored state is read.
            verificationState = EnumTaxIDVerificationState.NONE;

            string verifiedTaxID = LoadDataFromSession("TaxIDVerification_TaxID") as string;
            string verifiedCountryCode = LoadDataFromSession("TaxIDVerification_CountryCode") as string;
            object verificationLevel = LoadDataFromSession("TaxIDVerification_Level");
            EnumTaxPayerVerificationLevel verifiedOnLevel = EnumTaxPayerVerificationLevel.NONE;
            if (verificationLevel != null && verificationLevel is EnumTaxPayerVerificationLevel)
                verifiedOnLevel = (EnumTaxPayerVerificationLevel)verificationLevel;

            // E.g. "CZ12345678" with "CZ" becomes "12345678", and Trim also handles "CZ 12345678";
            // a null taxID or countryCode throws.
            if (taxID.StartsWith(countryCode))
                taxID = taxID.Substring(countryCode.Length).Trim();

            // Any of these fails the check: no stored level, no stored tax ID, or a different tax
            // ID or country code.
            if (verifiedOnLevel == EnumTaxPayerVerificationLevel.NONE || string.IsNullOrEmpty(verifiedTaxID) || verifiedTaxID != taxID || verifiedCountryCode != countryCode)
                return false;

            // get state if verification has been already applicated (PART1, PART2, VERIFIED, DECLINED)
            verificationLevel = LoadDataFromSession("TaxIDVerification_State");
            if (verificationLevel != null && verificationLevel is EnumTaxIDVerificationState)
            {
                verificationState = (EnumTaxIDVerificationState)verificationLevel;
            }

            // do case agregace a testu tohoto verifiedOnLevel na current ProductManager.CalcPrices.CheckAggregateTaxPayers
            EnumTaxPayerVerificationLevel checkedLevel = this.businessCore.PriceModule.TaxPayerVerificationLevel;
            // Relies on the numeric order of the enum: the stored level must be at least the level
            // the price module requires.
            bool res = verifiedOnLevel >= checkedLevel;
            return res;
        }

        public bool IsTaxIDDeclined(string taxID, string countryCode)
        {
            string verifiedTaxID = LoadDataFromSession("TaxIDVerification_TaxID") as string;
            string verifiedCountryCode = LoadDataFromSession("TaxIDVerification_CountryCode") as string;
            object verificationLevel = LoadDataFromSession("TaxIDVerification_Level");
            EnumTaxPayerVerificationLevel verifiedOnLevel = EnumTaxPayerVerificationLevel.NONE;
            if (verificationLevel != null && verificationLevel is EnumTaxPayerVerificationLevel)
                verifiedOnLevel = (EnumTaxPayerVerificationLevel)verificationLevel;

            if (taxID.StartsWith(countryCode))
                taxID = taxID.Substring(countryCode.Length).Trim();

            // Unlike IsTaxIDVerified, a stored level of NONE does not stop the check here; only a
            // matching tax ID and country code are needed.
            if (string.IsNullOrEmpty(verifiedTaxID) || verifiedTaxID != taxID || verifiedCountryCode != countryCode)
                return false;

            // get state if verification has been already applicated (PART1, PART2, VERIFIED, DECLINED)
            verificationLevel = LoadDataFromSession("TaxIDVerification_State");
            EnumTaxIDVerificationState verificationState = EnumTaxIDVerificationState.NONE;
            if (verificationLevel != null && verificationLevel is EnumTaxIDVerificationState)
                verificationState = (EnumTaxIDVerificationState)verificationLevel;

            // here we have correct record in session but it is still being checked
            if (verificationState == EnumTaxIDVerificationState.NONE) return false;

            // do case agregace a testu tohoto verifiedOnLevel na current ProductManager.CalcPrices.CheckAggregateTaxPayers
            EnumTaxPayerVerificationLevel checkedLevel = this.businessCore.PriceModule.TaxPayerVerificationLevel;
            // True when a state has been recorded and the stored level is below the level the
            // price module requires.
            bool res = verifiedOnLevel < checkedLevel;
            return res;
        }

        public void CheckAndSetTaxIDValidation(Firm firm, Address invoiceAddress, string defCountryCode, bool startCheckTaxIDEnabled)
        {
            string taxID = string.Empty;
            string countryCode = defCountryCode;
            // The invoice address takes precedence; the firm supplies the tax ID and country only
            // when no invoice address is given.
            if (invoiceAddress != null)
            {
                // v pripade soukromeho zakaznika si nastavim TaxPayerVerification na 0 (= DPH ID neni verifikovan)
                // toto je zde tak proto, aby tato informace nebyla v klienstkem profilu, ale v sesions (vyplni se pri validaci fieldu DPH ID)
                taxID = invoiceAddress.TaxID;
                countryCode = invoiceAddress.CountryTextCode;
                // When the tax ID differs from the one last verified, the level, date and state
                // are reset unless the level was set manually. VerifiedTaxID is updated, so the
                // next call sees no change and leaves the entity alone.
                if (invoiceAddress.VerifiedTaxID != taxID)
                {
                    if (invoiceAddress.TaxPayerVerification != (short)EnumTaxPayerVerificationLevel.MANUALLY_SET)
                    {
                        invoiceAddress.TaxPayerVerification = (short)(EnumTaxPayerVerificationLevel.NONE);
                        invoiceAddress.TaxPayerVerifiedOn = DBEngine.DATETIME_NULL_VALUE;
                        invoiceAddress.TaxIDVerificationState = EnumTaxIDVerificationState.NONE;

                        invoiceAddress.VerifiedTaxID = taxID;
                    }
                }
            }
            else if (firm != null)
            {
                // v pripade soukromeho zakaznika si nastavim TaxPayerVerification na 0 (= DPH ID neni verifikovan)
                // toto je zde tak proto, aby tato informace nebyla v klienstkem profilu, ale v sesions (vyplni se pri validaci fieldu DPH ID)
                taxID = firm.TaxID;
                if (firm.VerifiedTaxID != taxID)
                {
                    if (firm.TaxPayerVerification != (short)EnumTaxPayerVerificationLevel.MANUALLY_SET)
                    {
                        firm.TaxPayerVerification = (short)(EnumTaxPayerVerificationLevel.NONE);
                        firm.TaxPayerVerifiedOn = DBEngine.DATETIME_NULL_VALUE;
                        firm.TaxIDVerificationState = EnumTaxIDVerificationState.NONE;
                        firm.VerifiedTaxID = taxID;
                    }
                }

                // The firm's own address supplies the country; without it defCountryCode stays in
                // use.
                if (firm.FirmAddress != null)
                    countryCode = firm.FirmAddress.CountryTextCode;
            }

            // zjistim si, zda se improvizovane neverifikoval uz dany DIC (bez Check num, jmena firmy a jeste tak, vzdy mirne prehledne per session way)
            // tedy pouzival ho v poslednich x minutach
            EnumTaxIDVerificationState state = EnumTaxIDVerificationState.NONE;
            // This call fills state when a level is stored, which the state update below relies on.
            if (IsTaxIDVerified(taxID, countryCode, out state))
            {
                // userova verifikace je pro tohoto clena platna, nemusime ho verifikovat
                object level = LoadDataFromSession("TaxIDVerification_Level");
                // The stored level is copied to each entity whose level was not set manually.
                if (level != null && level is EnumTaxPayerVerificationLevel)
                {
                    if (invoiceAddress != null)
                    {
                        if (invoiceAddress.TaxPayerVerification != (short)EnumTaxPayerVerificationLevel.MANUALLY_SET)
                            invoiceAddress.TaxPayerVerification = Convert.ToInt16(((EnumTaxPayerVerificationLevel)level));
                    }

                    if (firm != null)
                    {
                        if (firm.TaxPayerVerification != (short)EnumTaxPayerVerificationLevel.MANUALLY_SET)
                            firm.TaxPayerVerification = Convert.ToInt16(((EnumTaxPayerVerificationLevel)level));
                    }

                    // ulozim kdy byl zakaznik verifikovan, abychom v BL mohli vice ladit agregaci, napr az tak, aby zakaznik mel crete jen napr 3dni
                    object verifiedOn = LoadDataFromSession("TaxIDVerification_Date");
                    // The stored verification time is copied only when the session holds a
                    // DateTime.
                    if (verifiedOn != null && verifiedOn is DateTime)
                    {
                        if (invoiceAddress != null)
                            invoiceAddress.TaxPayerVerifiedOn = (DateTime)verifiedOn;
                        if (firm != null)
                            firm.TaxPayerVerifiedOn = (DateTime)verifiedOn;
                    }
                }
            }
            else
            {
                // pokud otestuji, ze je nutna druha fze testu, pak ji neprovedu, jen se ujistim, ze dany clen neni stornovany - v systemu o nem vim po pouziti prvni bulky trid.
                // tento test je proveden tak pozde i ze je potreba - dochazi k nemu tedy jeste pred verifikaci/docasnou verifikaci clena
                if (IsTaxIDDeclined(taxID, countryCode))
                {
                    // The state is read again because IsTaxIDVerified returns before reading it
                    // when no level is stored.
                    object storedState = LoadDataFromSession("TaxIDVerification_State");
                    if (storedState is EnumTaxIDVerificationState)
                        state = (EnumTaxIDVerificationState)storedState;
                    // Only DECLINED writes -1 and the current time, and it does so even over a
                    // manually set level; any other state leaves the entities as they are. Entity
                    // TaxIDVerificationState is not written in this branch.
                    if (state == EnumTaxIDVerificationState.DECLINED)
                    {
                        if (firm != null)
                        {
                            firm.TaxPayerVerification = (short)-1;
                            firm.TaxPayerVerifiedOn = DateTime.Now;
                        }
                        if (invoiceAddress != null)
                        {
                            invoiceAddress.TaxPayerVerification = (short)-1;
                            invoiceAddress.TaxPayerVerifiedOn = DateTime.Now;
                        }
                    }
                }
                else
                {
                    // With checking disabled, no remote check is made and the entities keep the
                    // values set above.
                    if (!startCheckTaxIDEnabled)
                    {
                        return;
                    }

                    string name = string.Empty;
                    string street = string.Empty;
                    string streetNo = string.Empty;
                    string streetNo2 = string.Empty;
                    string zipCode = string.Empty;
                    string city = string.Empty;
                    string countryName = string.Empty;

                    // Firm address fields are taken first, and the invoice address overwrites all
                    // of them when present; a null Country on either address throws.
                    if (firm != null && firm.FirmAddress != null)
                    {
                        street = firm.FirmAddress.Street;
                        streetNo = firm.FirmAddress.StreetNo;
                        streetNo2 = firm.FirmAddress.StreetNo2;
                        zipCode = firm.FirmAddress.ZipCode;
                        city = firm.FirmAddress.City;
                        countryName = firm.FirmAddress.Country.Name;
                    }

                    if (invoiceAddress != null)
                    {
                        name = invoiceAddress.FirmName;
                        street = invoiceAddress.Street;
                        streetNo = invoiceAddress.StreetNo;
                        streetNo2 = invoiceAddress.StreetNo2;
                        zipCode = invoiceAddress.ZipCode;
                        city = invoiceAddress.City;
                        countryName = invoiceAddress.Country.Name;
                    }

                    // The invoice address's firm name is preferred, and the firm's company name
                    // fills in when it is empty.
                    if (string.IsNullOrEmpty(name) && firm != null)
                        name = firm.CompanyName;

                    InShopModuleParametersTable par = new InShopModuleParametersTable();
                    par.Add("TaxID", taxID);
                    par.Add("CountryCode", countryCode);
                    par.Add("FirmName", name);
                    par.Add("Street", street);
                    par.Add("StreetNo", streetNo);
                    par.Add("StreetNo2", streetNo2);
                    par.Add("City", city);
                    par.Add("ZipCode", zipCode);
                    par.Add("CountryName", countryName);
                    par.Add("Repeat", true);
                    par.Add("Timeout", 500);

                    // The CheckTaxID module action receives the tax ID, country code, firm name
                    // and address; a null result or null ResultData would throw on the lines
                    // below.
                    InShopModuleActionProcessorResult res = ProcessAction("CheckTaxID", par);


                    // Entity values change only when the action succeeds and reports a STATUS;
                    // status values other than VERIFIED and REJECTED change nothing.
                    if (res.Result)
                    {
                        if(res.ResultData["STATUS"] != null)
                        {
                            string status = "NONE";
                            EnumTaxPayerVerificationLevel level = EnumTaxPayerVerificationLevel.NONE;
                            DateTime verifiedOn = DateTime.Now;

                            status = res.ResultData["STATUS"].ToString();
                            if (status == "VERIFIED")
                            {
                                // zjistim si level verifikace z dat vracenych a nasledne verifikaci ulozim - to uz proběhne mimo tuto metodu
                                // zjistim si zda uz nemam zjistenze zda je na uroven MANUALLY_SET verifikovano. Pak je nemozne verifikaci stahnout
                                // cely objekt je pak nadale ignorovan.
                                string verLevel = Convert.ToString(res.ResultData["VERIFICATION_LEVEL"]);
                                // If VERIFICATION_LEVEL does not parse, TryParse sets level to the
                                // enum's default value, which is then written to the entities.
                                Enum.TryParse(verLevel, out level);
                                if (invoiceAddress != null)
                                {
                                    if (invoiceAddress.TaxPayerVerification != (short)EnumTaxPayerVerificationLevel.MANUALLY_SET)
                                        invoiceAddress.TaxPayerVerification = (short)level;
                                }

                                if (firm != null)
                                {
                                    if (firm.TaxPayerVerification != (short)EnumTaxPayerVerificationLevel.MANUALLY_SET)
                                        firm.TaxPayerVerification = (short)level;
                                }

                                // je-li vraceno verified on pak se uloz, jinak NULL
                                if (res.ResultData["VERIFIED_ON"] != null)
                                {
                                    object dtObj = res.ResultData["VERIFIED_ON"];
                                    // A VERIFIED_ON value that cannot be converted throws; when it
                                    // is absent, the time of this call is used.
                                    verifiedOn = Convert.ToDateTime(dtObj);
                                }

                                // ulozim kdy byl zakaznik verifikovan, abychom v BL mohli vice ladit agregaci, napr az tak, aby zakaznik mel crete jen napr 3dni
                                if (invoiceAddress != null)
                                    invoiceAddress.TaxPayerVerifiedOn = verifiedOn;
                                if (firm != null)
                                    firm.TaxPayerVerifiedOn = verifiedOn;
                            }
                            else if (status == "REJECTED")
                            {
                                // Unlike VERIFIED, REJECTED writes -1 and the current time even
                                // over a manually set level.
                                if (invoiceAddress != null)
                                {
                                    invoiceAddress.TaxPayerVerification = (short)-1;
                                    invoiceAddress.TaxPayerVerifiedOn = DateTime.Now;
                                }

                                if (firm != null)
                                {
                                    firm.TaxPayerVerification = (short)-1;
                                    firm.TaxPayerVerifiedOn = DateTime.Now;
                                }
                            }
                        }
                    }

                    // zjistim, v jake fazi se verifikace nachazi a ulozim si tuto informaci do session
                    if (res.ResultData["VERIFICATION_STATE"] != null)
                    {
                        // Read even when the action reported failure. A non-empty text that does
                        // not parse sets state to the enum's default value; a missing or empty
                        // value keeps the state from IsTaxIDVerified.
                        string verState = Convert.ToString(res.ResultData["VERIFICATION_STATE"]);
                        if (!string.IsNullOrEmpty(verState))
                            Enum.TryParse(verState, out state);
                    }

                    // Whatever state results is written to both entities, including NONE when
                    // nothing was stored or returned.
                    if (invoiceAddress != null)
                    {
                        invoiceAddress.TaxIDVerificationState = state;
                    }

                    if (firm != null)
                    {
                        firm.TaxIDVerificationState = state;
                    }
                }
            }

        }

        /// <summary>
        /// 503
        /// </summary>
        public void ThrowStartingHttpError()
        {
            // Each of the three counters is incremented once per call.
            StartingWaitPages10MinsCounter.IncCounter();
            StartingWaitPages1HourCounter.IncCounter();
            StartingWaitPages24HoursCounter.IncCounter();

            // Sets a 503 status with sub-status 55 and a fixed description; the method does not
            // end or flush the response.
            HttpContext.Current.Response.StatusCode = 503;
            HttpContext.Current.Response.SubStatusCode = 55;
            HttpContext.Current.Response.StatusDescription = "Chvíli strpení, prosím, služba se spouští a je proto dočasně nedostupná, zkuste to za chvíli.";
            System.Web.HttpContext.Current.Response.ContentEncoding = UTF8Encoding.UTF8;

            // A custom page at /inshop/503.htm is tried first, then /inshop/~503.htm. Without
            // either, inline HTML is written that reloads every 15 seconds and has a retry button.
            string htmlPage = Server.MapPath("/inshop/503.htm");
            if (!File.Exists(htmlPage))
                htmlPage = Server.MapPath("/inshop/~503.htm");

            if (File.Exists(htmlPage))
                HttpContext.Current.Response.WriteFile(htmlPage);
            else
            {
                string html = "<html><head><meta http-equiv=\"refresh\" content=\"15\" /></head><body>Chvíli strpení, prosím, služba se spouští a je proto dočasně nedostupná, zkuste to za chvíli. " +
                "<button onclick=\"window.location.reload();\">Zkusit znovu</button>"+
                "</body></html>";
                HttpContext.Current.Response.Write(html);
            }
        }
    }
}
