/*
 * Exposes the search-engine XML feed configuration and export status as setting storages addressed
 * by section, subsection and property. Init must run first. It loads the language text table and
 * the feed settings from the searchengines config folder under the application path, and it reads
 * one export status file. Reads then go through GetSettingValue and the scheme methods, which turn
 * a dotted key such as "common.status.state" into a computed status value, a list of feeds, or a
 * SettingItem property read by reflection. Edits land in the shared SearchEngineSettings or in the
 * business core's XmlFeedSettings and set change flags, and SaveChanges persists only when a flag
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Web;
using System.Data;
using System.Reflection;

using Quaretix.InShop.Modules;
using Quaretix.InShop.Modules.Settings;
using static Quaretix.InShop.Modules.Settings.UpdatableList;
using Quaretix.InShop.DataExchange;
using Quaretix.InShop.DataExchange.SearchEngines;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.ShopManager
{
    /// <summary>
    /// Init builds all provider state, and every XMLFeedsSettingStorage returned by GetStorage is
    /// given this same instance, so the storages share one SearchEngineSettings, one status
    /// snapshot and one set of change flags.
    /// </summary>
    [StorageName("XMLFeedsStatus")]
    public class XMLFeedsSettingStorageProvider : IInshopSettingStorageProvider
    {
        #region Implementation of IInshopSettingStorageProvider

        /// <summary>
        /// Set to true only at the end of Init and returned from it.
        /// </summary>
        private bool _initialized = false;
        private IBaseShopManager _shopManager;
        private IClientSetting _clientSetting;

        /// <summary>
        /// Loaded in Init. Items holds the current feeds and DefaultItems holds the defaults.
        /// CreateNewListItem and OnListItemDeleted change Items directly, and SaveChanges writes it
        /// back.
        /// </summary>
        private SearchEngineSettings _seSettings;
        /// <summary>
        /// Read once in Init and not reloaded, so feed statuses show the state at the time of Init.
        /// </summary>
        private SearchEnginesExportStatus _lastStatus;

        /// <summary>
        /// Case-insensitive map from text key to text in the client's language; getText falls back
        /// to its default when this is null or lacks the key.
        /// </summary>
        private Dictionary<string, string> _texts;
        /// <summary>
        /// Built on first use by getAllPossibleDomains and then kept for the provider's lifetime.
        /// </summary>
        private List<PossibleDomain> _possibleDomains;

        /// <summary>
        /// Init appends the configured output subdirectory, with backslashes turned into slashes,
        /// before any feed URL is built from this value.
        /// </summary>
        private string _outputBaseUrl = "/inshop/robots";

        /// <summary>
        /// Created lazily by the Status property, so the export state is computed once per
        /// provider.
        /// </summary>
        ExportFeedsStatus _status;

        /// <summary>
        /// Provider requires to be initialized with <see cref="Quaretix.InShop.Modules.IBaseShopManager">shop manager</see> and <see cref="Quaretix.InShop.Modules.Settings.IClientSetting">customer</see> configuration
        /// </summary>
        /// <param name="shopManager"><see cref="Quaretix.InShop.Modules.IBaseShopManager"/> object</param>
        /// <param name="clientSetting"><see cref="Quaretix.InShop.Modules.Settings.IClientSetting"/> object</param>
        /// <returns><b>true</b> if succesfully initialized otherwise <b>false</b></returns>
        public bool Init(IBaseShopManager shopManager, IClientSetting clientSetting)
        {
            // These are assigned first because LoadConfig below and the later lookups use
            // _shopManager.BusinessCore.
            _shopManager = shopManager;
            _clientSetting = clientSetting;

            string appPath = System.Web.HttpRuntime.AppDomainAppPath;

            // When the web config has no value, defRobotsDir is empty and feeds are written
            // straight into the robots folder.
            string defRobotsDir = ShopManager.getWebConfigValue("searchengines.outputdirectory", String.Empty);
            string engConfDir = Path.Combine(appPath, @"searchengines\config\");

            this._texts = readTextTable(engConfDir, _clientSetting.LangCode);

            // Feed files sit under robots\ in the application folder, and their public URLs follow
            // the same subpath under _outputBaseUrl.
            string curRobotsDir = Path.Combine(appPath, @"robots\" + defRobotsDir);
            _outputBaseUrl = UrlPath.Combine(_outputBaseUrl, defRobotsDir.Replace('\\', '/'));

            _seSettings = new SearchEngineSettings(engConfDir, curRobotsDir);
            _seSettings.LoadConfig(_shopManager.BusinessCore, null);

            // The status file paths use _seSettings.OutputDir after LoadConfig rather than
            // curRobotsDir.
            string currStatusFile = Path.Combine(_seSettings.OutputDir, "_currentStatus.xml");
            string lastStatusFile = Path.Combine(_seSettings.OutputDir, "_lastStatus.xml");

            // When no export holds the main lock and _currentStatus.xml exists, that file is read.
            // Otherwise _lastStatus.xml is used.
            if (!SearchEngineSettings.MainLock.IsLocked() && System.IO.File.Exists(currStatusFile)) {
                lastStatusFile = currStatusFile;
            }
            _lastStatus = new SearchEnginesExportStatus(lastStatusFile, true);

            _initialized = true;

            return _initialized;
        }

        /// <summary>
        /// Provides access to customer configuration.
        /// </summary>
        /// <value>Instance of <see cref="Quaretix.InShop.Modules.Settings.IClientSetting"/> class</value>
        public IClientSetting ClientSetting
        {
            get { return _clientSetting; }
        }

        /// <summary>
        /// Returns <see cref="Quaretix.InShop.Modules.Settings.ISettingStorage">setting storage</see> connected with specified property.
        /// </summary>
        /// <param name="section">Name of section</param>
        /// <param name="subSection">Name of subsection</param>
        /// <param name="property">Name of property</param>
        /// <param name="scheme">Instance of scheme where values are stored (if needed)</param>
        /// <returns>Instance of <see cref="ISettingStorage"/> object or
        /// <b>null</b> when is not possible to use this provider to store requested property.
        /// </returns>
        public ISettingStorage GetStorage(string section, string subSection, string property, ObjectScheme scheme)
        {
            // Each call creates a new storage bound to this provider for the given address, so the
            // result is never null.
            XMLFeedsSettingStorage storage = new XMLFeedsSettingStorage(this, section, subSection, property, scheme);

            return storage;
        }

        /// <summary>
        /// Returns an empty table when SettingTexts.xml is absent. Each /TEXTS/TEXT node gives its
        /// key from the "key" attribute and its text from the child named by the language code. A
        /// key that appears twice, even with different case, makes Add throw and aborts Init.
        /// </summary>
        Dictionary<string, string> readTextTable(string path, string langCode) {
            Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

            string tablePath = Path.Combine(path, "SettingTexts.xml");

            if (File.Exists(tablePath)) {
                XmlDocument xDoc = new XmlDocument();
                // Clearing the resolver stops the document from fetching external DTDs or entities
                // while loading.
                xDoc.XmlResolver = null;
                xDoc.Load(tablePath);

                XmlNodeList nodeList = xDoc.SelectNodes("/TEXTS/TEXT");
                foreach (XmlNode node in nodeList) {
                    string key = StaticFunctions.GetAttributeValue(node, "key");
                    string text = StaticFunctions.GetNodeValue(node, langCode);

                    texts.Add(key, text);
                }
            }
            return texts;
        }

        /// <summary>
        /// Set by MarkAsChanged and setSpecialSettings, and checked by SaveChanges.
        /// </summary>
        bool _isChanged = false;

        /// <summary>
        /// Update customer configutaion files
        /// </summary>
        public void SaveChanges()
        {
            // The feed list and feed configuration are saved on any change. XmlFeedSettings is
            // saved only when feed options were assigned through setSpecialSettings.
            if (_isChanged) {
                _seSettings.SaveUserConfig(_shopManager.BusinessCore);

                if (_SpecialSettingsChanged) _shopManager.BusinessCore.XmlFeedSettings.Save(true);
            }
        }

        #endregion Implementation of IInshopSettingStorageProvider

        #region Properties

        /// <summary>
        /// Returns the extra options of one feed, read from XmlFeedSettings at call time. Only the
        /// name ZBOZICZ, compared in upper case, yields entries. Any other name gets an empty
        /// dictionary, including heurekacz and googlecz, which the FeedInfo constructor also passes
        /// in.
        /// </summary>
        private Dictionary<string, object> getSpecialSettings(string FeedName)
        {
            var settings = new Dictionary<string, object>();
            switch (FeedName.ToUpper())
            {
                case "ZBOZICZ": {
                        settings.Add("ParametersEnabled", _shopManager.BusinessCore.XmlFeedSettings.ZboziczParametersEnabled);
                        settings.Add("DeliveriesEnabled", _shopManager.BusinessCore.XmlFeedSettings.ZboziczDeliveriesEnabled);
                        settings.Add("DeliveryMapping", _shopManager.BusinessCore.XmlFeedSettings.GetDeliveryMappingAsString(FeedName));
                        settings.Add("PayClickEnabled", _shopManager.BusinessCore.XmlFeedSettings.ZboziczPayClickEnabled);
                        settings.Add("PayClickValue", _shopManager.BusinessCore.XmlFeedSettings.ZboziczPayClickValue);
                        settings.Add("ShowOnFirmyCZ", _shopManager.BusinessCore.XmlFeedSettings.ZboziczShowOnFirmyCz);
                    } break;
                default: break;
            }

            return settings;
        }
        /// <summary>
        /// Set only by setSpecialSettings. It decides whether SaveChanges also saves
        /// XmlFeedSettings.
        /// </summary>
        bool _SpecialSettingsChanged = false;

        /// <summary>
        /// Both flags are set before the null check, so assigning null options still causes
        /// SaveChanges to save XmlFeedSettings.
        /// </summary>
        private void setSpecialSettings (string FeedName, Dictionary<string, object> options) 
        {
            _SpecialSettingsChanged = true;
            _isChanged = true;

            if (options == null) return;

            var settings = _shopManager.BusinessCore.XmlFeedSettings;

            // Only ZBOZICZ options are applied. For other feeds the call just sets the flags.
            switch (FeedName.ToUpper()) {
                case "ZBOZICZ": {
                        foreach (var key in options.Keys) {
                            // Keys match case-insensitively and unknown keys are ignored. The two
                            // Enabled values go through ConvertToBool with false as default. The
                            // last three are taken with "as string", so a non-string value is
                            // stored as null.
                            switch (key.ToLower()) {
                                case "parametersenabled": settings.ZboziczParametersEnabled = StaticFunctions.ConvertToBool(options[key], false); break;
                                case "deliveriesenabled": settings.ZboziczDeliveriesEnabled = StaticFunctions.ConvertToBool(options[key], false); break;
                                case "deliverymapping": {
                                       // The mapping is stored under the fixed name "ZboziCZ"
                                       // whatever casing FeedName has.
                                       settings.SetDeliveryMapping("ZboziCZ", options[key] as string);
                                    } break;
                                case "payclickenabled": settings.ZboziczPayClickEnabled = options[key] as string; break;
                                case "payclickvalue": settings.ZboziczPayClickValue = options[key] as string; break;
                                case "showonfirmycz": settings.ZboziczShowOnFirmyCz = options[key] as string; break;
                                default: break;
                            }
                        }
                    } break;
            }
        }

        /// <summary>
        /// Fills the cache only on the first call. Domains added to the configuration later do not
        /// appear until a new provider is created.
        /// </summary>
        private List<PossibleDomain> getAllPossibleDomains()
        {
            if (this._possibleDomains == null)
            {
                this._possibleDomains = new List<PossibleDomain>();
                fillPossibleDomains(_possibleDomains);
            }

            return this._possibleDomains;
        }

        #region Methods

        /// <summary>
        /// An empty section becomes "common" and an empty subsection becomes "status". For example
        /// ("", null, "State") gives "common.status.State". GetSettingValue lower-cases the key
        /// before matching, but the list methods compare it exactly, so there the property must be
        /// spelled "allfeeds".
        /// </summary>
        private static string getPropertyKey(string section, string subSection, string property)
        {
            if (String.IsNullOrEmpty(section)) section = "common";
            if (String.IsNullOrEmpty(subSection)) subSection = "status";

            string key = String.Join(".", new string[] { section, subSection, property });
            return key;
        }

        /// <summary>
        /// Returns the text from the table, or defValue when the table is null or has no such key.
        /// </summary>
        private String getText(String key, String defValue)
        {
            if (_texts != null) {
                string rString = null;
                if (_texts.TryGetValue(key, out rString))
                    return rString;
            }

            return defValue;
        }

        private void fillPossibleDomains(List<PossibleDomain> list)
        {
            List<string> domains = _seSettings.GetAllDomains();

            UniqueList uniqueDomains = new UniqueList();

            list.Add(new PossibleDomain("*", this.getText("allpossibledomains", "všechny")));

            foreach (string domain in domains)
            {
                List<PossibleDomain> possibleDomains = getPossibleDomains(domain);

                foreach (PossibleDomain pd in possibleDomains)
                {
                    if (!uniqueDomains.Contains(pd.Domain))
                    {
                        list.Add(pd);
                        uniqueDomains.Add(pd.Domain);
                    }
                }
            }
        }

        private List<PossibleDomain> getPossibleDomains(string domain)
        {
            List<PossibleDomain> list = new List<PossibleDomain>();

            PossibleDomain main = new PossibleDomain(domain, domain);
            list.Add(main);

            if (domain.StartsWith("www."))
            {
                domain = domain.Substring(4);
                list.Add(new PossibleDomain(domain, domain));
            }

            list.Add(new PossibleDomain("*." + domain, this.getText("allpossiblesubdomains", "všechny subdomény") + " " + domain));

            return list;
        }

        /// <summary>
        /// Verifies that instance of object <see cref="ExportFeedsStatus"/> was created
        /// </summary>
        private void EnsureStatus()
        {
            // Builds the status snapshot from _lastStatus once. It needs Init to have set
            // _shopManager, _seSettings and _lastStatus.
            if (this._status == null)
                this._status = new ExportFeedsStatus(_shopManager.BusinessCore, _seSettings, _lastStatus);
        }

        #endregion Methods

        /// <summary>
        /// Every status key in GetSettingValue reads through this property, so they all describe
        /// the same snapshot.
        /// </summary>
        private ExportFeedsStatus Status
        {
            get
            {
                EnsureStatus();

                return this._status;
            }
        }

        #endregion Properties

        #region Value getters and setters

        /// <summary>
        /// Resolves a value by its dotted key. Fixed "common.status" keys come first. Otherwise
        /// section names a feed, and subsection "config" reads a SettingItem property while
        /// "status" reads facts about the feed's output file. Anything unmatched returns null.
        /// </summary>
        internal object GetSettingValue(string section, string subSection, string property, ObjectScheme scheme)
        {
            String key = getPropertyKey(section, subSection, property);

            switch (key.ToLower()) {
                case "common.status.isinprogress":
                    // Unlike the Status-based keys, this one is read from the lock on every call.
                    return SearchEngineSettings.MainLock.IsLocked();
                case "common.status.allfeeds":
                    return getAllFeeds(scheme);
                case "common.status.possibledomains": {
                        var domains = getAllPossibleDomains();
                        // Domains and captions are joined with ';' from the same cached list, so
                        // the nth domain matches the nth caption.
                        return String.Join(";", domains.ConvertAll<string>(item => item.Domain));
                    }
                case "common.status.possibledomainscaptions": {
                        var domains = getAllPossibleDomains();
                        return String.Join(";", domains.ConvertAll<string>(item => item.DomainCaption));
                    }
                case "common.status.lastcatalogchange": {
                        DateTime lastChange;
                        // When no catalog change is reported, the case breaks out and the method
                        // returns null.
                        if (SearchEngineSettings.GetIsCatalogChanged(_shopManager.BusinessCore, out lastChange)) return lastChange;
                    } break;
                case "common.status.state":
                    // These four come from the ExportFeedsStatus snapshot built on first access.
                    return this.Status.State;
                case "common.status.isnewexportrequired":
                    return this.Status.IsNewExportRequired;
                case "common.status.newexportreason":
                    return this.Status.NewExportReason;
                case "common.status.lastrunstarted":
                    return this.Status.LastRunStarted;
                default:
                    if (!string.IsNullOrEmpty(section)) {
                        object rValue = null;
                        SettingItem feedSetting;
                        switch (subSection.ToLower()) {
                            // Setting part
                            case "config": {
                                    // The feed is found by name case-insensitively. An unknown
                                    // feed returns null.
                                    feedSetting = _seSettings.Items.Find(item => item.Name.Equals(section, StringComparison.CurrentCultureIgnoreCase));
                                    if (feedSetting == null) return null;

                                    // GetProperty is case-sensitive and needs a public property of
                                    // SettingItem. With no match the case breaks and null is
                                    // returned.
                                    PropertyInfo pi = typeof(SettingItem).GetProperty(property);

                                    if (pi != null) {
                                        rValue = pi.GetValue(feedSetting);
                                        return rValue;
                                    }
                                } break;
                            // Status part
                            case "status": {
                                    feedSetting = _seSettings.Items.Find(item => item.Name.Equals(section, StringComparison.CurrentCultureIgnoreCase));
                                    if (feedSetting == null) return null;

                                    // This is the base output file with no domain suffix, unlike
                                    // the per-domain files built by getFeedOutputFile.
                                    String fileName = Path.Combine(this._seSettings.OutputDir, feedSetting.OutputFile);

                                    switch (property.ToLower()) {
                                        case "feedexists":
                                            rValue = File.Exists(fileName);
                                            break;
                                        case "lastgenerated": {
                                                // When the file is missing, rValue stays null.
                                                if (File.Exists(fileName))
                                                    rValue = File.GetLastWriteTime(fileName);
                                            } break;
                                        case "feedurl": {
                                                String url = UrlPath.Combine(_outputBaseUrl, feedSetting.OutputFile);
                                                rValue = url;
                                            } break;
                                        // No value is produced for this property, so it returns
                                        // null.
                                        case "sampleurl":
                                            break;
                                        default: break;
                                    }
                                } return rValue;
                            default: break;
                        }
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// Without a domain this returns the feed's file in the output directory. With one it
        /// appends "_" + domain + ".xml" to the full file name. "feed.xml" and "example.com" give
        /// "feed.xml_example.com.xml" in the same directory.
        /// </summary>
        private string getFeedOutputFile(SettingItem feedSetting, string domain) {
            String dir = this._seSettings.OutputDir;
            String fullName = Path.Combine(dir, feedSetting.OutputFile);

            if (!String.IsNullOrEmpty(domain)) {
                String fileDir = Path.GetDirectoryName(fullName);
                String name = Path.GetFileName(fullName);
                String newName = name + "_" + domain + ".xml";
                return Path.Combine(fileDir, newName);
            }
            else
                return fullName;
        }

        private bool getFeedOutputFileExists(SettingItem feedSetting, string domain)
        {
            var fileName = getFeedOutputFile(feedSetting, domain);

            return File.Exists(fileName);
        }

        private long getFeedOutputFileSize(SettingItem feedSetting, string domain) {
            var fileName = getFeedOutputFile(feedSetting, domain);

            // FileInfo.Length throws FileNotFoundException when the file does not exist.
            FileInfo fi = new FileInfo(fileName);

            return fi.Length;
        }

        /// <summary>
        /// Returns list of available feeds as simple collection containing settings and status of each one
        /// </summary>
        /// <returns>List of <see cref="ListItemHolder{FeedInfo}"/> of each available feed</returns>
        private List<ListItemHolder<FeedInfo>> getAllFeeds(ObjectScheme scheme)
        {
            // Builds one holder per current feed, in the order of Items. Each is paired with a
            // FeedInfo for the default feed of the same name, matched case-insensitively, or null
            // when there is none, and it carries the feed's BuiltIn flag.
            List<ListItemHolder<FeedInfo>> feeds = new List<ListItemHolder<FeedInfo>>();

            FeedInfo feed;
            SettingItem defaultSetting;
            FeedInfo defaultFeed;

            foreach (SettingItem feedSetting in _seSettings.Items)
            {
                feed = createFeedInfo(feedSetting);
                defaultSetting = _seSettings.DefaultItems.Find(item => String.Equals(item.Name, feedSetting.Name, StringComparison.CurrentCultureIgnoreCase));
                defaultFeed = null;
                if (defaultSetting != null) defaultFeed = new FeedInfo(this, defaultSetting);

                feeds.Add(new ListItemHolder<FeedInfo>(feed, defaultFeed, false, feedSetting.BuiltIn));
            }

            return feeds;
        }

        /// <summary>
        /// A feed without an entry in _lastStatus keeps ExportStatus, StatusByDomain, FeedSize and
        /// LastGenerated unset. Otherwise size and time are the largest over all domains. A domain
        /// whose file is missing contributes 0 and DateTime.MinValue, so it lowers neither maximum.
        /// </summary>
        private FeedInfo createFeedInfo(SettingItem feedSetting)
        {
            FeedInfo feed = new FeedInfo(this, feedSetting);
            SearchEngineExportStatus feedStatus = this._lastStatus.FindItemStatus(feedSetting.Name);

            if (feedStatus != null) {
                feed.ExportStatus = feedStatus;
                feed.GenerationStatusName = getStatusName(feed.LastStatus);
                feed.StatusByDomain = createFeedStatusByDomains(feedSetting, feedStatus);

                if (feed.StatusByDomain.Count > 0)
                {
                    feed.FeedSize = feed.StatusByDomain.Max(item => item.FeedSize);
                    feed.LastGenerated = feed.StatusByDomain.Max(item => item.LastGenerated);
                }
            }

            return feed;
        }

        /// <summary>
        /// Gives a fixed display text for SUCCESS, NOTRUN and FAILED, and a dash for anything else,
        /// including UNKNOWN.
        /// </summary>
        private String getStatusName(FeedGenerationStatus Status) {
            switch (Status) {
                case FeedGenerationStatus.SUCCESS:return "vytvořen";
                case FeedGenerationStatus.NOTRUN: return "zatím nespuštěno";
                case FeedGenerationStatus.FAILED: return "selhal";
            }
            return "—";
        }

        /// <summary>
        /// Builds one DomainFeedInfo per domain entry in the export status, keeping their order.
        /// </summary>
        private List<DomainFeedInfo> createFeedStatusByDomains(SettingItem feedSetting, SearchEngineExportStatus exportStatus)
        {
            var domainStatusList = new List<DomainFeedInfo>();

            foreach (ExportStatusForDomain ds in exportStatus.DomainStatusList)
            {
                DomainFeedInfo fi = createDomainFeedInfo(feedSetting, ds);
                domainStatusList.Add(fi);
            }

            return domainStatusList;
        }

        /// <summary>
        /// File facts are read once through FileInfo. When the file is missing, FeedExists is false
        /// and size and time keep their defaults.
        /// </summary>
        private DomainFeedInfo createDomainFeedInfo(SettingItem feedSetting, ExportStatusForDomain domainStatus) {
            DomainFeedInfo feedInfo = new DomainFeedInfo();

            feedInfo.Domain = domainStatus.Domain;
            String outFileName = getFeedOutputFile(feedSetting, domainStatus.Domain);

            FileInfo info = new FileInfo(outFileName);

            feedInfo.FeedExists = info.Exists;

            if (info.Exists) {
                feedInfo.FeedSize = info.Length;
                feedInfo.LastGenerated = info.LastWriteTime;
            }

            feedInfo.FeedUrl = getFeedUrl(feedSetting, domainStatus.Domain);

            return feedInfo;
        }

        private string getFeedUrl(SettingItem feedSetting, string domain) {
            // The URL is built from DefOutputFile and then made absolute for the given domain.
            String relUrl = UrlPath.Combine(_outputBaseUrl, feedSetting.DefOutputFile);
            String url = UrlPath.GetAbsoluteUrl(relUrl, domain);

            return url;
        }

        #endregion Value getters and setters

        #region setting property scheme 

        /// <summary>
        /// Supplies the default behind a setting. For "config" keys it reflects the same-named
        /// property from the matching item in DefaultItems. The in-progress flag and every other
        /// key return the caller's defaultValue, and so does a feed with no default item or an
        /// unknown property.
        /// </summary>
        internal object GetSettingDefaultValue(string section, string subSection, string property, object defaultValue)
        {
            String key = getPropertyKey(section, subSection, property);

            switch (key.ToLower()) {
                case "common.status.isinprogress":
                    return defaultValue;
                default:
                    if (!String.IsNullOrEmpty(section)) {
                        switch (subSection.ToLower()) {
                            case "config":
                                SettingItem defaultFeedSetting = _seSettings.DefaultItems.Find(item => item.Name.Equals(section, StringComparison.CurrentCultureIgnoreCase));
                                if (defaultFeedSetting == null) return defaultValue;

                                PropertyInfo pi = typeof(SettingItem).GetProperty(property);

                                if (pi != null) {
                                    object rValue = pi.GetValue(defaultFeedSetting);
                                    return rValue;
                                }
                                break;
                        }
                    }
                    break;
            }

            return defaultValue;
        }

        /// <summary>
        /// Only the in-progress flag reports a type, as the full name of bool. Every other key
        /// returns null.
        /// </summary>
        internal object GetSettingType(string section, string subSection, string property)
        {
            String key = getPropertyKey(section, subSection, property);

            switch (key.ToLower()) {
                case "common.status.isinprogress":
                    return typeof(bool).FullName;
                default:
                    return null;
            }
        }
        #endregion setting property scheme 

        #region List property scheme

        /// <summary>
        /// Only the feed list "common.status.allfeeds" is a list property.
        /// </summary>
        public bool GetIsListProperty(string section, string subSection, string property)
        {
            String key = getPropertyKey(section, subSection, property);

            if (key == "common.status.allfeeds") {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A new calculator is created per call, and only for the feed list.
        /// </summary>
        internal IPropertyCalculator GetPropertyCalculator(string section, string subSection, string property)
        {
            String key = getPropertyKey(section, subSection, property);

            if (key == "common.status.allfeeds")
                return new PropertyCalculator(section, subSection, property, this);
            return null;
        }

        /// <summary>
        /// New items are made only at the root of the feed list, where settingPath is empty. The
        /// name starts at "Custom-" plus one more than the number of non-built-in feeds and counts
        /// up until free. With Custom-1 and Custom-3 present, the count is 2, "Custom-3" is taken,
        /// so "Custom-4" is used. The item joins Items at once and the provider is marked changed.
        /// </summary>
        internal object CreateNewListItem(string section, string subSection, string property, string settingPath, object parentObject)
        {
            String key = getPropertyKey(section, subSection, property);

            if (key == "common.status.allfeeds") {
                if (String.IsNullOrEmpty(settingPath)) {
                    int customNo = _seSettings.Items.Count(item => !item.BuiltIn) + 1;
                    while (_seSettings.Items.Exists(item => String.Equals(item.Name, "Custom-" + customNo, StringComparison.CurrentCultureIgnoreCase))) customNo++;
                    SettingItem feedSetting = new SettingItem() {
                        BuiltIn = false,
                        Name = "Custom-" + customNo
                    };
                    this._seSettings.Items.Add(feedSetting);
                    this.MarkAsChanged();
                    return new FeedInfo(this, feedSetting);
                }
            }

            return null;
        }

        /// <summary>
        /// Matches the storage's address to the feed list, then removes the feed whose name matches
        /// the deleted FeedInfo exactly, with case-sensitive comparison. Built-in feeds are never
        /// removed.
        /// </summary>
        internal void OnListItemDeleted(object sender, ItemEventArgs e)
        {
            if (sender is XMLFeedsSettingStorage) {
                XMLFeedsSettingStorage xmfSettingStorage = sender as XMLFeedsSettingStorage;
                String key = getPropertyKey(xmfSettingStorage.SectionName, xmfSettingStorage.SubSectionName, xmfSettingStorage.PropertyName);

                if (key == "common.status.allfeeds") {
                    SettingItem feedSetting = _seSettings.Items.Find(item => item.Name == (e.Item as FeedInfo).Name);
                    if (feedSetting != null && !feedSetting.BuiltIn) {
                        _seSettings.Items.Remove(feedSetting);
                        MarkAsChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Sets only the general flag, so SaveChanges saves the feed configuration but not
        /// XmlFeedSettings.
        /// </summary>
        internal void MarkAsChanged()
        {
            _isChanged = true;
        }

        /// <summary>
        /// Describes the root feed list, keyed by Name, with a read-only StatusByDomain child list
        /// keyed by Domain. Any other key or a non-empty settingPath returns null.
        /// </summary>
        internal ListSetting GetListSetting(string section, string subSection, string property, string settingPath)
        {
            String key = getPropertyKey(section, subSection, property);

            if (key == "common.status.allfeeds") {
                if (String.IsNullOrEmpty(settingPath)) {
                    ListSetting setting = new ListSetting();
                    setting.PrimaryKeys = new string[] { "Name" };

                    ListSetting listByDomain = new ListSetting();
                    listByDomain.PrimaryKeys = new string[] { "Domain" };
                    listByDomain.ReadOnly = true;

                    setting.ChildrenListSetting.Add("StatusByDomain", listByDomain);

                    return setting;
                }
            }

            return null;
        }

        #endregion List property scheme

        #region internal classes

        /// <summary>
        /// Domain is the value stored in a setting, and DomainCaption is the text shown for it.
        /// </summary>
        private class PossibleDomain
        {
            public String Domain;
            public String DomainCaption;

            public PossibleDomain(String domain, String caption)
            {
                this.Domain = domain;
                this.DomainCaption = caption;
            }
        }

        /// <summary>
        /// A snapshot of export state computed entirely in the constructor. No property changes
        /// afterwards.
        /// </summary>
        private class ExportFeedsStatus
        {
            #region Implementation

            public ExportFeedsState State { get; private set; } = ExportFeedsState.UNKNOWN;
            public bool IsNewExportRequired { get; }
            public string NewExportReason { get; }

            public DateTime LastCatalogChange { get; }
            public DateTime OtherDataChange { get; }

            public DateTime LastConfigChange { get; }

            public DateTime? LastExport { get; }
            public DateTime? LastFullExport { get; }
            
            public DateTime? LastRunStarted { get; }

            public bool IsRunning { get; }
            #endregion Implementation

            public DateTime? LastExportStart { get; }

            public ExportFeedsStatus(
                BusinessCore core, 
                SearchEngineSettings seSettings,
                SearchEnginesExportStatus lastStatus
            ) {
                // Captured once, so a run that starts or ends later is not reflected here.
                this.IsRunning = SearchEngineSettings.MainLock.IsLocked();

                String reason;
                String causeOfChange;

                // DateTime.MinValue means the date was never recorded, and the nullable properties
                // then stay null.
                DateTime svrGarbDate = core.readSVRGarbageDate("SEARCHENGINES", DateTime.MinValue);
                if (svrGarbDate > DateTime.MinValue) LastExport = svrGarbDate;

                DateTime lastRunStarted = core.readSVRGarbageDate("SEARCHENGINES.LastStart", DateTime.MinValue);
                if (lastRunStarted > DateTime.MinValue) LastRunStarted = lastRunStarted;

                DateTime lastFullExport = core.readSVRGarbageDate("FULLSEARCHENGINES", DateTime.MinValue);
                if (lastFullExport > DateTime.MinValue) LastFullExport = lastFullExport;

                DateTime changeTime;
                // Reports whether catalog data changed, with the time and reason.
                // LastCatalogChange is set only when it did.
                bool isNewExport = SearchEngineSettings.IsChangeXmlDataEx(core, out changeTime,  out reason);

                if (isNewExport) LastCatalogChange = changeTime;

                DateTime configTime = seSettings.getConfigLastModification(core, null, out causeOfChange);

                LastConfigChange = configTime;
                // A configuration change newer than the last export also requires a new export.
                // The reason switches to the configuration cause only when that change is newer
                // than the data change. With an export at 10:00, a data change at 09:00 and a
                // config change at 11:00, a new export is required for the config reason.
                if (configTime > svrGarbDate) {
                    isNewExport = true;

                    if (configTime > changeTime) {
                        changeTime = configTime;
                        reason = causeOfChange;
                    }
                }

                IsNewExportRequired = isNewExport;
                NewExportReason = reason;

                // RUNNING wins over WAITING, which wins over the last run's result. A last result
                // other than Success or Error, or no status at all, leaves UNKNOWN.
                if (IsRunning)
                    State = ExportFeedsState.RUNNING;
                else if (isNewExport) {
                    State = ExportFeedsState.WAITING;
                }
                else if (lastStatus != null) {
                    if (lastStatus.Result == EnumFinishState.Success)
                        State = ExportFeedsState.OK;
                    else if (lastStatus.Result == EnumFinishState.Error)
                        State = ExportFeedsState.FAILED;
                }
            }
        }

        #endregion

        /// <summary>
        /// Wraps one SettingItem for list display and editing. Setters write straight into that
        /// item, which is the shared instance in Items or DefaultItems, and status fields are
        /// filled by createFeedInfo.
        /// </summary>
        public class FeedInfo : InShopItem
        {
            private XMLFeedsSettingStorageProvider _provider;

            internal SettingItem Setting { get; }
            internal SearchEngineExportStatus ExportStatus { get; set; }

            public string Name
            {
                get { return Setting.Name; }
                // An empty or null name throws ArgumentNullException and leaves the setting
                // unchanged.
                set { if (String.IsNullOrEmpty(value)) throw new ArgumentNullException(); Setting.Name = value; }
            }
            public string Description { get => Setting.Description; set => Setting.Description = value; }
            /// <summary>
            /// Enabled is the inverse of the stored Disabled flag.
            /// </summary>
            public bool Enabled { get => !Setting.Disabled; set => Setting.Disabled = !value; }
            public string Domain { get => Setting.Domain; set => Setting.Domain = value; }
            public string ItemType { get => Setting.Type; set => Setting.Type = value; }

            #region Status

            public int? ExportedItemsCount
            {
                get
                {
                    if (ExportStatus != null && ExportStatus.DomainStatusList != null && ExportStatus.DomainStatusList.Count > 0) {
                        // The count comes only from the first domain entry. A missing value is
                        // read as -1 and returned as null.
                        int I = ExportStatus.DomainStatusList[0].GetIntDataForPhase(ExportPhase.ExportItems, "ExportedCount", -1);
                        if (I == -1) return null; else return I;
                    }

                    return null;
                }
            }

            public long? FeedSize { get; internal set; }
            public DateTime? LastGenerated { get; internal set; }

            /// <summary>
            /// Error, Canceled and Warning all count as FAILED. With no export status the feed is
            /// NOTRUN.
            /// </summary>
            public FeedGenerationStatus LastStatus {
                get {
                    if (ExportStatus != null) {
                        switch (ExportStatus.Result) {
                            case EnumFinishState.Success:
                                return FeedGenerationStatus.SUCCESS;

                            case EnumFinishState.Error:
                            case EnumFinishState.Canceled:
                            case EnumFinishState.Warning:
                                return FeedGenerationStatus.FAILED;

                            case EnumFinishState.Unknown:
                                return FeedGenerationStatus.NOTRUN;

                            default:
                                return FeedGenerationStatus.UNKNOWN;
                        }
                    }
                    else
                        return FeedGenerationStatus.NOTRUN;
                }
            }
            public String GenerationStatusName { get; internal set; }
            public String GeneratedForDomains {
                get {
                    // Empty when StatusByDomain is null, because DomainsList then returns an empty
                    // list.
                    return string.Join(";", DomainsList);
                }
            }

            public TimeSpan? Duration {
                get {
                    // Null until a finish time has been recorded.
                    if (this.ExportStatus!= null && this.ExportStatus.DateFinished > DateTime.MinValue)
                        return this.ExportStatus.DateFinished - this.ExportStatus.DateStarted;
                    else
                        return null;
                }
            }
            #endregion Status

            #region Filter
            
            /// <summary>
            /// The getter returns SettingItem.ShowForbidden while the setter assigns
            /// DefShowForbidden. ShowXmlForbidden below is split the same way.
            /// </summary>
            public bool ShowForbidden {
                get {
                    return Setting.ShowForbidden;
                }
                set {
                    Setting.DefShowForbidden = value;
                }
            }
            public bool ShowXmlForbidden {
                get {
                    return Setting.ShowXmlForbidden;
                }
                set {
                    Setting.DefShowXmlForbidden = value;
                }
            }
            public bool? ShowHidden {
            get {
                    return Setting.DefShowHidden;
                }
            set {
                    Setting.DefShowHidden = value;
                }
            }
            public bool? ShowPreparing {
                get {
                    return Setting.DefShowPreparing;
                }
                set {
                    Setting.DefShowPreparing = value;
                }
            }
            public bool? ShowOnlyInStore {
                get {
                    return Setting.DefShowOnlyInStore;
                }
                set {
                    Setting.DefShowOnlyInStore = value;
                }
            }
            public bool? ShowWithNullPrice {
                get {
                    return Setting.DefShowWithNullPrice;
                }
                set {
                    Setting.DefShowWithNullPrice = value;
                }
            }
                
            public bool? ShowSaleForbidden {
                get {
                    return Setting.DefShowSaleForbidden;
                }
                set {
                    Setting.DefShowSaleForbidden = value;
                }
            }

            /// <summary>
            /// int.MinValue in MinAmountInStore means no minimum. Disabling stores that marker.
            /// Enabling a disabled minimum sets it to 0 and leaves an existing value as it is.
            /// </summary>
            public Boolean MinAmountInStoreEnabled {
                get {
                    return Setting.MinAmountInStore > int.MinValue;
                }
                set {
                    if (!value) Setting.MinAmountInStore = int.MinValue;
                    else if (Setting.MinAmountInStore == int.MinValue)
                        Setting.MinAmountInStore = 0;
                }
            }
            /// <summary>
            /// Reports 0 while the minimum is disabled. Setting any value other than int.MinValue
            /// enables it.
            /// </summary>
            public int MinAmountInStoreValue {
                get {
                    if (Setting.MinAmountInStore == int.MinValue) return 0;
                    return Setting.MinAmountInStore;
                }
                set {
                    Setting.MinAmountInStore = value;
                }
            }

            #endregion Filter

            /// <summary>
            /// Stays null for feeds without an entry in the last export status.
            /// </summary>
            public List<DomainFeedInfo> StatusByDomain { get; internal set; }

            private Dictionary<string, object> _Options;
            /// <summary>
            /// Assigning options passes them to the provider at once, which sets both change flags
            /// even for null.
            /// </summary>
            public Dictionary<string, object> Options {
                get => _Options;
                set {
                    _Options = value;
                    _provider.setSpecialSettings(this.Name, value);
                }
        }

            /// <summary>
            /// Lists the domains of StatusByDomain in order, or an empty list when it is null.
            /// </summary>
            internal List<string> DomainsList { 
                get {
                    if (StatusByDomain != null) return StatusByDomain.ConvertAll<string>(item => item.Domain).ToList();
                    return new List<string>();
                }
            }

            bool _isChanged = false;

            #region constructor
            /// <summary>
            /// Options are loaded only for zbozicz, heurekacz and googlecz, matched
            /// case-insensitively, and only zbozicz gets entries. Other feeds keep Options null.
            /// </summary>
            public FeedInfo(XMLFeedsSettingStorageProvider provider, SettingItem setting)
            {
                this._provider = provider;
                this.Setting = setting;

                switch (setting.Name.ToLower()) {
                    case "zbozicz":
                    case "heurekacz":
                    case "googlecz":
                        this._Options = provider.getSpecialSettings(setting.Name);
                        break;
                    default: break;
                }
            }
            #endregion constructor

            #region Methods
            internal void MarkAsChanged()
            {
                _isChanged = true;
            }

            #endregion Methods
        }

        /// <summary>
        /// Plain data for one domain's output file, filled by createDomainFeedInfo.
        /// </summary>
        public class DomainFeedInfo : InShopItem
        {
            public String Domain { get; set; }
            public bool FeedExists { get; set; }
            public long FeedSize { get; set; }
            public String FeedUrl { get; set; }
            public DateTime LastGenerated { get; set; }
        }

        #region enums

        #region export status stored to server configuration

        /// <summary>
        /// Set by the ExportFeedsStatus constructor. UNKNOWN stays when nothing else applies.
        /// </summary>
        public enum ExportFeedsState
        {
            UNKNOWN,
            OK,
            RUNNING,
            WAITING,
            FAILED
        }

        #endregion export status stored to server configuration

        #region generation status of particular feed

        /// <summary>
        /// The per-feed result that FeedInfo.LastStatus derives from the export status.
        /// </summary>
        public enum FeedGenerationStatus
        {
            UNKNOWN,
            SUCCESS,
            NOTRUN,
            FAILED
        }

        #endregion generation status of particular feed

        #endregion enums
    }
}
