using System;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Names and finds the local copies of product files downloaded from other servers.
    /// </summary>
    public interface IFilenameComparer
    {
        /// <summary>
        /// Whether downloading product files is switched on.
        /// </summary>
        bool DownloadProductFiles { get; }

        /// <summary>
        /// Domains product files may be downloaded from.
        /// </summary>
        string DownloadProductFilesDomains { get; }

        /// <summary>
        /// File extensions that may be downloaded.
        /// </summary>
        string DownloadProductFilesExts { get; }

        /// <summary>
        /// Root folder for pictures under the given application path.
        /// </summary>
        string GetMapPicturePath(string path);

        string GetMapPicturePath();

        /// <summary>
        /// File name (without extension) for the object's copy of the URL.
        /// </summary>
        string CreateFilename(string ObjectIdent, string Url);

        /// <summary>
        /// Finds an existing copy in the folder.
        /// </summary>
        bool CheckFile(string Filename, string Extension, string DirectoryPath, out string ExistingFilename);

        object ChangePropertyValue(object obj, string propName, object newValue);
    }
}
