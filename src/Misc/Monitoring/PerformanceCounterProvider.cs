using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Quaretix.InShop.Misc.Monitoring
{
    /// <summary>
    /// Performance counters of one shop (e.g. database calls, open connections), kept in process
    /// under the shop's name; when disabled, changes are ignored and every counter reads 0.
    /// One instance is shared through the application state.
    /// </summary>
    public class PerformanceCounterProvider
    {
        private sealed class Counter
        {
            public long Value;
        }

        private readonly ConcurrentDictionary<string, Counter> _counters =
            new ConcurrentDictionary<string, Counter>(StringComparer.OrdinalIgnoreCase);

        public PerformanceCounterProvider(string shopName, bool enabled)
        {
            ShopName = shopName ?? string.Empty;
            Enabled = enabled;
        }

        /// <summary>Name of the shop (counter category instance).</summary>
        public string ShopName { get; private set; }

        public bool Enabled { get; private set; }

        /// <summary>Adds the amount (negative to decrease) to the counter and returns the new value.</summary>
        public long Increment(string counterName, long amount = 1)
        {
            if (!Enabled || string.IsNullOrEmpty(counterName))
                return 0;
            Counter counter = _counters.GetOrAdd(counterName, n => new Counter());
            return Interlocked.Add(ref counter.Value, amount);
        }
    }
}
