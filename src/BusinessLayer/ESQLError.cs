using System;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A database command failed. Raised by DBEngine (and the collections that load through it)
    /// with the SqlException as the inner exception.
    /// </summary>
    [Serializable]
    public class ESQLError : Exception
    {
        /// <summary>
        /// Creates the error with its message and the SQL exception behind it.
        /// </summary>
        public ESQLError(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
