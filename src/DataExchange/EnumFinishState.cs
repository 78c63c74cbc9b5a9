namespace Quaretix.InShop.DataExchange
{
    /// <summary>
    /// How a data export run (e.g. the search-engine feeds) finished.
    /// </summary>
    public enum EnumFinishState
    {
        /// <summary>Not run or not finished.</summary>
        Unknown = 0,
        /// <summary>Finished without problems.</summary>
        Success = 1,
        /// <summary>Same as <see cref="Success"/>.</summary>
        OK = Success,
        /// <summary>Finished, some parts with problems.</summary>
        Warning = 2,
        /// <summary>Failed.</summary>
        Error = 3,
        /// <summary>Stopped before the end (shutdown, abort, another run holding the lock).</summary>
        Canceled = 4,
        /// <summary>Not run because nothing changed since the last run.</summary>
        NoChanges = 5
    }
}
