using System;

namespace Quaretix.InShop.Misc.Cache
{
    /// <summary>
    /// A group of cache items: all items stored under one main key (compared case-insensitively),
    /// e.g. new CacheSubset("StoreStates").
    /// </summary>
    public class CacheSubset
    {
        public CacheSubset(string key)
        {
            Key = key;
        }

        /// <summary>The main key of the items in the subset.</summary>
        public string Key { get; private set; }

        /// <summary>Tells whether an item stored under the main key belongs to the subset.</summary>
        public bool Contains(string itemKey)
        {
            return string.Equals(Key, itemKey, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return Key;
        }
    }

    /// <summary>
    /// State and counters of a cache: when it was built and last cleared, hits and misses.
    /// </summary>
    public class CacheStateAndStatistics
    {
        public CacheStateAndStatistics()
        {
            CacheCreatedOn = DateTime.Now;
            LastClearCache = new LockDateTime(0L);
            Hits = new LockLong();
            Misses = new LockLong();
        }

        public DateTime CacheCreatedOn { get; private set; }

        /// <summary>Time of the last ClearCache (DateTime.MinValue when never cleared).</summary>
        public LockDateTime LastClearCache { get; private set; }

        public LockLong Hits { get; private set; }

        public LockLong Misses { get; private set; }
    }
}
