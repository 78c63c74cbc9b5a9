using System;
using System.Runtime.Serialization;

namespace Quaretix.InShop.Misc.Exceptions
{
    /// <summary>
    /// Thrown when a database item that was asked for does not exist.
    /// </summary>
    [Serializable]
    public class EdbItmNotExists : Exception
    {
        public EdbItmNotExists()
            : base("The requested database item does not exist.")
        {
        }

        public EdbItmNotExists(string message)
            : base(message)
        {
        }

        public EdbItmNotExists(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected EdbItmNotExists(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
