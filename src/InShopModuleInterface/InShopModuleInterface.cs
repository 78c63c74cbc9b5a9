using System;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.InShopModuleInterface
{
    /// <summary>
    /// A shop module: a class named in the configuration (Shop.Modules / Modules) or found in a
    /// registered module assembly. The module manager creates one instance per shop manager
    /// (constructor without parameters) and calls <see cref="Init"/>, in which the module
    /// registers its action processors and tags. A module also receives the events of every
    /// event interface it implements (ShopManager.ProcessEvent).
    /// </summary>
    public interface IInShopModule
    {
        void Init(InShopModuleInfrastructure infrastructure, IInShopModuleRegistrar registrar);
    }

    /// <summary>
    /// Where a module registers its action processors and tags (the module manager).
    /// </summary>
    public interface IInShopModuleRegistrar
    {
        void RegisterActionProcessor(IInShopModuleActionProcessor processor);

        void RegisterTag(IInShopTag tag);
    }

    /// <summary>
    /// A shop: tag processed by the module manager, by name (case-insensitive).
    /// </summary>
    public interface IInShopTag
    {
        string TagName { get; }

        /// <summary>
        /// Processes the tag; <paramref name="parentIdentity"/> is the identity of the enclosing
        /// collection (null when there is none).
        /// </summary>
        object ProcessTag(string parentIdentity, InShopModuleParametersTable parameters);
    }

    /// <summary>
    /// Optional description of a tag for the parser and the template compiler; a tag without it
    /// is not precompilable, has no default parameter and parses its parameters as expressions.
    /// </summary>
    public interface IInShopTagDefinition
    {
        InShopModulePrecompilableType PrecompilableType { get; }

        /// <summary>Name of the parameter an unnamed value goes to (null when none).</summary>
        string DefaultParameter { get; }

        ParseType GetParameterParsingType(string paramName);
    }

    /// <summary>
    /// A tag that yields a collection (a list the template iterates).
    /// </summary>
    public interface IInShopCollectionTag : IInShopTag
    {
        IInShopCollection GetCollection(string identity, InShopModuleParametersTable parameters);
    }

    /// <summary>
    /// A control tag whose unset properties take default values from its definition in the
    /// layout (ShopManager.GetTagParams); the info is non-null when it wants them.
    /// </summary>
    public interface IInShopAdvancedTag
    {
        object GetAdvancedTagInfo();
    }

    /// <summary>
    /// Three-state boolean of tag properties; Default (-1) means "not set in the template".
    /// </summary>
    public enum InShopBoolean
    {
        Default = -1,
        False = 0,
        True = 1
    }

    /// <summary>
    /// Outcome of precompiling a tag; a tag that finds it cannot be precompiled clears
    /// <see cref="IsPrecompilable"/>.
    /// </summary>
    public class InShopTagPrecompilationResult
    {
        public bool IsPrecompilable { get; set; }
    }
}
