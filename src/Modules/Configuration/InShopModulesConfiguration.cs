namespace Quaretix.InShop.Modules.Configuration
{
    /// <summary>
    /// Configuration of the shop's modules: the section and keys of config.xml the module
    /// manager reads, and the IDs of the built-in modules.
    /// </summary>
    public static class InShopModulesConfiguration
    {
        /// <summary>Section of config.xml with the module settings.</summary>
        public const string SectionName = "Shop.Modules";

        /// <summary>Key: module classes to load, ';'-separated ("Namespace.Type" or "Namespace.Type, Assembly").</summary>
        public const string ModulesKey = "Modules";

        /// <summary>Key: folder of module and tag assemblies, relative to the application path.</summary>
        public const string ModulesFolderKey = "ModulesFolder";

        /// <summary>
        /// IDs of the built-in modules (as logged in the error log), numbered like the shop
        /// manager's other built-in modules.
        /// </summary>
        public enum ModuleTypes
        {
            CatalogueModule = 10100
        }
    }
}
