using Quaretix.InShop.Modules;
using Quaretix.InShop.Modules.Settings;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A provider of setting storages for one area of settings (named by its StorageName
    /// attribute, e.g. "XMLFeedsStatus").
    /// </summary>
    public interface IInshopSettingStorageProvider
    {
        /// <summary>Prepares the provider for the shop and the client; false when it cannot work.</summary>
        bool Init(IBaseShopManager shopManager, IClientSetting clientSetting);

        /// <summary>The storage of the property; null when this provider does not store it.</summary>
        ISettingStorage GetStorage(string section, string subSection, string property, ObjectScheme scheme);

        /// <summary>Writes the changes made through the storages.</summary>
        void SaveChanges();
    }
}
