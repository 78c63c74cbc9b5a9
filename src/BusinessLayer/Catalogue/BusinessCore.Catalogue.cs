using System;
using Quaretix.InShop.BusinessLayer.FileRemoving;
using Quaretix.InShop.Misc.Exceptions;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Catalogue part of the business core: categories, product detail, product save rules, file
    /// removers and the friendly-URL manager.
    /// </summary>
    public partial class BusinessCore
    {
        /// <summary>
        /// Kinds of picture of a catalogue item.
        /// </summary>
        public enum EnumProductPicture
        {
            Thumbnail = 0,
            Picture = 1
        }

        private LevelTree _levelTree;
        private IFriendlyURLManager _friendlyUrlManager;

        /// <summary>
        /// Removes the server files of deleted or changed objects.
        /// </summary>
        public ServerFileRemover FileRemovers { get; set; }

        /// <summary>
        /// The friendly-URL manager this core uses; null means the shop-wide one
        /// (FriendlyURLManagerAccessor.Current).
        /// </summary>
        public IFriendlyURLManager FriendlyUrlManager
        {
            get { return _friendlyUrlManager; }
            set { _friendlyUrlManager = value; }
        }

        private LevelTree levelTree
        {
            get
            {
                if (_levelTree == null)
                    _levelTree = LevelTree.Load(this);
                return _levelTree;
            }
        }

        /// <summary>
        /// The category with the given ID. A missing category throws EdbItmNotExists when
        /// raiseIfMissing is true and gives null otherwise.
        /// </summary>
        public Level GetLevel(int idLevel, bool raiseIfMissing)
        {
            Level level = levelTree.Find(idLevel);
            if (level == null)
            {
                // a category created after the tree was read
                level = Level.Load(this, idLevel);
                if (level != null)
                    _levelTree = null;
            }
            if (level == null && raiseIfMissing)
                throw new EdbItmNotExists("Level " + idLevel + " does not exist.");
            return level;
        }

        /// <summary>
        /// The category with the given text ID (its unique ID, any case); null when there is none.
        /// </summary>
        public Level GetLevelByExternalID(string externalID)
        {
            if (string.IsNullOrEmpty(externalID))
                return null;
            return levelTree.FindByUniqueID(externalID.Trim());
        }

        /// <summary>
        /// The root of the catalogue tree (the first category without a parent).
        /// </summary>
        public Level GetLevelRoot()
        {
            Level root = levelTree.Root;
            if (root == null)
                throw new EdbItmNotExists("The catalogue has no root level.");
            return root;
        }

        /// <summary>
        /// The product with the given ID prepared for its detail page (throws EdbItmNotExists
        /// when there is none).
        /// </summary>
        public SelectedProduct GetSelectedProduct(int idProduct)
        {
            return new SelectedProduct(this, new Product(this, idProduct));
        }

        /// <summary>
        /// The save rules for objects of the given type, in their order. A rule counts as used
        /// only if it was applied and has not changed since the last full application
        /// (lastFullApply). Rules marked for removal are included only with includeRemoving.
        /// </summary>
        public SaveRulesList GetSaveRules(ISObjectTypeEnum objectType, bool onlyActive, DateTime lastFullApply, bool includeRemoving)
        {
            return SaveRulesList.Load(this, objectType, onlyActive, lastFullApply, includeRemoving);
        }
    }
}
