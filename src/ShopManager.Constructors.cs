namespace Quaretix.InShop.ShopManager
{
    using System;
    using System.Web;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.IO;
    using System.Runtime.Remoting;
    using System.Security.Policy;
    using System.Threading;
    using System.Web.Configuration;
    using System.Web.UI;
    using System.Linq;
    using System.Threading.Tasks;
    using Quaretix.InShop.BusinessLayer;
    using Quaretix.InShop.BusinessLayer.BusinessConfig;
    using Quaretix.InShop.DatabaseLayer;
    using Quaretix.InShop.LayoutModule;
    using Quaretix.InShop.Modules;
    using Quaretix.InShop.Modules.StatLog;
    using Quaretix.InShop.Misc.Cache;
    using Quaretix.InShop.Misc.Configuration;
    using Quaretix.InShop.Misc.FileLog;
    using Quaretix.InShop.Misc.General;
    using Quaretix.InShop.Misc.Logging;
    using Quaretix.InShop.Misc.Monitoring;
    using Quaretix.InShop.Misc.Security;
    using ErrorList = Quaretix.InShop.Modules.ErrorList;
    using Quaretix.InShop.Misc.Exceptions;
    using Quaretix.InShop.BusinessLayer.FileRemoving;
    using static Quaretix.InShop.BusinessLayer.SVRAlternativePrices.SVRAlternativePriceFetcherExtensions;


    /// <summary>
    /// Main component that provides all operation of inshop as managing modules, inshop m-pipeline etc.
    /// </summary>
    public partial class ShopManager : System.IDisposable, Quaretix.InShop.Modules.IBaseShopManager
    {
        /// <summary>
        /// Gets or sets shop managers infrastructure that holds all the resources needed to operate and set references to fill importants tags
        /// </summary>
        public InShopModuleInfrastructure Infrastructure
        {
            get
            {
                if (this.infrastructure == null)
                {
                    // Dispose sets businessCore to null, so after disposal this throws
                    // ObjectDisposedException instead of building an infrastructure around
                    // released objects. Before that, the infrastructure is built once on first use
                    // and reused.
                    if (this.businessCore == null) throw new ObjectDisposedException("Infrastructure");
                    this.infrastructure = new InShopModuleInfrastructure(this.dbEngine, this.logObject, this.cacheManager, this.businessCore, HttpFrontEndSession, this);
                }
                return this.infrastructure;
            }
        }

        /// <summary>
        /// Statistic logger for ShopManager.
        /// Can be set from external part and then it is accessed by Infrastructure. (Webadmin write into statlogger in this manner).
        /// </summary>
        public Logger StatLogger
        {
            get
            {
                return this.statLogger;
            }

            set
            {
                this.statLogger = value;
            }
        }

        /// <summary>
        /// Returns specific parser for inshop used (only one) in this shop manager object
        /// </summary>
        /// <param name="infrastructure">Infrastructure for parser uses</param>
        /// <returns>Parser of inshop</returns>
        public IInshopParser GetParser(InShopModuleInfrastructure infrastructure)
        {
            // A new parser is returned on every call; nothing is cached.
            return new Parser(infrastructure);
        }

        /// <summary>
        /// Builds instance of shop manager with proper default constructor parameters. Only project internal.
        /// </summary>
        /// <remarks>
        /// This constructor is added with reason to recognize the reason for creating of the SM instance
        /// (for debug purposes).
        /// </remarks>
        public ShopManager() : this("undefined") { }

        /// <summary>
        /// Builds instance of shop manager with proper default constructor parameters. Only project internal.
        /// </summary>
        /// <param name="creationReason">Text hint about who/what required creating of the SM instance.</param>
        /// <remarks>
        /// This constructor is added with reason to recognize the reason for creating of the SM instance
        /// (for debug purposes).
        /// </remarks>
        public ShopManager(string creationReason) : this(false, creationReason) { }

        /// <summary>
        /// Returns physical application path on server disk.
        /// </summary>
        /// <returns>String with physical application path on server</returns>
        private static string getPhysicalApplicationPath()
        {
            string strPhysicalAppPath = string.Empty;
            strPhysicalAppPath = HttpRuntime.AppDomainAppPath;
            return strPhysicalAppPath;
        }

        #region Private fields

        private ErrorList tagErrorList = new ErrorList();
        private Hashtable _SystemMessageConsts = new Hashtable();

        private bool _AppliedFiltersLoaded = false;
        private bool _SearchFiltersLoaded = false;
        private bool _AccountFilterLoaded = false;

        private Level actualLevel = null;

        // Parameters
        private InShopModuleParametersTable _ActionParams = null;

        // lokalni statistika logovacinciho serveru
        private Dictionary<string, string> statsParams = null;

        // stack of templates
        private Stack<string> _templateChain = new Stack<string>();
        // stack of tag classes
        private Stack<Control> _collTagChain = new Stack<Control>();
        // last result of last action
        private InShopModuleActionProcessorResult actionResult = null;
        // last error
        private Error actionError = null;

        /// <summary>
        /// Keys are compared case-insensitively with the current culture.
        /// </summary>
        private Dictionary<string, InShopModulePrecompilableType> _precompilabilityTable =
          new Dictionary<string, InShopModulePrecompilableType>(StringComparer.CurrentCultureIgnoreCase);

        private DateTime _startTime = DateTime.Now;
        // Time log tree object
        private TimeLogTree _timeLog = new TimeLogTree();

        private string _creationReason = string.Empty;

        #region Deprecated TRACKING of Disposing state of ShopManager

        private string _disposingStackTrace = "TRACKING DISABLED";

        private string _disposingUrl = string.Empty;

        private bool _isDisposed = false;

        #endregion
        private InshopSessionState _sessionState = new InshopSessionState();

        // Redirect
        private bool _ResponseExpirySet= false;

        // Query for searchlisting
        /// <summary>
        /// Basic search query for statistic listing Search
        /// </summary>
        /// 
        /// <remarks>
        /// Previously defined in the main part of inshop (address .Handlers.cs of .ShopManager), 
        /// which was declared to be obsolete and it was discarded during self-hosting logic 
        /// introducing.
        /// The property contains the query parameters already converted into their human-readable form, if possible.
        /// </remarks>
        private Dictionary<string, string> basicSearchQueryForListing = null;

        // Query for Ordering
        private Hashtable _OrderingQueryString = null;

        // Query for OrderingType
        private Hashtable _OrderingTypeQueryString = null;

        // Flag for ajax
        private bool _jsonResult = false;

        #endregion private fields


        #region Public fields

        // czjina - pridani moznosti pro webadmina - definovani atributu, ktery rika, jakou minimalni dobu je zbozi 
        // rezervovano pro eshop jiny nez aktualni eshop 
        /// <summary>
        /// Czj - prida atribut, vyjadrující podobu doby platnosti zarezervovaného zboží pro ostatní reference (jiná než Aktuální)
        /// </summary>
        public System.TimeSpan DefTempProductReservationValidity = new System.TimeSpan(0, 30, 0);


        #endregion public fields


        #region Constructors

        /// <summary>
        /// Basic constructor for shop manager.
        /// </summary>
        /// <remarks>
        /// This variant of the constructor must be used by all webadmin calls. 
        /// It is required especially for the correct instancing of the DBEngine 
        /// used by part of webadmin stuff not depending on the shop manager. 
        /// However, its related Shop-Manager-estimation is NOT correct 
        /// (The web administration is seen by design as "generic shop of specific type") - 
        /// consider creating/ref to a separate constructor.
        /// If labeled exception will be set to parameter true (and keep the same class location as is now), 
        /// it is necessary to include 'whole' Web "Shop-Managers" (inherited from the Shop Manager component) 
        /// in the section labeled by the exception in the whole Webadmin component, 
        /// but it is not the target status.
        /// </remarks>
        public ShopManager(bool forWebAdmin, string creationReason)
        {
            _creationReason = creationReason;

            // moved up, pro logovani
            this._InstanceID = Guid.NewGuid();

            string configDir = HttpRuntime.AppDomainAppPath;

            // Must run before the cache is built, because every cache setting comes from this
            // config.
            InitConfigManager(configDir);

            // The preview cache is chosen when the webadmin constructor is used, when in preview
            // mode, or for a webadmin session. All other requests share the live cache.
            if (HttpContext.Current != null)
            {
                // separation of the cache manager for preview section
                if (!(!forWebAdmin && !IsPreviewMode) || IsWebAdminSession) //IsPreviewMode => webadmin session / cannot be requested + webadmin constructor
                    this.cacheManager = (CacheManager)HttpContext.Current.Application["objectCacheManagerForPreview"];
                else
                    this.cacheManager = (CacheManager)HttpContext.Current.Application["objectCacheManager"];
            }
            // Work outside a request shares the live cache too, once one is registered.
            else if (_shopCache != null && !_shopCache.IsDisposed)
                this.cacheManager = _shopCache;

            // [HttpContext is valid -> CacheManager not there -> the following is about to be executed]
            if (this.cacheManager == null)
            {
                // Locks Application state while the cache is built and registered. The finally
                // block always unlocks it, even when a configuration value fails to convert.
                if (System.Web.HttpContext.Current != null)
                    System.Web.HttpContext.Current.Application.Lock();
                try
                {
                    // ziskame moznost rozsireni cache do postupne planovanych mist na disku
                    string[] drives;
                    string driveString = configManager.ReadValue("Shop.Cache", "DiskCacheDrivesForSwitching");
                    if (string.IsNullOrEmpty(driveString))
                        driveString = StaticFunctions.GetRegistryValue("Shop.Cache", "DiskCacheDrivesForSwitching", string.Empty);
                    // An empty value still splits into one element, so switching needs at least
                    // two entries. Example: "D:\c;E:\c" gives 2 drives.
                    drives = driveString.Split(';');
                    // false - kvuli tomu, ze se tam tfs vraci chybejici fkey na registry
                    bool diskSwitchingEnabled = StaticFunctions.GetRegistryValue("Shop.Cache", "DiskCacheSwitchingDrivesEnabled", false);
                    // viz vyse
                    diskSwitchingEnabled = StaticFunctions.BoolFromString(
                        configManager.ReadValue("Shop.Cache", "DiskCacheSwitchingDrivesEnabled"), diskSwitchingEnabled);
                    // pokud nemame drives, je to false
                    if (diskSwitchingEnabled && (drives == null || drives.Length <= 1))
                        diskSwitchingEnabled = false;

                    //priprav si zakladni cachovaci adresar
                    string diskCacheRoot = Path.Combine(configDir, configManager.ReadValue("Shop.Cache", "CacheDirectory"));

                    if (diskSwitchingEnabled)
                    {
                        //new startup function for cacheRoot for guaranteed empty items cache
                        //ostatni caches se zacinaji plnit az pri uvodni naplni master cache
                        try
                        {
                            // On failure the error is logged and the plain configured cache
                            // directory is used.
                            diskCacheRoot = CacheManager.GetStartupCacheRootDirectory(diskCacheRoot, drives);
                        }
                        catch (Exception ex)
                        {
                            this.LogError(ex, 1, "CacheManager", "SwitchingDiskCache");
                        }
                    }

                    // Creates new object cache manager when object cache manager is not in application values.
                    this.cacheManager = new CacheManager(
                        configManager.ReadValue("Shop.Cache", "DiskImplementationName"),
                        configManager.ReadValue("Shop.Cache", "MemoryImplementationName"),
                        diskCacheRoot, null);
                    // A non-numeric value throws FormatException and aborts construction.
                    this.cacheManager.MaxCacheMemoryCapacity = Convert.ToInt32(configManager.ReadValue("Shop.Cache", "MemoryCacheCapacity"));
                    this.cacheManager.MaxCacheDiskCapacity = Convert.ToInt32(configManager.ReadValue("Shop.Cache", "DiskCacheCapacity"));
                    this.cacheManager.DrivesForDiskSwitching = drives;
                    this.cacheManager.SwitchingDiskDrivesEnabled = diskSwitchingEnabled;
                    if (diskSwitchingEnabled)
                    {
                        this.cacheManager.SetupFileSystemWatcher();
                    }
                    //---------------------------------------------
                    string removeUnsavedCollection = configManager.ReadValue("Shop.Cache", "RemoveUnsavedCollection");
                    // An empty value means false. Besides "1" and "0", only text Convert.ToBoolean
                    // accepts ("true"/"false") is valid; anything else throws.
                    if (string.IsNullOrEmpty(removeUnsavedCollection))
                        removeUnsavedCollection = "false";
                    if (removeUnsavedCollection == "1")
                        this.cacheManager.RemoveUnsavedCollection = true;
                    else
                        if (removeUnsavedCollection == "0")
                        this.cacheManager.RemoveUnsavedCollection = false;
                    else
                        this.cacheManager.RemoveUnsavedCollection = Convert.ToBoolean(removeUnsavedCollection);

                    // Czj -> pridani moznosti random collection cache
                    //---------------------------------------------
                    string cacheRandomCollection = configManager.ReadValue("Shop.Cache", "CacheRandomCollection");

                    // When the value is missing, the cache manager's own default for random
                    // collection caching stays.
                    if (!string.IsNullOrEmpty(cacheRandomCollection))
                    {
                        if (string.IsNullOrEmpty(cacheRandomCollection))
                            cacheRandomCollection = "false";
                        if (cacheRandomCollection == "1")
                            this.cacheManager.RandomCollectionCaching = true;
                        else
                            if (cacheRandomCollection == "0")
                            this.cacheManager.RandomCollectionCaching = false;
                        else
                            this.cacheManager.RandomCollectionCaching = Convert.ToBoolean(cacheRandomCollection);
                    }
                    //---------------------------------------------

                    string cacheSaveUsedCollection = configManager.ReadValue("Shop.Cache", "CollectionSaveUsedQuery");
                    if (string.IsNullOrEmpty(cacheSaveUsedCollection))
                        cacheSaveUsedCollection = "false";
                    if (cacheSaveUsedCollection == "1")
                        this.cacheManager.CollectionSaveUsedQuery = true;
                    else
                        if (cacheSaveUsedCollection == "0")
                        this.cacheManager.CollectionSaveUsedQuery = false;
                    else
                        this.cacheManager.CollectionSaveUsedQuery = Convert.ToBoolean(cacheSaveUsedCollection);

                    this.cacheManager.RemoveFactorMemory = Convert.ToInt32(configManager.ReadValue("Shop.Cache", "MemoryCacheRemoveFactor"));
                    this.cacheManager.RemoveFactorDisk = Convert.ToInt32(configManager.ReadValue("Shop.Cache", "DiskCacheRemoveFactor"));
                    this.cacheManager.UsageWeight = Convert.ToInt32(configManager.ReadValue("Shop.Cache", "CacheUsageWeight"));
                    this.cacheManager.PriorityWeight = Convert.ToInt32(configManager.ReadValue("Shop.Cache", "CachePriorityWeight"));
                    // Only the exact value "1" enables table types; anything else disables them.
                    this.cacheManager.UseMemoryTableTypes = configManager.ReadValue("Shop.Cache", "UseMemoryTableTypes") == "1";
                    this.cacheManager.UseDiskTableTypes = configManager.ReadValue("Shop.Cache", "UseDiskTableTypes") == "1";
                    if (logObject != null)
                        cacheManager.LogObject = logObject;

                    // separation of the cache manager for preview section
                    if (HttpContext.Current != null)
                    {
                        // separation of the cache manager for preview section
                        if (!(!forWebAdmin && !IsPreviewMode) || IsWebAdminSession) //IsPreviewMode => webadmin session / cannot be requested + webadmin constructor
                            System.Web.HttpContext.Current.Application.Add("objectCacheManagerForPreview", this.cacheManager);
                        else
                        {
                            // Only the live cache is registered as the shop cache. Resetting the
                            // flag makes Initialize start a new clear-check loop for this freshly
                            // built cache, even if a loop ran for an earlier one.
                            System.Web.HttpContext.Current.Application.Add("objectCacheManager", this.cacheManager);
                            RegisterShopCache(cacheManager);
                            _cacheClearCheckingActivated = false;
                        }
                    }
                }
                finally
                {
                    if (System.Web.HttpContext.Current != null)
                        System.Web.HttpContext.Current.Application.UnLock();
                }
            } 

            DebugToDB("CacheManager initialized");

            // Runs after the cache is chosen, because BusinessCore and the modules receive
            // this.cacheManager.
            Initialize(configDir);
        } 

        /// <summary>
        /// Checks the maximum time the cache may stay uncleared after a clear request and clears it automatically when that time is exceeded.
        /// </summary>
        /// <param name="cacheManager">Cache manager object.</param>
        /// <param name="connectionString">Connection string to the database.</param>
        private static async Task CheckClearCacheAndRepeatAsync(CacheManager cacheManager, string connectionString)
        {
            var success = false;
            if (cacheManager != null)
            {
                int seconds = MaxMinutesToClearCache * 60;
                try
                {
                    using (DBEngine dbEngine = new DBEngine(connectionString))
                    {
                        dbEngine.CreationReason = "CheckClearCacheAndRepeatAsync";
                        DateTime lastClearRequestOn = await BusinessCore.readSVRGarbageDateAsync(dbEngine, "ClearCacheRequestedOn", DateTime.MinValue);

                        DateTime cacheTime = cacheManager.CacheStateAndStatistics.CacheCreatedOn;
                        DateTime clearTime = cacheManager.CacheStateAndStatistics.LastClearCache.DateTime;
                        if (clearTime > cacheTime)
                            cacheTime = clearTime;

                        // A clear request counts only if it is newer than both the cache creation
                        // and its last clear. With the DateTime.MinValue default, a missing
                        // request never triggers a clear.
                        if (lastClearRequestOn > cacheTime)
                        {
                            TimeSpan elapsed = DateTime.Now - lastClearRequestOn;
                            if (elapsed.TotalMinutes >= MaxMinutesToClearCache)
                            {
                                cacheManager.ClearCache();
                            }
                            else
                            {
                                // wait specified amount of time (parameter seconds instead of default initial = default value = MaxMinutesToClearCache * 60)
                                TimeSpan timeToWait = lastClearRequestOn.AddMinutes(MaxMinutesToClearCache) - DateTime.Now;
                                seconds = Convert.ToInt32(Math.Round(timeToWait.TotalSeconds));
                            }
                        }

                        success = true;
                    }
                }
                catch (Exception)
                {
                    // Any failure, such as the database being unreachable, ends the loop because
                    // success stays false. Clearing the flag lets the next Initialize schedule a
                    // new loop.
                    _cacheClearCheckingActivated = false;
                }

                if (success)
                {
                    int delay = seconds * 1000;
                    // ContinueWith returns the next round's task without awaiting it to
                    // completion, so each round finishes once the next one has started and the
                    // chain does not pile up.
                    await Task.Delay(delay).ContinueWith(tsk => CheckClearCacheAndRepeatAsync(cacheManager, connectionString));
                }
            }
        }

        /// <summary>
        /// Basic constructor of the shop manager instance, which can be opened explicitly without cache.
        /// </summary>
        /// <param name="physicalAppPath">Physical path to the application</param>
        /// <param name="cacheManager">Cache manager - do not use new cacheManager here! (because affiliate sections
        /// operates with one global cacheManager only)</param>
        public ShopManager(string physicalAppPath, CacheManager cacheManager)
        {
            // The given cache is used as is, with no Application lookup or creation, so all
            // callers share the same cache.
            this.cacheManager = cacheManager;
            Initialize(physicalAppPath);
        }

        /// <summary>
        /// Creates absolutely new instance of DBEngine with specified reason (designed to use without ShopManager).
        /// Must be Disposed with 'using .. {}' block when used! 
        /// </summary>
        /// <param name="reason">Reason that will be stored in the object for debugging purposes</param>
        /// <returns>creates new DBEngine according fe.config file located in Modules config path</returns>
        private static DBEngine createDBEngine(string reason)
        {
            // Builds its own config manager and log object without Application state or
            // performance counters. The caller owns the returned engine and must dispose it.
            string physicalAppPath = getPhysicalApplicationPath();
            Misc.Configuration.ConfigManager configManager = createConfigManager(physicalAppPath);

            Misc.Logging.LogObject logObject = new Misc.Logging.LogObject();
            string tmpTxt = string.Empty;
            logObject.ConnectionString = configManager.ReadValue("Shop.DatabaseLayer", "SqlConnectionString");
            logObject.WMIEventsEnabled = configManager.ReadValue("Shop.Monitoring", "EnableWMIEvents") == "1" ? true : false;
            tmpTxt = configManager.ReadValue("Shop.Monitoring", "MinimalMessagePriority");
            logObject.MinimalMessagePriority = Convert.ToInt32(tmpTxt);
            logObject.MinimalSQLMessagePriority = Convert.ToInt32(configManager.ReadValue("Shop.Monitoring", "MinimalSQLMessagePriority"));
            logObject.MinimalWMIMessagePriority = Convert.ToInt32(configManager.ReadValue("Shop.Monitoring", "MinimalWMIMessagePriority"));
            string personalKeyCode = configManager.ReadValue("Shop.DatabaseLayer", "PersonalDataKeyPassword");

            DBEngine dbEngine = new DBEngine(configManager.ReadValue("Shop.DatabaseLayer", "SqlConnectionString"),
                      personalKeyCode, logObject, null, reason );

            return dbEngine;
        }

        /// <summary>
        /// Initializes new instance of ShopManager with exclusively parameters (physicalApplicationPath)
        /// </summary>
        /// <param name="physicalAppPath">Absolute path of application</param>
        private void Initialize(string physicalAppPath)
        {
            InitTimeLog();
            TimeLogStart("ShopManager");
            TimeLogStart("ShopManager.Constructor");

            TimeLogStart("ShopManager.Constructor.INIT MAIN OBJECTS");

            this.errorList = new ErrorList();

            // Needed on the constructor path that takes a cache and skips InitConfigManager.
            if (configManager == null)
                InitConfigManager(physicalAppPath);

            // Creates object of log object.
            if (this.logObject == null)
            {
                this.logObject = new LogObject();
                string tmpTxt = string.Empty;
                this.logObject.ConnectionString = configManager.ReadValue("Shop.DatabaseLayer", "SqlConnectionString");
                this.logObject.WMIEventsEnabled = configManager.ReadValue("Shop.Monitoring", "EnableWMIEvents") == "1" ? true : false;
                tmpTxt = configManager.ReadValue("Shop.Monitoring", "MinimalMessagePriority");
                this.logObject.MinimalMessagePriority = Convert.ToInt32(tmpTxt);
                this.logObject.MinimalSQLMessagePriority = Convert.ToInt32(configManager.ReadValue("Shop.Monitoring", "MinimalSQLMessagePriority"));
                this.logObject.MinimalWMIMessagePriority = Convert.ToInt32(configManager.ReadValue("Shop.Monitoring", "MinimalWMIMessagePriority"));
            }

            DebugToDB("Log object initialized");

            Misc.Monitoring.PerformanceCounterProvider perfcntProvider = null;
            if (HttpContext.Current != null)
            {
                perfcntProvider = (Misc.Monitoring.PerformanceCounterProvider)HttpContext.Current.Application["objectPerformanceCounterProvider"];
                if (perfcntProvider == null)
                {
                    // The counter provider is shared through Application state and created by the
                    // first request that finds none. Outside a request none is used.
                    perfcntProvider = new Misc.Monitoring.PerformanceCounterProvider(configManager.ReadValue("Shop.Info", "ShopName"),
                    configManager.ReadValue("Shop.Monitoring", "EnablePerformanceCounters") == "1" ? true : false);
                    HttpContext.Current.Application.Add("objectPerformanceCounterProvider", perfcntProvider);
                }
            }

            DebugToDB("Performance counter initialized");

            string personalKeyCode = configManager.ReadValue("Shop.DatabaseLayer", "PersonalDataKeyPassword");
            // Creates new object of database engine
            dbEngine = new DBEngine(configManager.ReadValue("Shop.DatabaseLayer", "SqlConnectionString"),
                      personalKeyCode, logObject, perfcntProvider, _creationReason + ".ShopManager");

            try
            {
                //Is database ok, then load Restrictions
                RestrictionManager.Instance.LoadRestrictions(dbEngine);

                // Creates collection and adds configuration path
                Hashtable config = new Hashtable() ;
                config.Add("ConfigPath", Path.Combine(physicalAppPath, configManager.ReadValue("Shop.Modules", "ConfigPath")));
                // Nejprve zkouse nacist z cache
                BusinessLayerConfig blConfig = null ;

                if (HttpContext.Current != null)
                {
                    blConfig = (BusinessLayerConfig)HttpContext.Current.Application["objectBLConfig"];

                    // The business-layer config is built once per application and shared. Outside
                    // a request a fresh copy is loaded each time.
                    if (blConfig == null)
                    {
                        HttpContext.Current.Application.Lock();
                        try
                        {
                            blConfig = new BusinessLayerConfig(config["ConfigPath"].ToString());
                            HttpContext.Current.Application.Add("objectBLConfig", blConfig);
                        }
                        finally
                        {
                            HttpContext.Current.Application.UnLock();
                        }
                    }
                }
                else
                    blConfig = new BusinessLayerConfig(config["ConfigPath"].ToString());

                TimeLogStop("ShopManager.Constructor.INIT MAIN OBJECTS");
                TimeLogStart("ShopManager.Constructor.CREATE BusinessCore");

                // Creates business core
                businessCore = new BusinessCore(this.dbEngine, this.logObject, this.cacheManager, config, blConfig);

                businessCore.FileRemovers = ServerFileRemover.GetInstance(businessCore);


                TimeLogStop("ShopManager.Constructor.CREATE BusinessCore");
                // Binds session object
                Session ses = null;
                // Gets existing session object or creates new
                TimeLogStart("ShopManager.Constructor.GetSession");
                if (this.FrontEndSession != null)
                {
                    if (this.FrontEndSession["BusinessCore.Session.IDSession"] == null ||
                        StaticFunctions.ConvertToInt(this.FrontEndSession["BusinessCore.Session.IDSession"], 0) == 0)
                    {
                        try
                        {
                            TimeLogStart("ShopManager.Constructor.Login");
                            ses = this.businessCore.Login("Guest", "guest");
                            TimeLogStop("ShopManager.Constructor.Login");
                        }
                        catch (EUserAlreadyLogin elx)
                        {
                            // An already-logged-in user is not fatal. The error is recorded, ses
                            // stays null, and the session-dependent setup below is skipped.
                            this.SetLastError(elx);
                        }
                        catch (Exception cx)
                        {
                            this.SetLastError(cx);
                            // Any other login failure aborts construction through the outer catch,
                            // which disposes the DBEngine.
                            throw;
                        }
                    }
                    else
                    {
                        // Session exists. Bind this session and ShopManager.
                        try
                        {
                            TimeLogStart("ShopManager.Constructor.ConnectSession");
                            // The stored id must be a boxed int for this cast, while the check
                            // above accepts any value ConvertToInt understands.
                            ses = businessCore.ConnectSession((int)FrontEndSession["BusinessCore.Session.IDSession"]);
                            TimeLogStop("ShopManager.Constructor.ConnectSession");
                            if (!businessCore.UserSession.UserAccount.IsAnonymous)
                            {
                                // The flag is kept per account in the session. Example: account 42
                                // uses "Account.42.HasOnlyEndPrices". It is applied only when it
                                // is stored as a bool.
                                string hasOnlyEndPricesKey = string.Format("Account.{0}.HasOnlyEndPrices", ses.UserAccount.IDAccount);
                                object objHasOnlyEndPrices = LoadDataFromSession(hasOnlyEndPricesKey);
                                if (objHasOnlyEndPrices != null)
                                {
                                    if (objHasOnlyEndPrices is bool)
                                    {
                                        bool isAll = (bool)objHasOnlyEndPrices;
                                        ses.UserAccount.HasOnlyEndPrices = isAll;
                                    }
                                }
                            }
                        }
                        catch (ESessionDeactivated esx)
                        {
                            // A deactivated session is replaced by a fresh guest login. If that
                            // fails too, the error is only recorded and ses stays null.
                            this.SetLastError(esx);
                            try
                            {
                                TimeLogStart("ShopManager.Constructor.ReLogin");
                                businessCore.LogOut();
                                ses = this.businessCore.Login("Guest", "guest");
                                TimeLogStop("ShopManager.Constructor.ReLogin");
                            }
                            catch (Exception cx)
                            {
                                this.SetLastError(cx);
                            }
                        }

                    }
                }

                // With no front-end session, or a failed login, no nest is assigned and the
                // session parameters are not updated.
                if (ses != null)
                {
                    TimeLogStart("ShopManager.Constructor.GetNest");
                    ses.UserNest = this.businessCore.GetNest("Server");
                    TimeLogStop("ShopManager.Constructor.GetNest");

                    TimeLogStart("ShopManager.Constructor.UpdateSessionParams");
                    this.UpdateSessionParams(ses, false);
                    TimeLogStop("ShopManager.Constructor.UpdateSessionParams");
                }
                TimeLogStop("ShopManager.Constructor.GetSession");

                // Set only after the session has been bound.
                businessCore.ServerMode = true;

                TimeLogStart("ShopManager.Constructor.Init other objects");

                // CryptoProvider is static on BusinessCore, so every construction replaces the
                // provider for all instances. It needs businessCore set first, because the
                // provider is initialized with it.
                BusinessCore.CryptoProvider = this.createCryptoProvider(physicalAppPath);
                this.LoginProtector = this.createLoginProtector(physicalAppPath);

                // Creates new object of tag manager
                this.tagManager = new InshopTagManager(dbEngine, cacheManager, logObject, configManager, businessCore, FrontEndSession, this);

                // Creates new object of collection table
                this.CollectionTable = new InshopCollectionTable();

                // Creates new cache for pages
                this.pageCache = new Hashtable();

                // this function must be called before some modules because it propagates an important references
                this.statLogger = new Logger(new InShopModuleInfrastructure(dbEngine, logObject, cacheManager, businessCore, HttpFrontEndSession, this));

                // Creates new object of module manager and loads all modules
                this.moduleManager = new InShopModuleManager(dbEngine, cacheManager, logObject, configManager, businessCore, FrontEndSession, this, this.statLogger);

                // Outside a request, the layout module receives a null request.
                var httpContext = HttpContext.Current != null ? HttpContext.Current.Request : null;
                // LayoutModule for preview mode and LayoutRendering.
                this.layoutModule = new Quaretix.InShop.LayoutModule.LayoutModule(
                                        new InShopModuleInfrastructure(
                                            dbEngine, 
                                            logObject, 
                                            cacheManager, 
                                            businessCore, 
                                            HttpFrontEndSession, 
                                            this, 
                                            this.statLogger),
                                            httpContext);


                this.TimeLogStop("ShopManager.Constructor.Init other objects");

                // Reads status variable.
                TimeLogStart("ShopManager.Constructor.SetActiveProfileToBusinessCore");
                // Sets the active profile before the new-session state is determined.
                SetActiveProfileToBusinessCore(httpContext);
                InitIsNewSession();
                TimeLogStop("ShopManager.Constructor.SetActiveProfileToBusinessCore");

                bool enableVat = this.CheckRestriction("vateurules_enabled");
                // The restriction can only disable the EU VAT rules. It never re-enables them if
                // they were disabled elsewhere.
                if (!enableVat)
                    businessCore.VATEURulesDisabled = true;

                object oAllProductTextsFromDefaultLangWhenEmpty = GetConfigValue("Basic1", "AllProductTextsFromDefLangWhenEmpty", typeof(bool), null);
                // Changed only when the value is configured; otherwise BusinessCore keeps its own
                // default.
                if (oAllProductTextsFromDefaultLangWhenEmpty != null)
                    businessCore.AllProductTextsFromDefaultLangWhenEmpty = StaticFunctions.ConvertToBool(oAllProductTextsFromDefaultLangWhenEmpty, false);

                // Reached only when every step above succeeded, so the status shows OK only after
                // a complete construction.
                this.reportDBConnectionOK();

                this.TimeLogStop("ShopManager.Constructor");
            }
            catch (Exception ex)
            {
                // The engine is disposed here because the constructor will not complete and
                // Dispose is never called on a failed instance.
                if (dbEngine != null)
                {
                    dbEngine.Dispose();
                }

                // Only SQL errors are written to the connection log and status. All errors are
                // rethrown unchanged.
                if (ex is System.Data.SqlClient.SqlException || ex is ESQLError)
                {
                    this.reportDBConnectionProblem(ex);
                }

                throw;
            }

            // added to tasks scheduler
            // after restart stuff, cache is checked for time, clear cache time + MaxMinutesToClearCache interval is considered as target state.
            // refreshes until websites still working...
            if (!_cacheClearCheckingActivated)
            {
                _cacheClearCheckingActivated = true;
                int milliseconds = MaxMinutesToClearCache * 60 * 1000;
                // new value that can be set from web.config by applicationStart
                // inshop ShopManager application cache singleton isn't using here, because it is hard to dynamically
                // switch more caches - therefore instead of ONLY application cache it is function GetShopCacheManager
                // LIVE MODE ONLY - at 20180407

                var shopCacheManager = GetShopCacheManager();
                if (shopCacheManager != null)
                {
                    // do not instance another dbEngine, use connectionstring instead
                    string connectionString = dbEngine.ConnectionString;
                    // nebudeme builder instance / preconfigurace builder settings, pripadne dalsi problemy
                    // etc.. (kdyz nebude dostupna databaze, jdem dal...)
                    // instanciovat si svuj vlastni instanci...
                    Task.Delay(milliseconds).ContinueWith(tsk => CheckClearCacheAndRepeatAsync(shopCacheManager, connectionString));
                }
            }

            // reservation table initialization
            if (!_IsProductsTempReservationTableLoadStarted)
            {
                // The lock is tried for 1 ms only. If another thread holds it, that thread is
                // already starting the load, so this constructor goes on without waiting.
                if (Monitor.TryEnter(_reservationLoadLock, 1 /*short like "quick single check"*/))
                {
                    try
                    {
                        // Checked again under the lock so that only one thread starts the
                        // reservation load per process.
                        if (!_IsProductsTempReservationTableLoadStarted)
                        {
                            _IsProductsTempReservationTableLoadStarted = true;

                            // deferring of starting of fetch - will not be done before ShopManager is constructed,
                            // and will lead to disposing problems
                            // Reason: StatLogger setter is done AFTER CONSTRUCTION - event in task, when shop manager
                            // is finished, a turns out is disposed and statlogger is not usable...?
                            if (TempProductReservationsEnabled)
                            {
                                // do not instance another dbEngine, use connectionstring instead
                                string connectionString = dbEngine.ConnectionString;
                                // nebudeme builder instance / preconfigurace builder settings, pripadne dalsi problemy
                                // etc.. (kdyz nebude dostupna databaze, jdem dal...)
                                // instanciovat si svuj vlastni instanci...
                                Task.Delay(10).ContinueWith(tsk => ProductTempReservationTable.AsyncTableFetchWithLogAndCheck(connectionString));
                            }
                            else
                            {
                                // this flag must be set, if no reservation is backuped
                                _ProductsTempReservationsTable.Loaded = true;
                            }
                        }
                    }
                    finally
                    {
                        // vuhodit lock
                        Monitor.Exit(_reservationLoadLock);
                    }
                }
            }
        }

        /// <summary>
        /// Zapisuje problémy připojení do databáze pro Servisu workflow watchdog.
        /// </summary>
        /// <param name="ex">Objekt výjimky vyvolané v souvislosti s chybou připojení do databáze.</param>
        private void reportDBConnectionProblem(Exception ex)
        {
            var ts = DateTime.Now - _lastDBConnectionReport.DateTime;
            // The log file is written at most once per 60 seconds, while the status below is
            // marked as a problem on every call.
            if (ts.TotalSeconds >= 60)
            {
                long delta = ts.Ticks;
                _lastDBConnectionReport.AddTicks(delta);

                if (Monitor.TryEnter(_lastDBConnectionReport))
                {
                    try
                    {
                        string fn = Path.Combine(ShopManager.getPhysicalApplicationPath(), @"Logs\DBConnection.log");
#pragma warning disable AC0022 // Jestliže objekt IDisposable je přiřazen proměnné a je garantováno, že se vrací v rámci aktuální metody, musí se končit metodou Dispose.
                        using (FileLog fs = new FileLog(fn, 5000, LoggingPriority.Always, FileLog.DEF_MAX_LOG_SIZE))
#pragma warning restore AC0022 // Jestliže objekt IDisposable je přiřazen proměnné a je garantováno, že se vrací v rámci aktuální metody, musí se končit metodou Dispose.
                        {
                            fs.writeAlways(ex.Message);
                        }
                    }
                    finally
                    {
                        Monitor.Exit(_lastDBConnectionReport);
                    }
                }
            }
            _dbConnectionStatus.SetIsProblem();
        }

        /// <summary>
        /// Zapisuje problémy připojení do databáze pro Servisu workflow watchdog.
        /// </summary>
        private void reportDBConnectionOK()
        {
            try
            {
                // An IOException while recording the status is ignored, so a successful
                // construction is not turned into a failure.
                _dbConnectionStatus.SetOK();
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Vrácí posledních několik Databázových problémů s přípěním do databáze pro servisu workflow watchdog,
        /// pokud nebyly úspěšné třeba technikou retry.
        /// V shop managerovi jsou udržovány tyoo informace od posledního startu procesu.
        /// Zde se ovšem vrací pouze poslední dostupný series problémů.
        /// </summary>
        public List<DBConnectionLogItem> LastConnectionProblems
        {
            get
            {
                return _dbConnectionStatus.LastProblems;
            }
        }


        /// <summary>
        /// Vrátí čas v minutách, po který je možné po posledním cleanu cache ponechat v rámci standardů admin modulu cache cachovat do paměti a do disku
        /// </summary>
        private static int MaxMinutesToClearCache
        {
            get
            {
                // Read once per AppDomain. The default is 15 minutes when the web.config key is
                // absent.
                if (!_MaxMinutesToClearCache.HasValue)
                    _MaxMinutesToClearCache = ShopManager.getMaxMinutesToClearCache();
                return _MaxMinutesToClearCache.Value;
            }
        }

        /// <summary>
        /// Vrátí čas v minutách, po který je možné po posledním cleanu cache ponechat v rámci standardů admin modulu cache cachovat do paměti a do disku
        /// </summary>
        /// <returns>Čas v minutách</returns>
        private static int getMaxMinutesToClearCache()
        {
            return getWebConfigValue("CacheManager.MaxMinutesToClear",15);
        }

        /// <summary>
        /// Gets cache manager which is considered as shop manager cache relevant (live version always, preview only in administration stuff)
        /// </summary>
        /// <returns></returns>
        private Quaretix.InShop.Misc.Cache.CacheManager GetShopCacheManager()
        {
            if (System.Web.HttpContext.Current != null)
            {
                object cacheManager = System.Web.HttpContext.Current.Application["objectCacheManager"];
                // Returns only the live cache. Outside a request, or when only the preview cache
                // exists, the result is null.
                if (cacheManager != null && cacheManager is Quaretix.InShop.Misc.Cache.CacheManager)
                    return (Quaretix.InShop.Misc.Cache.CacheManager)cacheManager;
            }

            return null;
        }

        /// <summary>
        /// Instantiate ConfigManager if this object does not exist.
        /// </summary>
        /// <param name="physicalAppPath"></param>
        private void InitConfigManager(string physicalAppPath)
        {
            if (HttpContext.Current != null)
            {
                try
                {
                    // A failing read from Application state is treated like a missing config
                    // manager.
                    this.configManager = (Misc.Configuration.ConfigManager)HttpContext.Current.Application["objectConfigManager"];
                }
                catch { this.configManager = null; }
                if (configManager == null)
                {
                    // Loaded from bin\config\config.xml under the application path and shared
                    // through Application state. Outside a request a private copy is loaded.
                    configManager = new Misc.Configuration.ConfigManager();
                    configManager.LoadConfig(Path.Combine(physicalAppPath, @"bin" + Path.DirectorySeparatorChar + @"config" + Path.DirectorySeparatorChar + @"config.xml"));
                    HttpContext.Current.Application.Add("objectConfigManager", configManager);
                }
            }
            else
            {
                configManager = new Misc.Configuration.ConfigManager();
                configManager.LoadConfig(Path.Combine(physicalAppPath, @"bin" + Path.DirectorySeparatorChar + @"config" + Path.DirectorySeparatorChar + @"config.xml"));
            }
        }

        /// <summary>
        /// Vrací nově vytvořený objekt Config managera.
        /// Objekt se NEukládá do Application objektu v ISAP kontextu IISu.
        /// </summary>
        /// <param name="physicalAppPath">Cesta k adresáři aplikace.</param>
        /// <returns>Nový objekt Config managera.</returns>
        private static ConfigManager createConfigManager(string physicalAppPath)
        {
            // Not stored in Application state, so each call reads config.xml again.
            ConfigManager configManager = new Misc.Configuration.ConfigManager();
            configManager.LoadConfig(Path.Combine(physicalAppPath, @"bin" + Path.DirectorySeparatorChar + @"config" + Path.DirectorySeparatorChar + @"config.xml"));
            return configManager;
        }

        /// <summary>
        /// Replaces the field's tree with a fresh one only when time logging is enabled.
        /// </summary>
        private void InitTimeLog()
        {
            bool timeLogEnabled = getTimeLogEnabled();

            // If time logging is enabled creates time log tree object
            if (timeLogEnabled)
                _timeLog = new TimeLogTree();
        }

        // cache for ineffective reading from WebConfigurationManager.AppSettings
        private bool TimeLogEnabled
        {
            get
            {
                return getTimeLogEnabled();
            }
        }

        private bool getTimeLogEnabled()
        {
            if (_timeLogEnabled.HasValue)
                return _timeLogEnabled.Value;
            else
            {
                // A missing or unreadable key means false. The result is then cached in
                // _timeLogEnabled, so later changes to the setting are ignored by this object.
                _timeLogEnabled = StaticFunctions.ConvertToBool(System.Web.Configuration.WebConfigurationManager.AppSettings["ShopManager.TimeLog.Enabled"], false);
                return _timeLogEnabled.Value;
            }
        }

        /// <summary>
        /// Create InShop crypto provider.
        /// </summary>
        /// <param name="physicalAppPath">Physical application path</param>
        /// <returns>Instantiated IInShopCryptoProvider or null if it isn't defined.</returns>
        private IInShopCryptoProvider createCryptoProvider(string physicalAppPath)
        {
            try
            {
                string type = this.ConfigManager.ReadValue("Shop.CryptoProvider", "Type");
                if (string.IsNullOrEmpty(type))
                    type = "IInShopCryptoProvider";
                string assemblyName = this.ConfigManager.ReadValue("Shop.CryptoProvider", "Assembly");

                // Compatibility with Type with assembly
                if (type.Contains(","))
                {
                    string[] items = type.Split(',');
                    if (items.Length > 1)
                    {
                        type = items[0].Trim();
                        if (string.IsNullOrEmpty(assemblyName))
                            assemblyName = items[1].Trim();
                    }
                }

                // With no assembly configured, no crypto provider is installed and null is stored.
                if (!string.IsNullOrEmpty(assemblyName))
                {
                    String afileName = Path.Combine(physicalAppPath, assemblyName);

                    ObjectHandle h = Activator.CreateInstance(assemblyName, type);

                    if (h != null)
                    {
                        Quaretix.InShop.BusinessLayer.IInShopCryptoProvider cryptoProvider = h.Unwrap() as Quaretix.InShop.BusinessLayer.IInShopCryptoProvider;
                        // A type that does not implement IInShopCryptoProvider yields null and is
                        // never initialized.
                        if (cryptoProvider != null) cryptoProvider.Initialize(this.BusinessCore, this);
                        return cryptoProvider;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                // Errors are logged and null is returned, so a broken crypto plug-in does not stop
                // the shop manager from being built.
                BusinessCore.WriteMessage("Exception initializing CryptoProvider: " + ex.Message, 1, LogRequestType.Error);
                return null;
            }
        }

        private IInShopLoginProtector createLoginProtector(string physicalAppPath)
        {
            bool isEnabled = false;
            bool setEnabled = false;
            string txtIsEnabled = this.ConfigManager.ReadValue("Shop.LoginProtector", "Enabled");
            if (!string.IsNullOrEmpty(txtIsEnabled))
            {
                // Only 0, 1, true and false (any case) are recognised. Any other non-empty value
                // still sets setEnabled and turns the protector off. Example: "yes" gives
                // IsEnabled = false.
                if (txtIsEnabled == "0" || txtIsEnabled.ToLower() == "false")
                    isEnabled = false;
                if (txtIsEnabled == "1" || txtIsEnabled.ToLower() == "true")
                    isEnabled = true;
                setEnabled = true;
            }

            // Unlike the crypto provider, failures here are not caught. They propagate into
            // Initialize, which disposes the DBEngine and rethrows.
            string type = this.ConfigManager.ReadValue("Shop.LoginProtector", "Type");
            if (string.IsNullOrEmpty(type))
                type = "IInShopCryptoProvider";
            string assemblyName = this.ConfigManager.ReadValue("Shop.LoginProtector", "Assembly");

            // Compatibility with Type with assembly
            if (type.Contains(","))
            {
                string[] items = type.Split(',');
                if (items.Length > 1)
                {
                    type = items[0].Trim();
                    if (string.IsNullOrEmpty(assemblyName))
                        assemblyName = items[1].Trim();
                }
            }

            if (!string.IsNullOrEmpty(assemblyName))
            {
                String afileName = Path.Combine(physicalAppPath, assemblyName);

                ObjectHandle h = Activator.CreateInstance(assemblyName, type);
                if (h != null)
                {
                    Quaretix.InShop.Modules.IInShopLoginProtector protector = h.Unwrap() as Quaretix.InShop.Modules.IInShopLoginProtector;
                    if (protector != null) protector.Initialize(this, physicalAppPath);
                    if (setEnabled)
                        protector.IsEnabled = isEnabled;
                    return protector;
                }
            }

            // Without a configured assembly, the built-in BaseLoginProtector is always used, so a
            // login protector always exists.
            var defaultProtector = Activator.CreateInstance(typeof(BaseLoginProtector)) as IInShopLoginProtector;
            if (defaultProtector != null)
                defaultProtector.Initialize(this, physicalAppPath);
            if (setEnabled)
                defaultProtector.IsEnabled = isEnabled;
            return defaultProtector;

        }

        #endregion Constructors


        /// <summary>
        /// Dispose the ShopManager instance.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Clearing businessCore makes the Infrastructure property throw
                // ObjectDisposedException from now on. The shared cache is only dereferenced,
                // never disposed.
                this._isDisposed = true;
                this.Page = null;
                this.moduleManager = null;
                this.businessCore = null;
                this.layoutModule = null;
                this.cacheManager = null;
                this.infrastructure = null;
                this.logObject = null;
                this.moduleManager = null;
                this.pageCache = null;
                this._pagesToAnalyze = null;
            }
            finally
            {
                // PageFinished runs before disposal, and the inner finally disposes the engine
                // even if PageFinished throws. Nulling the field makes a second Dispose skip this
                // block.
                if (this.dbEngine != null)
                {
                    try
                    {
                        this.dbEngine.PageFinished();
                    }
                    finally
                    {
                        this.dbEngine.Dispose();
                        this.dbEngine = null;
                    }
                }
            }
        }
    }
}
