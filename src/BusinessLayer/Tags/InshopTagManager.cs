using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.InShopModuleInterface;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.Configuration;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Registers tag assemblies: the public IInShopTag classes of a registered file become tags
    /// of every module manager made afterwards (the file is stored in the module registry,
    /// dbo.SMA_InShopModuleItemState, and loaded again after a restart).
    /// </summary>
    public class InshopTagManager
    {
        private readonly DBEngine _dbEngine;
        private readonly IBaseShopManager _shopManager;

        public InshopTagManager(DBEngine dbEngine, CacheManager cacheManager, LogObject logObject, ConfigManager configManager, BusinessCore businessCore, InshopSessionState frontEndSession, IBaseShopManager shopManager)
        {
            _dbEngine = dbEngine;
            _shopManager = shopManager;
            try
            {
                InShopModuleRegistryStore.EnsureLoaded(dbEngine);
            }
            catch (Exception ex)
            {
                logError(ex, "LoadRegistry");
            }
        }

        /// <summary>
        /// Registers a tag assembly file; false when it does not exist, holds no tag class or
        /// cannot be loaded.
        /// </summary>
        public bool RegisterTag(string tagAssemblyFileName)
        {
            try
            {
                string path = Path.GetFullPath(tagAssemblyFileName);
                if (!File.Exists(path))
                    return false;
                if (InShopModuleRegistryStore.GetFileClasses(path, typeof(IInShopTag)).Count == 0)
                    return false;
                InShopModuleRegistryStore.SetItem(_dbEngine, InShopModuleRegistryStore.ItemTagFile, path, true);
                return true;
            }
            catch (Exception ex)
            {
                logError(ex, "RegisterTag");
                return false;
            }
        }

        /// <summary>
        /// Creates a tag: through a constructor taking the infrastructure, else the one without
        /// parameters.
        /// </summary>
        public static IInShopTag CreateTag(Type tagType, InShopModuleInfrastructure infrastructure)
        {
            ConstructorInfo withInfrastructure = tagType.GetConstructor(new Type[] { typeof(InShopModuleInfrastructure) });
            if (withInfrastructure != null)
                return (IInShopTag)withInfrastructure.Invoke(new object[] { infrastructure });
            return (IInShopTag)Activator.CreateInstance(tagType);
        }

        private void logError(Exception ex, string action)
        {
            _shopManager.LogError(ex, LogLevel.Error, "TagManager", action);
        }
    }
}
