/*
 * Resolves, caches and renders page templates for the shop front end, and answers configuration,
 * text, schema-file and admin-access queries for the same manager instance. Template lookups map a
 * virtual path to a physical file and cache the result in _templatePhysPaths. When nonce
 * attributes are required, a ".processed" copy is served if it is fresh; files still needing one
 * are queued in _pagesToAnalyze, and ProcessAnalyzeCustomPageAsync later updates their cache
 * entries. GetLayoutInfo turns the module action result for a request into a LayoutInfo, from
 * cache or from layoutModule. RenderFromTemplate and RenderFromString then render markup through a
 * ShopBasePage set as the current HTTP handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlTypes;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.Misc;
using Quaretix.InShop.Misc.Exceptions;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Modules;
using Quaretix.InShop.Modules.StatLog;

namespace Quaretix.InShop.ShopManager
{
    /// <summary>
    /// Summary description for ShopManager.
    /// </summary>
    public partial class ShopManager : IDisposable, Quaretix.InShop.Modules.IBaseShopManager
    {
        #region Properties and methods
        /// <summary>
        /// Zobrazovani sablon, nastavuje se parametrem showtemplates a uklada do session.
        /// </summary>
        public bool ShowTemplatesEnabled
        {
            // The value is resolved once per instance and kept in _ShowTemplatesEnabled. The query
            // string takes priority over the session, and a query value also overwrites the
            // session entry so later requests without the parameter keep the setting.
            get
            {
                // A cached false is also final, so after one miss the query string and session are
                // not read again on this instance.
                if (_ShowTemplatesEnabled.HasValue) return _ShowTemplatesEnabled.Value;

                try
                {
                    // Each link of the chain is checked because the manager can run without a page
                    // or request, and a missing parameter must fall through to the session.
                    if (Page != null && Page.Request != null && Page.Request.QueryString["showtemplates"] != null)
                    {
                        string paramValue = Page.Request.QueryString["showtemplates"];
                        // ConvertToSystemType does the string-to-bool conversion. An unparsable
                        // value throws and ends in the catch below, which yields false.
                        bool enabled = Convert.ToBoolean(ConvertToSystemType(paramValue, typeof(bool)));
                        // Stored under "ParameterShowTemplates" so the next request, which reads
                        // only the session, sees the same choice.
                        SaveDataToSession("ParameterShowTemplates", enabled);
                        _ShowTemplatesEnabled = enabled;
                        return enabled;
                    }

                    // Only a boxed bool is accepted. Any other stored type, or nothing stored,
                    // falls through to the false default.
                    object storedValue = LoadDataFromSession("ParameterShowTemplates");
                    if (storedValue is bool)
                    {
                        bool enabled = (bool)storedValue;
                        _ShowTemplatesEnabled = enabled;
                        return enabled;
                    }
                }
                catch (Exception)
                {
                }

                // Reached when no source gave a value or any step threw. False is cached so the
                // lookup is not repeated.
                _ShowTemplatesEnabled = false;
                return false;
            }
        }
        /// <summary>
        /// Objekt pro rizeni cinnosti produkovanych moduly (v Akci)
        /// </summary>
        public InShopModuleActionProcessorResult ActionResult
        {
            get
            {
                return this.actionResult;
            }
            set
            {
                this.actionResult = value;
            }
        }
        /// <summary>
        /// Objekt s podrobnostni o prave provedene akci modulu.
        /// </summary>
        public Error ActionError
        {
            get
            {
                return this.actionError;
            }
            set
            {
                this.actionError = value;
            }
        }
        /// <summary>
        /// Object implementujici Server. Pokud je objekt null, je pouzit Context.Current.Server.
        /// </summary>
        public System.Web.HttpServerUtility Server
        {
            get
            {
                // An explicitly assigned server object wins. Otherwise the current HTTP context's
                // server is used, and null is returned outside a request.
                if (this._Server != null) return this._Server;
                else if (HttpContext.Current != null) return HttpContext.Current.Server;
                else return null;
            }
            set
            {
                this._Server = value;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Dropping the whole cache makes the next GetPhysTemplatePath create a new list and
        /// re-read file existence, timestamps and processed copies from disk.
        /// </summary>
        public void ClearTemplatePathCache()
        {
            _templatePhysPaths = null;
        }
        /// <summary>
        /// Moving the validity mark to now makes every cached processed copy written earlier count
        /// as stale. The next GetPhysTemplatePath then returns the original path for such entries
        /// and queues them for analysis again.
        /// </summary>
        public void CSPSettingUpdated()
        {
            if (_templatePhysPaths != null) _templatePhysPaths.ProcessedVersionsValidSince = DateTime.UtcNow;
        }
        /// <summary>
        /// Called when a processed copy that the cache points to turns out to be absent. The entry
        /// is marked so later lookups return the original path. It is queued for regeneration only
        /// if a processed version is needed for that file.
        /// </summary>
        public void ReportProcessedPhysTemplatePathMissing(string templatePath)
        {
            if (_templatePhysPaths == null) return;

            PhysFileInfo fileHolder;
            if (_templatePhysPaths.TryGetValue(templatePath, out fileHolder))
            {
                fileHolder.ProcessedVersionExists = false;
                if (fileHolder.ProcessedVersionRequired)
                {
                    // The analysis queue is created lazily, on the first file that needs one.
                    if (_pagesToAnalyze == null)
                    {
                        _pagesToAnalyze = new PagesForAnalyzeList();
                    }

                    _pagesToAnalyze.Add(fileHolder);
                }
            }
        }

        /// <summary>
        /// Instance wrapper so callers holding a manager, such as ProcessAnalyzeCustomPageAsync,
        /// can compute the processed file name.
        /// </summary>
        public string GetProcessedPhysicalPath(string physicalPath)
        {
            return GetProcessedFullFileName(physicalPath);
        }

        /// <summary>
        /// Vypocita jmeno souboru a cesty, ke ktere by byla soucasna kopie s nonce atributy
        /// </summary>
        /// <param name="physicalPath">Puvodni (ne processed) cesta k souboru</param>
        /// <returns>Cesta k processed verzi souboru (i kdyz neexistuje)</returns>
        internal static string GetProcessedFullFileName(string physicalPath)
        {
            // Example: "C:\site\page.aspx" gives directory "C:\site", name "page", extension
            // ".aspx", and the result is "C:\site\page.processed.aspx".
            string fileExtension = Path.GetExtension(physicalPath);
            string dirName = Path.GetDirectoryName(physicalPath);
            string fileName = Path.GetFileNameWithoutExtension(physicalPath);
            // A path already in processed form, such as "page.processed.aspx", is returned
            // unchanged so the suffix is never doubled.
            if (fileName.EndsWith(".processed")) return physicalPath;
            return Path.Combine(dirName, fileName + ".processed" + fileExtension);
        }

        /// <summary>
        /// Returns the physical path to serve for a virtual template path, and reports whether the
        /// original exists and its last write time (UTC). The first call for a path inspects the
        /// disk and caches a PhysFileInfo. Later calls use only the cache until it is cleared or an
        /// entry is updated.
        /// </summary>
        public string GetPhysTemplatePath(string templatePath, out bool exists, out DateTime lastModified)
        {
            // Set before any branch so the out value is defined even if mapping or disk access
            // throws.
            lastModified = DateTime.MinValue;
            // The cache list is created on first use and receives this manager.
            if (_templatePhysPaths == null) _templatePhysPaths = new TemplatePathsInfoList(this);

            PhysFileInfo fileHolder;
            if (_templatePhysPaths.TryGetValue(templatePath, out fileHolder))
            {
                exists = fileHolder.Exists;
                lastModified = fileHolder.LastModified;

                // In the cached branch a missing processed copy just returns the original path.
                // Re-queueing happens only for copies that exist but are older than the validity
                // mark set by CSPSettingUpdated.
                if (fileHolder.ProcessedVersionExists && IsNonceAttributeRequired)
                {
                    // A cached processed copy is served only when its time is not before the
                    // validity mark. Otherwise the entry is queued for analysis and the original
                    // path is returned.
                    if (fileHolder.ProcessedVersionTime >= _templatePhysPaths.ProcessedVersionsValidSince)
                        return GetProcessedFullFileName(fileHolder.PhysPath);

                    if (_pagesToAnalyze == null)
                    {
                        _pagesToAnalyze = new PagesForAnalyzeList();
                    }

                    _pagesToAnalyze.Add(fileHolder);
                }

                // Original path, used when no processed copy applies or when the existing copy is
                // stale.
                return fileHolder.PhysPath;
            }
            else
            {
                // Cache miss: the virtual path is mapped through the page server, the Server
                // property or the hosting environment, in that order.
                string templatePhysicalPath = GetMapPathString(templatePath);

                exists = File.Exists(templatePhysicalPath);
                lastModified = DateTime.MinValue;

                DateTime? processedVersionTime = null;
                bool processedExists = false;
                bool processVersionRequired = false;

                if (exists)
                {
                    // UTC is used so this time compares directly with the processed copy's
                    // LastWriteTimeUtc and the validity mark.
                    lastModified = File.GetLastWriteTimeUtc(templatePhysicalPath);

                    // Precompiled templates and anything under layout/templates never get a
                    // processed copy. The checks are made on lower-cased strings and accept both
                    // slash styles.
                    bool precompiledFile = templatePath.ToLower().Contains("/precompiled/") || templatePath.ToLower().Contains("\\precompiled\\");
                    bool layoutTemplates = templatePhysicalPath.ToLower().Contains("/layout/templates") || templatePhysicalPath.ToLower().Contains("\\layout\\templates");
                    string extensionLowerCase = Path.GetExtension(templatePhysicalPath).ToLowerInvariant();
                    // Files with these extensions are excluded from processing as well, despite
                    // the variable's name covering images and fonts too.
                    bool textFile = extensionLowerCase == ".tmp" ||
                                     extensionLowerCase == ".js" ||
                                     extensionLowerCase == ".css" ||
                                     extensionLowerCase == ".png" ||
                                     extensionLowerCase == ".jpg" ||
                                     extensionLowerCase == ".jpeg" ||
                                     extensionLowerCase == ".webp" ||
                                     extensionLowerCase == ".svg" ||
                                     extensionLowerCase == ".woff" ||
                                     extensionLowerCase == ".ttf" ||
                                     extensionLowerCase == ".otf" ||
                                     extensionLowerCase == ".eot";

                    // A processed version is wanted only when nonce attributes are required and
                    // none of the exclusions above apply.
                    if (IsNonceAttributeRequired && !precompiledFile && !layoutTemplates && !textFile)
                    {
                        string processedFile = GetProcessedFullFileName(templatePhysicalPath);
                        processVersionRequired = true;
                        if (File.Exists(processedFile))
                        {
                            FileInfo fi = new FileInfo(processedFile);
                            DateTime lastWrite = fi.LastWriteTimeUtc;

                            // The copy counts only if it is newer than both the original file and
                            // the validity mark. Example: original written at 10:00, copy at
                            // 10:05, mark at 10:02 gives a usable copy. A mark at 10:06 makes the
                            // same copy stale and leaves processVersionRequired true, so the file
                            // is queued.
                            if (lastWrite > lastModified && lastWrite > _templatePhysPaths.ProcessedVersionsValidSince)
                            {
                                if (fi.Length > 0)
                                {
                                    processedExists = true;
                                    processedVersionTime = lastWrite;
                                }
                                else
                                {
                                    // A fresh but empty processed file marks the page as not
                                    // needing a processed version at all, so it is served in
                                    // original form and not queued.
                                    processVersionRequired = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        processVersionRequired = false;
                    }
                }

                // One entry holds everything later lookups need, so a cache hit never touches the
                // disk.
                fileHolder = new PhysFileInfo()
                {
                    VirtualPath = templatePath,
                    PhysPath = templatePhysicalPath,
                    Exists = exists,
                    LastModified = lastModified,
                    ProcessedVersionExists = processedExists,
                    ProcessedVersionRequired = processVersionRequired,
                    ProcessedVersionTime = processedVersionTime
                };

                // The entry is keyed by the virtual path, the same key later lookups and
                // ReportProcessedPhysTemplatePathMissing use.
                _templatePhysPaths.TryAdd(templatePath, fileHolder);

                // The original path is returned when there is no usable processed copy or nonces
                // are off. Only files marked as needing processing are queued.
                if (!fileHolder.ProcessedVersionExists || !IsNonceAttributeRequired)
                {
                    if (fileHolder.ProcessedVersionRequired)
                    {
                        if (_pagesToAnalyze == null)
                        {
                            _pagesToAnalyze = new PagesForAnalyzeList();
                        }

                        _pagesToAnalyze.Add(fileHolder);
                    }

                    return fileHolder.PhysPath;
                }
                else
                {
                    // A fresh, non-empty processed copy exists and nonces are required, so the
                    // processed file name is served.
                    return GetProcessedFullFileName(fileHolder.PhysPath);
                }
            }
        }

        /// <summary>
        /// Static so it can run against a manager passed in, separate from the request that queued
        /// the entry. It runs the "CheckCSPInCustomPage" module action with the virtual and
        /// physical paths. On success it refreshes the shared PhysFileInfo from the processed file,
        /// so later GetPhysTemplatePath calls on that cache see the new copy.
        /// </summary>
        private static async Task ProcessAnalyzeCustomPageAsync(ShopManager shopMan2, PhysFileInfo fileHolder)
        {
            InShopModuleParametersTable actionParams = new InShopModuleParametersTable();
            actionParams.Add("VirtualPath", fileHolder.VirtualPath);
            actionParams.Add("PhysicalPath", fileHolder.PhysPath);

            InShopModuleActionProcessorResult result = await shopMan2.ProcessActionAsync("CheckCSPInCustomPage", actionParams, null, null);
            // On a failed action the entry is left as it was.
            if (result.Result)
            {
                string processedFile = shopMan2.GetProcessedPhysicalPath(fileHolder.PhysPath);

                if (File.Exists(processedFile))
                {
                    FileInfo fi = new FileInfo(processedFile);
                    // Same rule as the first lookup: a non-empty copy becomes the served version
                    // with its write time as ProcessedVersionTime, and an empty copy marks the
                    // page as not needing one.
                    if (fi.Length > 0)
                    {
                        fileHolder.ProcessedVersionRequired = true;
                        fileHolder.ProcessedVersionExists = true;
                        fileHolder.ProcessedVersionTime = fi.LastWriteTimeUtc;
                    }
                    else fileHolder.ProcessedVersionRequired = false;
                }
            }
        }

        /// <summary>
        /// Static variant that always uses the hosting environment, for callers without a manager
        /// or request.
        /// </summary>
        public static string getMapPathString(string MapPath)
        {
            return HostingEnvironment.MapPath(MapPath);
        }

        public string GetMapPathString(string MapPath)
        {
            // The page's server is preferred, then the Server property (an assigned object or the
            // current context's server), then the hosting environment, so mapping still works
            // outside a page request.
            if (Page != null && Page.Server != null)
                return Page.Server.MapPath(MapPath);
            else if (Server != null)
                return Server.MapPath(MapPath);
            else
                return HostingEnvironment.MapPath(MapPath);
        }

        #region Helpers for cache

        /// <summary>
        /// Vrati true pokud je aktualni URL s danym partName volanym pres nocache= => dany objekt ma byt nactemez db.
        /// </summary>
        /// <param name="partName">Jmeno daneho objektu pro cachovaci systemy v Inshopu</param>
        /// <returns></returns>
        public bool IsCachePartDisabled(string partName)
        {
            // Reads "nocache" from the request collection, which also covers form, cookie and
            // server variables, not only the query string.
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                string processKey = HttpContext.Current.Request["nocache"];
                if (!String.IsNullOrEmpty(processKey))
                {
                    // Without a comma the value is one part name, compared case-insensitively.
                    // Example: nocache=Basket matches partName "basket".
                    if (processKey.IndexOf(',') == -1) return String.Compare(partName, processKey, true) == 0;
                    // With commas each part is tested. Example: nocache=menu,basket makes both
                    // "menu" and "Basket" disabled. Parts are not trimmed, so "menu, basket" would
                    // not match "basket".
                    string[] aParts = processKey.Split(",".ToCharArray());
                    foreach (string part in aParts)
                    {
                        if (String.Compare(partName, part, true) == 0) return true;
                    }
                }
            }

            return false;
        }

        #endregion Helpers for cache

        /// <summary>
        /// Delegates to the logger's robot detection. Any index above zero counts as a robot.
        /// </summary>
        public static bool IsRobot()
        {
            int ri = getRobotIndex();
            return ri > 0;
        }

        private static int getRobotIndex()
        {
            return Logger.getRobotIndex();
        }

        /// <summary>
        /// Registers the domain of the current request, as computed by getCurrentDomain.
        /// </summary>
        public void RegisterUsedDomain()
        {
            string helper = getCurrentDomain();
            RegisterUsedDomain(helper);
        }
        /// <summary>
        /// Returns null outside an HTTP request so callers can run without a context.
        /// </summary>
        private string getRequestParam(string name)
        {
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                return HttpContext.Current.Request[name];
            }
            else
                return null;
        }
        /// <summary>
        /// Skipped when the request has a true "nolog" parameter or comes from a robot, so these
        /// visits are not recorded.
        /// </summary>
        public void RegisterUsedDomain(string domain)
        {
            if (!StaticFunctions.BoolFromString(getRequestParam("nolog")) && !IsRobot())
            {
                try
                {
                    // The domain list is loaded lazily from robots\_domains.xml under the
                    // application path and shared through _usedDomains.
                    if (_usedDomains == null)
                    {
                        // Waits at most 20 ms for the load lock rather than blocking the request.
                        // The loaded object is assigned to the field only after Load has finished.
                        if (Monitor.TryEnter(_usedDomainsLock, 20))
                        {
                            try
                            {
                                string fileName = Path.Combine(getPhysicalApplicationPath(), @"robots\_domains.xml");
                                UsedDomains usedDomains = new UsedDomains();
                                usedDomains.Load(fileName);
                                _usedDomains = usedDomains;
                            }
                            finally
                            {
                                Monitor.Exit(_usedDomainsLock);
                            }
                        }
                    }
                    _usedDomains.Register(domain);
                }
                catch (Exception e)
                {
                    LogToDB(e);
                }
            }
        }
        /// <summary>
        /// Runs the module action for the request first, then builds the LayoutInfo the page
        /// renders from. A redirect skips layout lookup and returns only redirect data.
        /// LayoutIncluded is copied onto the result in both cases.
        /// </summary>
        public LayoutInfo GetLayoutInfo(System.Web.HttpRequest request)
        {
            LayoutInfo layoutInfo = null;
            actionResult = GetActionResult(request);
            if (!actionResult.Redirected)
            {
                #region Kontrola 'homepage'
                // A request for the welcome page resets the navigation state: level, product list
                // level, "ParamID_" session entries and search filters. AJAX and image requests
                // are excluded so background calls on the home page do not wipe it.
                if (actionResult.HasPageIdentifier("welcome")
                    && !this.isAjaxRequest()
                    && !this.isImageRequest())
                {

                    if (ActualLevelID != DefaultLevelIDForDomain)
                        SetActualLevelID(DefaultLevelIDForDomain);

                    // int.MinValue stands for "no product list level selected" here.
                    ProductListLevelID = int.MinValue;
                    RemoveAllDataFromSessionWithKeyPrefix("ParamID_");
                    if (SearchFilters != null)
                        SearchFilters.Clear();
                    // A failure in the home statistics log is ignored so it cannot break the page.
                    try
                    {
                        LogActionInfo info = new LogActionInfo();
                        statLogger.LogAction("home", info);
                    }
                    catch
                    {
                        //pro stat
                    }
                }
                #endregion

                #region Kontrola 'friendlyfilter'

                // Friendly-filter results are exposed through the "x-friendlyfilter-url" header.
                // The action's FriendlyUrl is used when present, otherwise the raw request URL.
                if (actionResult.ResultData.ContainsKey("IsFriendlyFilter"))
                {
                    if (!actionResult.ResultData.ContainsKey("FriendlyUrl"))
                        Page.Response.AddHeader("x-friendlyfilter-url", System.Web.HttpContext.Current.Request.RawUrl);
                    else
                    {
                        string friendlyFilterUrl = actionResult.ResultData["FriendlyUrl"].ToString();
                        Page.Response.AddHeader("x-friendlyfilter-url", friendlyFilterUrl);
                    }
                }

                #endregion

                // Statistics pages and static pages that bring no layout get a layout without
                // templates. Their templates come only from the action result.
                if (actionResult.HasPageIdentifier("statistics")
                    || (actionResult.HasPageIdentifier("staticpage") && !actionResult.LayoutIncluded))
                {
                    layoutInfo = layoutModule.GetLayoutInfoWithoutTemplates();
                    AssignActionResultToLayoutInfo(layoutInfo, actionResult);
                }
                else
                {
                    // A static page whose action gave no mainbar template under any of the three
                    // key forms reuses the static page remembered in the session as
                    // "ActualStaticPage".
                    if (actionResult.PageIdentifier == "staticpage" &&
                        (actionResult.TemplatesPath == null ||
                         actionResult.TemplatesPath["mainbar"] == null &&
                         actionResult.TemplatesPath["MAINBAR"] == null &&
                         actionResult.TemplatesPath[GlobalConstants.TemplatePosition.MAINBAR] == null))
                    {
                        string actualPage = (string)FrontEndSession["ActualStaticPage"];
                        if (!string.IsNullOrEmpty(actualPage))
                        {
                            if (actionResult.TemplatesPath == null) actionResult.TemplatesPath = new Hashtable();
                            actionResult.TemplatesPath["mainbar"] = actualPage;
                        }
                    }

                    // The cache key is the hash of the layout code for this action and skin. The
                    // lookup also uses the session and language IDs, and it is skipped for a new
                    // session.
                    var layoutInfoCode = layoutModule.getLayoutInfoCode(actionResult, ActualSkinID).GetHashCode();
                    if (!FrontEndSession.IsNewSession)
                        layoutInfo = (LayoutInfo)LoadDataFromCache(typeof(LayoutInfo), layoutInfoCode, BusinessCore.UserSession.IDSession, BusinessCore.ActiveLanguage.IDLanguage);
                    if (layoutInfo == null)
                    {
                        layoutInfo = layoutModule.GetLayoutInfo(actionResult, request);
                        // No layout for this page identifier is an error, not an empty page.
                        if (layoutInfo == null)
                            throw new ELayoutForPageIdentifierNotFound();
                    }
                    else
                    {
                        // On a cache hit the layout module was not consulted, so the active skin
                        // is set here from ActualSkinID.
                        BusinessCore.ActiveSkin = layoutModule.GetSkin(ActualSkinID);
                    }
                    // For static pages the action's template paths override those from the layout.
                    if (actionResult.HasPageIdentifier("staticpage"))
                    {
                        AssignActionResultToLayoutInfo(layoutInfo, actionResult);
                    }
                }
                // ReturnNotChanged is set before the LayoutInfo goes into the page cache under
                // "LayoutInfo". ReturnJSON and ActionResult are assigned after that call.
                layoutInfo.ReturnNotChanged = actionResult.ReturnNotChanged;
                SaveDataToPageCache("LayoutInfo", layoutInfo);
                layoutInfo.ReturnJSON = actionResult.ReturnJSON;
                layoutInfo.ActionResult = new BriefActionResult(actionResult);
            }
            else
            {
                // A redirect still returns a fresh LayoutInfo so the caller can read the target
                // URL, reason and HTTP status from one object.
                layoutInfo = new LayoutInfo();
                layoutInfo.ReturnJSON = actionResult.ReturnJSON;
                layoutInfo.Redirected = true;
                // The redirect status is copied only when the action supplied
                // "redirectionhttpstatus".
                if (actionResult.ResultData["redirectionhttpstatus"] != null)
                    layoutInfo.RedirectStatus = actionResult.ResultData["redirectionhttpstatus"].ToString();
                layoutInfo.RedirectUrl = actionResult.RedirectUrl;
                layoutInfo.RedirectReason = actionResult.RedirectReason;
                layoutInfo.ActionResult = new BriefActionResult(actionResult);
            }
            layoutInfo.LayoutIncluded = actionResult.LayoutIncluded;
            return layoutInfo;
        }
        /// <summary>
        /// Builds a textual key from skin ID, page identifier and the literal boolean text.
        /// Example: skin 5 and page "home" give "5homeTrue", or "5homeTrue#devmode" in develop
        /// mode, so develop mode gets separate entries.
        /// </summary>
        public string getLayoutInfoCode(string PageIdentifier, int IDSkin)
        {
            string result = IDSkin.ToString() + PageIdentifier + string.Empty + true;
            if (IsDevelopMode)
                result += "#devmode";
            return result;
        }
        /// <summary>
        /// Looks up a layout by page identifier alone, keyed by the hash of skin ID plus
        /// identifier. On a miss it runs the layout module with a successful action result for that
        /// identifier, and it records the layout's mainbar as LastMainTemplate.
        /// </summary>
        public LayoutInfo GetLayoutInfo(string pageIdent, System.Web.HttpRequest request)
        {
            LayoutInfo layoutInfo = null;
            int layoutInfoCode = (ActualSkinID.ToString() + pageIdent).GetHashCode();
            layoutInfo = (LayoutInfo)LoadDataFromCache(typeof(LayoutInfo), layoutInfoCode, (int)BusinessCore.UserSession.IDSession, (int)BusinessCore.ActiveLanguage.IDLanguage);
            if (layoutInfo == null)
            {
                layoutInfo = layoutModule.GetLayoutInfo(new InShopModuleActionProcessorResult(true, pageIdent), request);
                if (layoutInfo == null)
                    throw new ELayoutForPageIdentifierNotFound();
            }
            if (layoutInfo != null)
                LastMainTemplate = GetMainBar(layoutInfo);
            else
            {
                BusinessCore.ActiveSkin = layoutModule.GetSkin(ActualSkinID);
            }
            return layoutInfo;
        }
        /// <summary>
        /// Vrati pozici mainbaru pozadovane v LayoutInfo
        /// </summary>
        private string GetMainBar(LayoutInfo layoutInfo)
        {
            // An empty string means the layout has no mainbar template.
            if (layoutInfo.ContainsTemplate("mainbar"))
                return (string)layoutInfo.TemplatesPath["mainbar"];
            else
                return string.Empty;
        }
        /// <summary>
        /// Prirazuje ActualizovanyTemplatePath do TemplatesPath s vytvorenim TemplatePath z TemplatePath.
        /// </summary>
        private void AssignActionResultToLayoutInfo(LayoutInfo result, InShopModuleActionProcessorResult actionResult)
        {
            // Copies each template position from the action result into the layout. A bare file
            // name is resolved to a full template path for the current template set directory and
            // variant, and the first unresolved mainbar value is kept as "MAINBAR_ORIG".
            if (actionResult.TemplatesPath != null)
            {
                foreach (DictionaryEntry entry in actionResult.TemplatesPath)
                {
                    string entryKey = entry.Key.ToString();
                    string entryValue;
                    if (entry.Value != null)
                        entryValue = entry.Value.ToString();
                    else
                        entryValue = string.Empty;
                    string origTemplPath = entryValue;
                    // A value equal to its own file name has no directory part, so it still needs
                    // resolving. Values that already contain a path are used as given.
                    if (entryValue.Equals(Path.GetFileName(entryValue), System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (entryKey.ToUpper() != "MAINBAR_ORIG")
                        {
                            // The key must name a TemplatePosition (case-insensitive). An unknown
                            // key makes Enum.Parse throw out of this method.
                            GlobalConstants.TemplatePosition templPos = (GlobalConstants.TemplatePosition)Enum.Parse(typeof(GlobalConstants.TemplatePosition), entryKey, true);
                            entryValue = this.GetTemplatePath(entryValue, templPos, ActualTemplateSetDirectory, ActualTemplateSetVariant);
                        }
                    }
                    result.UpdateTemplateByUsageType(entryKey, entryValue);
                    // Example: {"mainbar": "about.ascx"} stores the resolved path as mainbar and
                    // "about.ascx" as MAINBAR_ORIG, unless MAINBAR_ORIG was already set.
                    if (entryKey.ToLower() == "mainbar" && result.TemplatesPath["MAINBAR_ORIG"] == null)
                        result.UpdateTemplateByUsageType("MAINBAR_ORIG", origTemplPath);
                }
                // An explicit MAINBAR_ORIG in the action result wins over the one derived above.
                if (actionResult.TemplatesPath["MAINBAR_ORIG"] != null)
                    result.TemplatesPath["MAINBAR_ORIG"] = actionResult.TemplatesPath["MAINBAR_ORIG"];
            }
        }
        /// <summary>
        /// Makes sure a template set is chosen before asking the layout module for a template by
        /// page identifier and usage type.
        /// </summary>
        public object GetTemplate(string PageIdentifierName, string TemplateUsageTypeName)
        {
            if (this.ActualTemplateSetID <= 0)
                SetActiveSkinToBusinessCore(false);
            try
            {
                return layoutModule.GetTemplate(this.ActualTemplateSetID, PageIdentifierName, TemplateUsageTypeName);
            }
            catch (EdbItmNotExists)
            {
                // Only e-mail templates fall back to the default template set when the current set
                // lacks them. Other missing templates are rethrown, and that rethrow is not caught
                // by the general catch below, since catch clauses of one try do not handle each
                // other's exceptions.
                if (
                     TemplateUsageTypeName.ToUpper() == "EMAIL"
                    && layoutModule.DefaultTemplateSetID > 0)
                {
                    return layoutModule.GetTemplate(layoutModule.DefaultTemplateSetID, PageIdentifierName, TemplateUsageTypeName);
                }
                else
                    throw;
            }
            catch (Exception)
            {
                // Every other failure yields null instead of an exception.
                return null;
            }

        }

        /// <summary>
        /// The shorter overloads fill in the current template set variant and version.
        /// </summary>
        public string GetTemplatePath(string TemplatePath, GlobalConstants.TemplatePosition TemplatePosition, string TemplateSetDirectory)
        {
            return GetTemplatePath(TemplatePath, TemplatePosition, TemplateSetDirectory, this.ActualTemplateSetVariant);
        }
        public string GetTemplatePath(string TemplatePath, GlobalConstants.TemplatePosition TemplatePosition, string TemplateSetDirectory, string TemplateSetVariant)
        {
            return this.GetTemplatePath(TemplatePath, TemplatePosition, TemplateSetDirectory, TemplateSetVariant, this.ActualTemplateSetVersion);
        }
        /// <summary>
        /// Decides how the layout module resolves the path. Precompiled lookup is on by default.
        /// Wrapping is on unless in designer mode or during a template set test.
        /// </summary>
        public string GetTemplatePath(string TemplatePath, GlobalConstants.TemplatePosition TemplatePosition, string TemplateSetDirectory, string TemplateSetVariant, string TemplateSetVersion)
        {
            bool precompiled = true;
            bool wrapping = !IsDesignerMode && !IsTemplateSetTest;
            try
            {
                if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Request != null)
                {
                    try
                    {
                        if (System.Web.HttpContext.Current.Request.QueryString != null)
                        {

                        }
                        string helper = System.Web.HttpContext.Current.Request.QueryString["standardtemplates"];
                        // "standardtemplates=1" turns off both precompiled lookup and wrapping.
                        if (!string.IsNullOrEmpty(helper) && helper == "1")
                        {
                            precompiled = false;
                            wrapping = false;
                        }

                        if (wrapping)
                        {
                            // "precompiledtemplates=0" turns off only wrapping, and only when it
                            // was still on.
                            helper = System.Web.HttpContext.Current.Request.QueryString["precompiledtemplates"];
                            if (!string.IsNullOrEmpty(helper) && helper == "0")
                            {
                                wrapping = false;
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                return layoutModule.GetTemplatePath(TemplatePath, TemplatePosition, TemplateSetDirectory, TemplateSetVariant, TemplateSetVersion, precompiled, wrapping, IsDevelopMode);
            }
            catch (Exception e)
            {
                // The template path is appended to the message so a failure names the template.
                // The original exception is kept as the inner exception.
                throw (new Exception(e.Message + ", Path: " + TemplatePath, e));
            }
        }
        #region RenderFromTemplate
        /// <summary>
        /// Renders with the page's current text-template setting left to the default of false.
        /// </summary>
        public string RenderFromTemplate(string TemplatePath)
        {
            return RenderFromTemplate(TemplatePath, null);
        }
        /// <summary>
        /// Renders a user-control template to a string. The nearest ShopBasePage is used as the
        /// host: the current handler if it is one, else a temporary page set as handler for the
        /// duration. CurrentTemplate is switched to this path while rendering and restored
        /// afterwards.
        /// </summary>
        public string RenderFromTemplate(string TemplatePath, bool? asTxt)
        {
            TimeLogStart("RenderFromTemplate " + TemplatePath);
            string currTmpl = this.CurrentTemplate;
            // Read before rendering so a forced include registered for this page is added to this
            // output.
            string forceIncTmpl = LoadDataFromPageCache("forceincludetemplate") as string;

            this.CurrentTemplate = TemplatePath;

            try
            {
                string result = string.Empty;
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                System.IO.StringWriter stringWriter = new System.IO.StringWriter(stringBuilder);
                System.Web.UI.HtmlTextWriter htmlWriter = new System.Web.UI.HtmlTextWriter(stringWriter);
                try
                {
                    try
                    {
                        ShopBasePage xPage = null;
                        if (System.Web.HttpContext.Current != null &&
                            System.Web.HttpContext.Current.Handler != null &&
                            System.Web.HttpContext.Current.Handler is Page)
                        {
                            xPage = System.Web.HttpContext.Current.Handler as ShopBasePage;
                            if (xPage != null)
                            {
                                // Templates find the manager through
                                // HttpContext.Items["ShopManager"]. It is added only once per
                                // request.
                                if (!System.Web.HttpContext.Current.Items.Contains("ShopManager"))
                                    System.Web.HttpContext.Current.Items.Add("ShopManager", this);

                                // The text-template flag is reset for each render. It becomes true
                                // only when asTxt says so.
                                xPage.IsTextTemplate = false;
                                if (asTxt.HasValue)
                                    xPage.IsTextTemplate = asTxt.Value;

                                System.Web.UI.ITemplate tmpl = xPage.LoadTemplate(layoutModule.GetLoadTemplatePath(TemplatePath));
                                Container cnt = new Container((System.Web.UI.Page)xPage);
                                tmpl.InstantiateIn(cnt);
                                // The container is attached to the page only while it renders,
                                // then removed so the page's control tree is unchanged.
                                xPage.Controls.Add(cnt);
                                cnt.RenderControl(htmlWriter);
                                xPage.Controls.Remove(cnt);
                            }
                        }
                        if (xPage == null)
                        {
                            xPage = new ShopBasePage();
                            xPage.ShopManager = this;
                            xPage.IsTextTemplate = false;
                            if (asTxt.HasValue)
                                xPage.IsTextTemplate = asTxt.Value;
                            if (string.IsNullOrEmpty(xPage.AppRelativeVirtualPath))
                                xPage.AppRelativeVirtualPath = "~/";
                            // The previous handler is remembered so it can be put back after the
                            // temporary page has rendered.
                            System.Web.IHttpHandler currentHandler = null;
                            if (System.Web.HttpContext.Current != null)
                                currentHandler = System.Web.HttpContext.Current.Handler;
                            else
                            {
                            }

                            if (System.Web.HttpContext.Current != null)
                            {
                                // Template code that reads HttpContext.Current.Handler must see
                                // the temporary page while it renders.
                                System.Web.HttpContext.Current.Handler = xPage;
                                if (!System.Web.HttpContext.Current.Items.Contains("ShopManager"))
                                    System.Web.HttpContext.Current.Items.Add("ShopManager", this);
                            }

                            System.Web.UI.ITemplate tmpl = xPage.LoadTemplate(layoutModule.GetLoadTemplatePath(TemplatePath));
                            Container cnt = new Container((System.Web.UI.Page)xPage);
                            xPage.Controls.Add(cnt);
                            tmpl.InstantiateIn(cnt);

                            cnt.RenderControl(htmlWriter);
                            xPage.Controls.Remove(cnt);
                            if (System.Web.HttpContext.Current != null)
                                System.Web.HttpContext.Current.Handler = currentHandler;
                        }
                        result = stringBuilder.ToString();

                        // The forced template is rendered once and inserted before the closing
                        // body tag. The page-cache entry is removed first so the recursive call
                        // does not include it again.
                        if (!string.IsNullOrEmpty(forceIncTmpl) && !IsForcedTemplateIncluded)
                        {
                            RemovePageCache("forceincludetemplate");
                            string addCode = RenderFromTemplate(forceIncTmpl);
                            if (!string.IsNullOrEmpty(addCode))
                            {
                                result = InsertAtBodyEnd(result, addCode);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // On failure the template path is attached to the exception, recorded as
                        // the last error and logged. The method then returns the empty result or
                        // whatever was assigned before the failure.
                        e.Data.Add("TemplatePath", TemplatePath);
                        SetLastError(e);
                        LogError(e, 1, "ShopManager", "RenderFromTemplate");
                    }
                }
                finally
                {
                    stringWriter.Dispose();
                    htmlWriter.Dispose();
                }

                return result;
            }
            finally
            {
                // An empty previous value is not restored, so CurrentTemplate then keeps this
                // template's path.
                if (!string.IsNullOrEmpty(currTmpl))
                    this.CurrentTemplate = currTmpl;
                TimeLogStop("RenderFromTemplate " + TemplatePath);
            }
        }

        /// <summary>
        /// Inserts before the first "&lt;/body&gt;" (case-insensitive), else before the first
        /// "&lt;/html&gt;", else appends. A match at index 0 counts as no match. Example:
        /// "&lt;html&gt;&lt;body&gt;x&lt;/body&gt;&lt;/html&gt;" with "y" gives
        /// "&lt;html&gt;&lt;body&gt;xy&lt;/body&gt;&lt;/html&gt;".
        /// </summary>
        private string InsertAtBodyEnd(string source, string incl)
        {
            // With no source the included code alone is returned.
            if (String.IsNullOrEmpty(source)) return incl;
            int pos = source.ToLower().IndexOf("</body>");
            if (pos > 0)
            {
                string result = source.Insert(pos, incl);
                return result;
            }
            else
            {
                pos = source.ToLower().IndexOf("</html>");
                if (pos > 0)
                    return source.Insert(pos, incl);
                else
                    return source += incl;
            }
        }

        private bool IsForcedTemplateIncluded
        {
            get
            {
                return _forcedTemplateIncluded;
            }
        }

        #endregion
        /// <summary>
        /// Renders the markup as non-text by default.
        /// </summary>
        public string RenderFromString(string InputString)
        {
            return RenderFromString(InputString, false);
        }
        /// <summary>
        /// Parses a markup string into controls and renders it. The current page is reused when it
        /// is a Page, no post-processing is running and no collection tag is rendering. Otherwise a
        /// temporary ShopBasePage is set as handler. Any exception, including the absence of an
        /// HttpContext, ends with an empty string.
        /// </summary>
        public string RenderFromString(string InputString, bool asText)
        {
            TimeLogStart("RenderFromString");
            string result = string.Empty;
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            System.IO.StringWriter stringWriter = new System.IO.StringWriter(stringBuilder);
            System.Web.UI.HtmlTextWriter htmlWriter = new System.Web.UI.HtmlTextWriter(stringWriter);
            try
            {
                try
                {
                    if (System.Web.HttpContext.Current.Handler is System.Web.UI.Page
                          && !IsPostProcessing
                          && RenderingCollectionTag == null)
                    {
                        ShopBasePage xPage = System.Web.HttpContext.Current.Handler as ShopBasePage;
                        // The page's own text-template flag is saved and restored in finally, so
                        // this render does not change it for the rest of the page.
                        bool isTextTemplate = xPage.IsTextTemplate;
                        xPage.IsTextTemplate = asText;
                        try
                        {
                            System.Web.UI.Control c = xPage.ParseControl(InputString);
                            xPage.Controls.Add(c);
                            c.RenderControl(htmlWriter);
                            xPage.Controls.Remove(c);
                        }
                        finally
                        {
                            xPage.IsTextTemplate = isTextTemplate;
                        }
                    }
                    else
                    {
                        ShopBasePage xPage = new ShopBasePage();
                        xPage.IsTextTemplate = asText;
                        xPage.ShopManager = this;
                        if (string.IsNullOrEmpty(xPage.AppRelativeVirtualPath))
                            xPage.AppRelativeVirtualPath = "~/";
                        // The previous handler is restored after rendering, as in
                        // RenderFromTemplate.
                        System.Web.IHttpHandler currentHandler = System.Web.HttpContext.Current.Handler;
                        System.Web.HttpContext.Current.Handler = xPage;
                        System.Web.UI.Control c = xPage.ParseControl(InputString);

                        xPage.Controls.Add(c);
                        c.RenderControl(htmlWriter);
                        xPage.Controls.Remove(c);
                        System.Web.HttpContext.Current.Handler = currentHandler;
                    }
                    result = stringBuilder.ToString();
                }
                catch
                {
                }
            }
            finally
            {
                stringWriter.Dispose();
                htmlWriter.Dispose();
                TimeLogStop("RenderFromString");
            }

            return result;
        }

        #region GetConfig methods
        /// <summary>
        /// Vrati objekt s danym jmenem z getSysemConfig(...) pokud existuje, jinak vraci null.
        /// </summary>
        /// <param name="config">Jmeno objektu.</param>
        /// <returns>object.</returns>
        public object GetConfig(string config)
        {
            // A null or empty name returns null without calling the layout module.
            object result = null;
            if (config != null && config != string.Empty)
                result = layoutModule.GetTag(config);
            return result;
        }
        /// <summary>
        /// Untyped lookup. Any failure in the layout module yields null.
        /// </summary>
        public object GetConfigValue(string config, string property)
        {
            try
            {
                return layoutModule.GetConfigValue(config, property);
            }
            catch
            {
                return null;
            }
        }
        public bool GetConfigValue(string config, string property, bool DefaultValue)
        {
            // The typed overloads cast the converted value. The default is returned when the
            // setting is missing.
            return (bool)GetConfigValue(config, property, typeof(bool), DefaultValue);
        }
        public string GetConfigValue(string config, string property, string DefaultValue)
        {
            return GetConfigValue(config, property, typeof(string), DefaultValue) as string;
        }
        public int GetConfigValue(string config, string property, int DefaultValue)
        {
            return (int)GetConfigValue(config, property, typeof(int), DefaultValue);
        }
        public object GetConfigValue(string config, string property, Type type, object DefaultValue)
        {
            // After disposal the layout module is gone. This throws a descriptive exception with
            // the creation reason, disposing URL and stack instead of a null reference.
            if (layoutModule == null && _isDisposed)
                throw new ObjectDisposedException("ShopManager.LayoutModule", "CreationReason: " + _creationReason + "\nDisposingURL: " + _disposingUrl + "\nDisposingStack: " + _disposingStackTrace);

            object value = layoutModule.GetConfigValue(config, property, DefaultValue);
            // A missing value gives the default. A value of another type goes through
            // ConvertValue, which also receives the default.
            if (value == null)
                value = DefaultValue;
            else if (value.GetType() != type)
                value = ConvertValue(value, type, DefaultValue);
            return value;
        }

        public int NewItemDefinition
        {
            get
            {
                // Read once from "Basic"/"NewItemDefinition" and cached. 7 is used when the
                // setting is absent.
                if (_NewItemDefinition == null)
                {
                    object configValue = GetConfigValue("Basic", "NewItemDefinition");
                    _NewItemDefinition = (configValue != null) ? (int)configValue : 7;
                }
                return _NewItemDefinition.Value;
            }
        }
        /// <summary>
        /// The config object must be a Tag. Any failure, including a failed cast, yields null.
        /// </summary>
        public object GetConfigValue(object config, string property)
        {
            try
            {
                return layoutModule.GetConfigValue((Tag)config, property);
            }
            catch
            {
                return null;
            }
        }
        public object GetConfigValue(List<object> configs, string property)
        {
            try
            {
                // Looks the property up across several config objects. Failures yield null.
                return layoutModule.GetConfigValue(configs, property);
            }
            catch
            {
                return null;
            }
        }
        public object GetConfigValue(List<object> configs, string property, string IgnoreValue)
        {
            try
            {
                return layoutModule.GetConfigValue(configs, property, IgnoreValue);
            }
            catch
            {
                return null;
            }
        }
        #endregion GetConfig methods

        public string GetLastUsedDomain()
        {
            // The first domain in the list counts as the last used one. An empty list gives null.
            List<string> domains = getAllDomains();
            if (domains.Count > 0)
                return domains[0];
            else
                return null;
        }
        /// <summary>
        /// Vrati text z aktualni jazykove verze z casti Texts podle jeho ID.
        /// </summary>
        public string GetTextValue(string textID)
        {
            // Without a layout module an empty string is returned instead of throwing.
            if (layoutModule != null)
                return layoutModule.GetTextValue(textID);
            else
                return string.Empty;
        }
        /// <summary>
        /// Get profile from module LayoutModule
        /// </summary>
        public object GetProfile(int IDProfile)
        {
            return layoutModule.GetProfile(IDProfile);
        }
        /// <summary>
        /// Returns real path to file on filePathSuffix for actual schema (BusinessCore.ActiveSkin)
        /// </summary>
        /// <param name="filePathSuffix">Cesta k souboru, ktery hledame.</param>
        /// <returns>Pokud existuje v danem schematu a originalnim schematu fyzicka verze souboru vrati jeji cestu, jinak prazdny retezec.</returns>
        public string GetSchemaExistsFilePath(string filePathSuffix)
        {
            // Example: schema directory "blue" and suffix "css/site.css" give
            // "~/layout/schemata/blue/css/site.css". If that file is absent, the same suffix under
            // the original schema's directory is tried. The virtual path is returned, not the
            // physical one.
            Schema actSchema = (businessCore.ActiveSkin as Skin).Schema;
            Schema origSchema = actSchema.OriginalSchema;
            string result = UrlPath.Combine("~/layout/schemata",
                                            actSchema.Directory,
                                            filePathSuffix);
            string origResult = (origSchema != null)
                            ? UrlPath.Combine("~/layout/schemata",
                                            actSchema.OriginalSchema.Directory,
                                            filePathSuffix)
                            : string.Empty;
            if (System.IO.File.Exists(Page.Server.MapPath(result)))
                return result;
            else if (origResult != string.Empty && System.IO.File.Exists(Page.Server.MapPath(origResult)))
                return origResult;
            else
                return string.Empty;
        }

		#region Logical methods
        /// <summary>
        /// When true, RenderFromString renders on a temporary page instead of the current one.
        /// </summary>
        public bool IsPostProcessing { get; set; }

        /// <summary>
		/// Navrati true pokud je prihlaseny admin, jinak false
		/// </summary>
		/// <returns></returns>
		public bool IsAdminLogged()
		{
			// Only role IDs 2 and 3 count as admin.
			return ((this.BusinessCore.UserSession.UserAccount.IDRole == 2) ||
					(this.BusinessCore.UserSession.UserAccount.IDRole == 3));
		}

        public bool IsStatsAdmin()
        {

            // Read from the session key "stat-adminaccess", false when absent.
            bool result = Convert.ToBoolean(LoadDataFromSession("stat-adminaccess", false));
            return result;
        }

        public static bool IsAdminIP()
        {
            // "ip=0" in the query string forces a false result regardless of the client address.
            string param = HttpContext.Current.Request.QueryString["ip"];
            if (param != "0")
                return IsIPAddressAllowed(HttpContext.Current.Request.UserHostAddress);
            else
                return false;
        }

        private static bool IsIPAddressAllowed(string IP)
        {
            // The built-in ranges are checked first, then the semicolon-separated list in the
            // "InshopAdmin.IPRanges" configuration value. The first matching range returns true.
            for (int i = 0; i < AdminAllowedIPRanges.Length; i++)
            {
                var range = new IPv4Range(AdminAllowedIPRanges[i]);
                if (range.IsInRange(IP))
                    return true;
            }

            // S37207 - Inshop Admin IP addreses from configuration
            string iPRanges = getWebConfigValue("InshopAdmin.IPRanges", string.Empty);
            if (!string.IsNullOrEmpty(iPRanges))
            {
                string[] iPRangesArray = iPRanges.Split(';');
                for (int i = 0; i < iPRangesArray.Length; i++)
                {
                    var range = new IPv4Range(iPRangesArray[i]);
                    if (range.IsInRange(IP))
                        return true;
                }
            }

            // No range in either list contained the address.
            return false;
        }
		#endregion
		#endregion
    }
}
