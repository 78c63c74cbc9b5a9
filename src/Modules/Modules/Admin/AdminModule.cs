using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.InShopModuleInterface;
using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.Misc.Configuration;
using Quaretix.InShop.Misc.Logging;
using ShopManagerClass = Quaretix.InShop.ShopManager.ShopManager;

namespace Quaretix.InShop.Modules.Modules.Admin
{
    /// <summary>
    /// The shop's administration module: the background actions the shop manager runs by name
    /// (price and property precalculation, currency rates, grouping, product files, pickup
    /// points, cart reminders, VAT ID checks, the automatic Content-Security-Policy).
    /// Named in the configuration (Shop.Modules / Modules) as
    /// "Quaretix.InShop.Modules.Modules.Admin.AdminModule".
    /// </summary>
    public class AdminModule : IInShopModule
    {
        public void Init(InShopModuleInfrastructure infrastructure, IInShopModuleRegistrar registrar)
        {
            registrar.RegisterActionProcessor(new CreateAutoCSPHeaderAction(infrastructure));
            registrar.RegisterActionProcessor(new CheckCSPInCustomPageAction(infrastructure));
            registrar.RegisterActionProcessor(new DeleteRemovedProductFilesAction(infrastructure));
            registrar.RegisterActionProcessor(new DownloadProductFilesAction(infrastructure));
            registrar.RegisterActionProcessor(new PrecalcFinalPricesAction(infrastructure));
            registrar.RegisterActionProcessor(new AutoUpdateCurrencyRatesAction(infrastructure));
            registrar.RegisterActionProcessor(new PrecalcCombinedPropertiesAction(infrastructure));
            registrar.RegisterActionProcessor(new DoGroupingAction(infrastructure));
            registrar.RegisterActionProcessor(new ReloadPickupPointsAction(infrastructure));
            registrar.RegisterActionProcessor(new RemindAbandonedCartsAction(infrastructure));
            registrar.RegisterActionProcessor(new CheckTaxIDAction(infrastructure));
        }
    }

    /// <summary>
    /// Common part of the module's actions: the synchronous call runs the asynchronous one, and
    /// an exception becomes a failed result carrying its message.
    /// </summary>
    public abstract class AdminActionProcessor : IInShopModuleAsyncActionProcessor
    {
        private static readonly HttpClient _http = new HttpClient();

        protected AdminActionProcessor(InShopModuleInfrastructure infrastructure)
        {
            Infrastructure = infrastructure;
        }

        public abstract string ActionName { get; }

        protected InShopModuleInfrastructure Infrastructure { get; private set; }

        protected BusinessCore Core
        {
            get { return Infrastructure.BusinessCore; }
        }

        /// <summary>Shared HTTP client of the actions that call outside services.</summary>
        protected static HttpClient Http
        {
            get { return _http; }
        }

        public InShopModuleActionProcessorResult ProcessAction(InShopModuleParametersTable parameters)
        {
            return Task.Run(() => ProcessActionAsync(parameters, null, null)).GetAwaiter().GetResult();
        }

        public async Task<InShopModuleActionProcessorResult> ProcessActionAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            try
            {
                return await RunAsync(parameters ?? new InShopModuleParametersTable(), logger, abortable);
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.Write(ActionName, ex);
                Core.LogError(ex.ToString(), (int)LogLevel.Error, 0, 0, ActionName);
                InShopModuleActionProcessorResult failed = new InShopModuleActionProcessorResult(false, null);
                failed.Error = ex.Message;
                return failed;
            }
        }

        protected abstract Task<InShopModuleActionProcessorResult> RunAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable);

        /// <summary>A successful result with a message for the log of the async action.</summary>
        protected static InShopModuleActionProcessorResult Done(string message)
        {
            InShopModuleActionProcessorResult result = new InShopModuleActionProcessorResult(true, null);
            result.SystemMessage = message;
            return result;
        }

        /// <summary>
        /// The result of a run over several items, written to the log: failed, with the message
        /// as its error, when an item failed (the failures follow the summary).
        /// </summary>
        protected static InShopModuleActionProcessorResult Done(ILogger logger, string summary, List<string> errors)
        {
            string message = summary + (errors.Count > 0 ? "; failed: " + string.Join("; ", errors) : string.Empty) + ".";
            Write(logger, message);
            InShopModuleActionProcessorResult result = Done(message);
            if (errors.Count > 0)
            {
                result.Result = false;
                result.Error = message;
            }
            return result;
        }

        protected static bool IsAborted(IAbortableAction abortable)
        {
            return abortable != null && abortable.IsAbortRequested();
        }

        protected static void Phase(IAbortableAction abortable, string name)
        {
            if (abortable != null)
                abortable.StartPhase(name);
        }

        protected static void Progress(IAbortableAction abortable, long done, long total)
        {
            if (abortable != null)
                abortable.Progress(done, total);
        }

        protected static void Write(ILogger logger, string message)
        {
            if (logger != null)
                logger.Write(message);
        }

        /// <summary>
        /// Sets the catalogue update time of the categories holding the products (all categories
        /// when idProducts is null), and of their parents, in the shop manager, so the product
        /// lists read after the change go by it.
        /// </summary>
        protected async Task SetCatalogUpdatedAsync(ICollection<int> idProducts, DateTime updateTime)
        {
            ShopManagerClass shop = (ShopManagerClass)Infrastructure.BaseShopManager;
            HashSet<int> levels = new HashSet<int>();
            foreach (int idProduct in idProducts ?? new int[] { 0 })
            {
                using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text,
                    "SELECT intIDLevel FROM dbo.Inlevels" + (idProducts == null ? string.Empty : " WHERE intIDProduct = @id"),
                    new SqlParameter("@id", idProduct)))
                {
                    while (await r.ReadAsync())
                        levels.Add(Convert.ToInt32(r[0]));
                }
            }
            shop.SetCatalogUpdatedForIDLevels(new List<int>(levels), updateTime);
        }

        /// <summary>web.config appSettings value (text).</summary>
        protected string Setting(string name, string defValue)
        {
            return Core.getWebConfigValue(name, defValue);
        }

        /// <summary>
        /// Root folder of the shop's files (files, as the file removers map "~/files"), inside the application or, with
        /// PicturesRootIsOutsideInshop, in the sibling folder inshop_files.
        /// </summary>
        protected string FilesFolder
        {
            get
            {
                string appPath = ConfigManager.ApplicationPath;
                if (Core.getWebConfigValue("PicturesRootIsOutsideInshop", false))
                    appPath = Path.Combine(Path.GetDirectoryName(appPath.TrimEnd('\\', '/')), "inshop_files");
                return Path.Combine(appPath, "files");
            }
        }
    }
}
