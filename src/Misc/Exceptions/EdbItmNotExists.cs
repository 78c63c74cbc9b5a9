using System;

namespace Quaretix.InShop.Misc.Exceptions
{
    /// <summary>
    /// Thrown when a database item that was asked for does not exist.
    /// </summary>
    [Serializable]
    public class EdbItmNotExists : Exception
    {
        public EdbItmNotExists(string message)
            : base(message)
        {
        }
    }
}
