using System;
using System.Threading.Tasks;
using Quaretix.InShop.Misc.Configuration;
using Quaretix.InShop.ShopManager;

namespace Quaretix.InShop.BusinessLayer.FileRemoving
{
    /// <summary>
    /// Entry point of file removing for a business core: knows the application path and the
    /// database, and hands each object to the remover for its kind (URL reference, category,
    /// any other shop object with attached files).
    /// </summary>
    public class ServerFileRemover : IFileRemover
    {
        private readonly string _appPath;
        private readonly string _dbConnectionString;
        private ISObjectBaseFileRemover _objectRemover;
        private LevelFileRemover _levelRemover;
        private URLReferenceFileRemover _urlReferenceRemover;

        public ServerFileRemover(string appPath, string dbConnectionString)
        {
            _appPath = appPath ?? string.Empty;
            _dbConnectionString = dbConnectionString;
        }

        /// <summary>
        /// Creates the remover for the business core's database and the running application's
        /// folder, with its object, category and URL-reference removers.
        /// </summary>
        public static ServerFileRemover GetInstance(BusinessCore businessCore)
        {
            string appPath = ConfigManager.ApplicationPath;

            ServerFileRemover remover = new ServerFileRemover(appPath, businessCore.DBEngineMod.ConnectionString);
            remover.createRemovers();
            return remover;
        }

        private void createRemovers()
        {
            _objectRemover = new ISObjectBaseFileRemover(this);
            _levelRemover = new LevelFileRemover(this);
            _urlReferenceRemover = new URLReferenceFileRemover(this);
        }

        /// <summary>
        /// Folder of the application (files\, protectedfiles\, catalogue\ and Logs\ live under it).
        /// </summary>
        public string AppPath
        {
            get { return _appPath; }
        }

        public string DBConnectionString
        {
            get { return _dbConnectionString; }
        }

        private IFileRemover getRemover(BaseBusinessObject owner)
        {
            if (_objectRemover == null)
                createRemovers();

            if (owner is URLReference)
                return _urlReferenceRemover;
            if (owner is Level)
                return _levelRemover;
            if (owner is ISObjectBase)
                return _objectRemover;
            return null;
        }

        /// <summary>
        /// Removes the owner's files; false when nothing was removed or the owner has no files.
        /// </summary>
        public bool RemoveFiles(BaseBusinessObject owner, string Reason)
        {
            IFileRemover remover = getRemover(owner);
            return remover != null && remover.RemoveFiles(owner, Reason);
        }

        public void RemovePicture(Level level, string fileName, BusinessCore.EnumProductPicture type, string Reason)
        {
            if (_levelRemover == null)
                createRemovers();
            _levelRemover.RemovePicture(level, fileName, type, Reason);
        }
    }
}
