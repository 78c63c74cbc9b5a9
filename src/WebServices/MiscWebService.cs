namespace Quaretix.InShop.ShopManager.WebServices {
    using System.Web.Services;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using Quaretix.InShop.ShopManager.AppChecks;
    using Quaretix.InShop.ShopManager.TempProductReservations;
    using Quaretix.InShop.BusinessLayer;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void WriteToLogCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <summary>
    /// Admin and background entry points of the shop that nothing else starts: the app health
    /// checks, the async actions and the system checks. Served as MiscWebService.asmx; only the
    /// admin IP ranges may call it.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/InShop/MiscWebService")]
    public class MiscWebService : WebService {

        private static void checkAdmin() {
            if (!ShopManager.IsAdminIP())
                throw new System.Security.SecurityException("Not an admin address");
        }

        private static ShopManager createShopManager(string reason) {
            checkAdmin();
            return new ShopManager("MiscWebService." + reason);
        }

        private static string[] formatAppChecks(System.Collections.Generic.IEnumerable<AppCheckResult> results) {
            System.Collections.Generic.List<string> report = new System.Collections.Generic.List<string>();
            foreach (AppCheckResult result in results) {
                report.Add(result.CheckName + ": " + result.Status);
                foreach (string message in result.Messages)
                    report.Add("  " + message);
            }
            return report.ToArray();
        }

        [WebMethod(EnableSession = true)]
        public string[] RunAppChecks() {
            using (ShopManager shopMan = createShopManager("RunAppChecks"))
                return formatAppChecks(shopMan.RunAppChecks());
        }

        [WebMethod(EnableSession = true)]
        public string[] RunAppChecksAsync() {
            using (ShopManager shopMan = createShopManager("RunAppChecksAsync"))
                return formatAppChecks(shopMan.RunAppChecksAsync().GetAwaiter().GetResult());
        }

        /// <summary>
        /// Queues the async action of the given name (the names ShopManager.GetKnownAsyncAction
        /// knows, e.g. PRECALCFINALPRICES) with its parameters as "key=value" pairs separated by
        /// '&amp;' (URL-encoded), e.g. "IDProduct=5".
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void RunAsyncAction(string actionType, string parameters) {
            checkAdmin();
            ShopManager.AsyncActionTypeEnum? type = ShopManager.GetKnownAsyncAction(actionType);
            if (type == null)
                throw new System.ArgumentException("Not an async action: " + actionType, "actionType");
            ShopManager.RunAsyncAction(type.Value, 0, new Quaretix.InShop.Modules.InShopModuleParametersTable(parameters), "MiscWebService", null);
        }

        /// <summary>
        /// Runs the named module action asynchronously on the target object with the action's
        /// parameters ("Name=value&amp;...", URL-encoded).
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void InvokeAsyncAction(string actionName, string targetID, string parameters) {
            using (ShopManager shopMan = createShopManager("InvokeAsyncAction"))
                shopMan.InvokeAsyncAction(actionName, targetID, new Quaretix.InShop.Modules.InShopModuleParametersTable(parameters), 0, "MiscWebService", null);
        }

        [WebMethod(EnableSession = true)]
        public string[] GetAsyncActionRegistrations() {
            using (ShopManager shopMan = createShopManager("GetAsyncActionRegistrations")) {
                System.Collections.Generic.List<string> res = new System.Collections.Generic.List<string>();
                foreach (AsyncActionRegistration reg in shopMan.GetAsyncActionRegistrations())
                    res.Add(reg.ActionName + (reg.Waiting ? " waiting" : " in progress") + (reg.IsAbortRequested() ? ", abort requested" : ""));
                foreach (AsyncActionRegistration reg in shopMan.GetLastFinishedAsyncActions())
                    res.Add(reg.ActionName + " finished " + reg.FinishTime + (string.IsNullOrEmpty(reg.Error) ? "" : ": " + reg.Error));
                return res.ToArray();
            }
        }

        [WebMethod(EnableSession = true)]
        public void AbortAsyncAction(string actionName) {
            using (ShopManager shopMan = createShopManager("AbortAsyncAction"))
                shopMan.AbortAsyncAction(actionName);
        }

        /// <summary>
        /// Runs the system checks of the given frequency (0: all enabled), or the one named by
        /// checkIdent; returns "ident result: message" per check.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string[] PerformSystemChecks(int freq, string checkIdent) {
            using (ShopManager shopMan = createShopManager("PerformSystemChecks")) {
                System.Collections.Generic.IList<ISystemCheckRunResult> results;
                if (string.IsNullOrEmpty(checkIdent))
                    results = shopMan.PerformSystemChecks(freq, false, 0, new Quaretix.InShop.Modules.InShopModuleParametersTable());
                else
                    results = new ISystemCheckRunResult[] { shopMan.PerformSystemCheck(checkIdent, new Quaretix.InShop.Modules.InShopModuleParametersTable()) };
                System.Collections.Generic.List<string> res = new System.Collections.Generic.List<string>();
                foreach (ISystemCheckRunResult result in results)
                    res.Add((EnumSystemCheckRunResult)result.Result + ": " + result.Message + (string.IsNullOrEmpty(result.Error) ? "" : " " + result.Error));
                return res.ToArray();
            }
        }

        /// <summary>
        /// The scheduler watchdog: checks that the scheduler called the scheduled tasks lately;
        /// true while the system error of their calling lasts.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public bool CheckScheduledTasksCalling() {
            using (ShopManager shopMan = createShopManager("CheckScheduledTasksCalling")) {
                ShopManager.CheckScheduledTasksCallingAsync().GetAwaiter().GetResult();
                return ShopManager.IsSystemErrorInProgressAsync(shopMan.DBEngine, ShopManager.KnownSystemError.SCHEDULEDTASKSCALLING).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The licence and edition restrictions checked against the database; the invalid ones
        /// are reported to the restriction logger service.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public System.Collections.Generic.List<RestrictionValidityInfoProxy> GetServerRestrictions(bool all) {
            using (ShopManager shopMan = createShopManager("GetServerRestrictions")) {
                System.Collections.Generic.List<RestrictionValidityInfoProxy> invalid = shopMan.GetServerRestrictions(false);
                if (invalid.Count > 0) {
                    System.Text.StringBuilder message = new System.Text.StringBuilder(shopMan.GetLicence());
                    foreach (RestrictionValidityInfoProxy restriction in invalid)
                        message.Append("; ").Append(restriction.Name).Append(": ").Append(restriction.Message);
                    try {
                        using (RestrictionLoggerService logger = new RestrictionLoggerService())
                            logger.WriteToLog(message.ToString());
                    }
                    catch (System.Exception ex) {
                        shopMan.LogToDB("RestrictionLoggerService refused: " + ex.Message, ex.ToString());
                    }
                }
                return all ? shopMan.GetServerRestrictions(true) : invalid;
            }
        }

        #region Admin application stand-in

        // Stands in for the shop's admin application, which is not part of this site: deletes a
        // product or a category by its ID through the business layer as that application does
        // (marked deleted, then saved), which hands the object's files to the file removers.

        [WebMethod(EnableSession = true)]
        public void DeleteProduct(int idProduct) {
            using (ShopManager shopMan = createShopManager("DeleteProduct"))
                deleteObject(new Product(shopMan.BusinessCore, idProduct));
        }

        [WebMethod(EnableSession = true)]
        public void DeleteLevel(int idLevel) {
            using (ShopManager shopMan = createShopManager("DeleteLevel"))
                deleteObject(shopMan.BusinessCore.GetLevel(idLevel, true));
        }

        private static void deleteObject(BaseBusinessObject obj) {
            obj.SignedAsDeleted(true);
            obj.Save();
        }

        #endregion Admin application stand-in

        #region XML-feed settings

        private const string xmlFeedsStorageName = "XMLFeedsStatus";
        private const string xmlFeedsEditSessionKey = "MiscWebService.XMLFeedsStatus";

        /// <summary>
        /// The XML-feed settings provider with the shop manager it was initialized with. Kept in
        /// the session from the first add/delete until SaveXmlFeeds, so the changes are saved
        /// together as the provider expects.
        /// </summary>
        private sealed class XmlFeedsEdit : System.IDisposable {
            public ShopManager ShopManager;
            public IInshopSettingStorageProvider Provider;

            public void Dispose() {
                ShopManager.Dispose();
            }
        }

        private static XmlFeedsEdit createXmlFeedsEdit(string reason) {
            ShopManager shopMan = createShopManager(reason);
            try {
                IInshopSettingStorageProvider provider = Quaretix.InShop.Modules.Settings.SettingStorageProviders.Create(xmlFeedsStorageName);
                if (provider == null)
                    throw new System.InvalidOperationException("No setting storage provider " + xmlFeedsStorageName);
                if (!provider.Init(shopMan, new Quaretix.InShop.Modules.Settings.ClientSetting(shopMan.WebAdminLangCode)))
                    throw new System.InvalidOperationException("The setting storage provider " + xmlFeedsStorageName + " did not initialize");
                return new XmlFeedsEdit { ShopManager = shopMan, Provider = provider };
            }
            catch {
                shopMan.Dispose();
                throw;
            }
        }

        /// <summary>The edit with unsaved changes of this session, or a new one kept in the session.</summary>
        private XmlFeedsEdit beginXmlFeedsEdit(string reason) {
            checkAdmin();
            XmlFeedsEdit edit = Session[xmlFeedsEditSessionKey] as XmlFeedsEdit;
            if (edit == null) {
                edit = createXmlFeedsEdit(reason);
                Session[xmlFeedsEditSessionKey] = edit;
            }
            return edit;
        }

        private static Quaretix.InShop.Modules.Settings.ISettingStorage getXmlFeedsStorage(IInshopSettingStorageProvider provider, string property) {
            return provider.GetStorage("common", "status", property, new Quaretix.InShop.Modules.Settings.ObjectScheme(xmlFeedsStorageName));
        }

        private static string formatXmlFeedsValue(object value) {
            if (value == null)
                return "-";
            if (value is System.DateTime)
                return ((System.DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            return System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The feed of a feed list item (held by a ListItemHolder or added as it is).</summary>
        private static XMLFeedsSettingStorageProvider.FeedInfo feedOf(object item) {
            Quaretix.InShop.Modules.Settings.ListItemHolder<XMLFeedsSettingStorageProvider.FeedInfo> holder = item as Quaretix.InShop.Modules.Settings.ListItemHolder<XMLFeedsSettingStorageProvider.FeedInfo>;
            return holder != null ? holder.Item : item as XMLFeedsSettingStorageProvider.FeedInfo;
        }

        /// <summary>
        /// The export state ("common.status.*" values) and one line per feed of the
        /// "common.status.allfeeds" list, with a line per domain the feed was generated for.
        /// </summary>
        private static string[] formatXmlFeeds(IInshopSettingStorageProvider provider, bool unsaved) {
            System.Collections.Generic.List<string> res = new System.Collections.Generic.List<string>();
            foreach (string property in new string[] { "state", "isinprogress", "isnewexportrequired", "newexportreason", "lastrunstarted", "lastcatalogchange", "possibledomains", "possibledomainscaptions" })
                res.Add(property + ": " + formatXmlFeedsValue(getXmlFeedsStorage(provider, property).GetValue()));
            res.Add("unsaved changes: " + (unsaved ? "yes" : "no"));

            Quaretix.InShop.Modules.Settings.ISettingStorage feedsStorage = getXmlFeedsStorage(provider, "allfeeds");
            Quaretix.InShop.Modules.Settings.IUpdatableList feeds = feedsStorage.GetUpdatableList();
            foreach (object item in feeds.Items) {
                Quaretix.InShop.Modules.Settings.ListItemHolder<XMLFeedsSettingStorageProvider.FeedInfo> holder = item as Quaretix.InShop.Modules.Settings.ListItemHolder<XMLFeedsSettingStorageProvider.FeedInfo>;
                XMLFeedsSettingStorageProvider.FeedInfo feed = feedOf(item);
                if (feed == null)
                    continue;
                object forDomains = feedsStorage.PropertyCalculator != null ? feedsStorage.PropertyCalculator.CalculateObjectProperty(feed, string.Empty, "ForDomains") : feed.Domain;
                res.Add("feed " + feed.Name + (holder != null && holder.IsBuiltIn ? " (built-in)" : " (custom)")
                    + ": type=" + feed.ItemType + ", enabled=" + feed.Enabled + ", domains=" + formatXmlFeedsValue(forDomains)
                    + ", description=" + formatXmlFeedsValue(feed.Description)
                    + ", last status=" + feed.LastStatus + (feed.GenerationStatusName != null ? " (" + feed.GenerationStatusName + ")" : "")
                    + ", items=" + formatXmlFeedsValue(feed.ExportedItemsCount) + ", size=" + formatXmlFeedsValue(feed.FeedSize)
                    + ", generated=" + formatXmlFeedsValue(feed.LastGenerated) + ", duration=" + formatXmlFeedsValue(feed.Duration)
                    + (feed.Options != null && feed.Options.Count > 0 ? ", options=" + string.Join(";", System.Linq.Enumerable.Select(feed.Options, o => o.Key + "=" + formatXmlFeedsValue(o.Value))) : ""));
                if (feed.StatusByDomain != null) {
                    foreach (XMLFeedsSettingStorageProvider.DomainFeedInfo domain in feed.StatusByDomain)
                        res.Add("  " + domain.Domain + ": exists=" + domain.FeedExists + ", size=" + domain.FeedSize + ", url=" + domain.FeedUrl
                            + (domain.FeedExists ? ", generated=" + formatXmlFeedsValue(domain.LastGenerated) : ""));
                }
            }
            return res.ToArray();
        }

        /// <summary>
        /// The XML feeds and their export state, through the "XMLFeedsStatus" setting storage
        /// provider: the session's unsaved changes when there are some, else the saved settings.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string[] GetXmlFeeds() {
            checkAdmin();
            XmlFeedsEdit edit = Session[xmlFeedsEditSessionKey] as XmlFeedsEdit;
            if (edit != null)
                return formatXmlFeeds(edit.Provider, true);
            using (XmlFeedsEdit read = createXmlFeedsEdit("GetXmlFeeds"))
                return formatXmlFeeds(read.Provider, false);
        }

        /// <summary>
        /// Adds a custom feed to the feed list (name, type heureka/zbozi/google, domains "*" or
        /// separated by ';', description; empty type, domains or description keep the provider's
        /// defaults). A name the feed refuses is reported and the feed is not added. Saved by
        /// SaveXmlFeeds.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string[] AddXmlFeed(string name, string itemType, string domain, string description) {
            XmlFeedsEdit edit = beginXmlFeedsEdit("AddXmlFeed");
            Quaretix.InShop.Modules.Settings.IUpdatableList feeds = getXmlFeedsStorage(edit.Provider, "allfeeds").GetUpdatableList();
            if (feeds.FindItem(name) != null)
                return new string[] { "A feed named " + name + " already exists." };

            XMLFeedsSettingStorageProvider.FeedInfo feed = feeds.AddItem(string.Empty, null) as XMLFeedsSettingStorageProvider.FeedInfo;
            if (feed == null)
                return new string[] { "The feed list did not create a feed." };
            try {
                feed.Name = name;
            }
            catch (System.ArgumentException ex) {
                // the list read again holds the new feed, which its deletion takes out of the settings
                Quaretix.InShop.Modules.Settings.IUpdatableList added = getXmlFeedsStorage(edit.Provider, "allfeeds").GetUpdatableList();
                added.DeleteItem(added.FindItem(feed.Name));
                return new string[] { ex.Message };
            }
            if (!string.IsNullOrEmpty(itemType))
                feed.ItemType = itemType;
            if (!string.IsNullOrEmpty(domain))
                feed.Domain = domain;
            if (!string.IsNullOrEmpty(description))
                feed.Description = description;
            feeds.UpdateItem(feed);
            return formatXmlFeeds(edit.Provider, true);
        }

        /// <summary>
        /// Sets a setting of a feed as the provider's feed offers it: a property (Enabled, the
        /// filters ShowForbidden … ShowSaleForbidden, MinAmountInStoreEnabled/Value, …; empty
        /// value = not set for a bool?) or "Options.&lt;key&gt;" of the feed's Options. Saved by
        /// SaveXmlFeeds.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string[] SetXmlFeed(string name, string property, string value) {
            XmlFeedsEdit edit = beginXmlFeedsEdit("SetXmlFeed");
            Quaretix.InShop.Modules.Settings.IUpdatableList feeds = getXmlFeedsStorage(edit.Provider, "allfeeds").GetUpdatableList();
            object item = feeds.FindItem(name);
            XMLFeedsSettingStorageProvider.FeedInfo feed = feedOf(item);
            if (feed == null)
                return new string[] { "No feed named " + name + "." };

            if (property.StartsWith("Options.", System.StringComparison.OrdinalIgnoreCase)) {
                if (feed.Options == null)
                    return new string[] { "The feed " + name + " has no options." };
                // Options are taken over when assigned
                System.Collections.Generic.Dictionary<string, object> options = new System.Collections.Generic.Dictionary<string, object>(feed.Options);
                options[property.Substring("Options.".Length)] = value;
                feed.Options = options;
            }
            else {
                System.Reflection.PropertyInfo pi = typeof(XMLFeedsSettingStorageProvider.FeedInfo).GetProperty(property);
                if (pi == null || !pi.CanWrite || pi.GetSetMethod() == null)
                    return new string[] { "The feed has no setting " + property + "." };
                System.Type type = System.Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
                pi.SetValue(feed, string.IsNullOrEmpty(value) && type != pi.PropertyType ? null
                    : System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture));
            }
            feeds.UpdateItem(item);
            return formatXmlFeeds(edit.Provider, true);
        }

        /// <summary>
        /// A per-feed value of the provider: subSection "config" (a setting of the feed, e.g.
        /// DefShowHidden, MinAmountInStore, OutputFile) or "status" (FeedExists, LastGenerated,
        /// FeedUrl); of the session's unsaved changes when there are some.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetXmlFeedValue(string name, string subSection, string property) {
            checkAdmin();
            XmlFeedsEdit edit = Session[xmlFeedsEditSessionKey] as XmlFeedsEdit;
            using (XmlFeedsEdit read = edit == null ? createXmlFeedsEdit("GetXmlFeedValue") : null)
                return formatXmlFeedsValue((edit ?? read).Provider.GetStorage(name, subSection, property, new Quaretix.InShop.Modules.Settings.ObjectScheme(xmlFeedsStorageName)).GetValue());
        }

        /// <summary>
        /// Deletes a custom feed from the feed list (built-in feeds stay). Saved by SaveXmlFeeds.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string[] DeleteXmlFeed(string name) {
            XmlFeedsEdit edit = beginXmlFeedsEdit("DeleteXmlFeed");
            Quaretix.InShop.Modules.Settings.IUpdatableList feeds = getXmlFeedsStorage(edit.Provider, "allfeeds").GetUpdatableList();
            object item = feeds.FindItem(name);
            if (item == null)
                return new string[] { "No feed named " + name + "." };
            Quaretix.InShop.Modules.Settings.ListItemHolder<XMLFeedsSettingStorageProvider.FeedInfo> holder = item as Quaretix.InShop.Modules.Settings.ListItemHolder<XMLFeedsSettingStorageProvider.FeedInfo>;
            if (holder != null && holder.IsBuiltIn)
                return new string[] { "The feed " + name + " is built in and cannot be deleted." };
            feeds.DeleteItem(item);
            return formatXmlFeeds(edit.Provider, true);
        }

        /// <summary>
        /// Saves the session's feed changes (the user feed config and, when changed, the shop's
        /// feed settings) and returns the feeds read again from the saved settings.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string[] SaveXmlFeeds() {
            checkAdmin();
            XmlFeedsEdit edit = Session[xmlFeedsEditSessionKey] as XmlFeedsEdit;
            if (edit == null)
                return new string[] { "No unsaved changes." };
            edit.Provider.SaveChanges();
            Session.Remove(xmlFeedsEditSessionKey);
            edit.Dispose();
            return GetXmlFeeds();
        }

        #endregion XML-feed settings
    }
}
