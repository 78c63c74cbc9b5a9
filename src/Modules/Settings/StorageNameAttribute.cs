using System;

namespace Quaretix.InShop.Modules.Settings
{
    /// <summary>
    /// Name under which a setting storage provider is registered and found (e.g. "XMLFeedsStatus").
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class StorageNameAttribute : Attribute
    {
        public StorageNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
