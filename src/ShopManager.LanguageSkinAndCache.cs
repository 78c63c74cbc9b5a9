/*
 * Keeps the business core's active language, currency, target country and skin in step with this
 * instance's Actual* IDs, the session and the cart. It also has helpers for config reads, the
 * object caches and a per-request page cache. Language changes go through SetLanguageAndCurrency,
 * which makes the currency follow a changed language and can write both IDs to the cart.
 * SetActiveLanguageToBusinessCore then reselects the skin and refreshes cached texts and images. A
 * client IP can switch country, language and currency in one step. Cache keys are built from the
 * upper-cased type name and a hash code.
 */
using System;
using System.IO;
using System.Xml;
using System.Web;
using System.Web.Mail;
using System.Web.Caching;
using System.Web.Configuration;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;

using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.Modules;
using Quaretix.InShop.Modules.StatLog;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.ShopManager
{
    public partial class ShopManager : IDisposable, IBaseShopManager
    {
        /// <summary>
        /// Applies the profile's default language only when the business core has no active
        /// language yet, so a language already chosen in this request is never replaced by the
        /// profile default.
        /// </summary>
        private void SetDefaultLanguageFromProfileToBusinessCore(Language language)
        {
            if (businessCore.ActiveLanguage == null)
                SetLanguageAndCurrency(language);
        }

        private void SetLanguageAndCurrency(Language language)
        {
            SetLanguageAndCurrency(language, true);
        }

        /// <summary>
        /// The active language is always assigned, but ActualLanguageID and the cart are touched
        /// only when the ID differs. That difference becomes the force flag for the currency step,
        /// so the currency is reset only for a real language change or when no currency is active.
        /// With updateCart false, neither the language nor the currency is written to the cart.
        /// </summary>
        private void SetLanguageAndCurrency(Language language, bool updateCart)
        {
            TimeLogStart("SetLanguageAndCurrency");
            try
            {
                businessCore.ActiveLanguage = language;
                bool bLanguageOrCurrencyChange = false;

                if (ActualLanguageID != language.IDLanguage)
                {
                    ActualLanguageID = language.IDLanguage;
                    if (updateCart)
                        SetCartData("IDLanguage", ActualLanguageID.ToString(), 1);

                    bLanguageOrCurrencyChange = true;
                }

                SetActiveCurrencyByLangToBusinessCore(bLanguageOrCurrencyChange, updateCart);
            }
            finally
            {
                TimeLogStop("SetLanguageAndCurrency");
            }
        }

        /// <summary>
        /// The result is memoised in _debugEnabled for the life of this instance. A bool "IsDebug"
        /// in the session is the starting value. A non-empty "debug" query parameter overrides it
        /// and is saved back to the session, so "debug=1" turns debugging on for later requests and
        /// any other value, such as "debug=0", turns it off. Errors while reading the query string
        /// are swallowed and leave the session value in force.
        /// </summary>
        bool getIsDebugEnabled()
        {
            if (_debugEnabled != null)
                return _debugEnabled.Value;
            else
            {
                bool isDebug = false;
                object sessionValue = LoadDataFromSession("IsDebug");
                if (sessionValue != null && sessionValue is bool)
                    isDebug = (bool)sessionValue;
                if (HttpContext.Current != null && HttpContext.Current.Request != null)
                {
                    try
                    {
                        string debugParam = HttpContext.Current.Request.QueryString["debug"];
                        if (!string.IsNullOrEmpty(debugParam))
                        {
                            isDebug = debugParam == "1";
                            SaveDataToSession("IsDebug", isDebug);
                        }
                    }
                    catch { }
                }
                _debugEnabled = isDebug;
                return isDebug;
            }
        }

        /// <summary>
        /// Writes to the database log only when getIsDebugEnabled is true, so the many trace calls
        /// in this file cost nothing beyond building the message when debugging is off.
        /// </summary>
        public void debugToDB(string msg)
        {
            bool isDebug = getIsDebugEnabled();
            if (isDebug)
                LogToDB(msg);
        }

        /// <summary>
        /// Sets the language and the currency independently; a null argument leaves that part
        /// unchanged. Unlike SetLanguageAndCurrency, it never writes to the cart and never derives
        /// the currency from the language, so callers must handle both.
        /// </summary>
        public void SetLanguageAndCurrencyToBusinessCore(Language language, Currency currency)
        {
            if (language != null)
            {
                debugToDB("SetLanguageAndCurrencyToBusinessCore: Nastavuji Language=" + language.Code);
                businessCore.ActiveLanguage = language;
                if (ActualLanguageID != language.IDLanguage)
                    ActualLanguageID = language.IDLanguage;
            }
            if (currency != null)
            {
                debugToDB("SetLanguageAndCurrencyToBusinessCore: Nastavuji Currency=" + currency.Code);
                businessCore.PriceModule.ActiveCurrency = currency;
                if (ActualCurrencyID != currency.IDCurrency)
                    ActualCurrencyID = currency.IDCurrency;
            }
        }

        /// <summary>
        /// A currency is assigned only when none is active or force is true. The language's own
        /// currency wins; without an active language or language currency, the price module's
        /// default currency is used. Example: a switch to a language whose currency differs calls
        /// this with force true, so that currency replaces the old one. The cart gets IDCurrency
        /// only when both force and updateCart are true, even if the currency ID did not actually
        /// change.
        /// </summary>
        private void SetActiveCurrencyByLangToBusinessCore(bool force, bool updateCart)
        {
            if (businessCore.ActiveLanguage != null && businessCore.ActiveLanguage.Currency != null)
            {
                if (businessCore.PriceModule.ActiveCurrency == null || force)
                {
                    businessCore.PriceModule.ActiveCurrency = businessCore.ActiveLanguage.Currency;
                    if (ActualCurrencyID != businessCore.ActiveLanguage.IDCurrency)
                        ActualCurrencyID = businessCore.ActiveLanguage.IDCurrency;
                }
            }
            else
            {
                if (businessCore.PriceModule.ActiveCurrency == null || force)
                {
                    businessCore.PriceModule.ActiveCurrency = businessCore.PriceModule.DefaultCurrency;
                    if (ActualCurrencyID != businessCore.PriceModule.DefaultCurrency.IDCurrency)
                        ActualCurrencyID = businessCore.PriceModule.DefaultCurrency.IDCurrency;
                }
            }
            if (force && updateCart)
                SetCartData("IDCurrency", ActualCurrencyID.ToString(), 1);
        }

        /// <summary>
        /// set target country and language/currency
        /// </summary>
        /// <param name="profile"></param>
        void SetTargetCountryByIPAddress(Quaretix.InShop.LayoutModule.Profile profile, string ip)
        {
            // Does nothing beyond a debug log when the IP cannot be mapped to a known country.
            Country country = getCountryByIP(ip);
            if (country != null)
            {
                var settings = GetTargetCountryByIPSetting();
                // A change is measured against the current target country, or against the default
                // country when no target is set yet. Example: no target, default country ID 1, IP
                // country ID 1 gives false, so language and currency stay untouched.
                bool isCountryChange = (businessCore.PriceModule.TargetCountry == null && businessCore.PriceModule.DefaultCountry.IDCountry != country.IDCountry) ||
                    (businessCore.PriceModule.TargetCountry != null && businessCore.PriceModule.TargetCountry.IDCountry != country.IDCountry);
                debugToDB("SetTargetCountryByIPAddress: isCountryChange=" + isCountryChange.ToString());
                // The target country is always replaced by the IP country, but the cart is written
                // only on a real change, which avoids a cart update on every request.
                ActualTargetCountryID = country.IDCountry;
                businessCore.PriceModule.TargetCountry = country;
                // zaznamenani do Cart
                if (isCountryChange)
                    SetCartData("IDTargetCountry", ActualTargetCountryID.ToString(), 1);

                Language language = null;
                Currency currency;
                // Language selection runs only on a country change and when the setting allows it.
                // The order is: the country's default language if the profile enables it, else the
                // first enabled entry of UsedLanguages, else the language named by DefLangCode.
                if (isCountryChange && settings.SetLanguage)
                {
                    if (country.DefaultLanguage != null && profile.IsLanguageEnabled(country.DefaultLanguage))
                    {
                        language = country.DefaultLanguage;
                    }
                    else if (country.UsedLanguages.Count > 0)
                    {
                        for (int i = 0; i < country.UsedLanguages.Count; i++)
                        {
                            if (profile.IsLanguageEnabled(country.UsedLanguages[i].Language))
                            {
                                language = country.UsedLanguages[i].Language;
                                break;
                            }
                        }
                    }
                    if (language == null)
                    {
                        if (!String.IsNullOrEmpty(settings.DefLangCode))
                        {
                            debugToDB("SetTargetCountryByIPAddress: jazyk podle zeme neni urcen, beru DefLangCode:" + settings.DefLangCode);
                            try
                            {
                                // An unknown DefLangCode makes GetLanguage throw; the error is
                                // logged and language stays null, so only the currency may still
                                // be applied.
                                language = businessCore.GetLanguage(settings.DefLangCode);
                            }
                            catch (Exception)
                            {
                                LogToDB(
                                    "SetTargetCountryByIPAddress: neexistujici jazyk urceny v DefLangCode: " + settings.DefLangCode);
                            }
                        }
                        else
                            LogToDB("SetTargetCountryByIPAddress: neni nastaven DefLangCode");
                    }
                    else
                    {
                        debugToDB("SetTargetCountryByIPAddress: selected language=" + language.Code);
                    }
                }
                currency = null;
                // Currency selection has the same guard. The order is: the country's currency if
                // the profile enables it, else the chosen language's currency (not checked against
                // the profile), else the configured default for the country's text code.
                if (isCountryChange && settings.SetCurrency)
                {
                    if (country.Currency != null)
                        debugToDB("SetTargetCountryByIPAddress: country.Currency=" + country.Currency.Code + ", isCurrencyEnabled=" + profile.IsCurrencyEnabled(country.Currency).ToString());
                    if (country.Currency != null && profile.IsCurrencyEnabled(country.Currency))
                    {
                        currency = country.Currency;
                    }
                    else if (language != null)
                    {
                        currency = language.Currency;
                        if (currency != null)
                            debugToDB("SetTargetCountryByIPAddress: taking currency by language: " + currency.Code);
                    }
                    if (currency == null)
                    {
                        currency = businessCore.GetCurrency(settings.GetDefCurrencyCode(country.TextCode));
                        if (currency != null)
                            debugToDB("SetTargetCountryByIPAddress: taking defcurrency: " + currency.Code);
                    }
                }

                // Only the currency is written to the cart here; the chosen language reaches the
                // business core and ActualLanguageID but not the cart's IDLanguage.
                if (language != null || currency != null)
                {
                    SetLanguageAndCurrencyToBusinessCore(language, currency);
                    if (currency != null)
                        SetCartData("IDCurrency", currency.IDCurrency.ToString(), 1);
                }
            }
            else
            {
                debugToDB("SetTargetCountryByIPAddress: country by IP is NULL");
            }
        }

        /// <summary>
        /// Returns the host of the current request, or null outside a request; unlike
        /// getCurrentDomain it has no fallbacks.
        /// </summary>
        string getCurrentDomainFromRequest()
        {
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                return HttpContext.Current.Request.Url.Host;
            }
            return null;
        }

        /// <summary>
        /// Falls back in order: request host, the business core's SEO domain, the domain stored for
        /// asynchronous actions, and finally the last used domain. This lets code running without
        /// an HttpContext still produce a domain.
        /// </summary>
        public string getCurrentDomain()
        {
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                return HttpContext.Current.Request.Url.Host;
            }
            else if (!string.IsNullOrEmpty(businessCore.DomainForSEO))
                return businessCore.DomainForSEO;
            else if (!string.IsNullOrEmpty(_asyncActionDomain))
                return _asyncActionDomain;
            else return GetLastUsedDomain();
        }

        /// <summary>
        /// Reads REMOTE_ADDR rather than any forwarded header, and returns null outside a request.
        /// </summary>
        string getCurrentIPAddress()
        {
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                string remoteaddr = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
                // Addresses in the private 10.x range are replaced with one fixed public address,
                // so local-network clients still get an address a geolocation lookup can resolve.
                if (remoteaddr != null)
                {
                    //presmerovani na Cesko pro pripad, ze jsme v lokalnim netu
                    if (remoteaddr.StartsWith("10."))
                        remoteaddr = "203.0.113.12";
                }
                return remoteaddr;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the lookup yields no code, the code is not a known country, or
        /// anything throws (the exception is logged). In debug mode the loopback address is forced
        /// to "CZ". The raw code is kept in CountryByIPAddress even when no Country object is
        /// found.
        /// </summary>
        Country getCountryByIP(string ipAddress)
        {
            Country country = null;
            try
            {
                string countryCode = statLogger.GetCountryCodeByIP(ipAddress);
                if (getIsDebugEnabled() && ipAddress == "127.0.0.1")
                    countryCode = "CZ";
                debugToDB("getCountryByIP(" + ipAddress + ")=" + countryCode);
                
                CountryByIPAddress = countryCode;
                
                if (!string.IsNullOrEmpty(countryCode))
                    country = businessCore.GetCountry(countryCode);
                
            }
            catch (Exception e)
            {
                LogToDB(e);
            }
            return country;
        }

        public void SetActiveLanguageToBusinessCore(int IDLanguage)
        {
            SetActiveLanguageToBusinessCore(IDLanguage, true);
        }

        /// <summary>
        /// Resolves the ID first; the overload that takes a Language does the actual work.
        /// </summary>
        public void SetActiveLanguageToBusinessCore(int IDLanguage, bool updateCart)
        {
            Language language = businessCore.GetLanguage(IDLanguage);
            SetActiveLanguageToBusinessCore(language, updateCart);
        }

        /// <summary>
        /// Read once from the ShopManager.PreferCustomerCurrency app setting and cached in
        /// _preferCustomerCurrency; it defaults to false when the setting is missing or
        /// unrecognised.
        /// </summary>
        private bool PreferCustomerCurrency
        {
            get
            {
                if (_preferCustomerCurrency == null)
                {
                    _preferCustomerCurrency = getWebConfigValue("ShopManager.PreferCustomerCurrency", false);
                }
                return _preferCustomerCurrency.Value;
            }
        }

        public void SetActiveLanguageToBusinessCore(Language language)
        {
            SetActiveLanguageToBusinessCore(language, true);
        }

        /// <summary>
        /// Order matters. Language and currency are set first, and then a logged-in customer's own
        /// currency may replace the language currency. The skin is reselected without saving
        /// images, because the images are cached right after with the new language. Texts for the
        /// active profile and language are cached as well. The customer currency is used only if
        /// the language lists it among its enabled currencies (FindByCurrency not -1). That
        /// override is not written to the cart.
        /// </summary>
        public void SetActiveLanguageToBusinessCore(Language language, bool updateCart)
        {
            TimeLogStart("SetActiveLanguageToBusinessCore");
            try
            {
                SetLanguageAndCurrency(language, updateCart);

                if (!businessCore.UserSession.UserAccount.IsAnonymous)
                {
                    if (PreferCustomerCurrency == true)
                    {
                        Currency customerCurrency = businessCore.UserSession.UserAccount.Currency;
                        if (customerCurrency != null && language.IDCurrency != customerCurrency.IDCurrency)
                        {
                            int langIndex = language.EnabledCurrencies.FindByCurrency(customerCurrency);
                            if (langIndex != -1)
                            {
                                ActualCurrencyID = customerCurrency.IDCurrency;
                                businessCore.PriceModule.ActiveCurrency = customerCurrency;
                            }
                        }
                    }
                }

                SetActiveSkinToBusinessCore(false);

                layoutModule.SaveTextsToCache((Quaretix.InShop.LayoutModule.Profile)businessCore.ActiveProfile, language, 0);

                layoutModule.SaveImagesToCache(((Skin)businessCore.ActiveSkin).Schema, language);
            }
            finally
            {
                TimeLogStop("SetActiveLanguageToBusinessCore");
            }
        }

        /// <summary>
        /// Runs the currency step with force and cart update, but only when no currency is active,
        /// so an existing choice is kept.
        /// </summary>
        private void SetDefaultCurrencyToBusinessCore()
        {
            if (businessCore.PriceModule.ActiveCurrency == null)
                SetActiveCurrencyByLangToBusinessCore(true, true);
        }

        /// <summary>
        /// Decided purely by the username "guest", compared case-insensitively, not by the
        /// account's IsAnonymous flag.
        /// </summary>
        public bool IsAnonymousUser
        {
            get
            {
                if (businessCore.UserSession.UserAccount.Username.ToLower().CompareTo("guest") == 0) return true;
                return false;
            }
        }

        public void SetActiveSkinToBusinessCore()
        {
            SetActiveSkinToBusinessCore(true);
        }

        /// <summary>
        /// The session value "defaultcountry" is treated as an external country ID. Any failure in
        /// the lookup or the assignment is swallowed, leaving the default country unchanged.
        /// </summary>
        public void SetDefaultCountryToBusinessCore()
        {
            if (LoadDataFromSession("defaultcountry") != null)
            {
                try
                {
                    string strDefaultCountryCode = LoadDataFromSession("defaultcountry").ToString();
                    Country defaultCountry = BusinessCore.GetCountryByExternalID(strDefaultCountryCode);
                    BusinessCore.DefaultCountry = defaultCountry;
                }
                catch { }
            }
        }

        /// <summary>
        /// vse malymi pismeny, oddeleno |
        /// </summary>
        /// <param name="domains"></param>
        /// <returns></returns>
        public bool isDomain(string domains)
        {
            if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Request != null)
            {
                string host = System.Web.HttpContext.Current.Request.Url.Host.ToLower();
                string[] arrdoms = domains.ToLower().Split(new char[] { '|',';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string d in arrdoms)
                {
                    if (d == host)
                        return true;
                }
            }
            return false;
        }

        public void SetActiveSkinToBusinessCore(bool SaveImages)
        {
            TimeLogStart("SetActiveSkinToBusinessCore");
            try
            {
                Skin skin = null;
                EnumSkinSelection selection = EnumSkinSelection.PROFILEDEFAULT;
                // 1.Selekce skinu podle SkinId ulozeneho v session
                if (LoadDataFromSession("skinid") != null && LoadDataFromSession("skinid") is int)
                {
                    // A session "skinid" is used only when it is stored as an int. If it resolves
                    // to no skin, the later steps still run.
                    int skinId = (int)LoadDataFromSession("skinid");
                    skin = layoutModule.GetSkin(skinId);
                    selection = EnumSkinSelection.SKINIDFROMSESSION;
                }
                // 2.Selekce skinu podle SkinUID ulozeneho v session
                if (skin == null)
                    if (LoadDataFromSession("skinuid") != null)
                    {
                        // Any non-null "skinuid" value is converted to a string and used as the
                        // skin's unique ID.
                        string skinUID = LoadDataFromSession("skinuid").ToString();
                        skin = layoutModule.GetSkin(skinUID);
                        selection = EnumSkinSelection.SKINUIDFROMSESSION;
                    }
                // 3.Nacteni skinu aktivniho Profilu, defaultniho pro Profile
                if (skin == null)
                {
                    // The profile's own skin is the last fallback; the chosen source is recorded
                    // in selection only for the diagnostic logs below.
                    skin = layoutModule.GetSkin((Quaretix.InShop.LayoutModule.Profile)businessCore.ActiveProfile);
                }

                // The Actual* fields are assigned only when they differ, which keeps the setters
                // from running without need.
                businessCore.ActiveSkin = skin;
                if (ActualSkinID != skin.IDSkin)
                    ActualSkinID = skin.IDSkin;

                // Diagnostic logging, enabled by the LayoutByDomain.Debug setting. For the
                // hard-coded domain list it records how the skin was chosen whenever the skin is
                // anything other than IDSkin 1 with IDTemplateSet 3.
                if (DebugLayoutByDomain && isDomain("shop-one.example|www.shop-one.example"))
                {
                    if (!(skin.IDSkin == 1 && skin.IDTemplateSet == 3))
                    {
                        string strDomain = System.Web.HttpContext.Current.Request.Url.Host;
                        int levelID = 0;
                        if (SelectedLevel != null)
                            levelID = SelectedLevel.IDLevel;
                        LogToDB("shop-one.example: SKIN selected: " + skin.UniqueID + ", IDSkin: " + skin.IDSkin +
                            ", templateset: " + skin.TemplateSet.Name + ", selection: " +
                            selection.ToString() + ", domain: " + strDomain + ", selectedLevelID: " + levelID);
                    }
                }


                if (ActualTemplateSetID != skin.TemplateSet.IDTemplateSet)
                    ActualTemplateSetID = skin.TemplateSet.IDTemplateSet;
                // Variant and version are worked out again only when the template set directory
                // changes. If the directory stays the same, only the variant is synced and the
                // version is kept.
                if (ActualTemplateSetDirectory != skin.TemplateSet.Directory)
                {
                    ActualTemplateSetDirectory = skin.TemplateSet.Directory;
                    ActualTemplateSetVariant = skin.TemplateSet.SelectedVariant;
                    // A selected version of "0" means no version (an empty string); any other
                    // non-empty value is used as given.
                    if (!String.IsNullOrEmpty(skin.TemplateSet.SelectedVersion))
                    {
                        if (skin.TemplateSet.SelectedVersion == "0")
                            ActualTemplateSetVersion = "";
                        else
                            ActualTemplateSetVersion = skin.TemplateSet.SelectedVersion;
                    }
                    else
                    {
                        //verze sablony selectu je prazdna, mozna je nastavena globalne...
                        string lastVersion = String.Empty;
                        // For this template set UID only, a version stored under
                        // "UsedResponsiveIS5Version" is tried before the fallbacks below.
                        if (skin.TemplateSet.UniqueID == "RESPONSIVEIS5_TEMPLATESET")
                        {
                            lastVersion = BusinessCore.readSVRGarbage("UsedResponsiveIS5Version");
                        }
                        if (!String.IsNullOrEmpty(lastVersion))
                            ActualTemplateSetVersion = lastVersion;
                        else
                        {//nemam ulozenou verzi pouzitou pro RESPONSIVE5... pouzij posledni posledni.
                            // The custom layout's current version comes next, where "-" means no
                            // version. The template set's last version is used when that too is
                            // empty.
                            string currTemplateSetVersion = layoutModule.GetCurrentTemplateSetVersionByCustomLayout();
                            if (currTemplateSetVersion == "-")
                                ActualTemplateSetVersion = String.Empty;
                            else if (!String.IsNullOrEmpty(currTemplateSetVersion))
                            {
                                ActualTemplateSetVersion = currTemplateSetVersion;
                            }
                            else
                            {
                                ActualTemplateSetVersion = layoutModule.GetLastTemplateSetVersion(skin.TemplateSet);
                            }
                        }
                    }
                }
                else if (ActualTemplateSetVariant != skin.TemplateSet.SelectedVariant)
                    ActualTemplateSetVariant = skin.TemplateSet.SelectedVariant;

                // Callers pass false when they cache the images themselves, as
                // SetActiveLanguageToBusinessCore does with the new language.
                if (SaveImages)
                {
                    layoutModule.SaveImagesToCache(skin.Schema, this.businessCore.ActiveLanguage);
                }

                // Logs, with the raw URL, when a request for the hard-coded domains ends up with a
                // template set directory other than that domain's name.
                if (DebugLayoutByDomain && isDomain("shop-one.example|www.shop-one.example") && ActualTemplateSetDirectory != "shop-one.example")
                {
                    string strDomain = System.Web.HttpContext.Current.Request.Url.Host;
                    int levelID = 0;
                    if (SelectedLevel != null)
                        levelID = SelectedLevel.IDLevel;
                    LogToDB("shop-one.example: INVALID TemplateSetDirectory! " + this.ActualTemplateSetDirectory +
                        ", IDSkin: " + skin.IDSkin + ", templateset: " + skin.TemplateSet.Name + ", selection: " +
                        selection.ToString() + ", domain: " + strDomain + ", selectedLevelID: " + levelID + ", url: " + System.Web.HttpContext.Current.Request.RawUrl);
                }
            }
            finally
            {
                TimeLogStop("SetActiveSkinToBusinessCore");
            }
        }

        /// <summary>
        /// Read once per instance from the CartSharing.Enabled app setting and cached in
        /// _CartSharingEnabled.
        /// </summary>
        public bool CartSharingEnabled
        {
            get
            {
                if (_CartSharingEnabled != null)
                    return _CartSharingEnabled.Value;
                else
                {
                    _CartSharingEnabled = getCartSharingEnabled();
                    return _CartSharingEnabled.Value;
                }
            }
        }

        /// <summary>
        /// A missing or empty setting means disabled; any other value is parsed by
        /// StaticFunctions.BoolFromString.
        /// </summary>
        bool getCartSharingEnabled()
        {
            string value = WebConfigurationManager.AppSettings["CartSharing.Enabled"];
            if (string.IsNullOrEmpty(value))
                return false;
            else
                return StaticFunctions.BoolFromString(value);
        }

        /// <summary>
        /// Read once per instance from the LoginSharing.Enabled app setting and cached in
        /// _LoginSharingEnabled.
        /// </summary>
        public bool LoginSharingEnabled
        {
            get
            {
                if (_LoginSharingEnabled != null)
                    return _LoginSharingEnabled.Value;
                else
                {
                    _LoginSharingEnabled = getLoginSharingEnabled();
                    return _LoginSharingEnabled.Value;
                }
            }
        }

        bool getLoginSharingEnabled()
        {
            string value = WebConfigurationManager.AppSettings["LoginSharing.Enabled"];
            if (string.IsNullOrEmpty(value))
                return false;
            else
                return StaticFunctions.BoolFromString(value);
        }

        /// <summary>
        /// Logs in the account that a shared user ID points to, but only when the sharing table
        /// exists, sharing is enabled and the current user is the guest. The IP, and then the
        /// account, must both pass the login protector; without a protector no login happens. An
        /// unknown or invalid ID is recorded as a failed "shareduserid" login. After a successful
        /// login, the current session is logged out first. The account's currency becomes active
        /// when the active language enables it.
        /// </summary>
        void LoginAccountBySharedUserId(string user_id)
        {
            if (_loginSharingTable != null && LoginSharingEnabled)
            {
                if (IsAnonymousUser)
                {
                    string ip = HttpContext.Current.Request.UserHostAddress; //IP adresa originalniho volajiciho (z prohliaeye) nebo jeho proxy
                    int accountId = _loginSharingTable.GetValidIDAccount(user_id);
                    if (accountId > 0)
                    {
                        if (LoginProtector != null)
                        {
                            bool logincheck = LoginProtector.CanLogin(ip);
                            if (logincheck)
                            {
                                Account account = new Account(businessCore, accountId);
                                logincheck = LoginProtector.CanLogin(account);

                                if (logincheck)
                                {
                                    BusinessCore.LogOut();
                                    Session session = BusinessCore.Login(account);
                                    // prepinac nabidky - pokud ma zakaznik v uctu zadanou menu, pouziji ji
                                    if (session.UserAccount.IDCurrency > 0)
                                    {
                                        if (BusinessCore.ActiveLanguage.EnabledCurrencies.FindByCurrency(session.UserAccount.IDCurrency)
                                            != null)
                                        {
                                            ActualCurrencyID = session.UserAccount.IDCurrency;
                                            BusinessCore.PriceModule.ActiveCurrency = new Currency(BusinessCore, this.ActualCurrencyID);
                                        }
                                    }

                                    // The session parameters are refreshed and the nest is set
                                    // only after the currency switch, so they reflect the final
                                    // state.
                                    UpdateSessionParams(session);
                                    session.UserNest = BusinessCore.GetNest("Server");
                                }
                            }
                        }
                    }
                    else if (LoginProtector != null)
                        LoginProtector.WriteFailedLogin("shareduserid", user_id, ip);
                }
            }
        }

        /// <summary>
        /// Makes a one-off token, a GUID in "N" format (32 hex digits without dashes), and
        /// registers it with the account ID. LoginAccountBySharedUserId later turns that token back
        /// into a login. Returns null when login sharing has no table.
        /// </summary>
        public string GetAccountLoginUserID(Account account)
        {
            if (_loginSharingTable != null)
            {
                string user_id = Guid.NewGuid().ToString("N");
                _loginSharingTable.RegisterUserID(user_id, account.IDAccount);
                return user_id;
            }
            else return null;
        }

        /// <summary>
        /// Read once per instance from the LayoutByDomain.Debug app setting; it gates the
        /// domain-specific skin logging in SetActiveSkinToBusinessCore.
        /// </summary>
        public bool DebugLayoutByDomain
        {
            get
            {
                if (_DebugLayoutByDomain == null)
                {
                    _DebugLayoutByDomain = GetWebConfigValue("LayoutByDomain.Debug",false);
                }
                return _DebugLayoutByDomain.Value;
            }
        }

        /// <summary>
        /// A missing or empty setting returns defValue; other text goes through
        /// StaticFunctions.ConvertToDouble with the same default.
        /// </summary>
        public static double getWebConfigValue(string name, double defValue)
        {
            object o = WebConfigurationManager.AppSettings[name];
            if (o != null)
            {
                if (o is double) return (double)o;
                else if (o.ToString() == "")
                    return defValue;
                else
                {
                    return StaticFunctions.ConvertToDouble(o.ToString(),defValue);
                }
            }
            return defValue;
        }

        /// <summary>
        /// Only "1" and "true" (any case) give true, and only "0" and "false" give false. Any other
        /// text, such as "yes", or a missing key returns defValue.
        /// </summary>
        public static bool getWebConfigValue(string name, bool defValue)
        {
            object o = WebConfigurationManager.AppSettings[name];
            if (o != null)
            {
                if (o.ToString() == "1" || o.ToString().ToLower() == "true")
                    return true;
                if (o.ToString() == "0" || o.ToString().ToLower() == "false")
                    return false;
            }
            return defValue;
        }

        public static int getWebConfigValue(string name, int defValue)
        {
            object o = WebConfigurationManager.AppSettings[name];
            if (o != null)
            {
                return StaticFunctions.ConvertToInt(o, defValue);
            }
            return defValue;
        }
        /// <summary>
        /// Obraci se pouze na webconfig (appsettings)
        /// </summary>
        /// <param name="name"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public static short getWebConfigValue(string name, short defValue)
        {
            // Conversion, including the fallback for text that does not parse, is left to
            // StaticFunctions.ConvertToShort with defValue.
            object o = WebConfigurationManager.AppSettings[name];
            if (o != null)
            {
                return StaticFunctions.ConvertToShort(o, defValue);
            }
            return defValue;
        }

        /// <summary>
        /// Returns the raw setting text, even when it is empty; only a missing key yields defValue.
        /// </summary>
        public static string getWebConfigValue(string name, string defValue)
        {
            object o = WebConfigurationManager.AppSettings[name];
            if (o != null)
            {
                return o.ToString();
            }
            return defValue;
        }

        /// <summary>
        /// The instance GetWebConfigValue overloads only forward to the static getWebConfigValue
        /// overloads, so both have the same defaults and parsing.
        /// </summary>
        public bool GetWebConfigValue(string name, bool defValue)
        {
            return getWebConfigValue(name, defValue);
        }

        public int GetWebConfigValue(string name, int defValue)
        {
            return getWebConfigValue(name, defValue);
        }

        public double GetWebConfigValue(string name, double defValue)
        {
            return getWebConfigValue(name, defValue);
        }

        public string GetWebConfigValue(string name, string defValue)
        {
            return getWebConfigValue(name, defValue);
        }

        public short GetWebConfigValue(string name, short defValue)
        {
            return getWebConfigValue(name, defValue);
        }

        /// <summary>
        /// Nastaveni pro el.zbozi
        /// </summary>
        public ElectronicGoodsSetting getElectronicGoodsSetting()
        {
            // "Enabled" is read without a default and cast straight to bool. The two payment
            // restrictions default to false when they are not configured.
            ShopManager sm = this;
            ElectronicGoodsSetting electronicGoodsSetting = new ElectronicGoodsSetting();
            electronicGoodsSetting.ElectronicGoodsEnabled = (bool)sm.GetConfigValue("ElectronicGoods", "Enabled");
            electronicGoodsSetting.OnlyOnlinePaymentsForElectronicGoods =
                (bool)sm.GetConfigValue("ElectronicGoods", "InAdvancePaymentsOnly", typeof(bool), false);
            electronicGoodsSetting.naSplatkyAllowed =
                (bool)sm.GetConfigValue("ElectronicGoods", "InAdvancePaymentsWithHire", typeof(bool), false);
            return electronicGoodsSetting;
        }

        /// <summary>
        /// Known domains come from robots\_domains.xml under the application root. If that file has
        /// broken XML, the backup "_domains.xml~" is tried, and an error is logged only if the
        /// backup fails too. When there is no file, only the current request host is returned.
        /// </summary>
        List<string> getAllDomains()
        {
            string appPath = HttpRuntime.AppDomainAppPath;
            string robotsDir = Path.Combine(appPath, @"robots\");
            List<string> list = new List<string>();
            if (!string.IsNullOrEmpty(robotsDir))
            {
                string filename = Path.Combine(robotsDir, @"_domains.xml");
                if (File.Exists(filename)) //musi existovat vygenerovany xml soubor s domenami -> pro performance...
                {
                    try
                    {
                        loadDomainsList(list, filename);
                    }
                    catch (XmlException x)//uilne puknuty xml
                    {
                        string bakname = Path.Combine(robotsDir, @"_domains.xml~");
                        if (File.Exists(bakname))
                        {
                            try
                            {
                                loadDomainsList(list, bakname);
                            }
                            catch
                            {
                                LogError(x, 3, "ShopManager", "getAllDomains");
                            }
                        }
                    }
                }
            }
            // File entries are lower-case, so the host is compared in lower case. It is added only
            // when it is not already listed.
            string currentdomain = getCurrentDomainFromRequest();
            if (!string.IsNullOrEmpty(currentdomain))
            {
                if (list.IndexOf(currentdomain.ToLower()) == -1)
                {
                    list.Add(currentdomain);
                }
            }
            return list;
        }

        /// <summary>
        /// The XmlResolver is set to null before loading, so no external resources referenced by
        /// the file are resolved.
        /// </summary>
        private static void loadDomainsList(List<string> list, string domainsFile)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(domainsFile);

            XmlNodeList domains = xmlDocument.SelectNodes("/domains/domain");
            foreach (XmlNode domain in domains)
            {
                // A domain without a LastUsed attribute counts as used now and is kept.
                DateTime ld = DateTime.Now;

                string host = domain.InnerText;

                //rychla pojistka
                string datetime = StaticFunctions.GetAttributeValue(domain, "LastUsed");
                if (!string.IsNullOrEmpty(datetime))
                {
                    // If LastUsed does not parse, TryParse sets ld to DateTime.MinValue and the
                    // domain is dropped.
                    DateTime.TryParse(datetime,out ld);
                }
                // Only domains used within the last 30 days are kept. Example: LastUsed 31 days
                // ago plus 30 days is still in the past, so it is skipped.
                if (ld.AddDays(30) > DateTime.Now)
                    list.Add(host.ToLower());
            }
        }


        /// <summary>
        /// Uses a fresh LayoutModule for the lookups. Each domain's startup parameters are stored
        /// under its lower-cased name, and domains without parameters are left out.
        /// </summary>
        public Dictionary<string, InShopModuleParametersTable> GetStartupConditionsForAllDomains()
        {
            ShopManager sm = this;
            Dictionary<string, InShopModuleParametersTable> list = new Dictionary<string, InShopModuleParametersTable>();
            List<string> domains = getAllDomains();
            LayoutModule.LayoutModule lm = new LayoutModule.LayoutModule(sm.LogObject, sm);

            foreach (string dom in domains)
            {
                InShopModuleParametersTable parTable = lm.GetStartupConditionByDomain(dom);
                if (parTable != null)
                    list.Add(dom.ToLower(), parTable);
            }

            return list;
        }


        public void RemoveFromCache(Type DataType, int HashCode)
        {
            RemoveFromCache(DataType, HashCode, this.CacheManager);
        }

        /// <summary>
        /// The key is "$$__" + upper-cased full type name + "_&amp;_". Example: System.String gives
        /// "$$__SYSTEM.STRING_&amp;_", with the hash code as a second key part. Returns quietly
        /// when no cache manager is given.
        /// </summary>
        public static void RemoveFromCache(Type DataType, int HashCode, CacheManager cacheManager)
        {
            if (cacheManager == null)
                return;
            string cacheKey = DataType.ToString().ToUpper();
            cacheKey = string.Format("$$__{0}_&_", cacheKey);
            cacheManager.Remove(cacheKey, HashCode.ToString(), 0, 0, 0, 0, 0);
        }

        public object LoadDataFromCache(Type DataType, int HashCode)
        {
            return this.LoadDataFromCache(DataType, HashCode, 0);
        }

        public object LoadDataFromCache(Type DataType, int HashCode, int IDUser)
        {
            return LoadDataFromCache(DataType, HashCode, IDUser, this.CacheManager);
        }

        /// <summary>
        /// The key is built exactly as SaveDataToCache builds it. A load finds an entry only if
        /// DataType matches the runtime type that was saved and the same hash code and user ID are
        /// given.
        /// </summary>
        public static object LoadDataFromCache(Type DataType, int HashCode, int IDUser, CacheManager cacheManager)
        {
            string cacheKey = DataType.ToString().ToUpper();
            cacheKey = string.Format("$$__{0}_&_", cacheKey);
            object data = cacheManager.Get(cacheKey, HashCode.ToString(), IDUser, 0, 0, 0, 0);
            return data;
        }

        public object LoadDataFromAnotherCache(Type DataType, int HashCode)
        {
            return LoadDataFromAnotherCache(DataType, HashCode, 0);
        }

        /// <summary>
        /// Returns null when the business core has no second cache, so callers cannot tell a
        /// missing cache from a cache miss.
        /// </summary>
        public object LoadDataFromAnotherCache(Type DataType, int HashCode, int IDUser)
        {
            if (this.businessCore.AnotherCache != null)
            {
                string cacheKey = DataType.ToString().ToUpper();
                cacheKey = string.Format("$$__{0}_&_", cacheKey);
                object data = this.businessCore.AnotherCache.Get(cacheKey, HashCode.ToString(), IDUser, 0, 0, 0, 0);
                return data;
            }
            else return null;
        }

        /// <summary>
        /// Also keys on the language ID, so it only finds entries saved with that same IDLanguage.
        /// </summary>
        public object LoadDataFromCache(Type DataType, int HashCode, int IDUser, int IDLanguage)
        {
            string cacheKey = DataType.ToString().ToUpper();
            cacheKey = string.Format("$$__{0}_&_", cacheKey);
            object data = this.CacheManager.Get(cacheKey, HashCode.ToString(), IDUser, IDLanguage, 0, 0, 0);
            return data;
        }

        public void SaveDataToCache(int HashCode, object Data)
        {
            SaveDataToCache(HashCode, Data, 0);
        }

        public void SaveDataToCache(int HashCode, object Data, int IDUser)
        {
            SaveDataToCache(HashCode, Data, IDUser, 0);
        }

        /// <summary>
        /// Uses priority 5 and expires validTime from now.
        /// </summary>
        public void SaveDataToCache(int HashCode, object Data, int IDUser, int IDLanguage, TimeSpan validTime)
        {
            SaveDataToCache(HashCode, Data, IDUser, IDLanguage, 5, validTime);
        }

        /// <summary>
        /// The key uses Data's runtime type, not a declared type. An object of a derived class is
        /// therefore saved under the derived class's name and must be loaded with that type.
        /// </summary>
        public void SaveDataToCache(int HashCode, object Data, int IDUser, int IDLanguage, int priority, TimeSpan validTime)
        {
            string cacheKey = Data.GetType().ToString().ToUpper();
            cacheKey = string.Format("$$__{0}_&_", cacheKey);
            this.CacheManager.Add(cacheKey, HashCode.ToString(), Data, IDUser, IDLanguage, 0, 0, 0, priority, DateTime.Now + validTime);
        }

        /// <summary>
        /// Shorter overloads end here with a 20-minute lifetime. User and language default to 0.
        /// </summary>
        public void SaveDataToCache(int HashCode, object Data, int IDUser, int IDlanguage)
        {
            SaveDataToCache(HashCode, Data, IDUser, IDlanguage, TimeSpan.FromMinutes(20));
        }

        public void SaveDataToAnotherCache(int HashCode, object Data)
        {
            SaveDataToAnotherCache(HashCode, Data, 0);
        }

        public void SaveDataToAnotherCache(int HashCode, object Data, int IDUser)
        {
            SaveDataToAnotherCache(HashCode, Data, IDUser, 0);
        }

        /// <summary>
        /// Stores with priority 3 instead of the main cache's 5. Does nothing when the business
        /// core has no second cache.
        /// </summary>
        public void SaveDataToAnotherCache(int HashCode, object Data, int IDUser, int IDLanguage, TimeSpan validTime)
        {
            if (this.businessCore.AnotherCache != null)
            {
                string cacheKey = Data.GetType().ToString().ToUpper();
                cacheKey = string.Format("$$__{0}_&_", cacheKey);
                this.businessCore.AnotherCache.Add(cacheKey, HashCode.ToString(), Data, IDUser, IDLanguage, 0, 0, 0, 3, DateTime.Now + validTime);
            }
        }

        public void SaveDataToAnotherCache(int HashCode, object Data, int IDUser, int IDlanguage)
        {
            SaveDataToAnotherCache(HashCode, Data, IDUser, IDlanguage, TimeSpan.FromMinutes(20));
        }

        /// <summary>
        /// A plain Hashtable with no locking. String keys are stored lower-cased by the helpers
        /// below, so direct access through this property must lower-case them as well.
        /// </summary>
        public Hashtable PageCache
        {
            get
            {
                return this.pageCache;
            }
            set
            {
                this.pageCache = value;
            }
        }

        /// <summary>
        /// prida nebo nahradi value za key
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void UpdatePageCache(object key, object value)
        {
            // A string key is lower-cased, so "Foo" and "foo" are the same entry. Removing before
            // adding turns Add into a replace instead of a duplicate-key exception. Does nothing
            // while PageCache is null.
            if (this.PageCache != null)
            {
                if (key is string)
                    key = ((string)key).ToLower();

                if (this.PageCache.Contains(key))
                    this.PageCache.Remove(key);

                this.PageCache.Add(key, value);
            }
        }

        /// <summary>
        /// Uses the same key lower-casing as UpdatePageCache; a missing key or a null cache is
        /// ignored.
        /// </summary>
        public void RemovePageCache(object key)
        {
            if (this.PageCache != null)
            {
                if (key is string)
                    key = ((string)key).ToLower();

                if (this.PageCache.Contains(key))
                    this.PageCache.Remove(key);
            }
        }

        /// <summary>
        /// Returns false both when the key is missing and when no page cache exists.
        /// </summary>
        public bool IsPageCache(object key)
        {
            if (this.PageCache != null)
            {
                if (key is string)
                    key = ((string)key).ToLower();

                return this.PageCache.Contains(key);
            }
            else
                return false;
        }

        /// <summary>
        /// Reads from the parameters table stored under the "parameters" entry. Returns null for a
        /// null key, a missing table or a missing parameter. Unlike the methods above, it does not
        /// lower-case the key.
        /// </summary>
        public object LoadParamFromPageCache(string key)
        {
            object data = null;
            if (key != null)
            {
                if ((this.PageCache != null) && (this.PageCache.Contains("parameters")) && ((InShopModuleParametersTable)this.PageCache["parameters"]).Contains(key))
                    data = ((InShopModuleParametersTable)this.PageCache["parameters"])[key];
            }
            return data;
        }

        /// <summary>
        /// The prefix match ignores case. Example: prefix "Cart." matches "cart.items" and
        /// "CART.total". Returns null, not an empty table, when nothing matches or no parameters
        /// are cached.
        /// </summary>
        public Hashtable LoadPrefixedParamFromPageCache(string prefix)
        {
            Hashtable data = null;
            if (PageCache != null)
            {
                if (PageCache.Contains("parameters"))
                {
                    InShopModuleParametersTable parametersCache = (InShopModuleParametersTable)this.PageCache["parameters"];
                    foreach (System.Collections.DictionaryEntry parameter in parametersCache)
                    {
                        if (parameter.Key.ToString().ToLower().StartsWith(prefix.ToLower()))
                        {
                            if (data == null) data = new Hashtable();
                            data.Add(parameter.Key, parameter.Value);
                        }
                    }
                }
            }
            return data;
        }
    }
}
