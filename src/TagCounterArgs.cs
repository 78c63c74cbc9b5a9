using System;

namespace Quaretix.InShop
{
    /// <summary>
    /// Measurements of one call of a collection tag, collected in time-debug mode
    /// (ShopManager.IncCollectionCounter → CollectionTagCounter).
    /// </summary>
    public class CollectionTagCounterArgs
    {
        /// <summary>Name of the call (tag with its identifying parameters).</summary>
        public string Name { get; set; }

        /// <summary>The SQL the collection ran (when it opened the database).</summary>
        public string SQL { get; set; }

        /// <summary>Why the result was not cached (empty when it was cacheable).</summary>
        public string NoCacheReason { get; set; }

        public bool IsRandom { get; set; }

        /// <summary>True for a call made inside another measured call.</summary>
        public bool IsRecursiveCall { get; set; }

        /// <summary>True when the rendered result came from the cache.</summary>
        public bool ResultCached { get; set; }

        /// <summary>True when the collection (not the result) came from the cache.</summary>
        public bool CollCached { get; set; }

        public TimeSpan FullDuration { get; set; }

        public TimeSpan RenderingDuration { get; set; }

        public TimeSpan DBOpeningDuration { get; set; }

        public TimeSpan CacheLoadingDuration { get; set; }
    }

    /// <summary>
    /// Measurements of a call that opened the database several times.
    /// </summary>
    public class CollectionTagCounterExArgs : CollectionTagCounterArgs
    {
        public int DBOpeningCount { get; set; }
    }

    /// <summary>
    /// Measurement of one use of a template (ShopManager.IncTemplateCounter /
    /// IncTimeOfTemplateCounter → TemplateTagCounter).
    /// </summary>
    public class TemplateTagCounterArgs
    {
        public TemplateTagCounterArgs(TimeSpan duration)
        {
            Duration = duration;
        }

        /// <summary>Time spent in the template.</summary>
        public TimeSpan Duration { get; set; }
    }
}
