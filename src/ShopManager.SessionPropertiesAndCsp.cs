/*
 * Keeps the shop manager's per-visitor state in the session behind typed properties, and works out
 * the content security policy in force for the current request: nonce, active and test headers,
 * and allowed style hashes. Most properties read through LoadDataFromSession and write through
 * SaveDataToSession. Many of them also keep a private backing field, so the session is read only
 * once per instance and the setters update the field and the session together. CSP settings come
 * from web.config values and from App_Data/CSPHeader.txt, and the nonce lives in HttpContext.Items
 * for one request. GetActionResult runs the requested action and stores its page identifiers,
 * messages and next action in the session. Both button and event registration keep their lists in
 * the page cache, keyed by the client ID of the enclosing form.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.Reflection;
using System.Runtime.InteropServices;

using System.Collections.Generic;


using System.Data;
using System.Data.SqlClient;

using Quaretix.InShop.Modules.Configuration;
using Quaretix.InShop.Modules;

using Quaretix.InShop.Misc;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.Configuration;
using Quaretix.InShop.Misc.Exceptions;
using Quaretix.InShop.Misc.Logging;



using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using Quaretix.InShop.ShopManager.ExceptionProcessors;
using System.Security.Cryptography;

namespace Quaretix.InShop.ShopManager
{
    public partial class ShopManager : IDisposable, IBaseShopManager
    {

        /// <summary>
        /// Target country of the current visitor, cached in _ActualTargetCountryID after the first
        /// session read; Int32.MinValue is the fallback passed to the session read and marks an
        /// unset country.
        /// </summary>
        public int ActualTargetCountryID
        {
            get
            {
                // The null check on the nullable backing field means the session is read only once
                // per instance, and the setter keeps both copies equal.
                if (_ActualTargetCountryID == null)
                    _ActualTargetCountryID = (int)LoadDataFromSession("BusinessLayer.PriceModule.TargetCountry.IDCountry", Int32.MinValue);
                return _ActualTargetCountryID.Value;
            }
            set
            {
                SaveDataToSession("BusinessLayer.PriceModule.TargetCountry.IDCountry", value);
                _ActualTargetCountryID = value;
            }

        }

        /// <summary>
        /// Same caching pattern as ActualTargetCountryID, with a separate session key for the
        /// default country and the same Int32.MinValue fallback.
        /// </summary>
        public int DefaultTargetCountryID
        {
            get
            {
                if (_DefaultTargetCountryID == null)
                {
                    _DefaultTargetCountryID = (int)LoadDataFromSession("BusinessLayer.PriceModule.DefaultTargetCountry.IDCountry", Int32.MinValue);
                }
                return _DefaultTargetCountryID.Value;
            }
            set
            {
                SaveDataToSession("BusinessLayer.PriceModule.DefaultTargetCountry.IDCountry", value);
                _DefaultTargetCountryID = value;
            }
        }

        /// <summary>
        /// Not cached, so each read goes to the session; an unset value yields an empty string
        /// rather than null.
        /// </summary>
        public string LastMainTemplate
        {
            get { return (string)LoadDataFromSession("LastMainBar", string.Empty); }
            set
            {
                SaveDataToSession("LastMainBar", value);
            }
        }

        /// <summary>
        /// Not cached, so each read goes to the session; Int32.MinValue is the fallback passed when
        /// no manufacturer is stored.
        /// </summary>
        public int ActualManufacturerID
        {
            get
            {
                return (int)LoadDataFromSession("BusinessLayer.Manufacturer.IDManufacturer", Int32.MinValue);
            }
            set
            {
                SaveDataToSession("BusinessLayer.Manufacturer.IDManufacturer", value);
            }
        }

        /// <summary>
        /// Same uncached pattern as ActualManufacturerID, under the supplier key.
        /// </summary>
        public int ActualSupplierID
        {
            get
            {
                return (int)LoadDataFromSession("BusinessLayer.Supplier.IDSupplier", Int32.MinValue);
            }
            set
            {
                SaveDataToSession("BusinessLayer.Supplier.IDSupplier", value);
            }
        }


        /// <summary>
        /// List display type, cached in _ActualProductListDisplayType; the fallback is the
        /// Basic1/InitialTemplate config value, converted to a string.
        /// </summary>
        public string ActualProductListDisplayType
        {
            get
            {
                // Only a null cache triggers a reload, so a stored empty string stays cached,
                // while a null result is read again on the next call.
                if (_ActualProductListDisplayType == null)
                    _ActualProductListDisplayType = (string)LoadDataFromSession("Products.Display.Type", Convert.ToString(GetConfigValue("Basic1", "InitialTemplate")));
                return _ActualProductListDisplayType;
            }
            set
            {
                _ActualProductListDisplayType = value;
                SaveDataToSession("Products.Display.Type", value);
            }
        }

        /// <summary>
        /// Session-backed copy of the last phrase; SearchPhrase below is a plain property that
        /// lives only as long as this instance and is never written to the session.
        /// </summary>
        public string LastSearchPhrase
        {
            get { return (string)LoadDataFromSession("SearchPhrase", string.Empty); }
            set
            {
                SaveDataToSession("SearchPhrase", value);
            }
        }

        public string SearchPhrase { get; set; }

        /// <summary>
        /// A null or empty _CurrentAction is treated as "not loaded", so an empty action is read
        /// from the session again on every access.
        /// </summary>
        public string CurrectAction
        {
            get
            {
                if (string.IsNullOrEmpty(_CurrentAction))
                    _CurrentAction = (string)LoadDataFromSession("CurrentAction", string.Empty);
                return _CurrentAction;
            }
            set
            {
                _CurrentAction = value;
                SaveDataToSession("CurrentAction", value);
            }
        }

        /// <summary>
        /// Reads and writes the session on every access with no backing field; GetActionResult sets
        /// it from each action result.
        /// </summary>
        public InShopNextAction NextAction
        {
            get { return (InShopNextAction)LoadDataFromSession("NextAction"); }
            set { SaveDataToSession("NextAction", value); }
        }

        /// <summary>
        /// Page numbering falls back to 1 when the session holds nothing, and the value is cached
        /// in _ProductListPageIndex.
        /// </summary>
        public int ProductListPageIndex
        {
            get
            {
                if (_ProductListPageIndex == null)
                    _ProductListPageIndex = (int)LoadDataFromSession("ProductListPageIndex", 1);
                return _ProductListPageIndex.Value;
            }
            set
            {
                _ProductListPageIndex = value;
                SaveDataToSession("ProductListPageIndex", value);
            }
        }

        /// <summary>
        /// Same default of 1 as the list index, but uncached, so each read goes to the session.
        /// </summary>
        public int ProductDetailPageIndex
        {
            get { return (int)LoadDataFromSession("ProductDetailPageIndex", 1); }
            set { SaveDataToSession("ProductDetailPageIndex", value); }
        }

        /// <summary>
        /// A value of 0 is the fallback when the session holds no default delivery, and likewise
        /// for DefaultPaymentID below.
        /// </summary>
        public int DefaultDeliveryID
        {
            get { return (int)LoadDataFromSession("SESSION.DEFAULTDELIVERYID", 0); }
            set
            {
                SaveDataToSession("SESSION.DEFAULTDELIVERYID", value);
            }
        }

        public int DefaultPaymentID
        {
            get { return (int)LoadDataFromSession("SESSION.DEFAULTPAYMENTID", 0); }
            set
            {
                SaveDataToSession("SESSION.DEFAULTPAYMENTID", value);
            }
        }

        /// <summary>
        /// A Preview query parameter wins over the session: "1"/"true" turns preview on and
        /// "0"/"false" turns it off, both case-insensitive. The getter persists the choice through
        /// its own setter. Any other value, or no parameter, falls back to the stored session flag,
        /// and false is used when nothing is stored.
        /// </summary>
        public bool IsPreviewMode
        {
            get
            {
                String requestParam;

                if (HttpContext.Current != null && HttpContext.Current.Request != null && HttpContext.Current.Request.QueryString != null)
                {
                    requestParam = HttpContext.Current.Request.QueryString["Preview"];

                    if (!string.IsNullOrEmpty(requestParam))
                    {
                        if (requestParam == "1" || requestParam.ToLower() == "true")
                        {
                            // Assigning through the setter both saves the flag and, for true, runs
                            // PreparePreviewMode; so a request with Preview=1 builds the preview
                            // tables on every read of this property.
                            IsPreviewMode = true;
                            return true;
                        }
                        else if (requestParam == "0" || requestParam.ToLower() == "false")
                        {
                            IsPreviewMode = false;
                            return false;
                        }
                    }
                }

                // The null default lets the code tell "never set" apart from a stored false; both
                // end up as false.
                object propertyValueObject = LoadDataFromSession("Catalogue.IsPreviewMode", null);
                if (propertyValueObject == null)
                {
                    return false;
                }

                return Convert.ToBoolean(propertyValueObject);
            }
            set
            {
                // When dbEngine is null, the setter does nothing at all and the flag is not saved.
                if (dbEngine != null)
                {

                    //kontrola prepinani z neprev do preview
                    if (value == true)
                    {
                        // Preparation runs before the flag is stored, so a session is marked as
                        // preview only after the preview tables have been attempted.
                        PreparePreviewMode();
                    }

                    SaveDataToSession("Catalogue.IsPreviewMode", value);
                }

            }
        }

        /// <summary>
        /// Read-only here; a missing or non-bool session value counts as not an admin session.
        /// </summary>
        public bool IsWebAdminSession
        {
            get
            {
                var result = LoadDataFromSession("IsWebAdminSession");
                if (result != null && result is bool)
                    return (bool)result;
                else
                    return false;
            }
        }

        /// <summary>
        /// Falls back to "CS" when the session holds no string under this key.
        /// </summary>
        public string WebAdminLangCode
        {
            get 
            {
                string langId = LoadDataFromSession("WebAdminLangCode") as string;
                if (langId == null)
                    langId = "CS";
                return langId; 
            }
            set
            {
                SaveDataToSession("WebAdminLangCode", value);
            }
        }

        /// <summary>
        /// The SQL returns 1 when the ManufacturerUsedInLevel_P table exists and 0 otherwise.
        /// StaticFunctions.ConvertToInt maps an unreadable result to 0, which also triggers
        /// preparation. Only this one table is checked; PreparePreviewMode itself decides table by
        /// table.
        /// </summary>
        public void EnsurePreviewModePrepared()
        {
            string SQL = @"if OBJECT_ID('dbo.ManufacturerUsedInLevel_P') is NULL select 0 else select 1";

            object result = DBEngine.ExecuteScalar(CommandType.Text, SQL);
            int value = StaticFunctions.ConvertToInt(result, 0);

            if (value == 0)
            {
                PreparePreviewMode();
            }

        }

        /// <summary>
        /// Builds the four *_P preview tables one after another. Each statement is guarded by IF
        /// OBJECT_ID(...) IS NULL, so a table that already exists is not rebuilt and repeated calls
        /// cost only the checks.
        /// </summary>
        private void PreparePreviewMode()
        {

            string SQL = "IF OBJECT_ID('dbo.ProductCountInLevel_P') IS NULL \n" +
                 "   exec sp_UpdateProductCountInLevel_Preview;";
            // Any failure stops the remaining steps. It is logged with the SQL that was current at
            // that moment and is not rethrown, so callers such as the IsPreviewMode setter carry
            // on.
            try
            {
                this.LogToDB("Preparing PreviewMode");
                this.LogToDB(SQL);

                DBEngine.ExecuteNonQuery("sp_UpdateProductCountInLevel_Preview", CommandType.Text, SQL);
                this.LogToDB(SQL);
                // The SQL variable is reassigned before each step so that the catch block reports
                // the exact statement that failed.
                SQL = "IF OBJECT_ID('dbo.ManufacturerUsedInLevel_P') IS NULL \n" +
                     "   exec sp_UpdateManufacturerUsedInLevel_Preview;";
                DBEngine.ExecuteNonQuery("sp_UpdateManufacturerUsedInLevel_Preview", CommandType.Text, SQL);
                this.LogToDB(SQL);
                SQL = "IF OBJECT_ID('dbo.PropertyUsedInLevel_P') IS NULL \n" +
                      "   exec sp_UpdatePropertyUsedInLevel_Preview;";
                DBEngine.ExecuteNonQuery("sp_UpdatePropertyUsedInLevel_Preview", CommandType.Text, SQL);
                this.LogToDB(SQL);
                SQL = "IF OBJECT_ID('dbo.PropertyTextValueUsedInLevel_P') IS NULL \n" +
                      "   exec sp_UpdatePropertyTextValueUsedInLevel_Preview;";

                DBEngine.ExecuteNonQuery("sp_UpdatePropertyTextValueUsedInLevel_Preview", CommandType.Text, SQL);
                this.LogToDB(SQL);

                this.LogToDB("PreviewMode is prepared");
            }
            catch (Exception exc)
            {
                LogError(exc, (int)InShopModulesConfiguration.ModuleTypes.CatalogueModule, "CatalogueModule", "PreparePreviewMode");
                // LogError records the failure against the catalogue module, while LogToDB keeps
                // the message, the failing command and the full exception text.
                this.LogToDB("Error in PreparePreviewMode: " + exc.Message, "Command: " + SQL + "\n" + exc.ToString());
            }
        }

        /// <summary>
        /// Returns the stored cart session ID when one was set. Otherwise it falls back to the ID
        /// of the HTTP front-end session, and to an empty string when there is no such session.
        /// </summary>
        public string MainCartSessionID
        {
            get
            {
                string mainCartSessionId = (string)LoadDataFromSession("MainCartSessionID");
                if (!string.IsNullOrEmpty(mainCartSessionId))
                    return mainCartSessionId;
                else if (HttpFrontEndSession != null)
                    return HttpFrontEndSession.SessionID;
                else
                    return string.Empty;
            }
            set { SaveDataToSession("MainCartSessionID", value); }
        }

        /// <summary>
        /// Cached in _IsTemplateSetTest after the first read; a missing or non-bool session value
        /// becomes false.
        /// </summary>
        public bool IsTemplateSetTest
        {
            get
            {
                if (!_IsTemplateSetTest.HasValue)
                {
                    var result = LoadDataFromSession("IsTemplateSetTestSession");
                    if (result != null && result is bool)
                        _IsTemplateSetTest = (bool)result;
                    else
                        _IsTemplateSetTest = false;
                }

                return _IsTemplateSetTest.Value;
            }
            set
            {
                _IsTemplateSetTest = value;
                SaveDataToSession("IsTemplateSetTestSession", value);
            }

        }


        /// <summary>
        /// Static, so it is computed once and shared by every instance and request that runs after
        /// it. It is true when Headers.CSP.AddNonce is set. Otherwise it is true when the
        /// configured Content-Security-Policy header mentions 'nonce- (the check ignores case), or
        /// when Headers.CSP.Auto is on. In every other case it is false.
        /// </summary>
        public static bool NonceAttributeRequired
        {
            get
            {
                if (!_NonceAttributeRequired.HasValue)
                {
                    _NonceAttributeRequired = getWebConfigValue("Headers.CSP.AddNonce", false);
                    //Pokud neni nastaveno AddNonce, zkusime zjistit, zda ho CSP hlavicka nevyzaduje
                    if (!_NonceAttributeRequired.Value)
                    {
                        var value = getWebConfigValue("Headers.Content-Security-Policy", string.Empty);
                        // The ToLower call makes the check case-insensitive, so a header such as
                        // "script-src 'NONCE-abc'" also counts.
                        if (!string.IsNullOrEmpty(value) && value.ToLower().Contains("'nonce-"))
                            _NonceAttributeRequired = true;
                        else
                        {
                            bool allowAuto = getWebConfigValue("Headers.CSP.Auto", false);
                            if (allowAuto)
                                //Nemame CSP, jsme v auto modu -> nonce se pridava primarne kvuli nablikovani atributu z edit modu, je to tak lepe chranene
                                _NonceAttributeRequired = true;
                        }
                    }

                }

                return _NonceAttributeRequired.Value;
            }
        }

        /// <summary>
        /// True, pokud je zakazan inline kod ve strance
        /// </summary>
        public bool IsInlineScriptDisabled
        {
            // A test CSP session forces inline-script handling as if the nonce were required, even
            // when the configuration does not require it.
            get { return NonceAttributeRequired || IsTestCSPSession; }
        }

        /// <summary>
        /// True pokud je vyzadovan nonce atribut u inline scriptu
        /// </summary>
        public bool IsNonceAttributeRequired
        {
            get { return NonceAttributeRequired || IsTestCSPSession; }
        }

        /// <summary>
        /// Cached per instance from the Headers.CSP.TestingEnabled web.config flag, with false as
        /// the default.
        /// </summary>
        public bool IsCSPTestingEnabled
        {
            get
            {
                if (!_IsCSPTestingEnabled.HasValue)
                    _IsCSPTestingEnabled = getWebConfigValue("Headers.CSP.TestingEnabled", false);
                return _IsCSPTestingEnabled.Value;
            }
        }

        /// <summary>
        /// True pokud je spusten check inline skriptu (bud z duvodu vyzadovaneho nonce attributu
        /// nebo z duvodu testovani CSP)
        /// </summary>
        public bool IsCSPCheckEnabled
        {
            // The CSP check is enabled when the nonce is required or when testing is enabled.
            // IsTestCSPSession is evaluated only when this property is true.
            get { return NonceAttributeRequired || this.IsCSPTestingEnabled; }
        }

        /// <summary>
        /// Aktivni CSP hlavicka
        /// </summary>
        public string CSPHeader
        {
            // The header is loaded once from CSPHeader.txt by loadCSPHeader. A missing file yields
            // an empty string rather than null, so even that result is cached.
            get
            {
                if (_CSPHeader == null)
                    _CSPHeader = this.loadCSPHeader("Active");

                return _CSPHeader;
            }
            set
            {
                _CSPHeader = value;
            }
        }

        /// <summary>
        /// CSP hlavicka pouzita v pripade spousteni testu
        /// </summary>
        public string TestCSPHeader
        {
            // Same lazy load as CSPHeader but from the TestCSPHeader= line; the setter replaces
            // the cached value only for this instance.
            get
            {
                if (_TestCSPHeader == null)
                    _TestCSPHeader = this.loadCSPHeader("Test");

                return _TestCSPHeader;
            }
            set
            {
                _TestCSPHeader = value;
            }
        }

        /// <summary>
        /// True pokud je aktivni aktualni session testu CSP.
        /// </summary>
        public bool IsTestCSPSession
        {
            // A non-empty TestCSP request value (read through Request.Params, so it may come from
            // the query string or a form field) decides the mode and is saved to the session.
            // Requests without the value reuse the stored session flag. When the CSP check is off,
            // the result is always false. The result is cached per instance.
            get
            {
                if (!_IsTestCSPSession.HasValue)
                {
                    if (IsCSPCheckEnabled)
                    {
                        //Zkontrolujeme, zda je aktualni stranka spustena v testovacim rezimu CSP
                        string queryParam = HttpContext.Current.Request.Params["TestCSP"];
                        if (!string.IsNullOrEmpty(queryParam))
                        {
                            // Values that StaticFunctions.ConvertToBool cannot read become false,
                            // so TestCSP=abc switches testing off for the rest of the session.
                            _IsTestCSPSession = StaticFunctions.ConvertToBool(queryParam, false);
                            SaveDataToSession("IsTestCSPSession", _IsTestCSPSession.Value);
                        }
                        else
                        {
                            object sessionValue = LoadDataFromSession("IsTestCSPSession");
                            if (sessionValue != null)
                            {
                                _IsTestCSPSession = StaticFunctions.ConvertToBool(sessionValue, false);
                            }
                            else
                                _IsTestCSPSession = false;
                        }
                    }
                    else
                    {
                        _IsTestCSPSession = false;
                    }
                }

                return _IsTestCSPSession.Value;
            }
        }

        /// <summary>
        /// Reads App_Data/CSPHeader.txt line by line and returns the text after the first line that
        /// starts with namePrefix + "CSPHeader=". For example, "ActiveCSPHeader=default-src 'self'"
        /// gives "default-src 'self'" for the prefix "Active". The prefix match is case-sensitive,
        /// and a missing file or no matching line returns an empty string.
        /// </summary>
        private string loadCSPHeader(string namePrefix)
        {
            string fileName = GetMapPathString("~/App_Data/CSPHeader.txt");
            if (!File.Exists(fileName))
                return string.Empty;


            string headerHead = namePrefix + "CSPHeader=";
            string[] lines = File.ReadAllLines(fileName);
            if (lines.Length > 0)
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (line.StartsWith(headerHead))
                    {
                        string header = line.Substring(headerHead.Length);
                        return header;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Tags the control with data-action, data-eventtarget and, when given, data-actionparams.
        /// It then appends a (ClientID, ID) pair to the list for the enclosing form, kept in the
        /// page cache under "RegisteredActionButtons-" plus the form's client ID. A control outside
        /// any form is left untouched. Registering the same control twice adds a second pair.
        /// </summary>
        public void RegisterFormActionButton(WebControl control, string action, string actionParams)
        {
            Control form = FindParentForm(control);
            if (form != null)
            {
                string formId = form.ClientID;

                //Meni se nektere atributy controlu, jejcih hodnota ma vliv na smysl zasahu JS v browseru. Zkontrolovat JS WebAdmin.EditModes.FormActionButtonsModule
                //Zde predavame informace o obsluze click eventu
                control.Attributes.Add("data-action", action);
                control.Attributes.Add("data-eventtarget", control.ID);
                if (!string.IsNullOrEmpty(actionParams))
                    control.Attributes.Add("data-actionparams", actionParams);

                //Priradime formulari toto tlacitko
                var registeredButtons = LoadDataFromPageCache("RegisteredActionButtons-" + formId) as List<Tuple<string, string>>;
                if (registeredButtons == null)
                    registeredButtons = new List<Tuple<string, string>>();
                registeredButtons.Add(new Tuple<string, string>(control.ClientID, control.ID));

                SaveDataToPageCache("RegisteredActionButtons-" + formId, registeredButtons);
            }
        }

        /// <summary>
        /// Zaregistruje button včetně obsluha click eventu
        /// </summary>
        /// <param name="control">Control, na kterem bude obsluha click eventu</param>
        /// <param name="action">Akce, ktera bude volana</param>
        /// <param name="actionParams">Parametry akce</param>
        public void RegisterFormActionButton(HtmlControl control, string action, string actionParams)
        {
            // Same registration as the WebControl overload, for plain HTML controls; both share
            // the same page-cache key, so their buttons end up in one list per form.
            Control form = FindParentForm(control);
            if (form != null)
            {
                string formId = form.ClientID;

                //Meni se nektere atributy controlu, jejcih hodnota ma vliv na smysl zasahu JS v browseru. Zkontrolovat JS WebAdmin.EditModes.FormActionButtonsModule
                //Zde predavame informace o obsluze click eventu
                control.Attributes.Add("data-action", action);
                control.Attributes.Add("data-eventtarget", control.ID);
                if (!string.IsNullOrEmpty(actionParams))
                    control.Attributes.Add("data-actionparams", actionParams);

                //Priradime formulari toto tlacitko
                var registeredButtons = LoadDataFromPageCache("RegisteredActionButtons-" + formId) as List<Tuple<string,string>>;
                if (registeredButtons == null)
                    registeredButtons = new List<Tuple<string, string>>();
                registeredButtons.Add(new Tuple<string, string>(control.ClientID, control.ID));

                SaveDataToPageCache("RegisteredActionButtons-" + formId, registeredButtons);
            }
        }

        /// <summary>
        /// Records a JavaScript handler for the control's client ID in the page cache. Controls
        /// inside a form are grouped under a per-form key, and all others under one global key. A
        /// null, empty or whitespace-only handler is ignored. Several calls for the same control
        /// append handlers to its list rather than replacing them.
        /// </summary>
        public void RegisterControlJSEvent(Control control, string eventName, string handler)
        {
            if (string.IsNullOrEmpty(handler) || handler.Trim() == string.Empty)
                return;

            Control form = FindParentForm(control);

            string storageKey = string.Empty;
            if (form != null)
            {
                //Control je umisten ve formu
                var formId = form.ClientID;
                storageKey = "RegisteredFormControlsWithEvent-" + formId;
            }
            else
            {
                //Control je umisten mimo form element, chytaji se na globalni urovni
                storageKey = "RegisteredControlsWithEvent";
            }

            var registeredControlEvents = LoadDataFromPageCache(storageKey) as Dictionary<string, List<JSEventHandler>>;
            if (registeredControlEvents == null)
                registeredControlEvents = new Dictionary<string, List<JSEventHandler>>();

            List<JSEventHandler> eventHandlers;
            // The first handler for a client ID creates its list; later calls reuse it, so the
            // order of registration is kept.
            if (!registeredControlEvents.TryGetValue(control.ClientID, out eventHandlers))
            {
                eventHandlers = new List<JSEventHandler>();
                registeredControlEvents.Add(control.ClientID, eventHandlers);
            }

            eventHandlers.Add(new JSEventHandler(eventName, handler));

            SaveDataToPageCache(storageKey, registeredControlEvents);
        }

        /// <summary>
        /// Nonce pro aktualni session/request
        /// </summary>
        public string CSPNonce
        {
            get
            {
                return this.getCSPNonceValue();
            }
        }

        /// <summary>
        /// Creates the nonce only when a request context exists and NonceAttributeRequired is true,
        /// and returns null otherwise. The value is stored in HttpContext.Items, so every call
        /// within one request returns the same nonce, and each new request gets a new one.
        /// </summary>
        private string getCSPNonceValue()
        {
            if (HttpContext.Current != null && NonceAttributeRequired)
            {
                string value = HttpContext.Current.Items["CSPNonce"] as string;
                if (string.IsNullOrEmpty(value))
                {
                    value = createNewCSPNonce();
                    HttpContext.Current.Items.Add("CSPNonce", value);
                }

                return value;
            }
            return null;
        }

        /// <summary>
        /// Fills 32 bytes from the cryptographic random number generator and Base64-encodes them.
        /// 32 bytes are 11 groups of three, the last one short, so the result is always 44
        /// characters ending in one "=".
        /// </summary>
        private string createNewCSPNonce()
        {
            System.Security.Cryptography.RandomNumberGenerator rnd = System.Security.Cryptography.RandomNumberGenerator.Create();
            byte[] nonce = new byte[32];
            rnd.GetBytes(nonce);
            string nonceString = Convert.ToBase64String(nonce);
            return nonceString;
        }

        /// <summary>
        /// Zajisti, ze je vstupni seznam aktivnich hashu style attributu
        /// naplneny hodnotou z konfiguracniho souboru
        /// </summary>
        private void EnsureRegisteredActiveStyleAttrsLoaded()
        {
            if (_RegisteredActiveStyleAttrs == null)
            {
                _RegisteredActiveStyleAttrs = new UniqueList();
                LoadActiveStyleAttrHashes();
            }
        }

        /// <summary>
        /// Adds the entries from the ActiveStyleAttrHashes= line of CSPHeader.txt to the active
        /// list.
        /// </summary>
        private void LoadActiveStyleAttrHashes()
        {
            //Vstupni list naplnime hodnotami ze souboru
            string fileName = GetMapPathString("~/App_Data/CSPHeader.txt");
            List<string> hashValues = LoadStyleAttrHashes("Active", fileName);
            _RegisteredActiveStyleAttrs.AddRange(hashValues);
        }

        /// <summary>
        /// Zajisti, ze je vstupni seznam testovacich hashu style attributu
        /// naplneny hodnotou z konfiguracniho souboru
        /// </summary>
        private void EnsureRegisteredTestStyleAttrsLoaded()
        {
            if (_RegisteredTestStyleAttrs == null)
            {
                _RegisteredTestStyleAttrs = new UniqueList();
                LoadTestStyleAttrHashes();
            }
        }

        /// <summary>
        /// Adds the entries from the TestStyleAttrHashes= line of the same file to the test list.
        /// </summary>
        private void LoadTestStyleAttrHashes()
        {
            //Vstupni list naplnime hodnotami ze souboru
            string fileName = GetMapPathString("~/App_Data/CSPHeader.txt");
            List<string> hashValues = LoadStyleAttrHashes("Test", fileName);
            _RegisteredTestStyleAttrs.AddRange(hashValues);
        }

        /// <summary>
        /// Returns the semicolon-separated entries of the first line starting with namePrefix +
        /// "StyleAttrHashes=". For example, "ActiveStyleAttrHashes=sha256-a;;sha256-b" gives two
        /// entries, because empty items are dropped. A missing file or no matching line gives an
        /// empty list.
        /// </summary>
        private static List<string> LoadStyleAttrHashes(string namePrefix, string fileName)
        {
            List<string> values = new List<string>();

            if (!File.Exists(fileName))
                return values;

            string attrHashesHead = namePrefix + "StyleAttrHashes=";
            string[] lines = File.ReadAllLines(fileName);
            // The scan starts at index 1, so the first line of the file is never checked for
            // hashes, unlike in loadCSPHeader.
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.StartsWith(attrHashesHead))
                {
                    string hashes = line.Substring(attrHashesHead.Length);
                    string[] hashArray = hashes.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    values.AddRange(hashArray);
                    // Only the first matching line is used; later lines with the same prefix are
                    // ignored.
                    break;
                }
            }
            return values;
        }

        /// <summary>
        /// The getter loads the file hashes on first use. The setter appends the given values to
        /// the existing list instead of replacing it, and null clears the list.
        /// </summary>
        public List<string> RegisteredActiveStyleAttrs
        {
            get
            {
                EnsureRegisteredActiveStyleAttrsLoaded();
                return _RegisteredActiveStyleAttrs;
            }
            set
            {
                // If the setter runs before any getter, it creates the list without reading the
                // file, and the Ensure method will then skip the file hashes.
                if (_RegisteredActiveStyleAttrs == null)
                    _RegisteredActiveStyleAttrs = new UniqueList();

                if (value != null)
                    _RegisteredActiveStyleAttrs.AddRange(value);
                else
                    _RegisteredActiveStyleAttrs.Clear();
            }
        }

        /// <summary>
        /// Mirrors RegisteredActiveStyleAttrs for the test hash list, including appending on set
        /// and clearing on null.
        /// </summary>
        public List<string> RegisteredTestStyleAttrs
        {
            get
            {
                EnsureRegisteredTestStyleAttrsLoaded();
                return _RegisteredTestStyleAttrs;
            }
            set
            {
                if (_RegisteredTestStyleAttrs == null)
                    _RegisteredTestStyleAttrs = new UniqueList();

                if (value != null)
                    _RegisteredTestStyleAttrs.AddRange(value);
                else
                    _RegisteredTestStyleAttrs.Clear();
            }
        }

        /// <summary>
        /// Registruje hash vstupni hodnoty do listu aktivnich a testovacich hashu style attributu.
        /// </summary>
        /// <param name="styleAttrValue">hodnota style attributu</param>
        public void RegisterRuntimeStyleAttrValue(string styleAttrValue)
        {
            // Uses the CSP hash-source form "sha256-" followed by the Base64 SHA-256 of the
            // attribute text, so the value can be listed as an allowed style hash.
            string hash = "sha256-" + StringUtils.GetSHA256HashAsBase64(styleAttrValue);

            // Both lists are loaded from the file before adding. Otherwise the new hash would
            // create a non-null list and the file hashes would never be loaded.
            EnsureRegisteredActiveStyleAttrsLoaded();
            EnsureRegisteredTestStyleAttrsLoaded();

            _RegisteredActiveStyleAttrs.Add(hash);
            _RegisteredTestStyleAttrs.Add(hash);
        }

        /// <summary>
        /// Cached in _IsDesignerMode after the first read. A DesignerMode query parameter
        /// ("1"/"true" or "0"/"false", case-insensitive) overrides the session and is saved there.
        /// Other values leave the session value in place, and a missing or non-bool value means
        /// false.
        /// </summary>
        public bool IsDesignerMode
        {
            get
            {

                if (_IsDesignerMode.HasValue)
                    return _IsDesignerMode.Value;
                else
                {
                    object isDesignerModeObj = LoadDataFromSession("IsDesignerMode");
                    // An exception while reading the request is swallowed, and the value already
                    // loaded from the session is used instead.
                    try
                    {
                        if (HttpContext.Current != null && HttpContext.Current.Request != null && HttpContext.Current.Request.QueryString != null)
                        {
                            var isDM = HttpContext.Current.Request.QueryString["DesignerMode"];
                            if (!string.IsNullOrEmpty(isDM))
                            {
                                if (isDM == "1" || isDM.ToLower() == "true")
                                {
                                    SaveDataToSession("IsDesignerMode", true);
                                    isDesignerModeObj = true;
                                }
                                else if (isDM == "0" || isDM.ToLower() == "false")
                                {
                                    SaveDataToSession("IsDesignerMode", false);
                                    isDesignerModeObj = false;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //nepovedlo se nic nastavit -> chovani v neni v designer modu
                    }

                    //bud nastaveno v QueryString a ulozeno do sessionu nebo v jine casti 
                    bool isDesignerMode = false;
                    if (isDesignerModeObj != null && isDesignerModeObj is bool)
                        isDesignerMode = (bool)isDesignerModeObj;

                    _IsDesignerMode = isDesignerMode;
                    return isDesignerMode;
                }
            }
            set
            {
                _IsDesignerMode = value;
                this.SaveDataToSession("IsDesignerMode", value);
            }
        }

        /// <summary>
        /// Computed once per instance by InitIsNewSession and then served from _IsNewSession.
        /// </summary>
        public bool IsNewSession
        {
            get
            {
                if (_IsNewSession == null)
                {
                    InitIsNewSession();
                }

                return _IsNewSession.Value;
            }
        }

        /// <summary>
        /// The session counts as new when nothing is stored under "SessionGUID"; in that case a
        /// fresh Guid is written to the session.
        /// </summary>
        private void InitIsNewSession()
        {
            var sessionGuidValue = LoadDataFromSession("SessionGUID");
            if (sessionGuidValue == null)
            {
                _IsNewSession = true;
                SaveDataToSession("SessionGuid", Guid.NewGuid());
            }
            else
                _IsNewSession = false;
        }

        /// <summary>
        /// Joins the items with the delimiter placed only between them, so ["a","b","c"] with ","
        /// gives "a,b,c" and an empty list gives an empty string.
        /// </summary>
        public string ListToString(List<string> list, string delim)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                sb.Append(list[i]);
                if (i < (list.Count - 1))
                    sb.Append(delim);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Compares with an ordinal, case-insensitive match, so "CZ" matches "cz"; it returns false
        /// for an empty array.
        /// </summary>
        public bool ArrayContains(string[] arr, string str)
        {
            foreach (string i in arr)
            {
                if (i.Equals(str, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public string ClientIPAddress
        {
            get
            {
                // Comes straight from the request with no caching; it needs a current HttpContext.
                return HttpContext.Current.Request.UserHostAddress;
            }
        }

        public string CountryByIPAddress
        {
            get
            {
                if (string.IsNullOrEmpty((_CountryByIPAddress)))
                {
                    string countryByIP = LoadDataFromSession("CountryByIPAddress") as string;
                    if (!string.IsNullOrEmpty(countryByIP) && countryByIP.EndsWith("/" + this.ClientIPAddress))
                    {
                        _CountryByIPAddress = countryByIP.Substring(0, countryByIP.Length - 1 - this.ClientIPAddress.Length);
                    }
                }

                // The lookup runs only when a client IP exists and statLogger is available. An
                // empty result is not saved, so the lookup is tried again on the next call.
                if (string.IsNullOrEmpty(_CountryByIPAddress) && !string.IsNullOrEmpty(this.ClientIPAddress) && statLogger != null)
                {
                    string clientIPAddress = this.ClientIPAddress;
                    _CountryByIPAddress = statLogger.GetCountryCodeByIP(clientIPAddress);
                    if (!string.IsNullOrEmpty(_CountryByIPAddress))
                        SaveDataToSession("CountryByIPAddress", _CountryByIPAddress + "/" + clientIPAddress);
                }

                return _CountryByIPAddress;
            }
            internal set
            {
                _CountryByIPAddress = value;
                // The internal setter pairs the value with the current client IP, so the getter
                // accepts it only while the IP stays the same.
                SaveDataToSession("CountryByIPAddress", value + "/" + this.ClientIPAddress);
            }
        }

        /// <summary>
        /// Compares the client address with every address of the server's own host name. The result
        /// is stored in FrontEndSession, so the DNS lookup runs once per session.
        /// </summary>
        public bool IsLocalHost
        {
            get
            {
                if (FrontEndSession["IsLocalHost"] == null)
                {
                    bool res = false;
                    System.Net.IPHostEntry H = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                    System.Net.IPAddress[] A = H.AddressList;
                    for (int i = 0; i < A.Length; i++)
                        if (HttpContext.Current.Request.UserHostAddress == A[i].ToString()) res = true;
                    FrontEndSession.Add("IsLocalHost", res);
                }
                return (bool)FrontEndSession["IsLocalHost"];
            }
        }

        /// <summary>
        /// Vytvoří novou instanci daného typu
        /// </summary>
        /// <param name="FullTypeName">TypeName v plném tvaru ViewNamespace.ClassName, namespace.ClassName</param>
        /// <returns>new object()</returns>
        public object CreateObject(String FullTypeName)
        {
            // The type string must hold "TypeName, AssemblyName". The type needs a public
            // parameterless constructor, because the empty Type array asks GetConstructor for
            // exactly that one.
            Type T = ResolveType(FullTypeName);
            if (T == null) throw new ArgumentException("Can't load type " + FullTypeName);
            Type[] x = new Type[] { };
            ConstructorInfo c = T.GetConstructor(x);
            object l = c.Invoke(null);
            if (l == null) throw new ArgumentException("Can't instantiate type " + FullTypeName);

            return l;
        }

        /// <summary>
        /// Splits at the first comma: "Shop.Foo, Shop.Modules" gives the type "Shop.Foo" and the
        /// assembly "Shop.Modules". A string without a comma makes IndexOf return -1, and Substring
        /// then throws. The type lookup ignores case and returns null instead of throwing when no
        /// type is found.
        /// </summary>
        private Type ResolveType(String typeString)
        {
            int typeDel = typeString.IndexOf(",");
            String typeName = typeString.Substring(0, typeDel).Trim();
            String assemblyName = typeString.Substring(typeDel + 1).Trim();

            Assembly assembly = null;
            try
            {
                assembly = Assembly.Load(assemblyName);
            }
            catch
            {
                try
                {
                    assembly = Assembly.Load(assemblyName);
                }
                catch
                {
                    // A second failure to load the assembly is reported as an ArgumentException
                    // that names the assembly.
                    throw new ArgumentException("Can't load assembly " + assemblyName);
                }
            }

            return assembly.GetType(typeName, false, true);
        }



        public event ActionDefinedHandler OnActionDefined;


        public event ParamsDefinedHandler OnParamsDefined;

        /// <summary>
        /// Does the job
        /// (pro test moduly: výpis akce a parametrů)
        /// </summary>
        /// <param name="Request"></param>
        /// <returns></returns>
        public InShopModuleParametersTable GetParameters(HttpRequest Request)
        {
            // Fills a new parameter table from the request with GetActionParameters; the action
            // name it returns is not used here.
            InShopModuleParametersTable Params = new InShopModuleParametersTable();
            GetActionParameters(Request, Params);
            return Params;
        }

        public bool? ShowProductsFromSubLevels { get; set; }

        public Dictionary<string, string> GetStatsParams()
        {
            return statsParams;
        }

        /// <summary>
        /// Joins the statistics parameters as "key=value" pairs separated by "&amp;": {a:1, b:2}
        /// gives "a=1&amp;b=2". Keys and values are used as they stand. It returns null when there
        /// is no dictionary and an empty string when the dictionary is empty.
        /// </summary>
        public string GetStatsParamsAsString()
        {
            string statsParamsString = null;
            if (statsParams != null)
            {
                statsParamsString = string.Empty;
                foreach (string key in statsParams.Keys)
                {
                    if (statsParamsString != string.Empty)
                        statsParamsString += "&";
                    statsParamsString += string.Format("{0}={1}", key, statsParams[key]);
                }
            }

            return statsParamsString;
        }

        /// <summary>
        /// Runs the requested action and turns its result into session state: page identifiers,
        /// next action, system messages and layout flag. Every exception, including a null result,
        /// ends in a result that points at DEFAULT_ERROR_PAGEIDENTIFIER, with the exception
        /// recorded by SetLastError.
        /// </summary>
        private InShopModuleActionProcessorResult GetActionResult(HttpRequest request)
        {
            InShopModuleActionProcessorResult ro = null;
            try
            {
                //vlastni akce pres Actions a ActionProcesory
                InShopModuleActionProcessorResult preActionProcessorResult = null;
                string actionName;
                InShopModuleParametersTable moduleParameters = new InShopModuleParametersTable();
                actionName = GetActionParameters(request, moduleParameters);
                // The jsonresult parameter defaults to false and is copied onto the result, so the
                // caller knows whether to answer with JSON.
                bool returnJson = (bool)moduleParameters.GetValue("jsonresult", typeof(bool), false);

                // The pre-action runs when no action is named or the front-end session is new, and
                // its result is handed to ProcessAction.
                if (string.IsNullOrEmpty(actionName) || Infrastructure.FrontEndSession.IsNewSession)
                    preActionProcessorResult = ProcessPreAction();

                SaveUrlReferrer();

                // The admin module's actions run from a page only for an admin address; any other
                // address gets the answer of an unknown action.
                if (GetActionProcessor(actionName) is Quaretix.InShop.Modules.Modules.Admin.AdminActionProcessor && !IsAdminIP())
                {
                    Exception refused = new Quaretix.InShop.LayoutModule.EInShopModuleActionIsNotExists(actionName);
                    SetLastError(refused);
                    // The refused request becomes a failed result with an ActionError. With no
                    // other message set, the fallback below can then show its user message.
                    ro = new InShopModuleActionProcessorResult(false, DEFAULT_ERROR_PAGEIDENTIFIER);
                    ro.ActionError = new Error(refused, "Neznama akce", null);
                }
                else
                    ro = ProcessAction(actionName, moduleParameters, preActionProcessorResult);
                statsParams = ro.GetGoogleData();

                if (ro != null)
                {
                    // The layout flag is stored in the page cache so that the page can decide
                    // whether to render the layout.
                    SaveDataToPageCache("LayoutIncluded", ro.LayoutIncluded);
                    ro.ReturnJSON = returnJson;
                    //Pridano kvuli nastaveni cacheovani action
                    //Pridana metoda action.canCache() aby bylo nastaveni cachovani jen v regubin action nebo pokud je definovana
                    if (ro.canCache())
                    {
                        //most recent page identifier
                        //pokud ma prijit modul Survey, tak se neuklada stranka do last a actual page
                        //preto se to musi ukladat pouze v pripade, ze se akce vola "z linky"
                        bool isCacheable = this.isActionRequestCacheable();

                        // Only cacheable requests, neither AJAX nor image, move the page
                        // identifiers. For example, after "product" and then "cart",
                        // LastPageIdentifier is "product" and ActualPageIdentifier is "cart".
                        if (isCacheable)
                        {
                            if (FrontEndSession["LastPageIdentifier"] == null)
                            {
                                FrontEndSession.Add("LastPageIdentifier", ro.PageIdentifier);
                                FrontEndSession.Add("ActualPageIdentifier", ro.PageIdentifier);
                            }
                            else
                            {
                                FrontEndSession["LastPageIdentifier"] = FrontEndSession["ActualPageIdentifier"];
                                FrontEndSession["ActualPageIdentifier"] = ro.PageIdentifier;
                            }

                            //Budem ukladat poslednej aktualny staticky obrazok v session, a take budem ukladat posledny hlavny file (mainbar [akykolvek, lebo MAINBAR_ORIG moze byt NULL])
                            if (ro.PageIdentifier == "staticpage")
                            {
                                // The static page path is looked up in this order: MAINBAR_ORIG,
                                // mainbar, MAINBAR, then the mainbar_v2 position. The first
                                // non-null value wins, and null is stored when none is set.
                                string path = ro.TemplatesPath["MAINBAR_ORIG"] as string;
                                if (path == null)
                                    path = ro.TemplatesPath["mainbar"] as string;
                                if (path == null)
                                    path = ro.TemplatesPath["MAINBAR"] as string;
                                if (path == null)
                                    path = ro.TemplatesPath[GlobalConstants.TemplatePosition.mainbar_v2] as string;

                                FrontEndSession["ActualStaticPage"] = path;
                            }
                        }
                    }

                    NextAction = ro.NextAction;

                    //jestli neco v resultData nalezne, tak to tam necha
                    SystemMessage = ro.SystemMessage;
                    foreach (string key in ro.ResultData.Keys)
                    {
                        // Keys are matched and stored in lower case, so "MsgConst.Basket" ends up
                        // as "msgconst.basket" in SystemMessageConsts.
                        if (key.ToLower() == "msgconst" || key.ToLower().StartsWith("msgconst."))
                            SystemMessageConsts.Add(key.ToLower(), ro.ResultData[key]);
                    }

                    // The action's own error becomes the system message only when the action
                    // failed and nothing else was reported. Its user message is preferred over the
                    // last exception.
                    if (!ro.Result && SystemMessage == null && (ErrorList == null || ErrorList.Count == 0) && ro.ActionError != null)
                    {
                        if (!string.IsNullOrEmpty(ro.ActionError.UserMessage))
                            SystemMessage = ro.ActionError.UserMessage;
                        else
                            SystemMessage = ro.ActionError.LastException;
                    }
                }
                else
                    throw new EActionResultIsNull();
            }
            catch (Exception exc)
            {
                // The exception's type name is left in the front-end session, and the result is
                // replaced by a failed one aimed at the default error page.
                FrontEndSession.Add("ExceptionType", exc.GetType().Name);

                SetLastError(exc);

                ro = new InShopModuleActionProcessorResult();
                ro.PageIdentifier = DEFAULT_ERROR_PAGEIDENTIFIER;
                ro.Result = false;
            }

            return ro;
        }

        /// <summary>
        /// A request is cacheable only when it is neither AJAX nor an image request.
        /// </summary>
        private bool isActionRequestCacheable()
        {
            return !this.isAjaxRequest() && !this.isImageRequest();
        }

        /// <summary>
        /// True pokud je aktualni request AJAX
        /// </summary>
        public bool IsAjaxRequest
        {
            get { return this.isAjaxRequest(); }
        }


        /// <summary>
        /// True pokud je aktualni request AJAX
        /// </summary>
        /// <returns></returns>
        private bool isAjaxRequest()
        {
            bool isResponseCacheable = false;
            if (Page != null && Page.Request != null)
            {
                //Pokud ma QueryString novy value "ajax" tak ho pouzijem pro aktivaci AJAX, jinak se jedna o normalni requesty z prohlizece
                var ajaxParameter = Page.Request.QueryString["ajax"];
                if (!string.IsNullOrEmpty(ajaxParameter))
                    if (ajaxParameter == "1")
                        return true;

                if (Page.Request.AcceptTypes != null)
                {
                    foreach (var acceptType in Page.Request.AcceptTypes)
                    {
                        if (acceptType == "html" || acceptType == "text/html" || acceptType == "application/xhtml")
                            return false;
                        else if (acceptType == "application/json")
                        {
                            return true;
                        }
                    }
                }
            }
            return isResponseCacheable;
        }

        /// <summary>
        /// Walks the Accept types in order and lets the first match decide. An HTML type gives
        /// false, and "image" or anything starting with "image/" gives true. It returns false when
        /// there is no page, no request, no Accept header or no match.
        /// </summary>
        private bool isImageRequest()
        {
            bool isResponseCacheable = false;
            if (Page != null && Page.Request != null)
            {
                if (Page.Request.AcceptTypes != null)
                {
                    foreach (var acceptType in Page.Request.AcceptTypes)
                    {
                        if (acceptType == "html" || acceptType == "text/html" || acceptType == "application/xhtml")
                            return false;
                        else if (acceptType == "image" || acceptType.StartsWith("image/"))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
