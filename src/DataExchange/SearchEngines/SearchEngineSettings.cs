using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    /// <summary>
    /// The search-engine feeds (XML feeds) of the shop: their settings from the config directory
    /// (searchengines\config\feeds.xml shipped with the site, feeds.user.xml with the shop's own
    /// changes), the domains they are made for, and the export that writes the feed files and
    /// the status files "_currentStatus.xml" / "_lastStatus.xml" into the output directory
    /// (robots\&lt;searchengines.outputdirectory&gt;).
    /// </summary>
    public class SearchEngineSettings
    {
        /// <summary>File of the feeds shipped with the site.</summary>
        public const string DefaultConfigFile = "feeds.xml";
        /// <summary>File of the shop's own feed settings.</summary>
        public const string UserConfigFile = "feeds.user.xml";
        /// <summary>Status file of the running (or just finished) export.</summary>
        public const string CurrentStatusFile = "_currentStatus.xml";
        /// <summary>Status file of the last finished export.</summary>
        public const string LastStatusFile = "_lastStatus.xml";

        /// <summary>SVRGarbage key: end of the last export.</summary>
        internal const string LastExportKey = "SEARCHENGINES";
        /// <summary>SVRGarbage key: end of the last full export.</summary>
        internal const string LastFullExportKey = "FULLSEARCHENGINES";
        /// <summary>SVRGarbage key: start of the last export.</summary>
        internal const string LastStartKey = "SEARCHENGINES.LastStart";

        private static readonly RunLock _mainLock = new RunLock("SearchEngines");

        private readonly string _configDir;
        private readonly string _outputDir;
        private readonly List<SettingItem> _items = new List<SettingItem>();
        private readonly List<SettingItem> _defaultItems = new List<SettingItem>();
        private readonly List<string> _configDomains = new List<string>();
        private bool _loaded;

        /// <summary>
        /// Settings over the config directory and the output directory.
        /// </summary>
        public SearchEngineSettings(string configDir, string outputDir)
        {
            _configDir = normalizeDir(configDir);
            _outputDir = normalizeDir(outputDir);
            ProtocolForSeo = "http:";
            StartupConditionsForDomains = new Dictionary<string, InShopModuleParametersTable>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Held while an export runs (one export per process at a time).
        /// </summary>
        public static RunLock MainLock
        {
            get { return _mainLock; }
        }

        /// <summary>
        /// The output directory of the feeds and status files.
        /// </summary>
        public string OutputDir
        {
            get { return _outputDir; }
        }

        /// <summary>
        /// The feeds (shipped ones with the shop's changes, and the shop's own feeds).
        /// </summary>
        public List<SettingItem> Items
        {
            get { ensureLoaded(); return _items; }
        }

        /// <summary>
        /// The feeds as shipped with the site.
        /// </summary>
        public List<SettingItem> DefaultItems
        {
            get { ensureLoaded(); return _defaultItems; }
        }

        /// <summary>
        /// The main domain of the export (its feeds are also written without the domain suffix).
        /// </summary>
        public string DomainForSeo { get; set; }

        /// <summary>
        /// Protocol of the product links ("http:" or "https:").
        /// </summary>
        public string ProtocolForSeo { get; set; }

        /// <summary>
        /// Start conditions of the shop's domains (currency, language) by domain.
        /// </summary>
        public Dictionary<string, InShopModuleParametersTable> StartupConditionsForDomains { get; set; }

        /// <summary>
        /// The error that ended the last export, or null.
        /// </summary>
        public Exception LastException { get; private set; }

        private string _customerName;

        #region Config

        /// <summary>
        /// Reads the shipped feeds and the shop's changes (customerName, when given, selects the
        /// user config "feeds.user&lt;customerName&gt;.xml").
        /// </summary>
        public void LoadConfig(BusinessCore businessCore, string customerName)
        {
            _customerName = customerName;
            _items.Clear();
            _defaultItems.Clear();
            _configDomains.Clear();

            string defaultFile = Path.Combine(_configDir, DefaultConfigFile);
            if (File.Exists(defaultFile))
            {
                XmlDocument doc = loadXml(defaultFile);
                foreach (XmlNode node in doc.SelectNodes("/SEARCHENGINES/FEEDS/FEED"))
                    _defaultItems.Add(SettingItem.FromXml((XmlElement)node, true));
                foreach (XmlNode node in doc.SelectNodes("/SEARCHENGINES/DOMAINS/DOMAIN"))
                {
                    string domain = ((XmlElement)node).GetAttribute("name").Trim().ToLowerInvariant();
                    if (domain.Length > 0 && !_configDomains.Contains(domain))
                        _configDomains.Add(domain);
                }
            }

            string userFile = userConfigPath();
            if (File.Exists(userFile))
            {
                XmlDocument doc = loadXml(userFile);
                foreach (XmlNode node in doc.SelectNodes("/SEARCHENGINES/FEEDS/FEED"))
                {
                    SettingItem item = SettingItem.FromXml((XmlElement)node, false);
                    item.BuiltIn = _defaultItems.Exists(d => string.Equals(d.Name, item.Name, StringComparison.OrdinalIgnoreCase));
                    if (!_items.Exists(i => string.Equals(i.Name, item.Name, StringComparison.OrdinalIgnoreCase)))
                        _items.Add(item);
                }
            }
            // shipped feeds the user config does not mention yet
            foreach (SettingItem item in _defaultItems)
            {
                if (!_items.Exists(i => string.Equals(i.Name, item.Name, StringComparison.OrdinalIgnoreCase)))
                    _items.Add(item.Clone());
            }
            _loaded = true;
        }

        private void ensureLoaded()
        {
            if (!_loaded)
                LoadConfig(null, _customerName);
        }

        /// <summary>
        /// True when the shop has its own feed settings.
        /// </summary>
        public bool UserConfigExists()
        {
            return File.Exists(userConfigPath());
        }

        /// <summary>
        /// Writes the feeds to the user config.
        /// </summary>
        public void SaveUserConfig(BusinessCore businessCore)
        {
            ensureLoaded();
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = doc.CreateElement("SEARCHENGINES");
            doc.AppendChild(root);
            XmlElement feeds = doc.CreateElement("FEEDS");
            root.AppendChild(feeds);
            foreach (SettingItem item in _items)
                feeds.AppendChild(item.ToXml(doc));

            string file = userConfigPath();
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string temp = file + ".tmp";
            doc.Save(temp);
            if (File.Exists(file))
                File.Delete(file);
            File.Move(temp, file);
        }

        /// <summary>
        /// When the feed configuration last changed (shipped config, user config or the shop's
        /// feed settings), with which of them it was in logCategory; DateTime.MinValue when
        /// none exists.
        /// </summary>
        public DateTime getConfigLastModification(BusinessCore businessCore, string customerName, out string logCategory)
        {
            DateTime result = DateTime.MinValue;
            logCategory = string.Empty;

            string defaultFile = Path.Combine(_configDir, DefaultConfigFile);
            if (File.Exists(defaultFile))
            {
                result = File.GetLastWriteTime(defaultFile);
                logCategory = "default config";
            }
            string userFile = userConfigPath(customerName ?? _customerName);
            if (File.Exists(userFile))
            {
                DateTime time = File.GetLastWriteTime(userFile);
                if (time > result)
                {
                    result = time;
                    logCategory = "user config";
                }
            }
            DateTime changed = businessCore.XmlFeedSettings.LastChange;
            if (changed > result)
            {
                result = changed;
                logCategory = "feed settings";
            }
            return result;
        }

        /// <summary>
        /// The domains the feeds are made for: the main domain, the domains of the config and the
        /// domains with start conditions (lower case, each once).
        /// </summary>
        public List<string> GetAllDomains()
        {
            ensureLoaded();
            List<string> result = new List<string>();
            if (!string.IsNullOrEmpty(DomainForSeo))
                addDomain(result, DomainForSeo);
            foreach (string domain in _configDomains)
                addDomain(result, domain);
            if (StartupConditionsForDomains != null)
            {
                foreach (string domain in StartupConditionsForDomains.Keys)
                    addDomain(result, domain);
            }
            return result;
        }

        private static void addDomain(List<string> list, string domain)
        {
            string d = domain.Trim().ToLowerInvariant();
            if (d.Length > 0 && !list.Contains(d))
                list.Add(d);
        }

        private string userConfigPath()
        {
            return userConfigPath(_customerName);
        }

        private string userConfigPath(string customerName)
        {
            string name = string.IsNullOrEmpty(customerName)
                ? UserConfigFile
                : Path.GetFileNameWithoutExtension(UserConfigFile) + customerName + ".xml";
            return Path.Combine(_configDir, name);
        }

        private static XmlDocument loadXml(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(file);
            return doc;
        }

        private static string normalizeDir(string dir)
        {
            // paths are built with '\' by the callers; on other systems it is the separator too
            if (Path.DirectorySeparatorChar != '\\')
                dir = dir.Replace('\\', Path.DirectorySeparatorChar);
            return dir.TrimEnd(Path.DirectorySeparatorChar);
        }

        #endregion

        #region Changes

        /// <summary>
        /// True when the catalogue changed after the last export; lastChange is the time of the
        /// last change of a catalogue object (DateTime.MinValue when unknown).
        /// </summary>
        public static bool GetIsCatalogChanged(BusinessCore businessCore, out DateTime lastChange)
        {
            lastChange = readLastCatalogChange(businessCore);
            DateTime lastExport = businessCore.readSVRGarbageDate(LastExportKey, DateTime.MinValue);
            return lastChange > lastExport;
        }

        /// <summary>
        /// True when the data of the feeds changed after the last export (catalogue objects or
        /// the shop's feed settings), with the time and a description of the last change.
        /// </summary>
        public static bool IsChangeXmlDataEx(BusinessCore businessCore, out DateTime lastChangeDate, out string lastChangeDetail)
        {
            DateTime lastExport = businessCore.readSVRGarbageDate(LastExportKey, DateTime.MinValue);
            DateTime catalogChange = readLastCatalogChange(businessCore);
            DateTime settingsChange = businessCore.XmlFeedSettings.LastChange;

            if (settingsChange > catalogChange)
            {
                lastChangeDate = settingsChange;
                lastChangeDetail = "feed settings changed";
            }
            else
            {
                lastChangeDate = catalogChange;
                lastChangeDetail = "catalogue changed";
            }
            if (lastExport == DateTime.MinValue)
            {
                lastChangeDetail = "no export yet";
                if (lastChangeDate == DateTime.MinValue)
                    lastChangeDate = DateTime.Now;
                return true;
            }
            return lastChangeDate > lastExport;
        }

        private static DateTime readLastCatalogChange(BusinessCore businessCore)
        {
            DateTime result = DateTime.MinValue;
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                "SELECT MAX(datChangedOn) AS datChanged, MAX(datCreatedOn) AS datCreated FROM dbo.ISObject"))
            {
                if (r.Read())
                {
                    for (int i = 0; i < 2; i++)
                    {
                        if (r.IsDBNull(i))
                            continue;
                        DateTime value;
                        object raw = r.GetValue(i);
                        if (raw is DateTime)
                            value = (DateTime)raw;
                        else if (!DateTime.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
                            continue;
                        if (value > result)
                            result = value;
                    }
                }
            }
            return result;
        }

        #endregion

        #region Export

        /// <summary>
        /// Exports the enabled feeds (only those named in feedNames when given) for their domains
        /// into the output directory, unless nothing changed since the last export and force is
        /// false. The run is recorded in "_currentStatus.xml", copied to "_lastStatus.xml" when
        /// it ends, and the end is stored as "SEARCHENGINES" (and "FULLSEARCHENGINES" for a run
        /// that is not for small changes only). Stops early on BusinessCore.CancelXmlExport or
        /// an abort of the action.
        /// </summary>
        public async Task<FeedsExportResult> ExportXmlAsync(BusinessCore businessCore, IFriendlyFilterTranslator friendlyFilterTranslator,
            bool force, IList<string> feedNames, ILogger logger, bool smallChangeOnly, IAbortableAction abortableAction)
        {
            FeedsExportResult result = new FeedsExportResult();
            LastException = null;

            if (!_mainLock.TryLock())
            {
                result.Result = EnumFinishState.Canceled;
                result.Message = "Another export of the XML feeds is running.";
                return result;
            }

            BusinessCore.MarkXmlExportStarted();
            SearchEnginesExportStatus status = null;
            string currentStatusPath = Path.Combine(_outputDir, CurrentStatusFile);
            try
            {
                LoadConfig(businessCore, _customerName);

                DateTime lastChange;
                string changeDetail;
                bool dataChanged = IsChangeXmlDataEx(businessCore, out lastChange, out changeDetail);
                string configCategory;
                DateTime configChange = getConfigLastModification(businessCore, _customerName, out configCategory);
                DateTime lastExport = await businessCore.readSVRGarbageDateAsync(LastExportKey, DateTime.MinValue);
                bool configChanged = configChange > lastExport;

                if (!force && !dataChanged && !configChanged)
                {
                    result.Result = EnumFinishState.NoChanges;
                    result.Message = "No change since the last export at " + lastExport.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ".";
                    write(logger, result.Message);
                    return result;
                }

                DateTime started = DateTime.Now;
                status = new SearchEnginesExportStatus(currentStatusPath, false);
                status.DateStarted = started;
                status.DifExport = smallChangeOnly && !force;
                Directory.CreateDirectory(_outputDir);
                status.Save();
                await businessCore.writeSVRGarbageAsync(LastStartKey, started);

                write(logger, "XML feeds export started (" + (dataChanged ? changeDetail : configCategory) + ")");

                if (abortableAction != null)
                    abortableAction.StartPhase("LOAD");
                FeedCatalog catalog = FeedCatalog.Load(businessCore);

                List<string> domains = GetAllDomains();
                if (domains.Count == 0)
                    domains.Add("localhost");
                string mainDomain = !string.IsNullOrEmpty(DomainForSeo) ? DomainForSeo.Trim().ToLowerInvariant() : domains[0];

                EnumFinishState overall = EnumFinishState.Success;
                foreach (SettingItem feed in _items)
                {
                    if (feed.Disabled)
                        continue;
                    if (feedNames != null && !containsName(feedNames, feed.Name))
                        continue;
                    if (isCancelRequested(abortableAction))
                    {
                        overall = EnumFinishState.Canceled;
                        break;
                    }

                    if (abortableAction != null)
                        abortableAction.StartPhase("FEED " + feed.Name);
                    SearchEngineExportStatus feedStatus = new SearchEngineExportStatus(feed.Name);
                    feedStatus.DateStarted = DateTime.Now;
                    status.Items.Add(feedStatus);
                    try
                    {
                        foreach (string domain in domains)
                        {
                            if (!feed.IsForDomain(domain))
                                continue;
                            ExportStatusForDomain domainStatus = new ExportStatusForDomain(domain);
                            feedStatus.DomainStatusList.Add(domainStatus);

                            // the shop's prices in the domain's currency
                            businessCore.PriceModule.ActiveCurrency = FeedCatalog.CurrencyForDomain(businessCore, getStartupConditions(domain));
                            FeedContext context = new FeedContext
                            {
                                Domain = domain,
                                BaseUrl = baseUrl(businessCore, domain, mainDomain),
                                Currency = businessCore.PriceModule.ActiveCurrency,
                                Price = product => Quaretix.InShop.Modules.Modules.Frontend.FrontendPrices.GetPrice(businessCore, product.IDProduct),
                                Translator = friendlyFilterTranslator,
                                Settings = businessCore.XmlFeedSettings,
                                ElectronicGoods = businessCore.ElectronicGoodsSetting,
                                Cancelled = () => isCancelRequested(abortableAction),
                                Progress = (done, total) => { if (abortableAction != null) abortableAction.Progress(done, total); }
                            };

                            string file = feedFile(feed, domain);
                            int count = FeedWriter.Write(file, feed, catalog, context);
                            domainStatus.SetDataForPhase(ExportPhase.ExportItems, "ExportedCount", count);
                            if (isCancelRequested(abortableAction))
                                throw new OperationCanceledException("The export was stopped.");

                            if (domain == mainDomain)
                            {
                                string mainFile = Path.Combine(_outputDir, feed.OutputFile);
                                File.Copy(file, mainFile, true);
                            }
                            domainStatus.SetDataForPhase(ExportPhase.Publish, "Finished", DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
                        }
                        feedStatus.Result = EnumFinishState.Success;
                    }
                    catch (OperationCanceledException e)
                    {
                        feedStatus.Result = EnumFinishState.Canceled;
                        feedStatus.Message = e.Message;
                        overall = EnumFinishState.Canceled;
                    }
                    catch (Exception e)
                    {
                        LastException = e;
                        feedStatus.Result = EnumFinishState.Error;
                        feedStatus.Message = e.Message;
                        if (overall == EnumFinishState.Success)
                            overall = EnumFinishState.Warning;
                        write(logger, "XML feed " + feed.Name + " failed: " + e.Message);
                    }
                    feedStatus.DateFinished = DateTime.Now;
                    status.Save();
                    result.Feeds.Add(feedStatus);
                    if (overall == EnumFinishState.Canceled)
                        break;
                }

                // every feed failed: the run failed
                if (overall == EnumFinishState.Warning && !result.Feeds.Exists(f => f.Result == EnumFinishState.Success))
                    overall = EnumFinishState.Error;

                result.Result = overall;
                result.Message = describe(result);
                status.Finish(overall, overall == EnumFinishState.Success ? null : result.Message);
                status.Save();
                File.Copy(currentStatusPath, Path.Combine(_outputDir, LastStatusFile), true);

                if (overall == EnumFinishState.Success || overall == EnumFinishState.Warning)
                {
                    await businessCore.writeSVRGarbageAsync(LastExportKey, started);
                    if (!status.DifExport)
                        await businessCore.writeSVRGarbageAsync(LastFullExportKey, started);
                }
                write(logger, "XML feeds export finished: " + result.Message);
                return result;
            }
            catch (Exception e)
            {
                LastException = e;
                result.Result = EnumFinishState.Error;
                result.Message = e.Message;
                write(logger, "XML feeds export failed: " + e.Message);
                if (status != null)
                {
                    status.Finish(EnumFinishState.Error, e.Message);
                    status.Save();
                    File.Copy(currentStatusPath, Path.Combine(_outputDir, LastStatusFile), true);
                }
                return result;
            }
            finally
            {
                _mainLock.Unlock();
                BusinessCore.SetXmlExportCancelled();
                BusinessCore.ClearXmlExportCancelRequest();
            }
        }

        /// <summary>
        /// Web address of the domain's links: for the main domain the web's own address
        /// (BusinessCore.WebAppDomain) when it names one, else the protocol with the domain.
        /// </summary>
        private string baseUrl(BusinessCore businessCore, string domain, string mainDomain)
        {
            Uri web;
            if (domain == mainDomain && Uri.TryCreate(businessCore.WebAppDomain, UriKind.Absolute, out web))
                return businessCore.WebAppDomain.TrimEnd('/');
            return (string.IsNullOrEmpty(ProtocolForSeo) ? "http:" : ProtocolForSeo) + "//" + domain;
        }

        private InShopModuleParametersTable getStartupConditions(string domain)
        {
            InShopModuleParametersTable conditions;
            if (StartupConditionsForDomains != null && StartupConditionsForDomains.TryGetValue(domain, out conditions))
                return conditions;
            return null;
        }

        private string feedFile(SettingItem feed, string domain)
        {
            // the same name as XMLFeedsSettingStorageProvider reads: "<output file>_<domain>.xml"
            string fullName = Path.Combine(_outputDir, feed.OutputFile);
            return Path.Combine(Path.GetDirectoryName(fullName), Path.GetFileName(fullName) + "_" + domain + ".xml");
        }

        private static bool containsName(IList<string> names, string name)
        {
            foreach (string n in names)
            {
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static bool isCancelRequested(IAbortableAction abortableAction)
        {
            return BusinessCore.IsXmlExportCancelRequested() || (abortableAction != null && abortableAction.IsAbortRequested());
        }

        private static string describe(FeedsExportResult result)
        {
            List<string> parts = new List<string>();
            foreach (SearchEngineExportStatus feed in result.Feeds)
            {
                int count = 0;
                foreach (ExportStatusForDomain d in feed.DomainStatusList)
                    count += Math.Max(0, d.GetIntDataForPhase(ExportPhase.ExportItems, "ExportedCount", 0));
                parts.Add(feed.Name + ": " + feed.Result + " (" + count + " items" + (string.IsNullOrEmpty(feed.Message) ? string.Empty : ", " + feed.Message) + ")");
            }
            return result.Result + (parts.Count > 0 ? "; " + string.Join("; ", parts.ToArray()) : "; no feed exported");
        }

        private static void write(ILogger logger, string message)
        {
            if (logger != null)
                logger.Write(message);
        }

        #endregion

        /// <summary>
        /// The result of an export run: its finish state, a message and the status of each feed.
        /// </summary>
        public class FeedsExportResult
        {
            private readonly List<SearchEngineExportStatus> _feeds = new List<SearchEngineExportStatus>();

            /// <summary>
            /// How the run finished.
            /// </summary>
            public EnumFinishState Result { get; set; }

            /// <summary>
            /// Summary of the run (or its error).
            /// </summary>
            public string Message { get; set; }

            /// <summary>
            /// The status of each exported feed.
            /// </summary>
            public List<SearchEngineExportStatus> Feeds
            {
                get { return _feeds; }
            }

            /// <summary>
            /// The result as XML: FEEDSEXPORT with a FEED element per feed.
            /// </summary>
            public string ToXml()
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("FEEDSEXPORT");
                doc.AppendChild(root);
                root.SetAttribute("result", Result.ToString());
                root.SetAttribute("message", Message ?? string.Empty);
                foreach (SearchEngineExportStatus feed in _feeds)
                    root.AppendChild(feed.ToXml(doc));
                return doc.OuterXml;
            }
        }
    }
}
