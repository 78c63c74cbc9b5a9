using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Configuration;
using Quaretix.InShop.BusinessLayer.BusinessConfig;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.Logging;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Core of the business layer for one ShopManager: the database engine, caches and
    /// configuration, the logged-in user's session, the active language/profile/skin, the price
    /// module, reference data (nests, languages, currencies, countries, global settings), the
    /// stored-value table (dbo.SVRGarbage) and logging.
    /// </summary>
    public partial class BusinessCore
    {
        private static IInShopCryptoProvider _cryptoProvider;

        private readonly DBEngine _dbEngine;
        private readonly LogObject _logObject;
        private readonly CacheManager _cacheManager;
        private CacheManager _cache;
        private readonly Hashtable _configTable;
        private readonly BusinessLayerConfig _blConfig;

        private Session _userSession;
        private PriceModule _priceModule;
        private DeliveryTimeSettings _deliveryTimeSettings;
        private bool? _autoGroupingEnabled;
        private string _domainForSEO;

        // the licence's validators are the shop's (registered at its start), shared by every core
        private static readonly Dictionary<Type, IMaxCountValidator> _maxCountValidators = new Dictionary<Type, IMaxCountValidator>();
        private static readonly Dictionary<Type, ICollectionValidator> _collectionValidators = new Dictionary<Type, ICollectionValidator>();

        /// <summary>
        /// Creates the business core over an open database engine.
        /// </summary>
        /// <param name="dbEngine">Database engine of the owning ShopManager.</param>
        /// <param name="logObject">Message log.</param>
        /// <param name="cacheManager">Object cache (may be null).</param>
        /// <param name="config">Settings of the core; "ConfigPath" names the modules config folder.</param>
        /// <param name="blConfig">Business layer configuration (constraints).</param>
        public BusinessCore(DBEngine dbEngine, LogObject logObject, CacheManager cacheManager, Hashtable config, BusinessLayerConfig blConfig)
        {
            _dbEngine = dbEngine;
            _logObject = logObject;
            _cacheManager = cacheManager;
            _cache = cacheManager;
            _configTable = config ?? new Hashtable();
            _blConfig = blConfig;
        }

        #region Infrastructure

        /// <summary>
        /// Crypto provider of the shop (from Shop.CryptoProvider); one for all cores.
        /// </summary>
        public static IInShopCryptoProvider CryptoProvider
        {
            get { return _cryptoProvider; }
            set { _cryptoProvider = value; }
        }

        /// <summary>
        /// The database engine the core reads and writes through.
        /// </summary>
        public DBEngine DBEngineMod
        {
            get { return _dbEngine; }
        }

        /// <summary>
        /// Object cache of the business layer; the shop cache unless replaced (e.g. by a disabled
        /// cache for bulk work that must read the database).
        /// </summary>
        public CacheManager Cache
        {
            get { return _cache; }
            set { _cache = value; }
        }

        /// <summary>
        /// Cache for data other than business objects (page data): always the shop cache the
        /// core was created with, even when <see cref="Cache"/> is replaced.
        /// </summary>
        public CacheManager AnotherCache
        {
            get { return _cacheManager; }
        }

        /// <summary>
        /// Data read from the core's database, kept under the key in the shop cache
        /// (<see cref="AnotherCache"/>) for the given time; read again when it is not there.
        /// </summary>
        internal T GetCachedData<T>(string key, TimeSpan validTime, Func<DBEngine, T> load) where T : class
        {
            string subKey = _dbEngine.ConnectionString ?? string.Empty;
            T data = _cacheManager != null ? _cacheManager.Get(key, subKey, 0, 0, 0, 0, 0) as T : null;
            if (data == null)
            {
                data = load(_dbEngine);
                if (_cacheManager != null)
                    _cacheManager.Add(key, subKey, data, 0, 0, 0, 0, 0, 5, DateTime.Now + validTime);
            }
            return data;
        }

        /// <summary>Drops the data kept by <see cref="GetCachedData{T}"/> under the key.</summary>
        internal void RemoveCachedData(string key)
        {
            if (_cacheManager != null)
                _cacheManager.Remove(key, _dbEngine.ConnectionString ?? string.Empty, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Business layer configuration (constraints of the dynamic SQL).
        /// </summary>
        public BusinessLayerConfig Config
        {
            get { return _blConfig; }
        }

        #endregion

        #region State of the request

        /// <summary>
        /// Session of the logged-in user; null before Login/ConnectSession and after LogOut.
        /// </summary>
        public Session UserSession
        {
            get { return _userSession; }
        }

        /// <summary>
        /// Language the shop currently renders in.
        /// </summary>
        public Language ActiveLanguage { get; set; }

        /// <summary>
        /// Active layout profile.
        /// </summary>
        public Quaretix.InShop.LayoutModule.Profile ActiveProfile { get; set; }

        /// <summary>
        /// Active layout skin.
        /// </summary>
        public Quaretix.InShop.LayoutModule.Skin ActiveSkin { get; set; }

        /// <summary>
        /// Country chosen as the default for this visitor (from the session); null when none was
        /// chosen. The price module falls back to the shop's default country.
        /// </summary>
        public Country DefaultCountry { get; set; }

        /// <summary>
        /// Prices, currencies and the target country.
        /// </summary>
        public PriceModule PriceModule
        {
            get
            {
                if (_priceModule == null)
                    _priceModule = new PriceModule(this);
                return _priceModule;
            }
        }

        /// <summary>
        /// True while the shop renders for the admin preview.
        /// </summary>
        public bool PreviewMode { get; set; }

        /// <summary>
        /// True when the core runs inside the shop server (set by ShopManager after binding the session).
        /// </summary>
        public bool ServerMode { get; set; }

        /// <summary>
        /// True when the core works for a data exchange (objects are loaded without their
        /// dependent active-state flags).
        /// </summary>
        public bool ForExchange { get; set; }

        /// <summary>
        /// Absolute base of the web (protocol and domain), used where no request is at hand.
        /// </summary>
        public string WebAppDomain { get; set; }

        /// <summary>
        /// Domain for generated SEO links; web.config "DomainForSEO" unless set.
        /// </summary>
        public string DomainForSEO
        {
            get
            {
                if (_domainForSEO == null)
                    _domainForSEO = getWebConfigValue("DomainForSEO", string.Empty);
                return _domainForSEO;
            }
            set { _domainForSEO = value; }
        }

        /// <summary>
        /// True when the EU VAT rules are switched off (e.g. by the licence).
        /// </summary>
        public bool VATEURulesDisabled { get; set; }

        /// <summary>
        /// Product texts missing in the active language are taken from the default language.
        /// </summary>
        public bool AllProductTextsFromDefaultLangWhenEmpty { get; set; }

        /// <summary>
        /// Automatic grouping of products; web.config "AutoGrouping.Enabled" unless set.
        /// </summary>
        public bool AutoGroupingEnabled
        {
            get
            {
                if (_autoGroupingEnabled == null)
                    _autoGroupingEnabled = getWebConfigValue("AutoGrouping.Enabled", false);
                return _autoGroupingEnabled.Value;
            }
            set { _autoGroupingEnabled = value; }
        }

        /// <summary>
        /// Settings of electronic goods (set by ShopManager from its configuration).
        /// </summary>
        public ElectronicGoodsSetting ElectronicGoodsSetting { get; set; }

        /// <summary>
        /// Delivery-time settings (global setting section DELIVERYTIME).
        /// </summary>
        public DeliveryTimeSettings DeliveryTimeSettings
        {
            get
            {
                if (_deliveryTimeSettings == null)
                    _deliveryTimeSettings = new DeliveryTimeSettings(GetGlobalSettSection(DeliveryTimeSettings.SectionName));
                return _deliveryTimeSettings;
            }
        }

        #endregion

        #region Sessions and accounts

        /// <summary>
        /// Logs the user in by name and password and opens a new session.
        /// </summary>
        /// <exception cref="EUserAlreadyLogin">A user is already logged in on this core.</exception>
        /// <exception cref="UnauthorizedAccessException">Unknown user, wrong password or a disabled account.</exception>
        public Session Login(string username, string password)
        {
            if (_userSession != null)
                throw new EUserAlreadyLogin();
            Account account = Account.LoadByCredentials(this, username, password);
            if (account == null)
                throw new UnauthorizedAccessException("Login of user '" + username + "' failed.");
            return openSession(account);
        }

        /// <summary>
        /// Opens a new session for an account whose identity the caller has already checked
        /// (shared login, async actions).
        /// </summary>
        public Session Login(Account account)
        {
            if (_userSession != null)
                throw new EUserAlreadyLogin();
            if (!account.Enabled)
                throw new UnauthorizedAccessException("Account '" + account.Username + "' is disabled.");
            return openSession(account);
        }

        private Session openSession(Account account)
        {
            Session session = Session.Create(this, account);
            _userSession = session;
            return session;
        }

        /// <summary>
        /// Ends the current session (it is deactivated in the database).
        /// </summary>
        public void LogOut()
        {
            if (_userSession == null)
                return;
            _userSession.Deactivate();
            _userSession = null;
        }

        /// <summary>
        /// Binds an existing session of the database to this core.
        /// </summary>
        /// <param name="idSession">ID of the session.</param>
        /// <param name="connect">True when the session is attached from outside its own
        /// requests (an async action): its last-access time is then left as it is.</param>
        /// <exception cref="ESessionDeactivated">The session does not exist or was ended.</exception>
        public Session ConnectSession(int idSession, bool connect = false)
        {
            Session session = Session.Load(this, idSession);
            if (session == null || !session.IsActive)
                throw new ESessionDeactivated(idSession);
            if (!connect)
                session.Touch();
            _userSession = session;
            return session;
        }

        /// <summary>
        /// Loads an account by its ID.
        /// </summary>
        /// <exception cref="Misc.Exceptions.EdbItmNotExists">No such account.</exception>
        public Account GetAccount(int idAccount)
        {
            return new Account(this, idAccount);
        }

        /// <summary>
        /// Tells the database connection who works on it (the account and session of this core),
        /// so that database-side auditing can see it. Without a session nothing is registered.
        /// </summary>
        public void RegisterDBSessionContext()
        {
            if (_userSession == null)
                return;
            _dbEngine.ExecuteNonQuery(CommandType.StoredProcedure, "sp_register_DBSessionContext",
                new SqlParameter("@intIDSession", _userSession.IDSession),
                new SqlParameter("@intIDAccount", _userSession.IDAccount));
        }

        #endregion

        #region Nests

        /// <summary>
        /// The nest (named workplace of changes) with the given text ID, or null when there is none.
        /// </summary>
        public Nest GetNest(string textID)
        {
            return Nest.LoadByTextID(this, textID);
        }

        /// <summary>
        /// Creates a nest with the given text ID.
        /// </summary>
        public Nest CreateNest(string textID)
        {
            return Nest.Create(this, textID);
        }

        #endregion

        #region Reference data

        internal ReferenceData References
        {
            get { return ReferenceData.Get(this); }
        }

        /// <summary>
        /// Language by its ID.
        /// </summary>
        /// <exception cref="Misc.Exceptions.EdbItmNotExists">No such language.</exception>
        public Language GetLanguage(int idLanguage)
        {
            Language language = References.FindLanguage(idLanguage);
            if (language == null)
                throw new Misc.Exceptions.EdbItmNotExists("Language " + idLanguage + " does not exist.");
            return language;
        }

        /// <summary>
        /// Language by its code (e.g. "cs"; any case).
        /// </summary>
        /// <exception cref="Misc.Exceptions.EdbItmNotExists">No such language.</exception>
        public Language GetLanguage(string code)
        {
            Language language = References.FindLanguageByCode(code);
            if (language == null)
                throw new Misc.Exceptions.EdbItmNotExists("Language '" + code + "' does not exist.");
            return language;
        }

        /// <summary>
        /// Language by its external (text) ID.
        /// </summary>
        /// <exception cref="Misc.Exceptions.EdbItmNotExists">No such language.</exception>
        public Language GetLanguageByExtID(string externalID)
        {
            Language language = References.FindLanguageByExternalID(externalID);
            if (language == null)
                throw new Misc.Exceptions.EdbItmNotExists("Language with external ID '" + externalID + "' does not exist.");
            return language;
        }

        /// <summary>
        /// The shop's default language.
        /// </summary>
        public Language GetDefaultLanguage()
        {
            Language language = References.DefaultLanguage;
            if (language == null)
                throw new Misc.Exceptions.EdbItmNotExists("The shop has no language.");
            return language;
        }

        /// <summary>
        /// Currency by its ID, or null when there is none.
        /// </summary>
        public Currency GetCurrency(int idCurrency)
        {
            return References.Currencies.FindByPrimaryKey(idCurrency);
        }

        /// <summary>
        /// Currency by its code (e.g. "CZK"; any case), or null when there is none.
        /// </summary>
        public Currency GetCurrency(string code)
        {
            return References.Currencies.FindByCode(code);
        }

        /// <summary>
        /// Country by its ID.
        /// </summary>
        /// <exception cref="Misc.Exceptions.EdbItmNotExists">No such country.</exception>
        public Country GetCountry(int idCountry)
        {
            Country country = References.FindCountry(idCountry);
            if (country == null)
                throw new Misc.Exceptions.EdbItmNotExists("Country " + idCountry + " does not exist.");
            return country;
        }

        /// <summary>
        /// Country by its text code (ISO alpha-2, e.g. "CZ"; any case).
        /// </summary>
        /// <exception cref="Misc.Exceptions.EdbItmNotExists">No such country.</exception>
        public Country GetCountry(string textCode)
        {
            Country country = References.FindCountryByTextCode(textCode);
            if (country == null)
                throw new Misc.Exceptions.EdbItmNotExists("Country '" + textCode + "' does not exist.");
            return country;
        }

        /// <summary>
        /// Country by its external ID.
        /// </summary>
        /// <exception cref="Misc.Exceptions.EdbItmNotExists">No such country.</exception>
        public Country GetCountryByExternalID(string externalID)
        {
            Country country = References.FindCountryByExternalID(externalID);
            if (country == null)
                throw new Misc.Exceptions.EdbItmNotExists("Country with external ID '" + externalID + "' does not exist.");
            return country;
        }

        /// <summary>
        /// Countries enabled for customers, in their order.
        /// </summary>
        public CountryCollection GetEnabledCountries()
        {
            CountryCollection result = new CountryCollection();
            foreach (Country country in References.Countries)
            {
                if (country.Enabled)
                    result.Add(country);
            }
            return result;
        }

        /// <summary>
        /// Delivery method by its unique text ID.
        /// </summary>
        /// <exception cref="Misc.Exceptions.EdbItmNotExists">No such delivery method.</exception>
        public DeliveryMethod GetDeliveryMethod(string uniqueID)
        {
            return DeliveryMethod.LoadByUniqueID(this, uniqueID);
        }

        /// <summary>
        /// Payment method by its unique text ID.
        /// </summary>
        /// <exception cref="Misc.Exceptions.EdbItmNotExists">No such payment method.</exception>
        public PaymentMethod GetPaymentMethod(string uniqueID)
        {
            return PaymentMethod.LoadByUniqueID(this, uniqueID);
        }

        /// <summary>
        /// Section of the global settings (dbo.GlobalSett), or null when it holds no value.
        /// </summary>
        public GlobalSettSection GetGlobalSettSection(string sectionName)
        {
            return GlobalSettSection.Load(this, sectionName);
        }

        #endregion

        #region Stored values (dbo.SVRGarbage)

        /// <summary>
        /// Stored text value, or an empty string when the key is not stored.
        /// </summary>
        public string readSVRGarbage(string key)
        {
            return SVRGarbageStore.Read(_dbEngine, key) ?? string.Empty;
        }

        /// <summary>
        /// Stored text value, or an empty string when the key is not stored.
        /// </summary>
        public async Task<string> readSVRGarbageAsync(string key)
        {
            return (await SVRGarbageStore.ReadAsync(_dbEngine, key)) ?? string.Empty;
        }

        /// <summary>
        /// Stored bool value; defValue when missing or not a bool.
        /// </summary>
        public bool readSVRGarbageBool(string key, bool defValue)
        {
            return SVRGarbageStore.ToBool(SVRGarbageStore.Read(_dbEngine, key), defValue);
        }

        /// <summary>
        /// Stored date value; defValue when missing or not a date.
        /// </summary>
        public DateTime readSVRGarbageDate(string key, DateTime defValue)
        {
            return SVRGarbageStore.ToDate(SVRGarbageStore.Read(_dbEngine, key), defValue);
        }

        /// <summary>
        /// Stored date value; DateTime.MinValue when missing or not a date.
        /// </summary>
        public DateTime readSVRGarbageDate(string key)
        {
            return readSVRGarbageDate(key, DateTime.MinValue);
        }

        /// <summary>
        /// Stored date value; defValue when missing or not a date.
        /// </summary>
        public async Task<DateTime> readSVRGarbageDateAsync(string key, DateTime defValue)
        {
            return SVRGarbageStore.ToDate(await SVRGarbageStore.ReadAsync(_dbEngine, key), defValue);
        }

        /// <summary>
        /// Stored date value read through the given engine (for code without a core); defValue
        /// when missing or not a date.
        /// </summary>
        public static async Task<DateTime> readSVRGarbageDateAsync(DBEngine dbEngine, string key, DateTime defValue)
        {
            return SVRGarbageStore.ToDate(await SVRGarbageStore.ReadAsync(dbEngine, key), defValue);
        }

        /// <summary>
        /// Stored time span; defValue when missing or not a time span.
        /// </summary>
        public TimeSpan readSVRGarbageTime(string key, TimeSpan defValue)
        {
            return SVRGarbageStore.ToTime(SVRGarbageStore.Read(_dbEngine, key), defValue);
        }

        /// <summary>
        /// Stores a value (text, number, bool, date or time span) under the key.
        /// </summary>
        public Task writeSVRGarbageAsync(string key, object value)
        {
            return SVRGarbageStore.WriteAsync(_dbEngine, key, value);
        }

        #endregion

        #region Logging

        /// <summary>
        /// Writes an error to the error log (dbo.Log_Errors through sp_write_log_error).
        /// </summary>
        /// <param name="error">Text of the error.</param>
        /// <param name="severity">Severity (see Misc.Logging.LogLevel).</param>
        /// <param name="idModule">Module the error belongs to.</param>
        /// <param name="idAccount">Account; 0 means the account of the current session.</param>
        /// <param name="action">Action in which it happened.</param>
        public void LogError(string error, int severity, int idModule, int idAccount, string action)
        {
            if (idAccount == 0 && _userSession != null)
                idAccount = _userSession.IDAccount;
            try
            {
                _dbEngine.ExecuteNonQuery(CommandType.StoredProcedure, "sp_write_log_error",
                    new SqlParameter("@intSeverity", severity),
                    new SqlParameter("@intIDModule", idModule),
                    new SqlParameter("@intIDAccount", idAccount),
                    new SqlParameter("@strAction", action ?? string.Empty),
                    new SqlParameter("@strError", error ?? string.Empty));
            }
            catch (Exception ex)
            {
                // The database is not reachable: the error goes at least to the message log.
                WriteMessage("LogError failed (" + ex.Message + "): " + action + ": " + error, 1, LogRequestType.Error);
            }
        }

        /// <summary>
        /// Writes a message to the profile message log, with the active profile and account.
        /// </summary>
        public void LogToDB(string message, string description)
        {
            if (_logObject == null)
                return;
            int idProfile = ActiveProfile != null ? ActiveProfile.PrimaryKey : 0;
            int idAccount = _userSession != null ? _userSession.IDAccount : 0;
            _logObject.WriteMessage(new MessageLogRequest(LogFileIdentifier.ProfileLog, 1, idProfile, idAccount, message, description));
        }

        /// <summary>
        /// Writes a message to the events log with the given priority and kind.
        /// </summary>
        public void WriteMessage(string message, int priority, LogRequestType requestType)
        {
            if (_logObject == null)
                return;
            _logObject.WriteMessage(new MessageLogRequest(LogFileIdentifier.EventsLogFile, priority, message, string.Empty, DateTime.Now, requestType));
        }

        #endregion

        #region web.config

        /// <summary>
        /// appSettings value as bool: "1"/"true" and "0"/"false" (any case); defValue otherwise.
        /// </summary>
        public bool getWebConfigValue(string name, bool defValue)
        {
            string value = readAppSetting(name);
            if (value == null)
                return defValue;
            if (value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (value == "0" || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
                return false;
            return defValue;
        }

        /// <summary>
        /// appSettings value as int; defValue when missing or not a number.
        /// </summary>
        public int getWebConfigValue(string name, int defValue)
        {
            int result;
            string value = readAppSetting(name);
            if (value != null && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                return result;
            return defValue;
        }

        /// <summary>
        /// appSettings value as text; defValue when the key is missing.
        /// </summary>
        public string getWebConfigValue(string name, string defValue)
        {
            string value = readAppSetting(name);
            return value ?? defValue;
        }

        private static string readAppSetting(string name)
        {
            return WebConfigurationManager.AppSettings[name];
        }

        #endregion

        #region Restriction validators

        /// <summary>
        /// Registers the validator of the maximal count of objects of the given type (a licence restriction).
        /// </summary>
        public void RegisterMaxCountValidator(Type objectType, IMaxCountValidator validator)
        {
            lock (_maxCountValidators)
                _maxCountValidators[objectType] = validator;
        }

        /// <summary>
        /// Registers the validator of the content of collections of the given type (a licence restriction).
        /// </summary>
        public void RegisterCollectionValidator(Type collectionType, ICollectionValidator validator)
        {
            lock (_collectionValidators)
                _collectionValidators[collectionType] = validator;
        }

        /// <summary>
        /// The max-count validator registered for the type, or null. Business objects ask it
        /// before a new object of that type is saved.
        /// </summary>
        public IMaxCountValidator GetMaxCountValidator(Type objectType)
        {
            IMaxCountValidator validator;
            lock (_maxCountValidators)
                return _maxCountValidators.TryGetValue(objectType, out validator) ? validator : null;
        }

        /// <summary>
        /// The collection validator registered for the collection type, or null. Collections
        /// ask it before they are saved.
        /// </summary>
        public ICollectionValidator GetCollectionValidator(Type collectionType)
        {
            ICollectionValidator validator;
            lock (_collectionValidators)
                return _collectionValidators.TryGetValue(collectionType, out validator) ? validator : null;
        }

        #endregion
    }
}
