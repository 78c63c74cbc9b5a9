using System;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Level of the automatic Content-Security-Policy header (web.config
    /// headers.csp.auto.activelevel / testlevel): none, enforced, or report-only.
    /// </summary>
    public enum EnumCSPLevel
    {
        DISABLED = 0,
        HTTPONLY = 1,
        REPORTVIOLATION = 2
    }

    /// <summary>
    /// How far the scripts and styles of one kind of content are trusted.
    /// </summary>
    public enum EnumContentCredibility
    {
        /// <summary>No nonce for any script or style.</summary>
        Basic = 0,
        /// <summary>Nonce for local scripts only.</summary>
        NonceNoExternalScripts = 1,
        /// <summary>Nonce for local and inline scripts and inline styles, not for external scripts.</summary>
        NonceWithExternalScripts = 2,
        /// <summary>Nonce for everything.</summary>
        Trusted = 3
    }

    /// <summary>
    /// Which scripts and styles of a page get the CSP nonce attribute (all by default).
    /// </summary>
    public class CSPContentCheckOptions
    {
        public CSPContentCheckOptions()
        {
            AddNonceAttributeToExternalScripts = true;
            AddNonceAttributeToInlineScripts = true;
            AddNonceAttributeToLocalScripts = true;
            AddNonceAttributeToInlineStyles = true;
        }

        public bool AddNonceAttributeToExternalScripts { get; set; }

        public bool AddNonceAttributeToInlineScripts { get; set; }

        public bool AddNonceAttributeToLocalScripts { get; set; }

        public bool AddNonceAttributeToInlineStyles { get; set; }
    }

    /// <summary>
    /// The credibility of each kind of content, from the global setting section CSPSETTING (keys
    /// ProductDescriptions, LevelDescriptions, CustomPages, Templates, Configuration; a value is
    /// the EnumContentCredibility name or number). Descriptions, custom pages and configuration
    /// texts default to Basic, templates to NonceWithExternalScripts.
    /// </summary>
    public class CSPContentCredibility
    {
        public const string SectionName = "CSPSETTING";

        public CSPContentCredibility(BusinessCore businessCore)
        {
            GlobalSettSection section = businessCore.GetGlobalSettSection(SectionName);
            ProductDescriptions = read(section, "ProductDescriptions", EnumContentCredibility.Basic);
            LevelDescriptions = read(section, "LevelDescriptions", EnumContentCredibility.Basic);
            CustomPages = read(section, "CustomPages", EnumContentCredibility.Basic);
            Templates = read(section, "Templates", EnumContentCredibility.NonceWithExternalScripts);
            Configuration = read(section, "Configuration", EnumContentCredibility.Basic);
        }

        private static EnumContentCredibility read(GlobalSettSection section, string key, EnumContentCredibility defValue)
        {
            if (section == null || !section.Contains(key))
                return defValue;
            string value = section[key];
            EnumContentCredibility result;
            if (!string.IsNullOrEmpty(value) && Enum.TryParse(value.Trim(), true, out result) && Enum.IsDefined(typeof(EnumContentCredibility), result))
                return result;
            return defValue;
        }

        public EnumContentCredibility ProductDescriptions { get; private set; }

        public EnumContentCredibility LevelDescriptions { get; private set; }

        public EnumContentCredibility CustomPages { get; private set; }

        public EnumContentCredibility Templates { get; private set; }

        public EnumContentCredibility Configuration { get; private set; }
    }
}
