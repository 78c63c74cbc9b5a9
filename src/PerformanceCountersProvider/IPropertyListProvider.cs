using System.Reflection;

namespace Quaretix.InShop.PerformanceCountersProvider
{
    /// <summary>
    /// Implemented by an object (e.g. a tag) that chooses itself which of its properties are
    /// listed/stored, instead of all its simple-typed public properties.
    /// </summary>
    public interface IPropertyListProvider
    {
        PropertyInfo[] getProperties();
    }
}
