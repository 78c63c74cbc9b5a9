using System;
using System.Threading.Tasks;

namespace Quaretix.InShop.BusinessLayer.FileRemoving
{
    /// <summary>
    /// Removes the files on the server that belong to a business object.
    /// </summary>
    public interface IFileRemover
    {
        bool RemoveFiles(BaseBusinessObject owner, string Reason);
    }

    /// <summary>
    /// Removes a category's thumbnail or picture file by name (for example when it is replaced).
    /// </summary>
    public interface ILevelPictureRemover
    {
    }

    /// <summary>
    /// Removes the files of a URL reference, or one file of it.
    /// </summary>
    public interface IURLReferenceFileRemover : IFileRemover
    {
    }
}
