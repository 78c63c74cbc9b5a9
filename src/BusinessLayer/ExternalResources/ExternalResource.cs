/*
 * Stores the external scripts, styles, fonts, images, videos and frames that pages use, in
 * dbo.ExternalResource, and each use by a page path, in dbo.ExternalResourceUsage.
 * ExternalResourceCollection reads every resource row once, indexes them by resource type, URL
 * type and URL and also by ID, and keeps new resources in memory. AddTemplateUsage looks a
 * resource up there, creates it together with its path and domain parents when it is absent, then
 * reuses or adds a usage in an ExternalResourceUsageCollection. When a usage is inserted, a
 * resource still marked IsInserted is saved first, and that save first saves a parent still marked
 * IsInserted, so each ID exists before a row refers to it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// An external resource pages load (dbo.ExternalResource): a URL, a path or a whole domain,
    /// of one resource type, allowed or not for the Content-Security-Policy. A URL's parent is
    /// its path, a path's parent its domain.
    /// </summary>
    public class ExternalResource : BaseBusinessObject
    {
        /// <summary>
        /// Stored as int in intResourceType and part of the collection's lookup key, so the same
        /// URL used as a script and as a style gives two separate resources.
        /// </summary>
        public enum EnumResourceType
        {
            Script = 0,
            Style = 1,
            StyleAttributeDirective = 2,
            Font = 3,
            Image = 4,
            Video = 5,
            Frame = 6
        }

        /// <summary>
        /// What the URL of the resource stands for.
        /// </summary>
        public enum EnumUrlType
        {
            /// <summary>Not known yet: worked out from the URL when the resource is added.</summary>
            NotEvaluated = 0,
            /// <summary>One file.</summary>
            Url = 1,
            /// <summary>A folder ("http://host/dir/").</summary>
            Path = 2,
            /// <summary>A host or a domain pattern ("http://host", "http://*.domain").</summary>
            Domain = 3
        }

        /// <summary>
        /// Kind of page that uses a resource.
        /// </summary>
        public enum EnumUsageType
        {
            /// <summary>
            /// Stored as int in intResourceUsageType; addUsage treats two usages as the same only
            /// when this value, the path and the resource all match.
            /// </summary>
            Template = 0,
            UserTemplate = 1,
            FrontPage = 2
        }

        /// <summary>
        /// New resources start at NotEvaluated; Allowance is the one writable field, and UpdateInDB
        /// writes it back together with the parent ID.
        /// </summary>
        public enum EnumAllowance
        {
            NotEvaluated = 0,
            Allowed = 1,
            Denied = 2
        }

        /// <summary>
        /// Shared by Load and by the collection's bulk read; its column names must match the reads
        /// in the record constructor.
        /// </summary>
        internal const string SelectSql = "SELECT intIDExternalResource, strUrl, intResourceType, intUrlType, intAllowance, intIDParentResource, bitAutoAdded FROM dbo.ExternalResource";

        /// <summary>
        /// Set by the setter, or by the first read of ParentResource for a loaded record, which
        /// looks it up through _idParent.
        /// </summary>
        private ExternalResource _parent;
        private int _idParent;
        /// <summary>
        /// False only for records read from the database, so their parent is looked up once,
        /// lazily, on first use.
        /// </summary>
        private bool _parentResolved;
        /// <summary>
        /// The collection that loaded this record, searched for the parent before the database;
        /// null for records read by Load.
        /// </summary>
        private ExternalResourceCollection _owner;

        /// <summary>
        /// A new resource (saved with the first usage that refers to it).
        /// </summary>
        public ExternalResource(BusinessCore businessCore, string url, EnumResourceType resourceType, EnumUrlType urlType, bool autoAdded) : base(businessCore)
        {
            Url = url;
            ResourceType = resourceType;
            UrlType = urlType == EnumUrlType.NotEvaluated ? EvaluateUrlType(url) : urlType;
            AutoAdded = autoAdded;
            Allowance = EnumAllowance.NotEvaluated;
            // A new resource has no stored parent ID to look up, so ParentResource stays null
            // until the setter assigns one.
            _parentResolved = true;
        }

        internal ExternalResource(BusinessCore businessCore, IDataRecord r, ExternalResourceCollection owner) : base(businessCore)
        {
            IDExternalResource = ReadInt(r, "intIDExternalResource");
            Url = ReadString(r, "strUrl");
            ResourceType = (EnumResourceType)ReadInt(r, "intResourceType");
            UrlType = (EnumUrlType)ReadInt(r, "intUrlType");
            Allowance = (EnumAllowance)ReadInt(r, "intAllowance");
            // Kept as a bare ID; the parent object is only found when ParentResource is first
            // read, and an ID of 0 means no parent.
            _idParent = ReadInt(r, "intIDParentResource");
            AutoAdded = ReadBool(r, "bitAutoAdded");
            _owner = owner;
            MarkAsLoaded();
        }

        /// <summary>
        /// 0 until InsertIntoDB stores the identity returned by the database.
        /// </summary>
        public override int PrimaryKey
        {
            get { return IDExternalResource; }
        }

        public int IDExternalResource { get; private set; }

        public string Url { get; private set; }

        public EnumResourceType ResourceType { get; private set; }

        public EnumUrlType UrlType { get; private set; }

        public EnumAllowance Allowance { get; set; }

        /// <summary>
        /// Added by the template analysis (not by the administrator).
        /// </summary>
        public bool AutoAdded { get; private set; }

        /// <summary>
        /// The resource one level up (URL → path → domain); null at the top.
        /// </summary>
        public ExternalResource ParentResource
        {
            get
            {
                if (!_parentResolved)
                {
                    // Set before the lookup, so a parent that cannot be found stays null and is
                    // not looked up again on every read.
                    _parentResolved = true;
                    if (_idParent > 0)
                    {
                        // Asking the owning collection first returns the same instance the
                        // collection holds; the database fallback below yields a separate instance
                        // that the collection does not know.
                        if (_owner != null)
                            _parent = _owner.FindByID(_idParent);
                        if (_parent == null)
                            _parent = Load(Core, _idParent);
                    }
                }
                return _parent;
            }
            set
            {
                _parent = value;
                _parentResolved = true;
                // The ID follows the parent object, and is 0 while the parent is unsaved;
                // InsertIntoDB and UpdateInDB recompute it after saving the parent.
                _idParent = value != null ? value.IDExternalResource : 0;
            }
        }

        /// <summary>
        /// The domain resource above this one (itself for a domain); null when there is none.
        /// </summary>
        public ExternalResource Domain
        {
            get
            {
                ExternalResource r = this;
                // Caps the walk at ten ParentResource steps, so a parent chain that loops back on
                // itself ends with null instead of running forever. A URL reaches its domain in
                // two steps: URL, then path, then domain.
                int guard = 0;
                while (r != null && r.UrlType != EnumUrlType.Domain && guard++ < 10)
                    r = r.ParentResource;
                return r != null && r.UrlType == EnumUrlType.Domain ? r : null;
            }
        }

        /// <summary>
        /// URL type by the form of the URL: no path = domain, a path ending with "/" = path,
        /// anything else (also data:, blob: ...) = one URL.
        /// </summary>
        public static EnumUrlType EvaluateUrlType(string url)
        {
            Uri uri;
            // Anything that is not an absolute http or https URL, such as a data: URI, counts as a
            // single URL.
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                return EnumUrlType.Url;
            if (url.IndexOf("://*.", StringComparison.Ordinal) >= 0)
                return EnumUrlType.Domain;
            string path = uri.AbsolutePath;
            if (string.IsNullOrEmpty(path) || path == "/")
                return url.EndsWith("/") && !url.EndsWith("://" + uri.Authority + "/") ? EnumUrlType.Path : EnumUrlType.Domain;
            return path.EndsWith("/") ? EnumUrlType.Path : EnumUrlType.Url;
        }

        /// <summary>
        /// Reads one row by ID into a new instance that has no owning collection; returns null when
        /// the row does not exist.
        /// </summary>
        internal static ExternalResource Load(BusinessCore businessCore, int id)
        {
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text, SelectSql + " WHERE intIDExternalResource = @id", new SqlParameter("@id", id)))
            {
                return r.Read() ? new ExternalResource(businessCore, r, null) : null;
            }
        }

        /// <summary>
        /// Saves the parent chain first, so a new resource points at its saved parent.
        /// </summary>
        protected override void InsertIntoDB(DBEngine db)
        {
            // The parent is saved first while it is still new, so the next line picks up its new
            // identity instead of 0.
            ExternalResource parent = ParentResource;
            if (parent != null && parent.IsInserted)
                parent.Save();
            _idParent = parent != null ? parent.IDExternalResource : 0;

            // SCOPE_IDENTITY returns the identity of this insert; @parent is written as NULL when
            // there is no parent.
            IDExternalResource = Convert.ToInt32(db.ExecuteScalar(CommandType.Text,
                "INSERT INTO dbo.ExternalResource (strUrl, intResourceType, intUrlType, intAllowance, intIDParentResource, bitAutoAdded, datCreatedOn) VALUES (@url, @rtype, @utype, @allow, @parent, @auto, GetDate()); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                new SqlParameter("@url", Url ?? string.Empty),
                new SqlParameter("@rtype", (int)ResourceType),
                new SqlParameter("@utype", (int)UrlType),
                new SqlParameter("@allow", (int)Allowance),
                new SqlParameter("@parent", _idParent > 0 ? (object)_idParent : DBNull.Value),
                new SqlParameter("@auto", AutoAdded)));
        }

        /// <summary>
        /// Only the allowance and the parent link are updated; the URL and both types cannot change
        /// once the row exists.
        /// </summary>
        protected override void UpdateInDB(DBEngine db)
        {
            ExternalResource parent = ParentResource;
            if (parent != null && parent.IsInserted)
                parent.Save();
            _idParent = parent != null ? parent.IDExternalResource : 0;

            db.ExecuteNonQuery(CommandType.Text,
                "UPDATE dbo.ExternalResource SET intAllowance = @allow, intIDParentResource = @parent WHERE intIDExternalResource = @id",
                new SqlParameter("@allow", (int)Allowance),
                new SqlParameter("@parent", _idParent > 0 ? (object)_idParent : DBNull.Value),
                new SqlParameter("@id", IDExternalResource));
        }

        protected override void DeleteFromDB(DBEngine db)
        {
            // The usage rows that refer to this resource's ID are deleted before the resource row
            // itself.
            db.ExecuteNonQuery(CommandType.Text, "DELETE FROM dbo.ExternalResourceUsage WHERE intIDExternalResource = @id", new SqlParameter("@id", IDExternalResource));
            db.ExecuteNonQuery(CommandType.Text, "DELETE FROM dbo.ExternalResource WHERE intIDExternalResource = @id", new SqlParameter("@id", IDExternalResource));
        }

        public override string ToString()
        {
            return ResourceType + " " + UrlType + " " + Url;
        }
    }

    /// <summary>
    /// All external resources of the shop, read at once; new ones are added in memory and saved
    /// with the usages that refer to them.
    /// </summary>
    public class ExternalResourceCollection
    {
        private readonly BusinessCore _businessCore;
        private readonly List<ExternalResource> _items = new List<ExternalResource>();
        private readonly Dictionary<string, ExternalResource> _byKey = new Dictionary<string, ExternalResource>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds only resources that had an ID when they were added, which means only rows read
        /// from the database.
        /// </summary>
        private readonly Dictionary<int, ExternalResource> _byID = new Dictionary<int, ExternalResource>();
        private bool _loaded;

        public ExternalResourceCollection(BusinessCore businessCore)
        {
            _businessCore = businessCore;
        }

        private static string key(string url, ExternalResource.EnumResourceType resourceType, ExternalResource.EnumUrlType urlType)
        {
            return (int)resourceType + "|" + (int)urlType + "|" + url;
        }

        private void ensureLoaded()
        {
            if (_loaded)
                return;
            // Set before the read, so the rows are read only once, on the first lookup or Add.
            _loaded = true;
            using (SqlDataReader r = _businessCore.DBEngineMod.ExecuteReader(CommandType.Text, ExternalResource.SelectSql + " ORDER BY intIDExternalResource"))
            {
                while (r.Read())
                    addLoaded(new ExternalResource(_businessCore, r, this));
            }
        }

        /// <summary>
        /// Shares the _loaded flag with ensureLoaded, so whichever of the two runs first reads the
        /// rows.
        /// </summary>
        private async Task ensureLoadedAsync()
        {
            if (_loaded)
                return;
            _loaded = true;
            using (SqlDataReader r = await _businessCore.DBEngineMod.ExecuteReaderAsync(CommandType.Text, ExternalResource.SelectSql + " ORDER BY intIDExternalResource"))
            {
                while (await r.ReadAsync())
                    addLoaded(new ExternalResource(_businessCore, r, this));
            }
        }

        private void addLoaded(ExternalResource item)
        {
            _items.Add(item);
            // A later item with the same key replaces the earlier one in the key index, while both
            // stay in _items.
            _byKey[key(item.Url, item.ResourceType, item.UrlType)] = item;
            if (item.IDExternalResource > 0)
                _byID[item.IDExternalResource] = item;
        }

        public void Add(ExternalResource item)
        {
            // Loading first puts the database rows in place before the new item, so a later load
            // cannot overwrite the new item's key.
            ensureLoaded();
            addLoaded(item);
        }

        /// <summary>
        /// Does not trigger loading; ParentResource calls it only for records that this collection
        /// has already loaded.
        /// </summary>
        internal ExternalResource FindByID(int id)
        {
            ExternalResource r;
            return _byID.TryGetValue(id, out r) ? r : null;
        }

        /// <summary>
        /// The resource with the URL, resource type and URL type; null when there is none.
        /// </summary>
        public ExternalResource FindItem(string url, ExternalResource.EnumResourceType resourceType, ExternalResource.EnumUrlType urlType)
        {
            ensureLoaded();
            ExternalResource r;
            // Matches the exact key, so the caller must pass an evaluated URL type; NotEvaluated
            // never matches a stored resource.
            return _byKey.TryGetValue(key(url, resourceType, urlType), out r) ? r : null;
        }

        public async Task<ExternalResource> FindItemAsync(string url, ExternalResource.EnumResourceType resourceType, ExternalResource.EnumUrlType urlType)
        {
            await ensureLoadedAsync();
            ExternalResource r;
            return _byKey.TryGetValue(key(url, resourceType, urlType), out r) ? r : null;
        }
    }

    /// <summary>
    /// One use of an external resource by a page or template (dbo.ExternalResourceUsage).
    /// </summary>
    public class ExternalResourceUsage : BaseBusinessObject
    {
        internal const string SelectSql = "SELECT intIDExternalResourceUsage, intIDExternalResource, strPagePath, intResourceUsageType, strSourceData FROM dbo.ExternalResourceUsage";

        /// <summary>
        /// _resource is set for new usages, and _idResource for loaded ones until the
        /// ExternalResource getter resolves it.
        /// </summary>
        private ExternalResource _resource;
        private int _idResource;

        internal ExternalResourceUsage(BusinessCore businessCore, ExternalResource resource, string path, ExternalResource.EnumUsageType usageType, string sourceData) : base(businessCore)
        {
            _resource = resource;
            Path = path;
            UsageType = usageType;
            SourceData = sourceData;
        }

        internal ExternalResourceUsage(BusinessCore businessCore, IDataRecord r) : base(businessCore)
        {
            IDExternalResourceUsage = ReadInt(r, "intIDExternalResourceUsage");
            _idResource = ReadInt(r, "intIDExternalResource");
            Path = ReadString(r, "strPagePath");
            UsageType = (ExternalResource.EnumUsageType)ReadInt(r, "intResourceUsageType");
            SourceData = ReadString(r, "strSourceData");
        }

        public override int PrimaryKey
        {
            get { return IDExternalResourceUsage; }
        }

        public int IDExternalResourceUsage { get; private set; }

        internal int IDExternalResource
        {
            // Prefers the ID of the resource object, which is 0 while that resource is unsaved.
            get { return _resource != null ? _resource.IDExternalResource : _idResource; }
        }

        /// <summary>
        /// Virtual path of the page or template.
        /// </summary>
        public string Path { get; private set; }

        public ExternalResource.EnumUsageType UsageType { get; private set; }

        /// <summary>
        /// The markup the resource was found in.
        /// </summary>
        public string SourceData { get; set; }

        public ExternalResource ExternalResource
        {
            get
            {
                // Loads a separate instance from the database, not the one held by an
                // ExternalResourceCollection; addUsage replaces it through the setter.
                if (_resource == null && _idResource > 0)
                    _resource = ExternalResource.Load(Core, _idResource);
                return _resource;
            }
            internal set { _resource = value; }
        }

        protected override void InsertIntoDB(DBEngine db)
        {
            ExternalResource resource = ExternalResource;
            // Fails when there is neither a resource object nor a stored resource ID to load one
            // from.
            if (resource == null)
                throw new InvalidOperationException("External resource usage without a resource.");
            // A resource that is still new is saved first, so @res gets its real identity.
            if (resource.IsInserted)
                resource.Save();
            IDExternalResourceUsage = Convert.ToInt32(db.ExecuteScalar(CommandType.Text,
                "INSERT INTO dbo.ExternalResourceUsage (intIDExternalResource, strPagePath, intResourceUsageType, strSourceData, datCreatedOn) VALUES (@res, @path, @type, @src, GetDate()); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                new SqlParameter("@res", resource.IDExternalResource),
                new SqlParameter("@path", Path ?? string.Empty),
                new SqlParameter("@type", (int)UsageType),
                new SqlParameter("@src", DbValue(SourceData))));
        }

        protected override void UpdateInDB(DBEngine db)
        {
            if (_resource != null && !_resource.IsInserted)
                _resource.Save();
            // Only the source markup is rewritten; the path, usage type and resource stay fixed.
            db.ExecuteNonQuery(CommandType.Text,
                "UPDATE dbo.ExternalResourceUsage SET strSourceData = @src WHERE intIDExternalResourceUsage = @id",
                new SqlParameter("@src", DbValue(SourceData)),
                new SqlParameter("@id", IDExternalResourceUsage));
        }

        protected override void DeleteFromDB(DBEngine db)
        {
            db.ExecuteNonQuery(CommandType.Text, "DELETE FROM dbo.ExternalResourceUsage WHERE intIDExternalResourceUsage = @id", new SqlParameter("@id", IDExternalResourceUsage));
        }
    }

    /// <summary>
    /// Usages of external resources, filtered by PagePath, ResourceUsageType or
    /// IDExternalResource.
    /// </summary>
    public class ExternalResourceUsageCollection : BusinessObjectCollection<ExternalResourceUsage>
    {
        public ExternalResourceUsageCollection(BusinessCore businessCore, string name) : base(businessCore, name)
        {
        }

        protected override string SelectSql
        {
            get { return ExternalResourceUsage.SelectSql; }
        }

        protected override string OrderBy
        {
            get { return "intIDExternalResourceUsage"; }
        }

        /// <summary>
        /// Field names match without regard to case; any other field gives null.
        /// </summary>
        protected override string GetColumn(string field)
        {
            switch (field.ToLowerInvariant())
            {
                case "pagepath": return "strPagePath";
                case "resourceusagetype": return "intResourceUsageType";
                case "idexternalresource": return "intIDExternalResource";
            }
            return null;
        }

        protected override ExternalResourceUsage CreateItem(SqlDataReader reader)
        {
            return new ExternalResourceUsage(BusinessCore, reader);
        }

        public ExternalResourceUsage AddTemplateUsage(string templateVirtualPath, string url, ExternalResource.EnumResourceType resourceType, ExternalResource.EnumUrlType urlType, ExternalResource.EnumUsageType usageType, ExternalResourceCollection allResources)
        {
            // A null sourceData leaves the SourceData of an existing usage unchanged.
            return AddTemplateUsage(templateVirtualPath, url, null, resourceType, urlType, usageType, allResources);
        }

        /// <summary>
        /// The usage of the resource (URL, resource type, URL type) by the template: the existing
        /// one (IsInserted false), or a new one added to this collection. A resource not yet in
        /// allResources is created there with its parents (path, domain).
        /// </summary>
        public ExternalResourceUsage AddTemplateUsage(string templateVirtualPath, string url, string sourceData, ExternalResource.EnumResourceType resourceType, ExternalResource.EnumUrlType urlType, ExternalResource.EnumUsageType usageType, ExternalResourceCollection allResources)
        {
            // Evaluated before the lookup, because the URL type is part of the key.
            if (urlType == ExternalResource.EnumUrlType.NotEvaluated)
                urlType = ExternalResource.EvaluateUrlType(url);

            ExternalResource resource = allResources.FindItem(url, resourceType, urlType);
            if (resource == null)
            {
                // A resource found by the analysis is marked AutoAdded, and it is put in the
                // collection before its parents are built, so later calls find it.
                resource = new ExternalResource(BusinessCore, url, resourceType, urlType, true);
                allResources.Add(resource);
                resource.ParentResource = findOrCreateParent(url, resourceType, urlType, allResources);
            }
            return addUsage(templateVirtualPath, sourceData, usageType, resource);
        }

        public Task<ExternalResourceUsage> AddTemplateUsageAsync(string templateVirtualPath, string url, ExternalResource.EnumResourceType resourceType, ExternalResource.EnumUrlType urlType, ExternalResource.EnumUsageType usageType, ExternalResourceCollection allResources)
        {
            return AddTemplateUsageAsync(templateVirtualPath, url, null, resourceType, urlType, usageType, allResources);
        }

        public async Task<ExternalResourceUsage> AddTemplateUsageAsync(string templateVirtualPath, string url, string sourceData, ExternalResource.EnumResourceType resourceType, ExternalResource.EnumUrlType urlType, ExternalResource.EnumUsageType usageType, ExternalResourceCollection allResources)
        {
            if (urlType == ExternalResource.EnumUrlType.NotEvaluated)
                urlType = ExternalResource.EvaluateUrlType(url);

            // This loads the collection, so the synchronous FindItem calls made by
            // findOrCreateParent below do not read the database again.
            ExternalResource resource = await allResources.FindItemAsync(url, resourceType, urlType);
            if (resource == null)
            {
                resource = new ExternalResource(BusinessCore, url, resourceType, urlType, true);
                allResources.Add(resource);
                resource.ParentResource = findOrCreateParent(url, resourceType, urlType, allResources);
            }
            // Awaited before addUsage scans Items; the count it returns is not used.
            await GetCountAsync();
            return addUsage(templateVirtualPath, sourceData, usageType, resource);
        }

        private ExternalResourceUsage addUsage(string path, string sourceData, ExternalResource.EnumUsageType usageType, ExternalResource resource)
        {
            foreach (ExternalResourceUsage u in Items)
            {
                // A usage matches on type, path (case ignored) and resource. The resource matches
                // either as the same instance, or, when the resource is no longer marked
                // IsInserted, by its ID, which covers usages loaded with a different instance.
                if (u.UsageType == usageType && string.Equals(u.Path, path, StringComparison.OrdinalIgnoreCase)
                    && (u.ExternalResource == resource || (!resource.IsInserted && u.IDExternalResource == resource.IDExternalResource)))
                {
                    if (sourceData != null)
                        u.SourceData = sourceData;
                    // Links the matched usage to the collection's instance of the resource, so
                    // both share one object from now on.
                    u.ExternalResource = resource;
                    return u;
                }
            }

            ExternalResourceUsage usage = new ExternalResourceUsage(BusinessCore, resource, path, usageType, sourceData);
            Add(usage);
            return usage;
        }

        /// <summary>
        /// The parent of an http(s) resource: a URL's folder, a path's host; a domain has none.
        /// </summary>
        private ExternalResource findOrCreateParent(string url, ExternalResource.EnumResourceType resourceType, ExternalResource.EnumUrlType urlType, ExternalResourceCollection allResources)
        {
            Uri uri;
            // Non-http(s) resources such as data: URIs get no parent.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                return null;

            string parentUrl;
            ExternalResource.EnumUrlType parentType;
            switch (urlType)
            {
                case ExternalResource.EnumUrlType.Url:
                    string path = uri.AbsolutePath;
                    int slash = path.LastIndexOf('/');
                    parentUrl = uri.Scheme + "://" + uri.Authority + (slash > 0 ? path.Substring(0, slash + 1) : "/");
                    parentType = slash > 0 ? ExternalResource.EnumUrlType.Path : ExternalResource.EnumUrlType.Domain;
                    if (parentType == ExternalResource.EnumUrlType.Domain)
                        parentUrl = uri.Scheme + "://" + uri.Authority;
                    break;
                case ExternalResource.EnumUrlType.Path:
                    parentUrl = uri.Scheme + "://" + uri.Authority;
                    parentType = ExternalResource.EnumUrlType.Domain;
                    break;
                default:
                    // Domains, and any other type, end the recursion with no parent.
                    return null;
            }

            // The parent is looked up with the same resource type, so the scripts and the styles
            // of one host get separate domain resources.
            ExternalResource parent = allResources.FindItem(parentUrl, resourceType, parentType);
            if (parent == null)
            {
                parent = new ExternalResource(BusinessCore, parentUrl, resourceType, parentType, true);
                allResources.Add(parent);
                // Recursion builds the rest of the chain: a new path gets its domain, and a new
                // domain gets none.
                parent.ParentResource = findOrCreateParent(parentUrl, resourceType, parentType, allResources);
            }
            return parent;
        }
    }

    /// <summary>
    /// Outcome of updating the external-resource usages of one template.
    /// </summary>
    public class ExternalResourceUsagesUpdateResult
    {
        /// <summary>
        /// True when the update succeeded; when false, Error holds the message.
        /// </summary>
        public bool Result { get; set; }

        public int AddedCount { get; set; }

        public int RemovedCount { get; set; }

        /// <summary>
        /// Usages of the template after the update.
        /// </summary>
        public int NewCount { get; set; }

        /// <summary>
        /// Error message when Result is false.
        /// </summary>
        public string Error { get; set; }
    }

    /// <summary>
    /// A resource link found in a template (img, script, style, font, iframe, video, style
    /// attribute).
    /// </summary>
    public class LinkedResource
    {
        public LinkedResource(string url, ExternalResource.EnumResourceType resourceType, string sourceData)
        {
            Url = url;
            ResourceType = resourceType;
            SourceData = sourceData;
        }

        public string Url { get; private set; }

        public ExternalResource.EnumResourceType ResourceType { get; private set; }

        /// <summary>
        /// The markup the link was found in.
        /// </summary>
        public string SourceData { get; private set; }
    }

    /// <summary>
    /// Options of the external-resource analysis of templates.
    /// </summary>
    public class AnalyzeExternalResourcesOptions
    {
    }
}
