using System;
using System.Collections.Generic;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A tag definition of the layout (a configuration section or a control's defaults): the tag
    /// name and its properties.
    /// </summary>
    [Serializable]
    public class Tag
    {
        private readonly TagPropertiesCollection _tagProperties = new TagPropertiesCollection();

        public Tag(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public TagPropertiesCollection TagProperties
        {
            get { return _tagProperties; }
        }

        /// <summary>
        /// The property of the name (first match); null when the tag has none.
        /// </summary>
        public TagProperties GetTagProperty(string name, bool ignoreCase)
        {
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (TagProperties property in _tagProperties)
            {
                if (string.Equals(property.Name, name, comparison))
                    return property;
            }
            return null;
        }
    }

    /// <summary>
    /// The properties of a tag definition, in definition order.
    /// </summary>
    [Serializable]
    public class TagPropertiesCollection : List<TagProperties>
    {
    }

    /// <summary>
    /// One property of a tag definition: name, .NET type and the stored (textual) value.
    /// </summary>
    [Serializable]
    public class TagProperties
    {
        public TagProperties(string name, Type type, object value)
        {
            Name = name;
            Type = type ?? typeof(string);
            TagValue = new TagPropertyValue(value);
        }

        public string Name { get; private set; }

        public Type Type { get; private set; }

        /// <summary>The value as stored in the definition.</summary>
        public TagPropertyValue TagValue { get; private set; }

        /// <summary>
        /// The value converted to the property's type (booleans also from 1/0); the type's
        /// default when the stored value is empty or cannot be converted.
        /// </summary>
        public object GetTagPropertyValue()
        {
            object converted;
            if (InShopModuleParametersTable.TryConvert(TagValue.Value, Type, out converted))
                return converted;
            return Type.IsValueType ? Activator.CreateInstance(Type) : null;
        }
    }

    /// <summary>
    /// The stored value of a tag property.
    /// </summary>
    [Serializable]
    public class TagPropertyValue
    {
        public TagPropertyValue(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    /// <summary>
    /// Sets how the parser evaluates a tag property's value (ShopManager.GetTagParams).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ParsingTypeAttribute : Attribute
    {
        public ParsingTypeAttribute(ParseType parseType)
        {
            ParseType = parseType;
        }

        public ParseType ParseType { get; private set; }
    }

    /// <summary>
    /// Naming container into which a template is instantiated for rendering on a page.
    /// </summary>
    public class Container : System.Web.UI.Control, System.Web.UI.INamingContainer
    {
        public Container(System.Web.UI.Page page)
        {
            Page = page;
        }
    }
}
