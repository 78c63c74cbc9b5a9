using System;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A shop object registered in the ISObject table: a unique text ID, change time, the folder
    /// name its files live under and its URL references (attached files and links).
    /// </summary>
    public interface ISObjectBase
    {
        string UniqueID { get; }

        /// <summary>
        /// Name of the object's folder under files\ (its ISObject ID).
        /// </summary>
        string ReferID { get; }

        DateTime LastModification { get; }

        URLReferenceCollection AllUrlReferences { get; }
    }

    /// <summary>
    /// Types of ISObject rows (ISObject.intIDISObjectType).
    /// </summary>
    public enum ISObjectTypeEnum
    {
        ISOT_LEVEL = 3,
        Product = 4,
        ISOT_MANUFACTURER = 5,
        ISOT_PROPERTIES = 6
    }
}
