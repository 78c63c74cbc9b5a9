using System;
using System.Reflection;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.Modules.Settings
{
    /// <summary>
    /// Finds the setting storage providers (IInshopSettingStorageProvider classes of the shop's
    /// assembly) by the name of their StorageName attribute, e.g. "XMLFeedsStatus".
    /// </summary>
    public static class SettingStorageProviders
    {
        /// <summary>
        /// A new, not yet initialized provider registered under the storage name (compared
        /// ignoring case); null when no provider has that name.
        /// </summary>
        public static IInshopSettingStorageProvider Create(string storageName)
        {
            foreach (Type type in typeof(IInshopSettingStorageProvider).Assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(IInshopSettingStorageProvider).IsAssignableFrom(type))
                    continue;
                StorageNameAttribute attribute = (StorageNameAttribute)Attribute.GetCustomAttribute(type, typeof(StorageNameAttribute), false);
                if (attribute != null && string.Equals(attribute.Name, storageName, StringComparison.OrdinalIgnoreCase))
                    return (IInshopSettingStorageProvider)Activator.CreateInstance(type);
            }
            return null;
        }
    }
}
