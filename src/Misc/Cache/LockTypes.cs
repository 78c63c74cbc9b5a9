using System;
using System.Threading;

namespace Quaretix.InShop.Misc.Cache
{
    /// <summary>
    /// Boolean value shared between threads; reads and writes are atomic.
    /// </summary>
    public class LockBool
    {
        private int _value;

        public LockBool(bool value)
        {
            _value = value ? 1 : 0;
        }

        public bool Bool
        {
            get { return Volatile.Read(ref _value) != 0; }
            set { Interlocked.Exchange(ref _value, value ? 1 : 0); }
        }

        /// <summary>
        /// Sets the value and tells whether it was different before.
        /// </summary>
        public bool Change(bool value)
        {
            int newValue = value ? 1 : 0;
            return Interlocked.Exchange(ref _value, newValue) != newValue;
        }

        public override string ToString()
        {
            return Bool.ToString();
        }
    }

    /// <summary>
    /// 64-bit counter shared between threads; every change is atomic. Derived lockers use the
    /// protected field directly for their own compare-exchange steps.
    /// </summary>
    public class LockLong
    {
        protected long _value;

        public LockLong()
        {
        }

        public long Long
        {
            get { return Interlocked.Read(ref _value); }
            set { Interlocked.Exchange(ref _value, value); }
        }

        /// <summary>
        /// The value as int (callers sum small counters in int).
        /// </summary>
        public int Int
        {
            get { return unchecked((int)Interlocked.Read(ref _value)); }
            set { Interlocked.Exchange(ref _value, value); }
        }

        /// <summary>Increments and returns the new value.</summary>
        public long Inc()
        {
            return Interlocked.Increment(ref _value);
        }

        /// <summary>Decrements and returns the new value.</summary>
        public long Dec()
        {
            return Interlocked.Decrement(ref _value);
        }

        public bool IsZero()
        {
            return Interlocked.Read(ref _value) == 0;
        }

        /// <summary>True when the value is strictly higher than the limit.</summary>
        public bool IsHigherThen(long limit)
        {
            return Interlocked.Read(ref _value) > limit;
        }

        /// <summary>
        /// Increments only when the value is below the limit, atomically; tells whether it did.
        /// </summary>
        public bool IncrementIfLessThan(long limit)
        {
            while (true)
            {
                long current = Interlocked.Read(ref _value);
                if (current >= limit)
                    return false;
                if (Interlocked.CompareExchange(ref _value, current + 1, current) == current)
                    return true;
            }
        }

        public override string ToString()
        {
            return Long.ToString();
        }
    }

    /// <summary>
    /// DateTime shared between threads, kept as ticks so that reads and writes are atomic.
    /// A new instance holds the current time; the long constructor takes ticks (0 = DateTime.MinValue).
    /// </summary>
    public class LockDateTime
    {
        private long _ticks;

        public LockDateTime() : this(DateTime.Now)
        {
        }

        public LockDateTime(long ticks)
        {
            _ticks = ticks;
        }

        public LockDateTime(DateTime value)
        {
            _ticks = value.Ticks;
        }

        public DateTime DateTime
        {
            get { return new DateTime(Interlocked.Read(ref _ticks)); }
            set { Interlocked.Exchange(ref _ticks, value.Ticks); }
        }

        /// <summary>Moves the time by the given ticks atomically and returns the new time.</summary>
        public DateTime AddTicks(long ticks)
        {
            return new DateTime(Interlocked.Add(ref _ticks, ticks));
        }

        public override string ToString()
        {
            return DateTime.ToString();
        }
    }
}
