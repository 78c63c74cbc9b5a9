using System.Configuration;

namespace Quaretix.InShop.Modules.UrlRewriteMicropipeline.Configuration
{
    /// <summary>
    /// The web.config section "urlRewriteMicropipeline" listing the URL-rewriting micromodules:
    /// <code>
    /// &lt;urlRewriteMicropipeline&gt;
    ///   &lt;micromodules&gt;
    ///     &lt;add name="..." type="Namespace.Type" assembly="Assembly or file.dll" enabled="true" /&gt;
    ///   &lt;/micromodules&gt;
    /// &lt;/urlRewriteMicropipeline&gt;
    /// </code>
    /// (registered in configSections with this class's type).
    /// </summary>
    public class UrlRewriteMicropipelineSection : ConfigurationSection
    {
        public const string SectionName = "urlRewriteMicropipeline";

        /// <summary>
        /// The section of the application's configuration; an empty section when it is not
        /// configured.
        /// </summary>
        public static UrlRewriteMicropipelineSection Section
        {
            get
            {
                UrlRewriteMicropipelineSection section = ConfigurationManager.GetSection(SectionName) as UrlRewriteMicropipelineSection;
                return section ?? new UrlRewriteMicropipelineSection();
            }
        }

        [ConfigurationProperty("micromodules", IsDefaultCollection = false)]
        [ConfigurationCollection(typeof(MicromoduleConfigurationElementCollection))]
        public MicromoduleConfigurationElementCollection Micromodules
        {
            get { return (MicromoduleConfigurationElementCollection)base["micromodules"]; }
        }
    }

    /// <summary>
    /// The configured micromodules, by name.
    /// </summary>
    public class MicromoduleConfigurationElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new MicromoduleConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((MicromoduleConfigurationElement)element).Name;
        }
    }

    /// <summary>
    /// One micromodule: name, class, assembly (name or .dll file) and whether it is enabled.
    /// </summary>
    public class MicromoduleConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string)base["name"]; }
        }

        [ConfigurationProperty("type", IsRequired = true)]
        public string Type
        {
            get { return (string)base["type"]; }
        }

        [ConfigurationProperty("assembly", IsRequired = true)]
        public string Assembly
        {
            get { return (string)base["assembly"]; }
        }

        [ConfigurationProperty("enabled", DefaultValue = true)]
        public bool Enabled
        {
            get { return (bool)base["enabled"]; }
        }
    }
}
