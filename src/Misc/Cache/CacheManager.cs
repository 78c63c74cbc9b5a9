using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using Quaretix.InShop.Misc.Logging;

namespace Quaretix.InShop.Misc.Cache
{
    /// <summary>
    /// Object cache of the shop. One instance lives in the application state for the whole
    /// application (ShopManager keeps it there); items are addressed by a main key, a sub key
    /// (hash) and five numbers (user, language and three more discriminators), and carry a
    /// priority (higher = kept longer) and an absolute expiry.
    /// Two tiers, chosen by implementation name: "MemoryCache" (in-process store) and
    /// "DiskCache" (serializable items pushed out of memory are kept as files under the cache
    /// directory); "CacheEmpty" (or any unknown name) switches a tier off. When a tier holds more
    /// than its capacity (item count), expired items and then RemoveFactor percent of the items
    /// with the lowest score (UsageWeight * hits + PriorityWeight * priority) are dropped.
    /// </summary>
    public class CacheManager : IDisposable
    {
        public const string MemoryImplementation = "MemoryCache";
        public const string DiskImplementation = "DiskCache";

        private const char KeySeparator = '\u001F';

        private class CacheItem
        {
            public string MainKey;
            public object Data;
            public int Priority;
            public DateTime Expires;
            public long Hits;
            public string DiskFile;
        }

        private readonly ConcurrentDictionary<string, CacheItem> _memory = new ConcurrentDictionary<string, CacheItem>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, CacheItem> _disk = new ConcurrentDictionary<string, CacheItem>(StringComparer.Ordinal);
        private readonly object _shrinkLock = new object();
        private readonly bool _memoryEnabled;
        private readonly bool _diskEnabled;
        private readonly CacheStateAndStatistics _state = new CacheStateAndStatistics();
        private string _diskCacheRoot;
        private FileSystemWatcher _watcher;
        private volatile bool _disposed;

        /// <summary>Cache with the given tiers and no disk directory (the disk tier stays off).</summary>
        public CacheManager(string diskImplementationName, string memoryImplementationName)
            : this(diskImplementationName, memoryImplementationName, null, null)
        {
        }

        /// <param name="diskImplementationName">"DiskCache" or "CacheEmpty".</param>
        /// <param name="memoryImplementationName">"MemoryCache" or "CacheEmpty".</param>
        /// <param name="diskCacheRoot">Directory of the disk tier.</param>
        /// <param name="logObject">Log for cache problems (may be set later).</param>
        public CacheManager(string diskImplementationName, string memoryImplementationName, string diskCacheRoot, LogObject logObject)
        {
            _memoryEnabled = string.Equals(memoryImplementationName, MemoryImplementation, StringComparison.OrdinalIgnoreCase);
            _diskEnabled = string.Equals(diskImplementationName, DiskImplementation, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(diskCacheRoot);
            _diskCacheRoot = diskCacheRoot;
            LogObject = logObject;
            Enabled = _memoryEnabled || _diskEnabled;

            MaxCacheMemoryCapacity = 10000;
            MaxCacheDiskCapacity = 50000;
            RemoveFactorMemory = 10;
            RemoveFactorDisk = 10;
            UsageWeight = 1;
            PriorityWeight = 1;
            UseMemoryTableTypes = true;

            if (_diskEnabled)
                prepareDiskRoot();
        }

        #region Settings

        /// <summary>False = nothing is stored and nothing is found.</summary>
        public bool Enabled { get; set; }

        public LogObject LogObject { get; set; }

        /// <summary>Item count of the memory tier above which it is shrunk.</summary>
        public int MaxCacheMemoryCapacity { get; set; }

        /// <summary>Item count of the disk tier above which it is shrunk.</summary>
        public int MaxCacheDiskCapacity { get; set; }

        /// <summary>Percentage of the memory tier dropped when it is full.</summary>
        public int RemoveFactorMemory { get; set; }

        /// <summary>Percentage of the disk tier dropped when it is full.</summary>
        public int RemoveFactorDisk { get; set; }

        /// <summary>Weight of an item's use count when choosing what to drop.</summary>
        public int UsageWeight { get; set; }

        /// <summary>Weight of an item's priority when choosing what to drop.</summary>
        public int PriorityWeight { get; set; }

        /// <summary>Whether DataSet/DataTable/DataView items are kept in memory.</summary>
        public bool UseMemoryTableTypes { get; set; }

        /// <summary>Whether DataSet/DataTable/DataView items may go to the disk tier.</summary>
        public bool UseDiskTableTypes { get; set; }

        /// <summary>Directories the disk tier may move to (see SetupFileSystemWatcher).</summary>
        public string[] DrivesForDiskSwitching { get; set; }

        public bool SwitchingDiskDrivesEnabled { get; set; }

        /// <summary>Collection caching setting: drop collections that were not saved.</summary>
        public bool RemoveUnsavedCollection { get; set; }

        /// <summary>Collection caching setting: cache randomly ordered collections too.</summary>
        public bool RandomCollectionCaching { get; set; }

        /// <summary>Collection caching setting: store the query a cached collection was built from.</summary>
        public bool CollectionSaveUsedQuery { get; set; }

        public CacheStateAndStatistics CacheStateAndStatistics
        {
            get { return _state; }
        }

        public bool IsDisposed
        {
            get { return _disposed; }
        }

        #endregion

        #region Items

        /// <summary>
        /// Stores an item valid for the given number of minutes.
        /// </summary>
        public void Add(string key, string subKey, object data, int idUser, int idLanguage, int param1, int param2, int param3, int priority, int validMinutes)
        {
            Add(key, subKey, data, idUser, idLanguage, param1, param2, param3, priority, DateTime.Now.AddMinutes(validMinutes));
        }

        /// <summary>
        /// Stores an item (replacing one under the same address) until the given time.
        /// A null item removes the address.
        /// </summary>
        public void Add(string key, string subKey, object data, int idUser, int idLanguage, int param1, int param2, int param3, int priority, DateTime expires)
        {
            if (!Enabled || _disposed || key == null)
                return;
            string fullKey = makeKey(key, subKey, idUser, idLanguage, param1, param2, param3);
            if (data == null)
            {
                removeKey(fullKey);
                return;
            }
            if (expires <= DateTime.Now)
                return;

            CacheItem item = new CacheItem { MainKey = key, Data = data, Priority = priority, Expires = expires };
            bool isTable = data is DataSet || data is DataTable || data is DataView;

            if (_memoryEnabled && (!isTable || UseMemoryTableTypes))
            {
                removeFromDisk(fullKey);
                _memory[fullKey] = item;
                if (_memory.Count > MaxCacheMemoryCapacity)
                    shrinkMemory();
            }
            else if (_diskEnabled && (!isTable || UseDiskTableTypes))
            {
                _memory.TryRemove(fullKey, out item);
                writeToDisk(fullKey, new CacheItem { MainKey = key, Data = data, Priority = priority, Expires = expires });
            }
        }

        /// <summary>The stored item, or null when it is missing or expired.</summary>
        public object Get(string key, string subKey, int idUser, int idLanguage, int param1, int param2, int param3)
        {
            if (!Enabled || _disposed || key == null)
                return null;
            string fullKey = makeKey(key, subKey, idUser, idLanguage, param1, param2, param3);
            DateTime now = DateTime.Now;

            CacheItem item;
            if (_memory.TryGetValue(fullKey, out item))
            {
                if (item.Expires > now)
                {
                    Interlocked.Increment(ref item.Hits);
                    _state.Hits.Inc();
                    return item.Data;
                }
                _memory.TryRemove(fullKey, out item);
            }
            else if (_disk.TryGetValue(fullKey, out item))
            {
                object data = item.Expires > now ? readFromDisk(item) : null;
                if (data != null)
                {
                    Interlocked.Increment(ref item.Hits);
                    _state.Hits.Inc();
                    return data;
                }
                removeFromDisk(fullKey);
            }
            _state.Misses.Inc();
            return null;
        }

        public void Remove(string key, string subKey, int idUser, int idLanguage, int param1, int param2, int param3)
        {
            if (key == null)
                return;
            removeKey(makeKey(key, subKey, idUser, idLanguage, param1, param2, param3));
        }

        /// <summary>Removes every item of the subset (all items stored under its main key).</summary>
        public void MarkToRemoveAllItemsBySubset(CacheSubset subset)
        {
            if (subset == null)
                return;
            foreach (KeyValuePair<string, CacheItem> pair in _memory.ToArray())
            {
                if (subset.Contains(pair.Value.MainKey))
                {
                    CacheItem removed;
                    _memory.TryRemove(pair.Key, out removed);
                }
            }
            foreach (KeyValuePair<string, CacheItem> pair in _disk.ToArray())
            {
                if (subset.Contains(pair.Value.MainKey))
                    removeFromDisk(pair.Key);
            }
        }

        /// <summary>Removes all items and records the time of clearing.</summary>
        public void ClearCache()
        {
            _memory.Clear();
            foreach (string key in _disk.Keys.ToArray())
                removeFromDisk(key);
            _state.LastClearCache.DateTime = DateTime.Now;
        }

        private void removeKey(string fullKey)
        {
            CacheItem removed;
            _memory.TryRemove(fullKey, out removed);
            removeFromDisk(fullKey);
        }

        private static string makeKey(string key, string subKey, int idUser, int idLanguage, int param1, int param2, int param3)
        {
            StringBuilder sb = new StringBuilder(key.Length + 40);
            sb.Append(key).Append(KeySeparator).Append(subKey ?? string.Empty).Append(KeySeparator)
              .Append(idUser.ToString(CultureInfo.InvariantCulture)).Append(KeySeparator)
              .Append(idLanguage.ToString(CultureInfo.InvariantCulture)).Append(KeySeparator)
              .Append(param1.ToString(CultureInfo.InvariantCulture)).Append(KeySeparator)
              .Append(param2.ToString(CultureInfo.InvariantCulture)).Append(KeySeparator)
              .Append(param3.ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        #endregion

        #region Shrinking

        private long score(CacheItem item)
        {
            return (long)UsageWeight * Interlocked.Read(ref item.Hits) + (long)PriorityWeight * item.Priority;
        }

        /// <summary>
        /// Drops expired items, then the lowest-scored RemoveFactorMemory percent; serializable
        /// items dropped from memory move to the disk tier when it is on.
        /// </summary>
        private void shrinkMemory()
        {
            if (!Monitor.TryEnter(_shrinkLock))
                return;
            try
            {
                DateTime now = DateTime.Now;
                CacheItem removed;
                foreach (KeyValuePair<string, CacheItem> pair in _memory.ToArray())
                {
                    if (pair.Value.Expires <= now)
                        _memory.TryRemove(pair.Key, out removed);
                }
                if (_memory.Count <= MaxCacheMemoryCapacity)
                    return;

                int toRemove = Math.Max(_memory.Count - MaxCacheMemoryCapacity,
                    (int)Math.Ceiling(_memory.Count * Math.Max(1, Math.Min(100, RemoveFactorMemory)) / 100.0));
                foreach (KeyValuePair<string, CacheItem> pair in _memory.ToArray().OrderBy(p => score(p.Value)).Take(toRemove))
                {
                    if (_memory.TryRemove(pair.Key, out removed) && _diskEnabled)
                    {
                        bool isTable = removed.Data is DataSet || removed.Data is DataTable || removed.Data is DataView;
                        if ((!isTable || UseDiskTableTypes) && removed.Data.GetType().IsSerializable)
                            writeToDisk(pair.Key, removed);
                    }
                }
            }
            finally
            {
                Monitor.Exit(_shrinkLock);
            }
        }

        private void shrinkDisk()
        {
            DateTime now = DateTime.Now;
            foreach (KeyValuePair<string, CacheItem> pair in _disk.ToArray())
            {
                if (pair.Value.Expires <= now)
                    removeFromDisk(pair.Key);
            }
            if (_disk.Count <= MaxCacheDiskCapacity)
                return;
            int toRemove = Math.Max(_disk.Count - MaxCacheDiskCapacity,
                (int)Math.Ceiling(_disk.Count * Math.Max(1, Math.Min(100, RemoveFactorDisk)) / 100.0));
            foreach (KeyValuePair<string, CacheItem> pair in _disk.ToArray().OrderBy(p => score(p.Value)).Take(toRemove))
                removeFromDisk(pair.Key);
        }

        #endregion

        #region Disk tier

        private void prepareDiskRoot()
        {
            try
            {
                Directory.CreateDirectory(_diskCacheRoot);
                // Files left by an earlier run are not indexed: the disk tier starts empty.
                foreach (string file in Directory.GetFiles(_diskCacheRoot, "*.cache"))
                    File.Delete(file);
            }
            catch (Exception ex)
            {
                logProblem("Disk cache directory cannot be prepared: " + _diskCacheRoot, ex);
            }
        }

        private void writeToDisk(string fullKey, CacheItem item)
        {
            if (item.Data == null || !item.Data.GetType().IsSerializable)
                return;
            string root = _diskCacheRoot;
            string file = Path.Combine(root, Guid.NewGuid().ToString("N") + ".cache");
            try
            {
                using (FileStream fs = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    new BinaryFormatter().Serialize(fs, item.Data);
                }
            }
            catch (Exception ex)
            {
                deleteFile(file);
                logProblem("Item cannot be written to the disk cache: " + item.MainKey, ex);
                return;
            }
            CacheItem diskItem = new CacheItem { MainKey = item.MainKey, Priority = item.Priority, Expires = item.Expires, Hits = item.Hits, DiskFile = file };
            CacheItem old = null;
            _disk.AddOrUpdate(fullKey, diskItem, (k, existing) => { old = existing; return diskItem; });
            if (old != null && old.DiskFile != null)
                deleteFile(old.DiskFile);
            if (_disk.Count > MaxCacheDiskCapacity)
                shrinkDisk();
        }

        private object readFromDisk(CacheItem item)
        {
            using (FileStream fs = new FileStream(item.DiskFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return new BinaryFormatter().Deserialize(fs);
            }
        }

        private void removeFromDisk(string fullKey)
        {
            CacheItem removed;
            if (_disk.TryRemove(fullKey, out removed) && removed.DiskFile != null)
                deleteFile(removed.DiskFile);
        }

        private static void deleteFile(string file)
        {
            if (File.Exists(file))
                File.Delete(file);
        }

        /// <summary>
        /// Chooses the startup directory of the disk tier among the switching directories: the
        /// one whose drive has the most free space gets a new, empty sub-directory (so the items
        /// cache starts empty). Empty entries are skipped; with no usable entry the root is used.
        /// </summary>
        public static string GetStartupCacheRootDirectory(string cacheRoot, string[] drives)
        {
            string best = null;
            long bestFree = -1;
            if (drives != null)
            {
                foreach (string drive in drives)
                {
                    if (string.IsNullOrWhiteSpace(drive))
                        continue;
                    string dir = drive.Trim();
                    try
                    {
                        Directory.CreateDirectory(dir);
                        long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace;
                        if (free > bestFree)
                        {
                            bestFree = free;
                            best = dir;
                        }
                    }
                    catch (Exception)
                    {
                        // An unusable directory is not a candidate.
                    }
                }
            }
            if (best == null)
                best = cacheRoot;
            string result = Path.Combine(best, "cache_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(result);
            return result;
        }

        /// <summary>
        /// Watches the disk tier's directory: when it disappears (drive removed, directory
        /// deleted), the disk tier moves to a fresh directory on the best other switching drive.
        /// </summary>
        public void SetupFileSystemWatcher()
        {
            if (!_diskEnabled || string.IsNullOrEmpty(_diskCacheRoot))
                return;
            string full = Path.GetFullPath(_diskCacheRoot).TrimEnd(Path.DirectorySeparatorChar);
            string parent = Path.GetDirectoryName(full);
            if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
                return;
            if (_watcher != null)
                _watcher.Dispose();
            _watcher = new FileSystemWatcher(parent, Path.GetFileName(full));
            _watcher.NotifyFilter = NotifyFilters.DirectoryName;
            _watcher.Deleted += (s, e) => switchDiskDrive();
            _watcher.Renamed += (s, e) => switchDiskDrive();
            _watcher.EnableRaisingEvents = true;
        }

        private void switchDiskDrive()
        {
            if (!SwitchingDiskDrivesEnabled || _disposed)
                return;
            string current = _diskCacheRoot;
            string[] others = (DrivesForDiskSwitching ?? new string[0])
                .Where(d => !string.IsNullOrWhiteSpace(d) && (current == null ||
                    !Path.GetFullPath(current).StartsWith(Path.GetFullPath(d.Trim()), StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            try
            {
                _disk.Clear();
                _diskCacheRoot = GetStartupCacheRootDirectory(current != null ? Path.GetDirectoryName(Path.GetFullPath(current)) : null, others);
                logProblem("Disk cache moved to " + _diskCacheRoot, null);
                SetupFileSystemWatcher();
            }
            catch (Exception ex)
            {
                logProblem("Disk cache cannot be moved", ex);
            }
        }

        #endregion

        private void logProblem(string message, Exception ex)
        {
            LogObject log = LogObject;
            if (log == null)
                return;
            log.WriteMessage(new MessageLogRequest(LogFileIdentifier.EventsLogFile, 2, 0, 0, "CacheManager: " + message,
                ex == null ? null : ex.ToString()));
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            if (_watcher != null)
            {
                _watcher.Dispose();
                _watcher = null;
            }
            ClearCache();
        }
    }
}
