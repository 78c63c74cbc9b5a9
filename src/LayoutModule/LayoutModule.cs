using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Exceptions;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Modules;
using TemplatePosition = Quaretix.InShop.GlobalConstants.TemplatePosition;
using ShopManagerClass = Quaretix.InShop.ShopManager.ShopManager;

namespace Quaretix.InShop.LayoutModule
{
    /// <summary>
    /// The layout module of a ShopManager: chooses the profile (by domain), the skin, the
    /// template set and the templates of each page identifier (dbo.LAY_* tables), resolves
    /// template paths under ~/layout/templates, gives the start conditions of a domain, the
    /// configuration sections, the texts and the images of the active profile, language and
    /// schema.
    /// </summary>
    public class LayoutModule
    {
        /// <summary>Page identifier whose layout serves page identifiers without their own.</summary>
        public const string DefaultPageIdentifier = "default";

        /// <summary>Session key prefix marking the domains whose start conditions were handed over.</summary>
        private const string StartConditionsSessionKey = "LayoutModule.StartConditions.";

        private const string TemplatesRoot = "~/layout/templates";
        private const string PagesRoot = "~/layout/pages";

        private readonly ShopManagerClass _shopManager;
        private readonly BusinessCore _businessCore;
        private readonly HttpRequest _request;

        private Dictionary<string, string> _texts;
        private int _textsProfileID = int.MinValue;
        private int _textsLanguageID = int.MinValue;

        private Dictionary<string, Image> _images;
        private int _imagesSchemaID = int.MinValue;
        private int _imagesLanguageID = int.MinValue;

        /// <summary>
        /// Creates the module of a ShopManager for a request (null outside a request).
        /// </summary>
        public LayoutModule(InShopModuleInfrastructure infrastructure, HttpRequest request)
        {
            _shopManager = (ShopManagerClass)infrastructure.BaseShopManager;
            _businessCore = infrastructure.BusinessCore;
            _request = request;
        }

        /// <summary>
        /// Creates the module over a ShopManager, outside of page processing.
        /// </summary>
        public LayoutModule(LogObject logObject, ShopManagerClass shopManager)
        {
            _shopManager = shopManager;
            _businessCore = shopManager.BusinessCore;
            _request = null;
        }

        private LayoutData Data
        {
            get { return LayoutData.Get(_businessCore); }
        }

        #region Profiles

        /// <summary>
        /// The profile for the request: the one of its domain, else the profile of the session,
        /// else the default profile. On the first request of a visit to a domain with start
        /// conditions, they are handed to ShopManager.ProcessPreAction through the page cache
        /// ("STARTCONDITIONS").
        /// </summary>
        public Profile GetProfile(HttpRequest request)
        {
            LayoutData data = Data;
            string host = getHost(request);
            Profile profile = null;

            int idProfile;
            if (host != null && data.Domains.TryGetValue(host, out idProfile))
                profile = data.FindProfile(idProfile);
            if (profile == null && _shopManager.ActualProfileID > 0)
                profile = data.FindProfile(_shopManager.ActualProfileID);
            if (profile == null)
                profile = data.DefaultProfile;
            if (profile == null)
                throw new EdbItmNotExists("The shop has no profile.");

            if (host != null)
                handOverStartConditions(host);

            return new Profile(_businessCore, profile);
        }

        /// <summary>
        /// The profile with the given ID; the default profile when there is no such profile.
        /// </summary>
        public Profile GetProfile(int IDProfile)
        {
            LayoutData data = Data;
            Profile profile = IDProfile > 0 ? data.FindProfile(IDProfile) : null;
            if (profile == null)
                profile = data.DefaultProfile;
            if (profile == null)
                throw new EdbItmNotExists("The shop has no profile.");
            return new Profile(_businessCore, profile);
        }

        /// <summary>
        /// The category a visit of the profile starts in: the profile's default category, else
        /// the root of the catalogue.
        /// </summary>
        public Level GetDefaultLevel(Profile profile)
        {
            if (profile != null && profile.IDDefaultLevel.HasValue && profile.IDDefaultLevel.Value > 0)
            {
                Level level = _businessCore.GetLevel(profile.IDDefaultLevel.Value, false);
                if (level != null)
                    return level;
            }
            return _businessCore.GetLevelRoot();
        }

        private void handOverStartConditions(string host)
        {
            InShopModuleParametersTable conditions = GetStartupConditionByDomain(host);
            if (conditions == null)
                return;
            string key = StartConditionsSessionKey + host;
            if (_shopManager.LoadDataFromSession(key) == null)
            {
                _shopManager.SaveDataToPageCache("STARTCONDITIONS", conditions);
                _shopManager.SaveDataToSession(key, true);
            }
        }

        #endregion

        #region Start conditions

        /// <summary>
        /// The start conditions of a new visit on the domain, or null when it has none.
        /// </summary>
        public InShopModuleParametersTable GetStartupConditionByDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain))
                return null;
            List<KeyValuePair<string, string>> list;
            if (!Data.StartupConditions.TryGetValue(domain.Trim(), out list) || list.Count == 0)
                return null;
            InShopModuleParametersTable table = new InShopModuleParametersTable();
            foreach (KeyValuePair<string, string> condition in list)
                table[condition.Key] = condition.Value;
            return table;
        }

        #endregion

        #region Skins and template sets

        /// <summary>
        /// The skin with the given ID, or null when there is none; for an ID of zero or less the
        /// skin of the active profile.
        /// </summary>
        public Skin GetSkin(int IDSkin)
        {
            if (IDSkin <= 0)
                return GetSkin(_businessCore.ActiveProfile);
            return Data.FindSkin(IDSkin);
        }

        /// <summary>
        /// The skin with the given text key, or null when there is none.
        /// </summary>
        public Skin GetSkin(string skinUID)
        {
            return Data.FindSkin(skinUID);
        }

        /// <summary>
        /// The skin of the profile: its default skin, else its first skin, else the first skin
        /// of the default template set (throws EdbItmNotExists when the shop has no skin).
        /// </summary>
        public Skin GetSkin(Profile profile)
        {
            if (profile != null && profile.AllSkinUsageConditions.Count > 0)
            {
                foreach (SkinUsageCondition condition in profile.AllSkinUsageConditions)
                {
                    if (condition.IsDefault)
                        return condition.Skin;
                }
                return profile.AllSkinUsageConditions[0].Skin;
            }

            LayoutData data = Data;
            int defaultSet = DefaultTemplateSetID;
            Skin skin = data.Skins.Find(s => s.IDTemplateSet == defaultSet);
            if (skin == null && data.Skins.Count > 0)
                skin = data.Skins[0];
            if (skin == null)
                throw new EdbItmNotExists("The shop has no skin.");
            return skin;
        }

        /// <summary>
        /// ID of the shop's default template set (0 when none is marked).
        /// </summary>
        public int DefaultTemplateSetID
        {
            get
            {
                TemplateSet set = Data.TemplateSets.Find(t => t.IsDefault);
                return set != null ? set.IDTemplateSet : 0;
            }
        }

        /// <summary>
        /// The last version of the template set (empty when it has no versions).
        /// </summary>
        public string GetLastTemplateSetVersion(TemplateSet templateSet)
        {
            return templateSet != null ? templateSet.LastVersion : string.Empty;
        }

        /// <summary>
        /// The template set version named by the custom layout setting (section "CustomLayout",
        /// value "TemplateSetVersion"): a version, "-" for no version, or empty when not set.
        /// </summary>
        public string GetCurrentTemplateSetVersionByCustomLayout()
        {
            object value = GetConfigValue("CustomLayout", "TemplateSetVersion");
            return value != null ? value.ToString().Trim() : string.Empty;
        }

        #endregion

        #region Layouts

        /// <summary>
        /// The code identifying the layout that <see cref="GetLayoutInfo"/> builds for the action
        /// result and skin (the key of the cached layout).
        /// </summary>
        public string getLayoutInfoCode(InShopModuleActionProcessorResult actionResult, int IDSkin)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(IDSkin.ToString(CultureInfo.InvariantCulture));
            if (actionResult != null)
            {
                sb.Append(actionResult.PageIdentifier);
                sb.Append(actionResult.LayoutIncluded);
                if (actionResult.TemplatesPath != null)
                {
                    List<string> entries = new List<string>();
                    foreach (DictionaryEntry entry in actionResult.TemplatesPath)
                        entries.Add(Convert.ToString(entry.Key).ToLowerInvariant() + "=" + Convert.ToString(entry.Value));
                    entries.Sort(StringComparer.Ordinal);
                    sb.Append('|').Append(string.Join("|", entries.ToArray()));
                }
            }
            sb.Append('|').Append(_shopManager.ActualTemplateSetVariant).Append('|').Append(_shopManager.ActualTemplateSetVersion);
            if (_shopManager.IsDevelopMode)
                sb.Append("#devmode");
            return sb.ToString();
        }

        /// <summary>
        /// The layout of the action result's page identifier in the template set of the actual
        /// skin (the rows of the page identifier, else those of "default"), with the action's own
        /// templates over them and the schema's style sheets; null when the template set has no
        /// layout for it. Sets the skin as the active skin and stores the layout in the cache.
        /// </summary>
        public LayoutInfo GetLayoutInfo(InShopModuleActionProcessorResult actionResult, HttpRequest request)
        {
            int idSkin = _shopManager.ActualSkinID;
            Skin skin = GetSkin(idSkin) ?? GetSkin(_businessCore.ActiveProfile);
            _businessCore.ActiveSkin = skin;

            LayoutData data = Data;
            TemplateSet templateSet = skin.TemplateSet;
            List<LayoutData.LayoutRow> rows = data.FindLayouts(templateSet.IDTemplateSet, actionResult.PageIdentifier);
            if (rows.Count == 0)
                rows = data.FindLayouts(templateSet.IDTemplateSet, DefaultPageIdentifier);
            if (rows.Count == 0)
                return null;

            LayoutInfo layoutInfo = new LayoutInfo();
            foreach (LayoutData.LayoutRow row in rows)
                layoutInfo.UpdateTemplateByUsageType(row.Position, resolveTemplate(row.Template, row.Position, templateSet));

            if (actionResult.TemplatesPath != null)
            {
                foreach (DictionaryEntry entry in actionResult.TemplatesPath)
                {
                    string key = Convert.ToString(entry.Key);
                    string value = Convert.ToString(entry.Value) ?? string.Empty;
                    if (string.Equals(key, "MAINBAR_ORIG", StringComparison.OrdinalIgnoreCase))
                    {
                        layoutInfo.UpdateTemplateByUsageType("MAINBAR_ORIG", value);
                        continue;
                    }
                    layoutInfo.UpdateTemplateByUsageType(key, resolveTemplate(value, key, templateSet));
                    if (string.Equals(key, "mainbar", StringComparison.OrdinalIgnoreCase) && layoutInfo.TemplatesPath["MAINBAR_ORIG"] == null)
                        layoutInfo.UpdateTemplateByUsageType("MAINBAR_ORIG", value);
                }
            }

            assignSchema(layoutInfo, skin);
            layoutInfo.LayoutIncluded = actionResult.LayoutIncluded;

            // the same key ShopManager.GetLayoutInfo reads the cached layout with
            saveLayoutInfoToCache(layoutInfo, getLayoutInfoCode(actionResult, idSkin));
            return layoutInfo;
        }

        /// <summary>
        /// A layout with the style sheets of the active skin's schema and no templates.
        /// </summary>
        public LayoutInfo GetLayoutInfoWithoutTemplates()
        {
            LayoutInfo layoutInfo = new LayoutInfo();
            Skin skin = _businessCore.ActiveSkin;
            if (skin == null)
            {
                skin = GetSkin(_shopManager.ActualSkinID);
                _businessCore.ActiveSkin = skin;
            }
            if (skin != null)
                assignSchema(layoutInfo, skin);
            return layoutInfo;
        }

        private static void assignSchema(LayoutInfo layoutInfo, Skin skin)
        {
            layoutInfo.SchemaPath = skin.Schema.CssPath;
            if (skin.Schema.OriginalSchema != null)
                layoutInfo.OriginalSchemaPath = skin.Schema.OriginalSchema.CssPath;
        }

        private string resolveTemplate(string template, string position, TemplateSet templateSet)
        {
            if (string.IsNullOrEmpty(template))
                return string.Empty;
            // a template given with its path is used as it is
            if (!string.Equals(template, Path.GetFileName(template), StringComparison.Ordinal))
                return template;

            TemplatePosition templatePosition;
            if (!Enum.TryParse(position, true, out templatePosition))
                templatePosition = TemplatePosition.MAINBAR;

            return _shopManager.GetTemplatePath(template, templatePosition, templateSet.Directory,
                _shopManager.ActualTemplateSetVariant, _shopManager.ActualTemplateSetVersion);
        }

        private void saveLayoutInfoToCache(LayoutInfo layoutInfo, string code)
        {
            if (_businessCore.UserSession == null || _businessCore.ActiveLanguage == null)
                return;
            _shopManager.SaveDataToCache(code.GetHashCode(), layoutInfo, _businessCore.UserSession.IDSession, _businessCore.ActiveLanguage.IDLanguage);
        }

        /// <summary>
        /// The virtual path of a template file of the template set. A path starting with "~" or
        /// "/" is returned as it is. A file name is looked up, in this order, among the
        /// precompiled copies (when precompiled and wrapping are on and not in develop mode), in
        /// the variant folder, in the user folder and in the folder of the template set (with its
        /// version), then in the unversioned folder and in ~/layout/pages; the first existing file
        /// wins, else the path in the folder of the template set is returned.
        /// </summary>
        public string GetTemplatePath(string TemplatePath, TemplatePosition TemplatePosition, string TemplateSetDirectory,
            string TemplateSetVariant, string TemplateSetVersion, bool precompiled, bool wrapping, bool IsDevelopMode)
        {
            if (string.IsNullOrEmpty(TemplatePath))
                return TemplatePath;
            string path = TemplatePath.Replace('\\', '/');
            if (path.StartsWith("~") || path.StartsWith("/"))
                return path;

            string directory = (TemplateSetDirectory ?? string.Empty).Replace('\\', '/').Trim('/');
            if (directory.Length == 0)
                directory = DefaultTemplateSetDirectory;
            string setRoot = TemplatesRoot + "/" + directory;
            string setBase = string.IsNullOrEmpty(TemplateSetVersion) ? setRoot : setRoot + "/" + TemplateSetVersion.Trim('/');

            List<string> candidates = new List<string>();
            if (precompiled && wrapping && !IsDevelopMode)
                candidates.Add(setBase + "/precompiled/" + path);
            if (!string.IsNullOrEmpty(TemplateSetVariant))
                candidates.Add(setBase + "/variants/" + TemplateSetVariant.Trim('/') + "/" + path);
            candidates.Add(setBase + "/user/" + path);
            candidates.Add(setBase + "/" + path);
            if (setBase != setRoot)
                candidates.Add(setRoot + "/" + path);
            if (TemplatePosition != TemplatePosition.Layout)
                candidates.Add(PagesRoot + "/" + path);

            foreach (string candidate in candidates)
            {
                if (virtualFileExists(candidate))
                    return candidate;
            }
            return setBase + "/" + path;
        }

        private string DefaultTemplateSetDirectory
        {
            get
            {
                int id = DefaultTemplateSetID;
                TemplateSet set = Data.FindTemplateSet(id);
                return set != null ? set.Directory : "default";
            }
        }

        private static bool virtualFileExists(string virtualPath)
        {
            string physical = mapPath(virtualPath);
            return physical != null && File.Exists(physical);
        }

        private static string mapPath(string virtualPath)
        {
            if (HostingEnvironment.IsHosted)
                return HostingEnvironment.MapPath(virtualPath);
            string root = HttpRuntime.AppDomainAppPath;
            if (string.IsNullOrEmpty(root))
                root = AppDomain.CurrentDomain.BaseDirectory;
            string relative = virtualPath.TrimStart('~').TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(root, relative);
        }

        /// <summary>
        /// The virtual path under which the template is loaded (ShopManager.GetPhysTemplatePath):
        /// its nonce-rewritten copy beside it while the shop serves that copy, else the template
        /// itself. A template changed on disk since it was looked up drops the shop's template path
        /// cache; a copy that has gone is reported and the template itself is loaded.
        /// </summary>
        public string GetLoadTemplatePath(string templatePath)
        {
            bool exists;
            DateTime lastModified;
            string physPath = _shopManager.GetPhysTemplatePath(templatePath, out exists, out lastModified);
            if (exists && File.GetLastWriteTimeUtc(mapPath(templatePath)) != lastModified)
            {
                _shopManager.ClearTemplatePathCache();
                physPath = _shopManager.GetPhysTemplatePath(templatePath, out exists, out lastModified);
            }
            if (!exists || physPath != _shopManager.GetProcessedPhysicalPath(physPath))
                return templatePath;
            if (!File.Exists(physPath))
            {
                _shopManager.ReportProcessedPhysTemplatePathMissing(templatePath);
                return templatePath;
            }
            return ShopManagerClass.GetProcessedFullFileName(templatePath);
        }

        /// <summary>
        /// A stored template of the template set (dbo.LAY_Template) by page identifier and usage
        /// type (throws EdbItmNotExists when there is none).
        /// </summary>
        public object GetTemplate(int IDTemplateSet, string PageIdentifierName, string TemplateUsageTypeName)
        {
            LayoutData.TemplateRow row = Data.Templates.Find(t => t.IDTemplateSet == IDTemplateSet
                && string.Equals(t.PageIdentifier, PageIdentifierName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(t.UsageType, TemplateUsageTypeName, StringComparison.OrdinalIgnoreCase));
            if (row == null)
                throw new EdbItmNotExists("Template " + PageIdentifierName + "/" + TemplateUsageTypeName + " of template set " + IDTemplateSet + " does not exist.");
            return row.Template;
        }

        #endregion

        #region Configuration sections

        /// <summary>
        /// The configuration section with the given name (throws EdbItmNotExists when there is
        /// none).
        /// </summary>
        public Tag GetTag(string config)
        {
            Tag tag = findTag(config);
            if (tag == null)
                throw new EdbItmNotExists("Configuration section '" + config + "' does not exist.");
            return tag;
        }

        private Tag findTag(string config)
        {
            if (string.IsNullOrEmpty(config))
                return null;
            Tag tag;
            return Data.Tags.TryGetValue(config.Trim(), out tag) ? tag : null;
        }

        /// <summary>
        /// The typed value of the section, or null when the section or the value is missing.
        /// </summary>
        public object GetConfigValue(string config, string property)
        {
            return GetConfigValue(findTag(config), property);
        }

        /// <summary>
        /// The typed value of the section, or the default value when it is missing.
        /// </summary>
        public object GetConfigValue(string config, string property, object DefaultValue)
        {
            object value = GetConfigValue(config, property);
            return value ?? DefaultValue;
        }

        /// <summary>
        /// The typed value of the section, or null when it is missing.
        /// </summary>
        public object GetConfigValue(Tag config, string property)
        {
            if (config == null)
                return null;
            TagProperties tagProperty = config.GetTagProperty(property, true);
            return tagProperty != null ? tagProperty.GetTagPropertyValue() : null;
        }

        /// <summary>
        /// The value from the first of the sections (sections or their names) that has it.
        /// </summary>
        public object GetConfigValue(List<object> configs, string property)
        {
            return GetConfigValue(configs, property, null);
        }

        /// <summary>
        /// The value from the first of the sections (sections or their names) that has it with
        /// a text other than IgnoreValue (any case).
        /// </summary>
        public object GetConfigValue(List<object> configs, string property, string IgnoreValue)
        {
            if (configs == null)
                return null;
            foreach (object config in configs)
            {
                Tag tag = config as Tag ?? findTag(config as string);
                object value = GetConfigValue(tag, property);
                if (value == null)
                    continue;
                if (IgnoreValue != null && string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), IgnoreValue, StringComparison.OrdinalIgnoreCase))
                    continue;
                return value;
            }
            return null;
        }

        #endregion

        #region Texts

        /// <summary>
        /// Stores the texts of the profile in the language to the cache (for all users).
        /// </summary>
        public void SaveTextsToCache(Profile profile, Language language)
        {
            SaveTextsToCache(profile, language, 0);
        }

        /// <summary>
        /// Stores the texts of the profile in the language to the cache under the user ID
        /// (0 = shared) and makes them the texts of this module.
        /// </summary>
        public void SaveTextsToCache(Profile profile, Language language, int IDUser)
        {
            int idProfile = profile != null ? profile.IDProfile : 0;
            int idLanguage = language != null ? language.IDLanguage : 0;
            Dictionary<string, string> texts = buildTexts(idProfile, idLanguage);
            _texts = texts;
            _textsProfileID = idProfile;
            _textsLanguageID = idLanguage;
            _shopManager.SaveDataToCache(textsKey(idProfile, idLanguage), texts, IDUser, idLanguage);
        }

        /// <summary>
        /// The text with the given ID in the active language of the active profile (empty when
        /// there is none).
        /// </summary>
        public string GetTextValue(string textID)
        {
            if (string.IsNullOrEmpty(textID))
                return string.Empty;
            int idProfile = _businessCore.ActiveProfile != null ? _businessCore.ActiveProfile.IDProfile : 0;
            int idLanguage = _businessCore.ActiveLanguage != null ? _businessCore.ActiveLanguage.IDLanguage : 0;
            if (_texts == null || _textsProfileID != idProfile || _textsLanguageID != idLanguage)
            {
                Dictionary<string, string> texts = _shopManager.LoadDataFromCache(typeof(Dictionary<string, string>), textsKey(idProfile, idLanguage), 0, idLanguage) as Dictionary<string, string>;
                if (texts == null)
                {
                    texts = buildTexts(idProfile, idLanguage);
                    _shopManager.SaveDataToCache(textsKey(idProfile, idLanguage), texts, 0, idLanguage);
                }
                _texts = texts;
                _textsProfileID = idProfile;
                _textsLanguageID = idLanguage;
            }
            string value;
            return _texts.TryGetValue(textID, out value) ? value : string.Empty;
        }

        private Dictionary<string, string> buildTexts(int idProfile, int idLanguage)
        {
            // rank: profile + language 3, language 2, profile 1, neither 0; the best row wins
            Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> ranks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (LayoutData.TextRow row in Data.Texts)
            {
                if (row.IDLanguage.HasValue && row.IDLanguage.Value != idLanguage)
                    continue;
                if (row.IDProfile.HasValue && row.IDProfile.Value != idProfile)
                    continue;
                int rank = (row.IDLanguage.HasValue ? 2 : 0) + (row.IDProfile.HasValue ? 1 : 0);
                int current;
                if (!ranks.TryGetValue(row.TextID, out current) || rank > current)
                {
                    ranks[row.TextID] = rank;
                    texts[row.TextID] = row.Value;
                }
            }
            return texts;
        }

        private static int textsKey(int idProfile, int idLanguage)
        {
            return ("LayoutModule.Texts|" + idProfile + "|" + idLanguage).GetHashCode();
        }

        #endregion

        #region Images

        /// <summary>
        /// Stores the images of the schema (with those of its original schema where it has none
        /// of its own) in the language to the cache and makes them the images of this module.
        /// </summary>
        public void SaveImagesToCache(Schema schema, Language language)
        {
            if (schema == null)
                return;
            int idLanguage = language != null ? language.IDLanguage : 0;
            Dictionary<string, Image> images = buildImages(schema, idLanguage);
            _images = images;
            _imagesSchemaID = schema.IDSchema;
            _imagesLanguageID = idLanguage;
            _shopManager.SaveDataToCache(imagesKey(schema.IDSchema, idLanguage), images, 0, idLanguage);
        }

        /// <summary>
        /// The image with the external ID in the schema of the active skin and the active
        /// language, or null when there is none.
        /// </summary>
        public Image GetImage(string ExternalID)
        {
            if (string.IsNullOrEmpty(ExternalID))
                return null;
            Skin skin = _businessCore.ActiveSkin;
            if (skin == null)
                return null;
            int idLanguage = _businessCore.ActiveLanguage != null ? _businessCore.ActiveLanguage.IDLanguage : 0;
            if (_images == null || _imagesSchemaID != skin.Schema.IDSchema || _imagesLanguageID != idLanguage)
            {
                Dictionary<string, Image> images = _shopManager.LoadDataFromCache(typeof(Dictionary<string, Image>), imagesKey(skin.Schema.IDSchema, idLanguage), 0, idLanguage) as Dictionary<string, Image>;
                if (images == null)
                    SaveImagesToCache(skin.Schema, _businessCore.ActiveLanguage);
                else
                {
                    _images = images;
                    _imagesSchemaID = skin.Schema.IDSchema;
                    _imagesLanguageID = idLanguage;
                }
            }
            Image image;
            return _images != null && _images.TryGetValue(ExternalID, out image) ? image : null;
        }

        private Dictionary<string, Image> buildImages(Schema schema, int idLanguage)
        {
            Dictionary<string, Image> images = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
            // the original schemata first, so the own images of a derived schema win
            List<Schema> chain = new List<Schema>();
            for (Schema s = schema; s != null; s = s.OriginalSchema)
                chain.Insert(0, s);
            foreach (Schema s in chain)
            {
                foreach (bool languageRows in new bool[] { false, true })
                {
                    foreach (Image image in Data.Images)
                    {
                        if (image.IDSchema != s.IDSchema || image.IDLanguage.HasValue != languageRows)
                            continue;
                        if (languageRows && image.IDLanguage.Value != idLanguage)
                            continue;
                        images[image.ExternalID] = image;
                    }
                }
            }
            return images;
        }

        private static int imagesKey(int idSchema, int idLanguage)
        {
            return ("LayoutModule.Images|" + idSchema + "|" + idLanguage).GetHashCode();
        }

        #endregion

        #region Helpers

        private string getHost(HttpRequest request)
        {
            HttpRequest r = request ?? _request;
            if (r == null)
                return null;
            return r.Url.Host.ToLowerInvariant();
        }

        #endregion
    }
}
