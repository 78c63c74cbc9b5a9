using System;
using System.Globalization;
using System.Xml;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Identifies the time slot of a <see cref="TimeSpanCounter"/> an event was counted in (or
    /// started in), so that it can be taken back or counted later in that same slot.
    /// </summary>
    public class TimeSpanCounterToken
    {
        internal TimeSpanCounterToken(TimeSpanCounter counter, long slot)
        {
            Counter = counter;
            Slot = slot;
        }

        public TimeSpanCounter Counter { get; private set; }

        /// <summary>Absolute slot number (time ticks / slot length).</summary>
        public long Slot { get; private set; }
    }

    /// <summary>
    /// Counts events over a sliding time window split into equal slots (e.g. 1 day in 24 slots).
    /// GetCount sums the window except the newest ignoredSlots slots, so a counter of started but
    /// unfinished pages only reports pages that stayed unfinished for a while.
    /// </summary>
    public class TimeSpanCounter
    {
        private readonly object _sync = new object();
        private readonly long _slotTicks;
        private readonly int _slotCount;
        private readonly int _ignoredSlots;
        private readonly long[] _slotIds;
        private readonly int[] _counts;

        public TimeSpanCounter(TimeSpan window, int slotCount)
            : this(window, slotCount, 0)
        {
        }

        /// <param name="window">Length of the counted window.</param>
        /// <param name="slotCount">Number of slots the window is split into.</param>
        /// <param name="ignoredSlots">Newest slots left out of GetCount.</param>
        public TimeSpanCounter(TimeSpan window, int slotCount, int ignoredSlots)
        {
            _slotCount = slotCount;
            _slotTicks = Math.Max(1, window.Ticks / slotCount);
            _ignoredSlots = Math.Max(0, Math.Min(ignoredSlots, slotCount - 1));
            _slotIds = new long[slotCount];
            _counts = new int[slotCount];
            for (int i = 0; i < slotCount; i++)
                _slotIds[i] = -1;
        }

        private long currentSlot()
        {
            return DateTime.Now.Ticks / _slotTicks;
        }

        private int index(long slot)
        {
            return (int)(slot % _slotCount);
        }

        /// <summary>Count held for the slot, 0 when the slot has rotated out. Call under lock.</summary>
        private int countOf(long slot)
        {
            int i = index(slot);
            return _slotIds[i] == slot ? _counts[i] : 0;
        }

        /// <summary>Adds to a slot that is still inside the window. Call under lock.</summary>
        private void add(long slot, int delta)
        {
            long now = currentSlot();
            if (slot > now || slot <= now - _slotCount)
                return;
            int i = index(slot);
            if (_slotIds[i] != slot)
            {
                _slotIds[i] = slot;
                _counts[i] = 0;
            }
            _counts[i] = Math.Max(0, _counts[i] + delta);
        }

        /// <summary>Counts one event now; the token allows taking it back (DecCounter).</summary>
        public TimeSpanCounterToken IncCounter()
        {
            lock (_sync)
            {
                long slot = currentSlot();
                add(slot, 1);
                return new TimeSpanCounterToken(this, slot);
            }
        }

        /// <summary>
        /// Counts one event in the slot of the token (e.g. the slot the request started in);
        /// nothing when that slot has left the window.
        /// </summary>
        public void IncCounter(TimeSpanCounterToken token)
        {
            if (token == null)
            {
                IncCounter();
                return;
            }
            lock (_sync)
            {
                add(token.Slot, 1);
            }
        }

        /// <summary>Takes back one event counted in the token's slot (never below zero).</summary>
        public void DecCounter(TimeSpanCounterToken token)
        {
            if (token == null)
                return;
            lock (_sync)
            {
                add(token.Slot, -1);
            }
        }

        /// <summary>A token for the current slot, without counting anything.</summary>
        public TimeSpanCounterToken GetToken()
        {
            return new TimeSpanCounterToken(this, currentSlot());
        }

        /// <summary>Events in the window, without the newest ignored slots.</summary>
        public int GetCount()
        {
            lock (_sync)
            {
                long now = currentSlot();
                int sum = 0;
                for (long slot = now - _slotCount + 1; slot <= now - _ignoredSlots; slot++)
                    sum += countOf(slot);
                return sum;
            }
        }

        /// <summary>Events in the newest slotCount slots (the current one included).</summary>
        public int GetLastCount(int slotCount)
        {
            lock (_sync)
            {
                long now = currentSlot();
                int n = Math.Max(0, Math.Min(slotCount, _slotCount));
                int sum = 0;
                for (long slot = now - n + 1; slot <= now; slot++)
                    sum += countOf(slot);
                return sum;
            }
        }

        /// <summary>
        /// Writes the slots of the window as &lt;name slotTicks="…"&gt;&lt;slot id="…" count="…"/&gt;…&lt;/name&gt;
        /// under the parent element.
        /// </summary>
        public void SaveToXml(XmlNode parent, string name)
        {
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            XmlElement element = doc.CreateElement(name);
            element.SetAttribute("slotTicks", _slotTicks.ToString(CultureInfo.InvariantCulture));
            lock (_sync)
            {
                long now = currentSlot();
                for (long slot = now - _slotCount + 1; slot <= now; slot++)
                {
                    int count = countOf(slot);
                    if (count == 0)
                        continue;
                    XmlElement slotElement = doc.CreateElement("slot");
                    slotElement.SetAttribute("id", slot.ToString(CultureInfo.InvariantCulture));
                    slotElement.SetAttribute("count", count.ToString(CultureInfo.InvariantCulture));
                    element.AppendChild(slotElement);
                }
            }
            parent.AppendChild(element);
        }

        /// <summary>
        /// Adds the saved counts (written by SaveToXml with the same slot length) of slots still
        /// inside the window. A missing element or one with another slot length is ignored.
        /// </summary>
        public void LoadFromXml(XmlNode parent, string name)
        {
            if (parent == null)
                return;
            XmlNode element = parent.SelectSingleNode(name);
            if (element == null || element.Attributes == null)
                return;
            XmlAttribute ticks = element.Attributes["slotTicks"];
            long savedTicks;
            if (ticks == null || !long.TryParse(ticks.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out savedTicks) || savedTicks != _slotTicks)
                return;
            lock (_sync)
            {
                foreach (XmlNode slotNode in element.SelectNodes("slot"))
                {
                    long slot;
                    int count;
                    if (long.TryParse(slotNode.Attributes["id"] != null ? slotNode.Attributes["id"].Value : null, NumberStyles.Integer, CultureInfo.InvariantCulture, out slot)
                        && int.TryParse(slotNode.Attributes["count"] != null ? slotNode.Attributes["count"].Value : null, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                        && count > 0)
                        add(slot, count);
                }
            }
        }
    }
}
