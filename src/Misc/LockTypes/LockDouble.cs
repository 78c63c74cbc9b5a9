using System;
using System.Threading;

namespace Quaretix.InShop.Misc.LockTypes
{
    /// <summary>
    /// Double value shared between threads; additions are atomic (compare-exchange loop).
    /// </summary>
    public class LockDouble
    {
        private double _value;

        public LockDouble(double value)
        {
            _value = value;
        }

        public double Value
        {
            get { return Interlocked.CompareExchange(ref _value, 0d, 0d); }
            set { Interlocked.Exchange(ref _value, value); }
        }

        /// <summary>Adds the amount and returns the new value.</summary>
        public double Add(double amount)
        {
            while (true)
            {
                double current = Value;
                double result = current + amount;
                if (Interlocked.CompareExchange(ref _value, result, current).Equals(current))
                    return result;
            }
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
