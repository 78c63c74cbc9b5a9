/*
 * Removes the disk files behind a business object's URL references. Each unprotected reference is
 * turned into one or more absolute paths. Each existing file is then either deleted or, when the
 * database has a recording stored procedure, only recorded there and left on disk. The synchronous
 * and asynchronous variants run the same loop, and both rely on static state shared by every
 * instance: the log, the cached configuration flag and the cached procedure-existence flag.
 * Folders emptied by deletion are removed afterwards, but only when the pictures root lies outside
 * the application folder.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Quaretix.InShop.Misc.FileLog;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Modules;
using System.Threading.Tasks;

using Quaretix.InShop.BusinessLayer.FileRemoving;

namespace Quaretix.InShop.ShopManager
{
    /// <summary>
    /// Base for other removers such as LevelFileRemover, which reuse MapPath, log and
    /// PicturesRootIsOutsideInshop through their protected access.
    /// </summary>
    internal class ISObjectBaseFileRemover : IFileRemover
    {
        /// <summary>
        /// Application root; the constructor guarantees a trailing backslash because MapPath
        /// appends relative paths to it by plain concatenation.
        /// </summary>
        protected string _AppPath;
        /// <summary>
        /// Static, so every instance in the AppDomain writes to the one log created by the first
        /// constructor.
        /// </summary>
        private static FileLog _fileLog;
        private string _DBConnectionString;
        /// <summary>
        /// Created lazily by whichever database helper runs first, then reused for all later
        /// queries of this instance.
        /// </summary>
        private DBEngine _dbEngine;
        /// <summary>
        /// Static caches that stay null until first read; after that the config lookup or database
        /// check is not repeated for any instance.
        /// </summary>
        private static bool? _PicturesRootIsOutsideInshop;
        private static bool? _procExists;

        public ISObjectBaseFileRemover(ServerFileRemover mainRemover)
        {
            _AppPath = mainRemover.AppPath;
            _DBConnectionString = mainRemover.DBConnectionString;

            // For example, "C:\site" becomes "C:\site\"; a null or empty path is left unchanged.
            if (!string.IsNullOrEmpty(_AppPath) && (!_AppPath.EndsWith(@"\")))
                _AppPath += @"\";


            if (_fileLog == null)
            {
                lock (_locker)
                {
                    // The log lives in a Logs subfolder of the application root.
                    _fileLog = new FileLog(Path.Combine(_AppPath, "Logs", "ServerFileRemover.log"),
                                            5000, LoggingPriority.LogAlways, FileLog.DEF_MAX_LOG_SIZE);

                    _fileLog.MaxCachedLines = 20;
                }
            }
        }

        /// <summary>
        /// Reads the web config key once with a default of false, then returns the cached value to
        /// every instance.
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

        /// <summary>
        /// Same as the two-argument overload with an empty reason.
        /// </summary>
        public virtual bool RemoveFiles(BaseBusinessObject owner)
        {
            return RemoveFiles(owner, string.Empty);
        }

        /// <summary>
        /// Returns true only when at least one file was actually deleted from disk. Returns false
        /// for owners that are not ISObjectBase, and also when every file was missing or was only
        /// recorded in the database.
        /// </summary>
        public virtual bool RemoveFiles(BaseBusinessObject owner, string Reason)
        {
            if ((owner is ISObjectBase))
            {
                int cntdeleted = 0;
                // Used as a case-insensitive set of the folders that lost a file, so each folder
                // is checked once.
                Dictionary<string, bool> dirlist = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);

                ISObjectBase obj = (owner as ISObjectBase);

                string applicationPath = this._AppPath;

                if (PicturesRootIsOutsideInshop)
                {
                    // The combined string is not normalized. For example, "C:\site\" becomes
                    // "C:\site\..\inshop_files", so the prefix test below compares text against
                    // that literal form.
                    applicationPath = Path.Combine(applicationPath, @"..\inshop_files");
                }

                string filesRootPathFull = Path.Combine(applicationPath, "Files");

                for (int i = 0; i < obj.AllUrlReferences.Count; i++)
                {
                    URLReference ur = obj.AllUrlReferences[i];

                    URLReference.EnumUrlReferenceType type = (URLReference.EnumUrlReferenceType)ur.ReferenceType;

                    // Workflow import photos and protected references are never touched by this
                    // loop.
                    if (type != URLReference.EnumUrlReferenceType.WfImportPhoto)
                    {
                        if (!ur.Protected)
                        {
                            // May contain null or empty entries, which the check below skips.
                            string[] fileList = GetUrlReferencePaths(obj, ur);

                            foreach (string file in fileList)
                            {
                                if ((!string.IsNullOrEmpty(file)) && File.Exists(file))
                                {
                                    string f = file;

                                    // Turns an absolute path into one relative to the Files root.
                                    // For example, "C:\site\Files\12\a.jpg" with root
                                    // "C:\site\Files" becomes "12\a.jpg". A path outside the root
                                    // is recorded unchanged.
                                    if (f.ToLower().StartsWith(filesRootPathFull.ToLower()))
                                    {
                                        f = f.Substring(filesRootPathFull.Length);
                                        if (f.StartsWith(@"\"))
                                            f = f.Substring(1);
                                    }

                                    // True means the stored procedure exists and has recorded the
                                    // file, so the file must stay on disk.
                                    bool bSkipDeleting = insertIntoTable(ur, f, Reason);

                                    if (!bSkipDeleting)
                                    {
                                        File.Delete(file);

                                        cntdeleted++;

                                        string dir = Path.GetDirectoryName(file);
                                        // Only folders whose path contains "\files\" are
                                        // collected. For example, "C:\site\files\12" qualifies,
                                        // while "C:\site\files" itself does not, because nothing
                                        // follows its last segment.
                                        if (dir.ToLower().Contains(@"\files\"))
                                        {
                                            if (!dirlist.ContainsKey(dir))
                                                dirlist.Add(dir, true);
                                        }
                                        log("ISObjectBaseFileRemover: deleted file: " + file);
                                    }
                                    else
                                    {
                                        log("ISObjectBaseFileRemover: inserted into DB file: " + file);
                                    }
                                }
                            }// for file
                        }// !ur.Protected
                    }// type
                }// ur list

                if (dirlist.Count > 0)
                {
                    // Emptied folders are deleted only when files live outside the application, and
                    // only when they hold neither files nor subfolders.
                    if (PicturesRootIsOutsideInshop)
                    {
                        foreach (var key in dirlist.Keys)
                        {
                            DirectoryInfo directoryInfo = new DirectoryInfo(key);
                            // Lists both files and subfolders, so the non-recursive
                            // Directory.Delete below runs only on a folder that was empty when
                            // checked.
                            FileSystemInfo[] entries = directoryInfo.GetFileSystemInfos();
                            if (entries.Length == 0)
                            {
                                Directory.Delete(key);
                                log("ISObjectBaseFileRemover: deleted dir: " + key);
                            }
                        }
                    }
                }

                return cntdeleted > 0;
            }// is Iobject

            return false;
        }

        /// <summary>
        /// Mirrors RemoveFiles, but reads the reference collection and calls the database
        /// asynchronously. Path building and the file and folder operations stay synchronous.
        /// </summary>
        public async virtual Task<bool> RemoveFilesAsync(BaseBusinessObject owner, string Reason)
        {
            if (owner is ISObjectBase)
            {
                int cntdeleted = 0;
                Dictionary<string, bool> dirlist = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);

                ISObjectBase obj = (owner as ISObjectBase);

                string applicationPath = this._AppPath;

                if (PicturesRootIsOutsideInshop)
                {
                    applicationPath = Path.Combine(applicationPath, @"..\inshop_files");
                }

                string filesRootPathFull = Path.Combine(applicationPath, "Files");

                // The count is read once, so the loop does not see references added to the
                // collection while it runs.
                int iCount = await obj.AllUrlReferences.GetCountAsync();

                for (int i = 0; i < iCount; i++)
                {
                    URLReference ur = (URLReference) await obj.AllUrlReferences.GetObjectAsync(i);

                    URLReference.EnumUrlReferenceType type = (URLReference.EnumUrlReferenceType)ur.ReferenceType;

                    if (type != URLReference.EnumUrlReferenceType.WfImportPhoto)
                    {
                        if (!ur.Protected)
                        {
                            string[] fileList = GetUrlReferencePaths(obj, ur);

                            foreach (string file in fileList)
                            {
                                if ((!string.IsNullOrEmpty(file)) && File.Exists(file))
                                {
                                    string f = file;

                                    if (f.ToLower().StartsWith(filesRootPathFull.ToLower()))
                                    {
                                        f = f.Substring(filesRootPathFull.Length);
                                        if (f.StartsWith(@"\"))
                                            f = f.Substring(1);
                                    }

                                    bool bSkipDeleting = await insertIntoTableAsync(ur, f, Reason);

                                    if (!bSkipDeleting)
                                    {
                                        File.Delete(file);

                                        cntdeleted++;

                                        string dir = Path.GetDirectoryName(file);
                                        if (dir.ToLower().Contains(@"\files\"))
                                        {
                                            if (!dirlist.ContainsKey(dir))
                                                dirlist.Add(dir, true);
                                        }
                                        log("ISObjectBaseFileRemover: deleted file: " + file);
                                    }
                                    else
                                    {
                                        log("ISObjectBaseFileRemover: inserted into DB file: " + file);
                                    }
                                }
                            }// for file
                        }// !ur.Protected
                    }// type
                }// ur list

                if (dirlist.Count > 0)
                {
                    if (PicturesRootIsOutsideInshop)
                    {
                        foreach (var key in dirlist.Keys)
                        {
                            DirectoryInfo directoryInfo = new DirectoryInfo(key);
                            FileSystemInfo[] entries = directoryInfo.GetFileSystemInfos();
                            if (entries.Length == 0)
                            {
                                Directory.Delete(key);
                                log("ISObjectBaseFileRemover: deleted dir: " + key);
                            }
                        }
                    }
                }

                return cntdeleted > 0;
            }// is Iobject

            return false;
        }

        /// <summary>
        /// Checks once, through the static cache, whether the recording procedure exists. If it
        /// does, passes the reference id, object id, guid, relative file path and reason to it and
        /// returns true, which tells the caller to keep the file. If it does not, returns false and
        /// the caller deletes the file.
        /// </summary>
        private bool insertIntoTable(URLReference urlRef, string file, string reason)
        {
            if (_procExists == null)
                _procExists = getExistsDBObject("dbo.sp_insert_FileRemove_UrlReference");

            if (_procExists.Value)
            {

                if (_dbEngine == null)
                    _dbEngine = new DBEngine(_DBConnectionString);

                List<SqlParameter> pars = new List<SqlParameter>();

                pars.Add(new SqlParameter("@intIDUrlReference", urlRef.IDURLReference));
                pars.Add(new SqlParameter("@intIDISObject", urlRef.IDISobject));
                pars.Add(new SqlParameter("@strRefGuid", urlRef.Guid));
                pars.Add(new SqlParameter("@strFilePath", file));
                pars.Add(new SqlParameter("@strReason", reason));

                _dbEngine.ExecuteNonQuery(CommandType.StoredProcedure, "sp_insert_FileRemove_UrlReference", pars.ToArray());

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Asynchronous counterpart of insertIntoTable; the one-time existence check still runs
        /// synchronously.
        /// </summary>
        private async Task<bool> insertIntoTableAsync(URLReference urlRef, string file, string reason)
        {
            if (_procExists == null)
                _procExists = getExistsDBObject("dbo.sp_insert_FileRemove_UrlReference");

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
            else
                return false;
        }

        /// <summary>
        /// Guards only the creation of the shared log.
        /// </summary>
        private static object _locker = new object();

        /// <summary>
        /// OBJECT_ID yields NULL when no object has that name, so the query returns 0 or 1, which
        /// Convert.ToBoolean maps to false or true.
        /// </summary>
        private bool getExistsDBObject(string name)
        {
            string q = "if OBJECT_ID(@name) IS NOT NULL select 1 else select 0";

            if (_dbEngine == null)
                _dbEngine = new DBEngine(_DBConnectionString);

            bool exists = Convert.ToBoolean(_dbEngine.ExecuteScalar(CommandType.Text, q, new SqlParameter[] { new SqlParameter("@name", name) }));

            return exists;
        }

        /// <summary>
        /// Resolves "~/" urls against _AppPath by swapping slashes. For example, "~/files/12/a.jpg"
        /// with "C:\site\" gives "C:\site\files\12\a.jpg". Other urls go through the current HTTP
        /// context, and the result is an empty string when no context exists.
        /// </summary>
        protected string MapPath(string url)
        {
            if ((!string.IsNullOrEmpty(_AppPath)) && (url.StartsWith("~/")))
            {
                string retval = _AppPath + url.Substring(2).Replace("/", @"\");

                return retval;
            }
            else if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Server != null)
                return System.Web.HttpContext.Current.Server.MapPath(url);
            else
                return string.Empty;
        }

        /// <summary>
        /// Maps a stored file name into the object's public folder "~/files/{ReferID}/". A null
        /// owner returns the name unchanged, and any exception yields null, which the removal loop
        /// skips.
        /// </summary>
        private string GetPublicReferencePath(ISObjectBase Owner, string path)
        {
            if (Owner == null)
                return path;

            string sDirurl = string.Empty;

            try
            {
                // Shared file icons under layout\img\fileicons are used by every item and are never
                // removed.
                if ((!string.IsNullOrEmpty(path)) && (path.ToLower().StartsWith(@"layout\img\fileicons\")))
                {
                    return string.Empty;
                }
                else
                    sDirurl = UrlPath.Combine("~/", "files", Owner.ReferID, path);

                string fullpath = MapPath(sDirurl);

                return fullpath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Language-specific variant. The folder name is the ReferID joined to the language code,
        /// for example "12_en", giving "~/files/12_en/{path}". Shared file icons yield an empty
        /// string, and exceptions yield null.
        /// </summary>
        private string GetPublicLangReferencePath(ISObjectBase Owner, string langCode, string path)
        {
            if (Owner == null)
                return path;

            string sDirurl = string.Empty;

            try
            {
                if ((!string.IsNullOrEmpty(path)) && (path.ToLower().StartsWith(@"layout\img\fileicons\")))
                {
                    return string.Empty;
                }
                else
                    sDirurl = UrlPath.Combine("~/", "files", Owner.ReferID + "_" + langCode, path);

                string fullpath = MapPath(sDirurl);
                return fullpath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps into "~/protectedfiles/{ReferID}/". Unlike the public variants it has no try/catch,
        /// so exceptions reach the caller.
        /// </summary>
        private string GetProtectedReferencePath(ISObjectBase Owner, string path)
        {
            if (Owner == null)
                return path;

            string sDirurl = string.Empty;

            sDirurl = UrlPath.Combine("~/", "protectedfiles", Owner.ReferID, path);
            string fullpath = MapPath(sDirurl);

            return fullpath;
        }

        /// <summary>
        /// Protected references give a single path. Language-independent references split FileList
        /// on ';', so "a.jpg;b.jpg" gives two paths. Language-dependent ones do the same for each
        /// language's FileList and skip empty lists and empty paths.
        /// </summary>
        private string[] GetUrlReferencePaths(ISObjectBase holder, URLReference reference)
        {
            if (reference.Protected)
            {
                string path = GetProtectedReferencePath(holder, reference.URLAddress);
                return new string[] { path };
            }

            if (reference.LangInDependent)
            {
                List<String> list = new List<string>();
                // A trailing ';' yields an empty entry. It is still mapped here, and RemoveFiles
                // drops anything that is not an existing file.
                String[] filelist = reference.FileList.Split(new char[] { ';' });
                foreach (String f in filelist)
                {
                    String path = GetPublicReferencePath(holder, f);
                    list.Add(path);
                }

                return list.ToArray();
            }
            else
            {
                List<string> list = new List<string>();
                for (int i = 0; i < reference.URLReferenceLangAttrs.Count; i++)
                {
                    URLReferenceLangAttrs attrLang = reference.URLReferenceLangAttrs[i];

                    if (!string.IsNullOrEmpty(attrLang.FileList))
                    {
                        string[] filelist = attrLang.FileList.Split(new char[] { ';' });
                        foreach (string f in filelist)
                        {
                            String path = GetPublicLangReferencePath(holder, attrLang.Language.Code, f);

                            if (!string.IsNullOrEmpty(path))
                                list.Add(path);
                        }
                    }
                }

                return list.ToArray();
            }
        }

        /// <summary>
        /// Writes only when the shared log exists; the constructor creates it, so calls after
        /// construction are logged.
        /// </summary>
        protected void log(string message)
        {
            if (_fileLog != null)
                _fileLog.Write(message);
        }
    }//class
}// namespace
