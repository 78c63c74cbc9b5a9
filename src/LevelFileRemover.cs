/*
 * Deletes a catalogue level's thumbnail and picture files, then hands the level to the base
 * remover for its URL-reference files. Thumbnail and picture paths are built under
 * catalogue\levels\thumbs or catalogue\levels\pictures, either in the external inshop_files folder
 * or through MapPath. The level decides through IsAmbiguousThumbnail and IsAmbiguousPicture
 * whether a file may go; files it reports as ambiguous are kept and only logged. RemovePicture
 * applies the same rules to a single named file.
 */
using System;
using System.IO;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Modules;

using Quaretix.InShop.BusinessLayer.FileRemoving;
using static Quaretix.InShop.BusinessLayer.BusinessCore;

namespace Quaretix.InShop.ShopManager
{
    /// <summary>
    /// IFileRemover is listed again, so interface calls on this class map to the RemoveFiles
    /// methods declared here rather than to the base's virtual ones.
    /// </summary>
    internal class LevelFileRemover : ISObjectBaseFileRemover, ILevelPictureRemover, IFileRemover
    {
        public LevelFileRemover(ServerFileRemover mainRemover) : base(mainRemover) { }

        /// <summary>
        /// These methods hide the base methods instead of overriding them; a call through an
        /// ISObjectBaseFileRemover reference still runs the base version.
        /// </summary>
        public bool RemoveFiles(BaseBusinessObject owner)
        {
            return RemoveFiles(owner, string.Empty);
        }

        /// <summary>
        /// Returns true for every Level, whether or not anything was deleted, and false for any
        /// other owner.
        /// </summary>
        public bool RemoveFiles(BaseBusinessObject owner, string Reason)
        {


            if ((owner is Level))
            {
                Level level = (owner as Level);

                var thumb = level.Thumbnail;
                if (!string.IsNullOrEmpty(thumb))
                {
                    var fullpath = getThumbPath(thumb);
                    if (!string.IsNullOrEmpty(fullpath) && (File.Exists(fullpath)))
                    {
                        // A file the level reports as ambiguous is kept on disk and only logged.
                        if (!level.IsAmbiguousThumbnail(level.Thumbnail))
                        {
                            File.Delete(fullpath);
                            log("RemoveFiles( IDLevel: " + level.IDLevel.ToString() + ") - Deleted thumb file: " + fullpath + ", Reason: " + Reason);
                        }
                        else
                        {
                            log("RemoveFiles( IDLevel: " + level.IDLevel.ToString() + ") - Ambiguous thumb file: " + fullpath + ", Reason: " + Reason);
                        }
                    }
                }

                var picture = level.Picture;
                if (!string.IsNullOrEmpty(picture))
                {
                    var fullpath = getPicturePath(picture);
                    if (!string.IsNullOrEmpty(fullpath) && (File.Exists(fullpath)))
                    {
                        if (!level.IsAmbiguousPicture(level.Picture))
                        {
                            File.Delete(fullpath);
                            log("RemoveFiles( IDLevel: " + level.IDLevel.ToString() + ") - Deleted picture file: " + fullpath + ", Reason: " + Reason);
                        }
                        else
                        {
                            log("RemoveFiles( IDLevel: " + level.IDLevel.ToString() + ") - Ambiguous picture file: " + fullpath + ", Reason: " + Reason);
                        }
                    }
                }

                // The base removes the level's URL-reference files; its result does not affect
                // this method's return value.
                base.RemoveFiles(owner, Reason);
                return true;
            }

            return false;
        }



        /// <summary>
        /// For "x.jpg" the url is built under "~/catalogue/levels/thumbs". In the external case the
        /// leading "~/" is dropped and slashes become backslashes before the path is joined to
        /// "{AppPath}..\inshop_files". Otherwise MapPath resolves it.
        /// </summary>
        private string getThumbPath(string thumb)
        {

            try
            {
                string fullpath = UrlPath.Combine("~/catalogue", "levels", "thumbs", thumb);

                if (PicturesRootIsOutsideInshop)
                {
                    string applicationPath = this._AppPath;
                    applicationPath = Path.Combine(applicationPath, @"..\inshop_files");
                    fullpath = Path.Combine(applicationPath, fullpath.Substring(2).Replace("/", @"\"));
                }
                else
                {
                    fullpath = MapPath(fullpath);
                }

                return fullpath;
            }
            catch (Exception)
            {
                // Any failure yields an empty string, which every caller treats as nothing to
                // delete.
                return string.Empty;
            }
        }

        /// <summary>
        /// Same as getThumbPath but for the "pictures" folder.
        /// </summary>
        private string getPicturePath(string picture)
        {

            try
            {
                string fullpath = UrlPath.Combine("~/catalogue", "levels", "pictures", picture);

                if (PicturesRootIsOutsideInshop)
                {
                    string applicationPath = this._AppPath;
                    applicationPath = Path.Combine(applicationPath, @"..\inshop_files");
                    fullpath = Path.Combine(applicationPath, fullpath.Substring(2).Replace("/", @"\"));
                }
                else
                {
                    fullpath = MapPath(fullpath);
                }

                return fullpath;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public void RemovePicture(Level level, string fileName, Quaretix.InShop.BusinessLayer.BusinessCore.EnumProductPicture type)
        {
            RemovePicture( level,  fileName,  type, string.Empty);
        }

        /// <summary>
        /// Web urls starting with http or https are skipped, and so are names whose resolved file
        /// does not exist. The ambiguity check uses the given file name, not the resolved path.
        /// </summary>
        public void RemovePicture(Level level, string fileName, Quaretix.InShop.BusinessLayer.BusinessCore.EnumProductPicture type, string Reason)
        {
            string fullpath = fileName;

            // protect picture servis urls from removing..
            if (UrlPath.StartsHttpProtocol(fullpath) || UrlPath.StartsHttpsProtocol(fullpath))
                return;

            if (type == EnumProductPicture.Thumbnail)
                fullpath = getThumbPath(fileName);
            else
                fullpath = getPicturePath(fileName);

            if (string.IsNullOrEmpty(fullpath) || (!File.Exists(fullpath)))
                return;

            if (CanRemoveFile(level, fileName, type))
            {
                File.Delete(fullpath);
                log("RemovePicture( IDLevel: " + level.IDLevel + ") - Deleted " + type.ToString() + " file: " + fullpath + ", Reason: " + Reason);
            }
            else
            {
                log("RemovePicture(IDLevel: " + level.IDLevel + ") - Ambiguous " + type.ToString() + " file: " + fullpath + ", Reason: " + Reason);
            }
        }

        /// <summary>
        /// Starts from true, so enum values other than Picture and Thumbnail always allow removal.
        /// An exception from the level returns false, which keeps the file.
        /// </summary>
        private bool CanRemoveFile(Level level, string fileName, EnumProductPicture type)
        {
            bool result = true;

            try
            {
                switch (type)
                {
                    case EnumProductPicture.Picture:
                        result = !level.IsAmbiguousPicture(fileName);
                        break;
                    case EnumProductPicture.Thumbnail:
                        result = !level.IsAmbiguousThumbnail(fileName);
                        break;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return result;
        }

    }
}
