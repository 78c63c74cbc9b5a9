using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// Persistent registry of the module manager and the tag manager (dbo.SMA_InShopModuleItemState):
    /// disabled actions and tags, and the module/tag assembly files registered at run time.
    /// Read once per process; every change is written through.
    /// </summary>
    internal static class InShopModuleRegistryStore
    {
        public const string ItemAction = "ACTION";
        public const string ItemTag = "TAG";
        public const string ItemModuleFile = "MODULEFILE";
        public const string ItemTagFile = "TAGFILE";

        private static readonly object _lock = new object();
        private static bool _loaded;
        // item type -> (name -> enabled)
        private static readonly Dictionary<string, Dictionary<string, bool>> _items = new Dictionary<string, Dictionary<string, bool>>(StringComparer.OrdinalIgnoreCase);
        // module or tag assembly file (full path) -> its loadable types
        private static readonly Dictionary<string, Type[]> _fileTypes = new Dictionary<string, Type[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the registry from the database unless it was read already (when the database
        /// cannot be read, the registry stays empty and is read again next time).
        /// </summary>
        public static void EnsureLoaded(DBEngine dbEngine)
        {
            lock (_lock)
            {
                if (_loaded)
                    return;

                Dictionary<string, Dictionary<string, bool>> items = new Dictionary<string, Dictionary<string, bool>>(StringComparer.OrdinalIgnoreCase);
                using (SqlDataReader reader = dbEngine.ExecuteReader(CommandType.Text,
                    "SELECT strItemType, strName, bitEnabled FROM dbo.SMA_InShopModuleItemState"))
                {
                    while (reader.Read())
                    {
                        string type = Convert.ToString(reader.GetValue(0));
                        string name = Convert.ToString(reader.GetValue(1));
                        bool enabled = Convert.ToBoolean(reader.GetValue(2));
                        getSet(items, type)[name] = enabled;
                    }
                }

                _items.Clear();
                foreach (KeyValuePair<string, Dictionary<string, bool>> pair in items)
                    _items[pair.Key] = pair.Value;
                _loaded = true;
            }
        }

        /// <summary>False only when the item is stored as disabled.</summary>
        public static bool IsEnabled(string itemType, string name)
        {
            lock (_lock)
            {
                Dictionary<string, bool> set;
                bool enabled;
                if (name != null && _items.TryGetValue(itemType, out set) && set.TryGetValue(name, out enabled))
                    return enabled;
                return true;
            }
        }

        /// <summary>Names of the items of the type stored as enabled (e.g. registered files).</summary>
        public static List<string> GetEnabledNames(string itemType)
        {
            List<string> result = new List<string>();
            lock (_lock)
            {
                Dictionary<string, bool> set;
                if (_items.TryGetValue(itemType, out set))
                {
                    foreach (KeyValuePair<string, bool> pair in set)
                    {
                        if (pair.Value)
                            result.Add(pair.Key);
                    }
                }
            }
            return result;
        }

        /// <summary>Stores the item's state (database first, then memory).</summary>
        public static void SetItem(DBEngine dbEngine, string itemType, string name, bool enabled)
        {
            lock (_lock)
            {
                writeItem(dbEngine, itemType, name, enabled);
                getSet(_items, itemType)[name] = enabled;
            }
        }

        /// <summary>Removes the item; true when it was stored.</summary>
        public static bool RemoveItem(DBEngine dbEngine, string itemType, string name)
        {
            lock (_lock)
            {
                int count = dbEngine.ExecuteNonQuery(CommandType.Text,
                    "DELETE FROM dbo.SMA_InShopModuleItemState WHERE strItemType = @strItemType AND strName = @strName",
                    new SqlParameter("@strItemType", itemType),
                    new SqlParameter("@strName", name));
                Dictionary<string, bool> set;
                bool removed = _items.TryGetValue(itemType, out set) && set.Remove(name);
                return removed || count > 0;
            }
        }

        private static void writeItem(DBEngine dbEngine, string itemType, string name, bool enabled)
        {
            int count = dbEngine.ExecuteNonQuery(CommandType.Text,
                "UPDATE dbo.SMA_InShopModuleItemState SET bitEnabled = @bitEnabled WHERE strItemType = @strItemType AND strName = @strName",
                new SqlParameter("@bitEnabled", enabled),
                new SqlParameter("@strItemType", itemType),
                new SqlParameter("@strName", name));
            if (count <= 0)
            {
                dbEngine.ExecuteNonQuery(CommandType.Text,
                    "INSERT INTO dbo.SMA_InShopModuleItemState (strItemType, strName, bitEnabled) VALUES (@strItemType, @strName, @bitEnabled)",
                    new SqlParameter("@strItemType", itemType),
                    new SqlParameter("@strName", name),
                    new SqlParameter("@bitEnabled", enabled));
            }
        }

        /// <summary>
        /// The classes (public, non-abstract) of an assembly file that are of the kind, e.g.
        /// IInShopModule or IInShopTag; each file is read once per process.
        /// </summary>
        public static List<Type> GetFileClasses(string path, Type kind)
        {
            Type[] types;
            bool read;
            lock (_lock)
            {
                read = _fileTypes.TryGetValue(path, out types);
            }
            if (!read)
            {
                types = GetLoadableTypes(Assembly.LoadFrom(path));
                lock (_lock)
                {
                    _fileTypes[path] = types;
                }
            }

            List<Type> found = new List<Type>();
            foreach (Type type in types)
            {
                if (type.IsPublic && !type.IsAbstract && kind.IsAssignableFrom(type))
                    found.Add(type);
            }
            return found;
        }

        /// <summary>
        /// The types of an assembly that could be loaded (a type whose dependency is missing is
        /// left out).
        /// </summary>
        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                List<Type> types = new List<Type>();
                foreach (Type type in ex.Types)
                {
                    if (type != null)
                        types.Add(type);
                }
                return types.ToArray();
            }
        }

        private static Dictionary<string, bool> getSet(Dictionary<string, Dictionary<string, bool>> items, string itemType)
        {
            Dictionary<string, bool> set;
            if (!items.TryGetValue(itemType, out set))
            {
                set = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                items[itemType] = set;
            }
            return set;
        }
    }
}
