/*
 * Gathers per-request time-debug statistics in two registries: CollectionTagCounters keeps one
 * counter per collection type and TemplateTagCounters one per template name. Each registry creates
 * counters lazily under a lock on its dictionary and hands calls on to the counter. A
 * TemplateTagCounter adds up uses, total time and the longest single time under a lock on itself,
 * and formats them as fixed-width report lines. Values returns a copied list, so later adds do not
 * change a list already handed out.
 */
using System;
using System.Collections.Generic;

namespace Quaretix.InShop.ShopManager
{
    /// <summary>
    /// The collection tag counters of a request in time-debug mode, one per collection type.
    /// </summary>
    public class CollectionTagCounters
    {
        /// <summary>
        /// Keyed by Type, not by name, so two types sharing a Name get separate counters that show
        /// the same TagName.
        /// </summary>
        private readonly Dictionary<Type, CollectionTagCounter> _counters = new Dictionary<Type, CollectionTagCounter>();

        public IEnumerable<CollectionTagCounter> Values
        {
            get
            {
                lock (_counters)
                {
                    // The copy is taken inside the lock, so callers can enumerate it while other
                    // threads add new counters.
                    return new List<CollectionTagCounter>(_counters.Values);
                }
            }
        }

        /// <summary>Counts a call of the collection type.</summary>
        public void Add(Type type, CollectionTagCounterArgs args)
        {
            CollectionTagCounter counter;
            lock (_counters)
            {
                if (!_counters.TryGetValue(type, out counter))
                {
                    counter = new CollectionTagCounter();
                    counter.TagName = type.Name;
                    _counters.Add(type, counter);
                }
            }
            // Called after the dictionary lock is released, so that lock covers only the lookup
            // and insert, not the counting.
            counter.Add(args);
        }
    }

    /// <summary>
    /// Uses and time of one template in time-debug mode.
    /// </summary>
    public class TemplateTagCounter
    {
        public TemplateTagCounter(string templateName)
        {
            TemplateName = templateName;
        }

        public string TemplateName { get; private set; }

        public int Count { get; private set; }

        public TimeSpan Duration { get; private set; }

        public TimeSpan MaxDuration { get; private set; }

        /// <summary>Counts a use with its time.</summary>
        public void Add(TemplateTagCounterArgs args)
        {
            lock (this)
            {
                Count++;
                addTime(args);
            }
        }

        /// <summary>Adds time to the template without counting a use.</summary>
        public void AddTime(TemplateTagCounterArgs args)
        {
            lock (this)
            {
                addTime(args);
            }
        }

        private void addTime(TemplateTagCounterArgs args)
        {
            // With null args, Add still counts a use but adds no time.
            if (args == null)
                return;
            Duration += args.Duration;
            // Example: times of 3, 5 and 2 ms give Duration 10 ms and MaxDuration 5 ms.
            if (args.Duration > MaxDuration)
                MaxDuration = args.Duration;
        }

        /// <summary>Column header matching <see cref="ValuesToString"/> (widths 50, 8, 14, 14).</summary>
        public string GetHeader()
        {
            // The template column is left-aligned in 50 characters and the other three are
            // right-aligned. The second line underlines each heading with as many underscores as
            // it has letters, and it has no trailing line break.
            string ret = "Template".PadRight(50);
            ret += "Calls".PadLeft(8);
            ret += "full time".PadLeft(14);
            ret += "max time".PadLeft(14) + "\r\n";
            ret += new String('_', 8).PadRight(50);
            ret += new String('_', 5).PadLeft(8);
            ret += new String('_', 9).PadLeft(14);
            ret += new String('_', 8).PadLeft(14);
            return ret;
        }

        public string ValuesToString()
        {
            // Names longer than 50 characters are not cut, so they push the later columns to the
            // right.
            string ret = (TemplateName ?? string.Empty).PadRight(50);
            ret += string.Format("{0}x", Count).PadLeft(8);
            // Example: 12.345 ms prints as "12.35 ms", padded to 14; the decimal separator follows
            // the current culture.
            ret += string.Format("{0:0.00} ms", Duration.TotalMilliseconds).PadLeft(14);
            ret += string.Format("{0:0.00} ms", MaxDuration.TotalMilliseconds).PadLeft(14);
            return ret;
        }
    }

    /// <summary>
    /// The template counters of a request in time-debug mode, one per template.
    /// </summary>
    public class TemplateTagCounters
    {
        /// <summary>
        /// Names are compared ignoring case, so "Header" and "header" share one counter, which
        /// keeps the first spelling seen.
        /// </summary>
        private readonly Dictionary<string, TemplateTagCounter> _counters = new Dictionary<string, TemplateTagCounter>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<TemplateTagCounter> Values
        {
            get
            {
                lock (_counters)
                {
                    return new List<TemplateTagCounter>(_counters.Values);
                }
            }
        }

        public void Add(string templateName, TemplateTagCounterArgs args)
        {
            getCounter(templateName).Add(args);
        }

        public void AddTime(string templateName, TemplateTagCounterArgs args)
        {
            getCounter(templateName).AddTime(args);
        }

        private TemplateTagCounter getCounter(string templateName)
        {
            // A null template name is counted under the empty string.
            string key = templateName ?? string.Empty;
            lock (_counters)
            {
                TemplateTagCounter counter;
                if (!_counters.TryGetValue(key, out counter))
                {
                    counter = new TemplateTagCounter(key);
                    _counters.Add(key, counter);
                }
                return counter;
            }
        }
    }
}
