namespace Quaretix.InShop.UnitedHttp
{
    /// <summary>
    /// Outcome of an HTTP call; <see cref="Error"/> stands for why one failed.
    /// </summary>
    public class HttpResult
    {
        public class Error
        {
        }
    }
}
