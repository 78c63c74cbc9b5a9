/*
 * Provides path and file helpers for stored product pictures and downloaded product files. The
 * constructor reads three download settings from the web config through ShopManager, and each
 * property re-reads its setting only when its field is unset. The picture-root flag is read on
 * first access. GetMapPicturePath picks the folder for pictures, CreateFilename builds a name from
 * an object identifier and a URL, and CheckFile looks for an existing file with that name in a
 * directory. ChangePropertyValue sets a property by reflection when the value fits its type.
 */
using System;
using System.IO;
using System.Web;
using System.Reflection;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.ShopManager
{
    public class FilenameComparer : IFilenameComparer 
    {
        private bool? _PicturesRootIsOutsideInshop = null;
        private bool? _downloadProductFiles = null;
        private string _downloadProductFilesDomains = "";
        private string _downloadProductFilesExts = "";

        public FilenameComparer()
        {
            _downloadProductFiles = ShopManager.getWebConfigValue("Catalogue.DownloadProductFiles.Enabled", false);
            _downloadProductFilesDomains = ShopManager.getWebConfigValue("Catalogue.DownloadProductFiles.Domains", "");
            _downloadProductFilesExts = ShopManager.getWebConfigValue("Catalogue.DownloadProductFiles.Exts", "");
        }
        
        string MapPath(string MapPath)
        {
            return ShopManager.getMapPathString(MapPath);
        }

        #region properties

        public bool DownloadProductFiles
        {
            get
            {
                if (!_downloadProductFiles.HasValue)
                    _downloadProductFiles = ShopManager.getWebConfigValue("Catalogue.DownloadProductFiles.Enabled", false);
                return _downloadProductFiles.Value;

            }
        }

        public string DownloadProductFilesDomains
        {
            get
            {
                if (_downloadProductFilesDomains == null)
                    _downloadProductFilesDomains = ShopManager.getWebConfigValue("Catalogue.DownloadProductFiles.Domains", "");
                return _downloadProductFilesDomains;
            }
        }

        public string DownloadProductFilesExts
        {
            get
            {
                if (_downloadProductFilesExts == null)
                    _downloadProductFilesExts = ShopManager.getWebConfigValue("Catalogue.DownloadProductFiles.Exts", "");
                return _downloadProductFilesExts;
            }
        }

        protected bool PicturesRootIsOutsideInshop
        {
            get
            {
                if (!_PicturesRootIsOutsideInshop.HasValue)
                {
                    // The flag is read once and cached, so this instance does not see later
                    // changes to the setting.
                    _PicturesRootIsOutsideInshop = (bool)ShopManager.getWebConfigValue("PicturesRootIsOutsideInshop", false);
                }
                return _PicturesRootIsOutsideInshop.Value;
            }
        }

        #endregion

        /// <summary>
        /// getMapPath for uploading photo
        /// </summary>
        public string GetMapPicturePath(string path)
        {
            string MapPath = path;
            if (PicturesRootIsOutsideInshop)
            {
                // Moves to the parent of the given path and uses its inshop_files folder, so
                // C:\sites\shop\ becomes C:\sites and then C:\sites\inshop_files. Trailing
                // backslashes are trimmed first so that the parent is not the path itself.
                string ApplicationPath = Path.GetDirectoryName(MapPath.TrimEnd('\\'));
                MapPath = Path.Combine(ApplicationPath, "inshop_files");
            }
            return MapPath;
        }

        public string GetMapPicturePath()
        {
            // HttpRuntime.AppDomainAppPath is the physical root folder of the running web
            // application.
            return GetMapPicturePath(HttpRuntime.AppDomainAppPath);
        }

        public string CreateFilename(string ObjectIdent, string Url)
        {
            string ret = "";
            // The identifier and the value returned for the URL are joined by an underscore, so
            // identifier 42 gives 42_ followed by that value.
            ret = ObjectIdent + "_" + StringUtils.GetSHA256Hash(Url);
            return ret;
        }
        
        public bool CheckFile(string Filename, string Extension, string DirectoryPath, out string ExistingFilename)
        {
            bool ret = false;
            ExistingFilename = "";

            if (Directory.Exists(DirectoryPath))
            {
                // full filename if extension exists, otherwise search for filename.*
                var fileMask = string.IsNullOrEmpty(Extension) ? Filename + ".*" : Filename + "." + Extension.TrimStart('.');
                // Leading dots are trimmed, so both png and .png give Filename.png. When several
                // files match, the first one returned by Directory.GetFiles is reported, and that
                // order is not guaranteed.
                var files = Directory.GetFiles(DirectoryPath, fileMask, SearchOption.TopDirectoryOnly);
                if (files.Length > 0)
                {
                    ExistingFilename = Path.GetFileName(files[0]);
                    return true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Nasetuje object a jeho property nastavi na valtgue
        /// </summary>
        /// <param name="obj">object</param>
        /// <param name="propName">property</param>
        /// <param name="newValue">hodnota</param>
        /// <returns>uraveny object</returns>
        public object ChangePropertyValue(object obj, string propName, object newValue)
        {
            PropertyInfo TPocetClenu = obj.GetType().GetProperty(propName);

            // The value is ignored when the property is missing or read-only, when null is passed,
            // or when the value's type is not assignable to the property. A long value for an int
            // property is skipped, while a boxed int fits.
            if (TPocetClenu != null && TPocetClenu.CanWrite && newValue != null && TPocetClenu.PropertyType.IsAssignableFrom(newValue.GetType()))
            {
                TPocetClenu.SetValue(obj, newValue);
            }
            // The same object is returned whether or not it was changed.
            return obj;
        }
    }
}
