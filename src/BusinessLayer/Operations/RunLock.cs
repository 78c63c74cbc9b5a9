using System;
using System.Threading;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A process-wide "job is running" flag held by one runner at a time (e.g. the search-engine
    /// feed export). Other code only asks IsLocked to stay away while it is held.
    /// </summary>
    public class RunLock
    {
        private int _locked;
        private long _lockedSinceTicks;

        public RunLock(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public bool IsLocked()
        {
            return Volatile.Read(ref _locked) != 0;
        }

        /// <summary>
        /// Takes the lock when it is free; false when another runner holds it.
        /// </summary>
        public bool TryLock()
        {
            if (Interlocked.CompareExchange(ref _locked, 1, 0) == 0)
            {
                Interlocked.Exchange(ref _lockedSinceTicks, DateTime.Now.Ticks);
                return true;
            }
            return false;
        }

        public void Unlock()
        {
            Interlocked.Exchange(ref _locked, 0);
        }
    }
}
