using System;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.LayoutModule
{
    /// <summary>
    /// Runs one named action of a module (registered by the module in IInShopModule.Init and
    /// found by the module manager by name, case-insensitive).
    /// </summary>
    public interface IInShopModuleActionProcessor
    {
        string ActionName { get; }

        InShopModuleActionProcessorResult ProcessAction(InShopModuleParametersTable parameters);
    }

    /// <summary>
    /// An action processor with its own asynchronous form (used by async actions); processors
    /// without it run synchronously when called asynchronously.
    /// </summary>
    public interface IInShopModuleAsyncActionProcessor : IInShopModuleActionProcessor
    {
        Task<InShopModuleActionProcessorResult> ProcessActionAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable);
    }

    /// <summary>
    /// Thrown when no enabled module action of the name exists.
    /// </summary>
    public class EInShopModuleActionIsNotExists : Exception
    {
        public EInShopModuleActionIsNotExists(string actionName)
            : base(string.Format("Action '{0}' does not exist or is disabled.", actionName))
        {
            ActionName = actionName;
        }

        public string ActionName { get; private set; }
    }
}
