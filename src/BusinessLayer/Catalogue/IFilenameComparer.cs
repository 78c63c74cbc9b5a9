using System;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Names and finds the local copies of product files downloaded from other servers.
    /// </summary>
    public interface IFilenameComparer
    {
    }
}
