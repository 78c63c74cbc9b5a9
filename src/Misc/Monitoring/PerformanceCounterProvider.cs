using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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

        public long Decrement(string counterName)
        {
            return Increment(counterName, -1);
        }

        public long GetValue(string counterName)
        {
            Counter counter;
            if (!Enabled || counterName == null || !_counters.TryGetValue(counterName, out counter))
                return 0;
            return Interlocked.Read(ref counter.Value);
        }

        /// <summary>All counters with their current values.</summary>
        public IDictionary<string, long> GetSnapshot()
        {
            Dictionary<string, long> result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Counter> pair in _counters)
                result[pair.Key] = Interlocked.Read(ref pair.Value.Value);
            return result;
        }
    }
}
