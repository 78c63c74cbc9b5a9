using System.Collections.Generic;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// List of strings that keeps each value once (ordinal comparison) when filled through
    /// its own Add/AddRange.
    /// </summary>
    public class UniqueList : List<string>
    {
        public UniqueList()
        {
        }

        /// <summary>Adds the value unless it is already there; tells whether it was added.</summary>
        public new bool Add(string value)
        {
            lock (this)
            {
                if (base.Contains(value))
                    return false;
                base.Add(value);
                return true;
            }
        }

        /// <summary>Adds the values that are not there yet.</summary>
        public new void AddRange(IEnumerable<string> values)
        {
            if (values == null)
                return;
            foreach (string value in values)
                Add(value);
        }
    }
}
