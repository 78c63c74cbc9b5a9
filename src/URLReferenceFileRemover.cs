/*
 * Deletes the disk files that belong to a URL reference when the reference is removed. It keeps
 * any file that another reference of the same owner still lists. When a known stored procedure
 * exists in the database, it records each file in the database and leaves it on disk instead of
 * deleting it. File-list entries are resolved to absolute paths under the owner's public,
 * per-language or protected folder, and a path is kept only if it stays inside that folder. The
 * disabled flag, the folder-layout flag, the stored-procedure flag and the log are static, so
 * every instance shares them once they are set.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.IO;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.ShopManager.Properties;
using Quaretix.InShop.Misc.FileLog;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.DatabaseLayer;
using System.Data.SqlClient;
using System.Collections.Generic;
using Quaretix.InShop.Modules;
using System.Web.Configuration;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer.FileRemoving;

namespace Quaretix.InShop.ShopManager
{
    /// <summary>
    /// Takes its application path and connection string from a ServerFileRemover at construction,
    /// so the constructor must run before any path mapping or database call.
    /// </summary>
    class URLReferenceFileRemover : IURLReferenceFileRemover
    {
        #region Members

        private static object _locker = new object();        
        /// <summary>
        /// Application root. After the constructor it ends in a backslash unless it is empty, so
        /// MapPath can append relative parts to it directly.
        /// </summary>
        protected string _AppPath = string.Empty;
        /// <summary>
        /// Static and shared by every instance; the first constructor to find it null creates it,
        /// and log() drops messages while it is null.
        /// </summary>
        private static FileLog _fileLog = null;
        /// <summary>
        /// Null means the setting has not been read yet; once read, the value stays cached for the
        /// life of the app domain.
        /// </summary>
        private static bool? _disabled = null;
        private string _DBConnectionString = string.Empty;
        /// <summary>
        /// True when the appSetting "ServerFileRemover.UrlReference.Disabled" converts to true,
        /// with false passed as the fallback when the setting is missing. When true, both removal
        /// paths only log and return false.
        /// </summary>
        private static bool Disabled
        {
            get
            {
                if (!_disabled.HasValue)
                    _disabled = getWebConfigValue("Disabled");

                return _disabled.Value;
            }
        }
        /// <summary>
        /// Cached once per app domain, like _disabled; null means not yet read.
        /// </summary>
        private static bool? _PicturesRootIsOutsideInshop = null;
        /// <summary>
        /// Null until the first insert attempt, then caches whether the stored procedure exists.
        /// The sync and async inserts share this value, so only the first call queries the
        /// database.
        /// </summary>
        private static bool? _procExists = null;
        /// <summary>
        /// Created on first use by whichever database helper runs first, using the connection
        /// string copied in the constructor.
        /// </summary>
        private Quaretix.InShop.DatabaseLayer.DBEngine _dbEngine;
        #endregion

        /// <summary>
        /// Prefixes the name to form the appSettings key; for example, "Disabled" reads
        /// "ServerFileRemover.UrlReference.Disabled".
        /// </summary>
        public static bool getWebConfigValue(string name)
        {
            return StaticFunctions.ConvertToBool(WebConfigurationManager.AppSettings["ServerFileRemover.UrlReference." + name], false);
        }

        /// <summary>
        /// Writes only through the shared static log, so messages from every instance go to the
        /// same file.
        /// </summary>
        protected void log(string message)
        {
            if (_fileLog != null)
                _fileLog.Write(message);
        }

        /// <summary>
        /// Normalises the copied application path to end in a backslash; for example, "C:\shop"
        /// becomes "C:\shop\", while an empty path stays empty.
        /// </summary>
        public URLReferenceFileRemover(ServerFileRemover mainRemover)
        {
            _DBConnectionString = mainRemover.DBConnectionString;
            _AppPath = mainRemover.AppPath;
            if (!string.IsNullOrEmpty(_AppPath)
                && !_AppPath.EndsWith("\\"))
                _AppPath += "\\";


            // Later instances reuse the log once it exists rather than opening another file.
            if (_fileLog == null)
            {
                lock (_locker)
                {
                    // With _AppPath "C:\shop\", the log file is
                    // C:\shop\Logs\ServerFileRemover.log.
                    _fileLog = new FileLog(Path.Combine(_AppPath, "Logs", "ServerFileRemover.log")
                        , 5000
                        , LoggingPriority.medium
                        , FileLog.DEF_MAX_LOG_SIZE);

                    _fileLog.MaxCachedLines = 20;
                }
            }
        }

        /// <summary>
        /// Reads the setting through ShopManager with a default of false. When it is true, file
        /// roots move to the inshop_files folder beside the application folder; for example,
        /// "C:\shop\" gives "C:\shop\..\inshop_files", which Path.GetFullPath later resolves to
        /// "C:\inshop_files".
        /// </summary>
        protected bool PicturesRootIsOutsideInshop
        {
            get
            {
                if (!_PicturesRootIsOutsideInshop.HasValue)
                {
                    _PicturesRootIsOutsideInshop = ShopManager.getWebConfigValue("PicturesRootIsOutsideInshop", false);
                }
                return _PicturesRootIsOutsideInshop.Value;
            }
        }

        #region REMOVE FILES
        /// <summary>
        /// Same as the two-argument overload with an empty reason, which only appears in log lines
        /// and the database record.
        /// </summary>
        public bool RemoveFiles(BaseBusinessObject owner)
        {
            return RemoveFiles(owner, string.Empty);
        }

        /// <summary>
        /// Returns false for any owner that is not a URLReference, and also when removal is
        /// disabled. Otherwise it loads the files used by sibling references, resolves this
        /// reference's paths, and for each unshared existing file either records it in the database
        /// or deletes it. The result is true only if at least one file was deleted or recorded.
        /// </summary>
        public bool RemoveFiles(BaseBusinessObject owner, string Reason)
        {
            if (owner is URLReference)
            {
                URLReference urlRef = owner as URLReference;
                if (Disabled)
                {
                    log(string.Format("UrlReferenceFileRemover: RemoveFiles for {0} - deleting disabled. Called by reason: {1}"
                                        , urlRef.Guid
                                        , Reason));
                    return false;
                }

                int iRemovedCount = 0;
                int iInsertedCount = 0;
                // Keys are lower-cased absolute paths of files that the owner's other references
                // still use.
                Dictionary<string, bool> otherFiles = new Dictionary<string, bool>();
                // Case-insensitive, so the same directory written in different casing is recorded
                // once.
                Dictionary<string, bool> deletedFolders = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);

                string sFilesAppPath = _AppPath;
                if (PicturesRootIsOutsideInshop)
                {
                    sFilesAppPath = Path.Combine(sFilesAppPath, @"..\inshop_files");
                }

                // Used only to turn absolute paths into paths relative to the Files folder before
                // they are stored in the database.
                string filesFolder = Path.Combine(sFilesAppPath, "Files");

                log(string.Format("UrlReferenceFileRemover: called RemoveFiles for {0}, reason: {1}"
                                , urlRef.Guid
                                , Reason));

                // Protected references are not removed by this method at all; the attempt is only
                // logged.
                if (!urlRef.Protected)
                {
                    // Both the sibling lookup and path resolution go through this owner, whose
                    // ReferID names the folder that holds the files.
                    ISObjectBase holder = urlRef.Owner;

                    //nacitam vsechny ostatni adresy a dotahnu vsechny soubory
                    otherFiles = loadOtherFiles(urlRef, holder);

                    URLReference.EnumUrlReferenceType type = (URLReference.EnumUrlReferenceType)urlRef.ReferenceType;
                    // Redirect references have no files of their own, so nothing is removed for
                    // them.
                    if (type != URLReference.EnumUrlReferenceType.Redirect)
                    {
                        // These paths are already absolute and checked to lie inside the owner's
                        // folder; a protected path that fails the check comes back as an empty
                        // string.
                        string[] filesToRemove = GetUrlReferencePaths(holder, urlRef);
                        foreach (string file in filesToRemove)
                        {
                            // The file is lower-cased because otherFiles keys are lower-cased,
                            // which makes the sharing test case-insensitive.
                            if (!otherFiles.ContainsKey(file.ToLower()))
                            {
                                // Empty entries and files already missing from disk are skipped
                                // without touching the database.
                                if (!string.IsNullOrEmpty(file) &&
                                    File.Exists(file))
                                {
                                    string fileName = file;
                                    // Example: with filesFolder "C:\shop\Files" (13 characters)
                                    // and file "C:\shop\files\12\a.pdf", the prefix matches
                                    // ignoring case, and the leftover "\12\a.pdf" loses its
                                    // leading backslash to give "12\a.pdf". A path outside the
                                    // Files folder is stored in full.
                                    if (fileName.ToLower().StartsWith(filesFolder.ToLower()))
                                    {
                                        fileName = fileName.Substring(filesFolder.Length);
                                        if (fileName.StartsWith("\\"))
                                            fileName = fileName.Substring(1);
                                    }

                                    // A true result means the stored procedure exists and ran, so
                                    // the file stays on disk and is counted as recorded. A false
                                    // result means the procedure is absent, so the file is deleted
                                    // here.
                                    bool inserted = insertIntoTable(urlRef, fileName, Reason);
                                    if (!inserted)
                                    {
                                        // An exception from File.Delete leaves this method; files
                                        // already handled earlier in the loop stay deleted or
                                        // recorded.
                                        File.Delete(file);
                                        iRemovedCount++;

                                        string dirName = Path.GetDirectoryName(file);
                                        // Only directories whose lower-cased path contains
                                        // "\files\" are tracked.
                                        if (dirName.ToLower().Contains("\\files\\"))
                                        {
                                            if (!deletedFolders.ContainsKey(dirName))
                                                deletedFolders.Add(dirName, true);
                                        }
                                        log(string.Format("UrlReferenceFileRemover: deleted file: {0}, reason: {1}"
                                                            , file
                                                            , Reason));
                                    }
                                    else
                                    {
                                        log(string.Format("UrlReferenceFileRemover: added to DB file: {0}, reason: {1}"
                                                    , file
                                                    , Reason));
                                        iInsertedCount++;
                                    }

                                }
                                log(string.Format("UrlReferenceFileRemover: deleted file: {0}, reason: {1}"
                                                , file
                                                , Reason));
                            }
                            else
                                log(string.Format("UrlReferenceFileRemover: cannot delete file: {0}, it is used in another UrlReference", file));
                        }
                    }
                }
                else
                {
                    log(string.Format("UrlReferenceFileRemover: deleting protected files prohibited, file: {0}"
                                                , urlRef.URLAddress));
                }


                // A reference whose files were all shared, missing or protected returns false even
                // though it was processed.
                return iRemovedCount > 0 || iInsertedCount > 0;
            }
            
            return false;
        }

        /// <summary>
        /// Follows the same steps and rules as RemoveFiles, but awaits the stored-procedure check
        /// and insert; the file-existence checks and deletions still run synchronously.
        /// </summary>
        public async Task<bool> RemoveFilesAsync(BaseBusinessObject owner, string Reason)
        {
            if (owner is URLReference)
            {
                URLReference urlRef = owner as URLReference;
                if (Disabled)
                {
                    log(string.Format("UrlReferenceFileRemover: RemoveFiles for {0} - deleting disabled. Called by reason: {1}"
                                        , urlRef.Guid
                                        , Reason));
                    return false;
                }

                int iRemovedCount = 0;
                int iInsertedCount = 0;
                Dictionary<string, bool> otherFiles = new Dictionary<string, bool>();
                Dictionary<string, bool> deletedFolders = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);

                string sFilesAppPath = _AppPath;
                if (PicturesRootIsOutsideInshop)
                {
                    sFilesAppPath = Path.Combine(sFilesAppPath, @"..\inshop_files");
                }

                string filesFolder = Path.Combine(sFilesAppPath, "Files");

                log(string.Format("UrlReferenceFileRemover: called RemoveFiles for {0}, reason: {1}"
                                , urlRef.Guid
                                , Reason));

                if (!urlRef.Protected)
                {
                    ISObjectBase holder = urlRef.Owner;

                    //nacitam vsechny ostatni adresy a dotahnu vsechny soubory
                    otherFiles = loadOtherFiles(urlRef, holder);

                    URLReference.EnumUrlReferenceType type = (URLReference.EnumUrlReferenceType)urlRef.ReferenceType;
                    if (type != URLReference.EnumUrlReferenceType.Redirect)
                    {
                        string[] filesToRemove = GetUrlReferencePaths(holder, urlRef);
                        foreach (string file in filesToRemove)
                        {
                            if (!otherFiles.ContainsKey(file.ToLower()))
                            {
                                if (!string.IsNullOrEmpty(file) &&
                                    File.Exists(file))
                                {
                                    string fileName = file;
                                    if (fileName.ToLower().StartsWith(filesFolder.ToLower()))
                                    {
                                        fileName = fileName.Substring(filesFolder.Length);
                                        if (fileName.StartsWith("\\"))
                                            fileName = fileName.Substring(1);
                                    }

                                    // Awaited so the database insert does not block the calling
                                    // thread.
                                    bool inserted = await insertIntoTableAsync(urlRef, fileName, Reason);
                                    if (!inserted)
                                    {
                                        File.Delete(file);
                                        iRemovedCount++;

                                        string dirName = Path.GetDirectoryName(file);
                                        if (dirName.ToLower().Contains("\\files\\"))
                                        {
                                            if (!deletedFolders.ContainsKey(dirName))
                                                deletedFolders.Add(dirName, true);
                                        }
                                        log(string.Format("UrlReferenceFileRemover: deleted file: {0}, reason: {1}"
                                                            , file
                                                            , Reason));
                                    }
                                    else
                                    {
                                        log(string.Format("UrlReferenceFileRemover: added to DB file: {0}, reason: {1}"
                                                    , file
                                                    , Reason));
                                        iInsertedCount++;
                                    }

                                }
                                log(string.Format("UrlReferenceFileRemover: deleted file: {0}, reason: {1}"
                                                , file
                                                , Reason));
                            }
                            else
                                log(string.Format("UrlReferenceFileRemover: cannot delete file: {0}, it is used in another UrlReference", file));
                        }
                    }
                }
                else
                {
                    log(string.Format("UrlReferenceFileRemover: deleting protected files prohibited, file: {0}"
                                                , urlRef.URLAddress));
                }


                return iRemovedCount > 0 || iInsertedCount > 0;
            }

            return false;
        }

        /// <summary>
        /// Queries the database only on its first call; after that it relies on the static
        /// _procExists. When the procedure exists, it passes the reference id, the owner id, the
        /// guid, the relative file path and the reason, then returns true. Any exception from
        /// ExecuteNonQuery goes to the caller before a file is deleted.
        /// </summary>
        private bool insertIntoTable(URLReference urlRef, string file, string reason)
        {
            if (!_procExists.HasValue)
                _procExists = getExistsDBObject("dbo.sp_insert_FileRemove_UrlReference");

            if (_procExists.Value)
            {
                if (_dbEngine == null)
                    _dbEngine = new DBEngine(_DBConnectionString);

                List<SqlParameter> parameters = new List<SqlParameter>();




                parameters.Add(new SqlParameter("@intIDUrlReference", urlRef.IDURLReference));
                parameters.Add(new SqlParameter("@intIDISObject", urlRef.IDISobject));
                parameters.Add(new SqlParameter("@strRefGuid", urlRef.Guid));
                parameters.Add(new SqlParameter("@strFilePath", file));
                parameters.Add(new SqlParameter("@strReason", reason));
                // Runs as a stored procedure, so the file path and reason travel as typed
                // parameters rather than as SQL text.
                _dbEngine.ExecuteNonQuery(CommandType.StoredProcedure, "sp_insert_FileRemove_UrlReference", parameters.ToArray());


                return true;
            }
            return false;
        }

        /// <summary>
        /// Async twin of insertIntoTable, sharing the same static existence flag and engine.
        /// </summary>
        private async Task<bool> insertIntoTableAsync(URLReference urlRef, string file, string reason)
        {
            if (!_procExists.HasValue)
                _procExists = await getExistsDBObjectAsync("dbo.sp_insert_FileRemove_UrlReference");

            if (_procExists.Value)
            {
                if (_dbEngine == null)
                    _dbEngine = new DBEngine(_DBConnectionString);

                List<SqlParameter> sqlParameters = new List<SqlParameter>();




                sqlParameters.Add(new SqlParameter("@intIDUrlReference", urlRef.IDURLReference));
                sqlParameters.Add(new SqlParameter("@intIDISObject", urlRef.IDISobject));
                sqlParameters.Add(new SqlParameter("@strRefGuid", urlRef.Guid));
                sqlParameters.Add(new SqlParameter("@strFilePath", file));
                sqlParameters.Add(new SqlParameter("@strReason", reason));
                await _dbEngine.ExecuteNonQueryAsync(CommandType.StoredProcedure, "sp_insert_FileRemove_UrlReference", sqlParameters.ToArray());


                return true;
            }
            return false;
        }

        /// <summary>
        /// OBJECT_ID returns non-null when an object with that name exists in the connection's
        /// database, so the query yields 1 or 0, which becomes true or false. The name is sent as a
        /// parameter, not concatenated into the SQL.
        /// </summary>
        private bool getExistsDBObject(string name)
        {

            string sql = "if OBJECT_ID(@name) IS NOT NULL select 1 else select 0";

            if (_dbEngine == null)
                _dbEngine = new DBEngine(_DBConnectionString);

            bool res = Convert.ToBoolean(_dbEngine.ExecuteScalar(CommandType.Text, sql, new SqlParameter[] { new SqlParameter("@name", name) }));
            return res;
        }

        /// <summary>
        /// Async twin of getExistsDBObject with the same query and result.
        /// </summary>
        private async Task<bool> getExistsDBObjectAsync(string name)
        {

            string cmd = "if OBJECT_ID(@name) IS NOT NULL select 1 else select 0";

            if (_dbEngine == null)
                _dbEngine = new DBEngine(_DBConnectionString);

            bool result = Convert.ToBoolean(await _dbEngine.ExecuteScalarAsync(CommandType.Text, cmd, new SqlParameter[] { new SqlParameter("@name", name) }));
            return result;
        }


        /// <summary>
        /// Collects every file path used by the owner's other non-redirect references, protected
        /// ones included, with the reference being removed excluded by primary key. For example, if
        /// references A and B under one owner both list "manual.pdf", then removing A keeps the
        /// file because B's resolved path is in the set. A null holder gives an empty set.
        /// </summary>
        private Dictionary<string, bool> loadOtherFiles(URLReference urlRef, ISObjectBase holder)
        {
            Dictionary<string, bool> otherFiles = new Dictionary<string, bool>();
            if (holder != null)
            {
                URLReferenceCollection others = holder.AllUrlReferences;
                for (int i = 0; i < others.Count; i++)
                {
                    URLReference otherUrlRef = others[i];
                    if (otherUrlRef.PrimaryKey != urlRef.PrimaryKey) //ignoruji stejnou refe
                    {
                        URLReference.EnumUrlReferenceType type = (URLReference.EnumUrlReferenceType)otherUrlRef.ReferenceType;
                        if (type != URLReference.EnumUrlReferenceType.Redirect)
                        {
                            string[] filesToRemove = GetUrlReferencePaths(holder, otherUrlRef);
                            // The ContainsKey check stops Add from throwing when two siblings list
                            // the same file.
                            foreach (string file in filesToRemove)
                                if (!otherFiles.ContainsKey(file.ToLower()))
                                    otherFiles.Add(file.ToLower(), true);
                        }
                    }
                }
            }
            return otherFiles;
        }

        #endregion
        /// <summary>
        /// Runs the synchronous RemoveFile and returns its result as an already completed task.
        /// </summary>
        public async Task<bool> RemoveFileAsync(URLReference reference, string fileName)
        {
            return RemoveFile(reference, fileName);
        }

       

        /// <summary>
        /// Deletes the single absolute path given in fileName. Unlike RemoveFiles, it does not
        /// consult sibling references or the database. It returns true only if the file existed and
        /// was deleted; a redirect, a disabled remover, a protected reference or a missing file
        /// returns false.
        /// </summary>
        public bool RemoveFile(URLReference reference, string fileName)
        {
            bool removedFile = false;
            URLReference.EnumUrlReferenceType type = (URLReference.EnumUrlReferenceType)reference.ReferenceType;
            if (type != URLReference.EnumUrlReferenceType.Redirect)
            {
                // The disabled and protected checks run only for non-redirect references; a
                // redirect returns false without logging.
                if (Disabled)
                {
                    log(string.Format("UrlReferenceFileRemover: RemoveFile - deleting disabled, fileName: {0}"
                                        , fileName));
                    return false;
                }
                if (reference.Protected)
                {
                    log(string.Format("UrlReferenceFileRemover: RemoveFile - deleting protected files prohibited, fileName: {0}"
                                                , fileName));
                    return false;
                }

                int iRemovedCount = 0;
                Dictionary<string, bool> deletedFolders = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
                string[] filesToRemove = GetUrlReferencePaths(reference.Owner, reference);


                string file = fileName;
                // A missing or empty fileName returns false silently, with no log entry.
                if (!String.IsNullOrEmpty(file) &&
                    File.Exists(file))
                {
                    File.Delete(file);
                    iRemovedCount++;
                    removedFile = true;
                    // The parent directory is remembered so it can be removed below if this was
                    // its last entry.
                    string dirName = Path.GetDirectoryName(file);
                    if (dirName.ToLower().Contains("\\files\\"))
                    {
                        if (!deletedFolders.ContainsKey(dirName))
                            deletedFolders.Add(dirName, true);
                    }

                    log(String.Format("UrlReferenceFileRemover: RemoveFile - deleted file: {0}"
                                        , file));
                }

                // A folder is removed only when it holds neither files nor subfolders.
                if (deletedFolders.Count > 0)
                {
                    foreach (string folder in deletedFolders.Keys)
                    {
                        DirectoryInfo dir = new DirectoryInfo(folder);
                        FileSystemInfo[] entries = dir.GetFileSystemInfos();
                        if (entries.Length == 0)
                        {
                            // Example: deleting "C:\shop\files\12\a.pdf" when it is the only entry
                            // leaves "C:\shop\files\12" empty, so that directory is deleted.
                            // Parent directories above it are never examined.
                            Directory.Delete(folder);
                            log(string.Format("UrlReferenceFileRemover: deleted dir: {0}", folder));
                        }
                    }
                }
            }
            return removedFile;
        }

        /// <summary>
        /// Maps an app-relative URL to a disk path in one of three ways. With a known app path, a
        /// "~/" URL is joined to it by simple string concatenation, leaving any ".." in place for
        /// isInsideFolder to resolve. An http or https URL gives an empty string. Anything else
        /// goes to ASP.NET Server.MapPath when a request context exists.
        /// </summary>
        protected string MapPath(string url)
        {
            if (!string.IsNullOrEmpty(_AppPath) &&
                url.StartsWith("~/"))
            {
                // For example, with _AppPath "C:\shop\", "~/files/12/a.pdf" becomes
                // "C:\shop\files\12\a.pdf".
                string res = _AppPath + url.Substring(2).Replace("/", "\\");
                return res;
            }
            else if (url.StartsWith("http:")
                     || url.StartsWith("https:"))
                return string.Empty;

            else if (HttpContext.Current != null
            && HttpContext.Current.Server != null)
                return HttpContext.Current.Server.MapPath(url);

            return string.Empty;
        }

        /// <summary>
        /// Resolves one file-list entry to an absolute path under files/&lt;ReferID&gt;. It returns
        /// an empty string for an empty entry, an http or https URL, an absolute C: path, a
        /// built-in icon, or a path outside the owner's folder. Callers treat an empty string as
        /// "skip".
        /// </summary>
        private string GetPublicReferencePath(ISObjectBase Owner, string path)
        {
            // With no owner there is no folder to keep the path inside, so nothing is resolved.
            if (Owner == null)
                return string.Empty;

            string p = string.Empty;

            if ((string.IsNullOrEmpty(path) ||
                 path.ToLower().StartsWith("http:")) || path.ToLower().StartsWith("https:"))
                return string.Empty;

            if (path.ToLower().StartsWith("c:\\")) return string.Empty;

            string baseUrl;
            // Built-in file icons under layout\img\fileicons are shared by every item, so they are
            // never removed.
            if (!String.IsNullOrEmpty(path) && path.ToLower().StartsWith("layout\\img\\fileicons\\"))
            {
                return string.Empty;
            }
            else
            {
                // The file path and its base folder are built from the same prefix, so the
                // containment check compares the entry with this owner's own folder.
                p = UrlPath.Combine(new string[] { "~/", "files", Owner.ReferID, path });
                baseUrl = UrlPath.Combine(new string[] { "~/", "files", Owner.ReferID });
            }

            try
            {
                var mapped = MapPath(p);
                var mappedBase = MapPath(baseUrl);
                // With the external root, both paths are rebuilt from the inshop_files folder
                // using the app-relative URL with "/" turned into "\", replacing the MapPath
                // results.
                if (PicturesRootIsOutsideInshop)
                {
                    var root = System.IO.Path.Combine(_AppPath, @"..\inshop_files");
                    mapped = System.IO.Path.Combine(root, p.Replace("/", "\\"));
                    mappedBase = System.IO.Path.Combine(root, baseUrl.Replace("/", "\\"));
                }
                // This rejects entries that climb out of the owner's folder, such as
                // "..\13\b.pdf".
                if (!isInsideFolder(mappedBase, mapped))
                    return string.Empty;
                return mapped;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Same rules as GetPublicReferencePath, but the folder name adds the language code; for
        /// example, ReferID "12" with code "en" uses files/12_en.
        /// </summary>
        private string GetPublicLangReferencePath(ISObjectBase Owner, string langCode, string path)
        {
            if (Owner == null)
                return string.Empty;

            string p = string.Empty;

            if ((string.IsNullOrEmpty(path) ||
                 path.ToLower().StartsWith("http:")) || path.ToLower().StartsWith("https:"))
                return string.Empty;

            if (path.ToLower().StartsWith("c:\\")) return string.Empty;

            string baseUrl;
            if (!String.IsNullOrEmpty(path) && path.ToLower().StartsWith("layout\\img\\fileicons\\"))
            {
                return string.Empty;
            }
            else
            {
                p = UrlPath.Combine(new string[] { "~/", "files", Owner.ReferID + "_" + langCode, path });
                baseUrl = UrlPath.Combine(new string[] { "~/", "files", Owner.ReferID + "_" + langCode });
            }

            try
            {
                var mapped = MapPath(p);
                var mappedBase = MapPath(baseUrl);
                if (PicturesRootIsOutsideInshop)
                {
                    var root = System.IO.Path.Combine(_AppPath, @"..\inshop_files");
                    mapped = System.IO.Path.Combine(root, p.Replace("/", "\\"));
                    mappedBase = System.IO.Path.Combine(root, baseUrl.Replace("/", "\\"));
                }
                if (!isInsideFolder(mappedBase, mapped))
                    return string.Empty;
                return mapped;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Resolves a protected entry under protectedfiles/&lt;ReferID&gt; with only the
        /// containment check. Unlike the public variants, a null owner returns the path unchanged,
        /// and there is no try/catch, so a MapPath exception reaches the caller.
        /// </summary>
        private string GetProtectedReferencePath(ISObjectBase Owner, string path)
        {
            if (Owner == null)
                return path;

            string p = string.Empty;

            p = UrlPath.Combine(new string[] { "~/", "protectedfiles", Owner.ReferID, path });

            string mapped = MapPath(p);
            string mappedBase = MapPath(UrlPath.Combine(new string[] { "~/", "protectedfiles", Owner.ReferID }));
            if (!isInsideFolder(mappedBase, mapped))
                return string.Empty;
            return mapped;
        }

        /// <summary>
        /// Resolves both paths with Path.GetFullPath and checks a case-insensitive prefix. The
        /// folder gets exactly one trailing separator, so "C:\shop\files\12" does not match
        /// "C:\shop\files\123\x.pdf". The folder itself also fails, since nothing follows the
        /// separator. For example, "C:\shop\files\12\..\13\b.pdf" resolves to
        /// "C:\shop\files\13\b.pdf" and is rejected. Empty input or any GetFullPath exception gives
        /// false.
        /// </summary>
        private static bool isInsideFolder(string folder, string path)
        {
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(path))
                return false;
            try
            {
                string fullFolder = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Picks one of three layouts. A protected reference gives a single path from URLAddress,
        /// which may be empty. A language-independent reference splits FileList on ';' and resolves
        /// each entry under the owner's folder. Any other reference does the same for each
        /// language's FileList under that language's folder.
        /// </summary>
        private string[] GetUrlReferencePaths(ISObjectBase holder, URLReference reference)
        {
            if (reference.Protected)
            {
                string psPath = GetProtectedReferencePath(holder, reference.URLAddress);
                return new string[] { psPath };
            }
            else if (reference.LangInDependent)
            {
                List<string> files = new List<string>();
                // For example, FileList "a.pdf;b.jpg;" gives three entries; the trailing empty one
                // resolves to an empty string and is dropped, leaving two paths.
                string[] allFiles = reference.FileList.Split(new char[] { ';' });
                foreach (string aFile in allFiles)
                {
                    string psPath = GetPublicReferencePath(holder, aFile);
                    if (!string.IsNullOrEmpty(psPath))
                        files.Add(psPath);
                }

                return files.ToArray();
            }
            else
            {
                List<string> files = new List<string>();
                // Example: languages "en" and "de" that both list "a.pdf" give two separate paths,
                // one in folder 12_en and one in 12_de, so each copy is checked and removed on its
                // own.
                for (int i = 0; i < reference.URLReferenceLangAttrs.Count; i++)
                {
                    URLReferenceLangAttrs langAttrs = reference.URLReferenceLangAttrs[i];
                    // Languages with no file list add nothing.
                    if (!string.IsNullOrEmpty(langAttrs.FileList))
                    {
                        string[] allFiles = langAttrs.FileList.Split(new char[] { ';' });
                        foreach (string aFile in allFiles)
                        {
                            string psPath = GetPublicLangReferencePath(holder, langAttrs.Language.Code, aFile);
                            if (!string.IsNullOrEmpty(psPath))
                                files.Add(psPath);
                        }
                    }
                }

                return files.ToArray();
            }
        }
    }
}
