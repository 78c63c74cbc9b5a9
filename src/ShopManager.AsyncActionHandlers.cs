/*
 * Maps named background actions to static handlers that each run one shop job and fold its outcome
 * into an AsyncActionResult. GetKnownAsyncAction turns an action name, compared case-insensitively
 * and with several alias spellings, into an AsyncActionTypeEnum, and getCallProcByActionType turns
 * that enum into the handler delegate to invoke. Each handler shown creates its own ShopManager
 * inside a using block and registers the database session context on BusinessCore before awaiting
 * the business call. Exceptions inside a handler are caught and returned as a result with Result
 * false and Error set, and a ThreadAbortException also sets Aborted, so callers read failures from
 * the result object.
 */
using System;
using System.Data;
using System.Web;
using System.Threading.Tasks;
using System.Threading;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Modules;
using Quaretix.Util;
using Quaretix.InShop.GlobalConstants;
using Environment = Quaretix.Util.Environment;

namespace Quaretix.InShop.ShopManager
{
    public partial class ShopManager : IDisposable, IBaseShopManager
    {
        /// <summary>
        /// Returns the handler for an action type. Every handler takes (parameters, registration,
        /// logger) and returns a Task of AsyncActionResult, so a caller can invoke whichever one
        /// comes back in the same way. An enum value with no case here falls through to the
        /// exception below, so any member of AsyncActionTypeEnum needs a matching case before it
        /// can be dispatched.
        /// </summary>
        private static Func<InShopModuleParametersTable, AsyncActionRegistration, ILogger, Task<AsyncActionResult>>
            getCallProcByActionType(AsyncActionTypeEnum actionType)
        {
            switch (actionType)
            {
                case AsyncActionTypeEnum.RELOADPICKUPPOINTS:
                    return callReloadPickupPointsAsync;
                case AsyncActionTypeEnum.INITCOMBINEDPROPERTIES:
                    return callInitCombinedPropertiesPrecalculationAsync;
                case AsyncActionTypeEnum.PRECALCCOMBINEDPROPERTIES:
                    return callPrecalcCombinedPropertiesAsync;
                case AsyncActionTypeEnum.PRICEPRECALCULATION:
                    return callPricePrecalculationAsync;
                case AsyncActionTypeEnum.PRODUCTSAVERULES:
                    return callApplySaveRulesOnAllProductsAsync;
                case AsyncActionTypeEnum.GENERATESMALLCHANGESXML:
                // GENERATESMALLCHANGESXML and GENERATEXML share one handler, so this switch does
                // not decide what distinguishes the two.
                case AsyncActionTypeEnum.GENERATEXML:
                    return callGenerateXmlForSearchEnginesAsync;
                case AsyncActionTypeEnum.CLEARCACHE:
                    return callClearShopCacheAsync;
                case AsyncActionTypeEnum.LOADCURRENCYRATES:
                    return callLoadCurrencyRatesAsync;
                case AsyncActionTypeEnum.AUTOGROUPING:
                    return callAutogroupingAsync;
                case AsyncActionTypeEnum.REMINDABANDONEDCARTS:
                    return callRemindCartsAsync;
                case AsyncActionTypeEnum.PROCESSASYNCACTION:
                    return callProcessAsyncActionAsync;
                case AsyncActionTypeEnum.DELETEREMOVEDPRODUCTFILES:
                    return callDeleteRemovedProductFilesAsync;
                case AsyncActionTypeEnum.EVENT:
                    return callEventAsync;
                case AsyncActionTypeEnum.PRODUCTEVENT:
                    return callProductEventAsync;
                case AsyncActionTypeEnum.DOWNLOADPRODUCTFILES:
                    return callDownloadProductFileAsync;
            }
            // Reached for any action type without a case above. The message includes the enum name
            // through ToString. It is a plain Exception, so a caller can only catch it as
            // Exception.
            throw new Exception("Procedure missing for async action: " + actionType.ToString());
        }

        /// <summary>
        /// Maps a textual action name to its action type. It returns null when the name is not
        /// recognised, which lets callers tell an unknown name apart from a valid type. Matching
        /// ignores case because the input is upper-cased before the switch. A null action throws a
        /// NullReferenceException at ToUpper and does not return null.
        /// </summary>
        public static AsyncActionTypeEnum? GetKnownAsyncAction(String action)
        {
            switch (action.ToUpper())
            {
                case "RELOADPICKUPPOINTS":
                    return AsyncActionTypeEnum.RELOADPICKUPPOINTS;
                case "INITCOMBINEDPROPERTIES":
                    return AsyncActionTypeEnum.INITCOMBINEDPROPERTIES;
                case "PRECALCCOMBINEDPROPERTIES":
                    return AsyncActionTypeEnum.PRECALCCOMBINEDPROPERTIES;
                // Two spellings map to one type. For example, "precalcFinalPrices" upper-cases to
                // PRECALCFINALPRICES and yields PRICEPRECALCULATION. callPricePrecalculationAsync
                // passes this same name, in lower case, to ProcessActionAsync.
                case "PRICEPRECALCULATION":
                case "PRECALCFINALPRICES":
                    return AsyncActionTypeEnum.PRICEPRECALCULATION;
                case "PRODUCTSAVERULES":
                    return AsyncActionTypeEnum.PRODUCTSAVERULES;
                case "GENERATEXML":
                    return AsyncActionTypeEnum.GENERATEXML;
                case "GENERATESMALLCHANGESXML":
                    return AsyncActionTypeEnum.GENERATESMALLCHANGESXML;
                case "CLEARCACHE":
                    return AsyncActionTypeEnum.CLEARCACHE;
                // AUTOUPDATECURRENCYRATES is accepted as an alias. callLoadCurrencyRatesAsync
                // passes "AutoUpdateCurrencyRates" to ProcessActionAsync, and that name
                // upper-cases to this string.
                case "AUTOUPDATECURRENCYRATES":
                case "LOADCURRENCYRATES":
                    return AsyncActionTypeEnum.LOADCURRENCYRATES;
                // Same pattern: "DoGrouping", the action name callAutogroupingAsync passes on,
                // upper-cases to DOGROUPING and lands on AUTOGROUPING.
                case "DOGROUPING":
                case "AUTOGROUPING":
                    return AsyncActionTypeEnum.AUTOGROUPING;
                case "REMINDABANDONEDCARTS":
                    return AsyncActionTypeEnum.REMINDABANDONEDCARTS;
                // Here the text differs from the enum member: "ASYNCACTION" maps to
                // PROCESSASYNCACTION. There is no case for the text "PROCESSASYNCACTION", so that
                // spelling returns null.
                case "ASYNCACTION":
                    return AsyncActionTypeEnum.PROCESSASYNCACTION;
                case "DELETEREMOVEDPRODUCTFILES":
                    return AsyncActionTypeEnum.DELETEREMOVEDPRODUCTFILES;
                case "EVENT":
                    return AsyncActionTypeEnum.EVENT;
                case "PRODUCTEVENT":
                    return AsyncActionTypeEnum.PRODUCTEVENT;
                case "DOWNLOADPRODUCTFILES":
                    return AsyncActionTypeEnum.DOWNLOADPRODUCTFILES;
            }
            // Unknown names end here, and so does the empty string, since it matches no case.
            return null;
        }

        /// <summary>
        /// Handler for DOWNLOADPRODUCTFILES. It runs the "downloadproductfiles" action through
        /// ProcessActionAsync and converts the outcome. The two try blocks do different jobs. The
        /// inner one logs through BusinessCore while the ShopManager is still undisposed inside the
        /// using, then rethrows. The outer one runs after disposal and turns the exception into a
        /// failed result.
        /// </summary>
        private static async Task<AsyncActionResult> callDownloadProductFileAsync(InShopModuleParametersTable parameters,
            AsyncActionRegistration actionRegistration, ILogger logger)
        {
            // The outer try also covers construction and disposal of the ShopManager, so an
            // exception from the constructor or from Dispose also becomes a failed result.
            try
            {
                // Each call gets a fresh ShopManager named after this method. The using disposes
                // it when the block ends, including when the awaited call throws.
                using (var sm = new ShopManager(nameof(callDownloadProductFileAsync)))
                {
                    try
                    {
                        var result = new AsyncActionResult();
                        // A null table is replaced by an empty one, so ProcessActionAsync never
                        // receives null parameters from this handler.
                        if (parameters == null)
                            parameters = new InShopModuleParametersTable();
                        // Session registration comes before the action call, so the action runs
                        // with the context already registered on this ShopManager's BusinessCore.
                        sm.BusinessCore.RegisterDBSessionContext();
                        var aResult = await sm.ProcessActionAsync("downloadproductfiles", parameters, logger, actionRegistration);
                        result.Result = aResult.Result;
                        // ActionError takes precedence, and its LastException is used when
                        // present. Otherwise a non-empty Error string is wrapped in a new
                        // Exception. If both are absent, Error stays null even when Result is
                        // false. This handler copies no SystemMessage.
                        if (aResult.ActionError != null)
                            result.Error = aResult.ActionError.LastException;
                        else if (!String.IsNullOrEmpty(aResult.Error))
                            result.Error = new Exception(aResult.Error);
                        return result;
                    }
                    catch (Exception ex)
                    {
                        // Logs through BusinessCore before the using disposes it. It passes the
                        // message text with the fixed values 1, 999 and 0 and a handler tag; the
                        // stack trace is not passed.
                        sm.BusinessCore.LogError(ex.Message, 1, 999, 0, "DownloadproductfilesAsync");
                        // A bare throw keeps the original stack and hands the exception to the
                        // outer catch clauses below.
                        throw;
                    }
                }
            }
            catch (ThreadAbortException tEx)
            {
                // A thread abort yields a failed result with Aborted set, so callers can tell an
                // abort from an ordinary failure. The inner catch (Exception) also rethrows a
                // ThreadAbortException into this clause. This clause must stay ahead of catch
                // (Exception), because C# rejects a catch for a derived type placed after one for
                // its base.
                var res = new AsyncActionResult();
                res.Result = false;
                res.Aborted = true;
                res.Error = tEx;
                logger?.Write("callDownloadProductFileAsync", tEx);
                return res;
            }
            catch (Exception ex)
            {
                // Any other exception, including one rethrown by the inner catch, becomes a failed
                // result that carries it. Aborted keeps its default.
                var res = new AsyncActionResult();
                res.Result = false;
                res.Error = ex;
                logger?.Write(ex);
                return res;
            }
        }
        /// <summary>
        /// Handler for PRICEPRECALCULATION, built the same way as callDownloadProductFileAsync but
        /// running "precalcfinalprices". Like that handler, it copies Result and Error but not
        /// SystemMessage.
        /// </summary>
        private static async Task<AsyncActionResult> callPricePrecalculationAsync(InShopModuleParametersTable parameters,
            AsyncActionRegistration actionRegistration, ILogger logger)
        {
            try
            {
                using (var sm = new ShopManager(nameof(callPricePrecalculationAsync)))
                {
                    try
                    {
                        var result = new AsyncActionResult();
                        if (parameters == null)
                            parameters = new InShopModuleParametersTable();
                        sm.BusinessCore.RegisterDBSessionContext();
                        var aResult = await sm.ProcessActionAsync("precalcfinalprices", parameters, logger, actionRegistration);
                        result.Result = aResult.Result;
                        if (aResult.ActionError != null)
                            result.Error = aResult.ActionError.LastException;
                        else if (!String.IsNullOrEmpty(aResult.Error))
                            result.Error = new Exception(aResult.Error);
                        return result;
                    }
                    catch (Exception ex)
                    {
                        // The tag passed to LogError identifies this handler in the BusinessCore
                        // error log.
                        sm.BusinessCore.LogError(ex.Message, 1, 999, 0, "PricePrecalculationAsync");
                        throw;
                    }
                }
            }
            catch (ThreadAbortException tEx)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Aborted = true;
                res.Error = tEx;
                // The explicit null check matches the null-conditional call in
                // callDownloadProductFileAsync, so a null logger is allowed here as well.
                if (logger != null)
                    logger.Write("callPricePrecalculationAsync", tEx);
                return res;
            }
            catch (Exception ex)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Error = ex;
                if (logger != null)
                    logger.Write(ex);
                return res;
            }
        }

        /// <summary>
        /// Handler for INITCOMBINEDPROPERTIES. Unlike the others, it calls
        /// BusinessCore.InitPrecalculateCombinedPropertiesAsync directly instead of going through
        /// ProcessActionAsync, and it does not read parameters. It has no inner catch, so its
        /// failures reach only the logger in the outer catch and never BusinessCore.LogError.
        /// </summary>
        private static async Task<AsyncActionResult> callInitCombinedPropertiesPrecalculationAsync(InShopModuleParametersTable parameters, AsyncActionRegistration actionRegistration, ILogger logger)
        {
            try
            {
                using (var sm = new ShopManager(nameof(callInitCombinedPropertiesPrecalculationAsync)))
                {
                    var result = new AsyncActionResult();
                    if (logger != null)
                        logger.Write("Starting InitPrecalculateCombinedPropertiesAsync");
                    sm.BusinessCore.RegisterDBSessionContext();
                    // Registration again comes before the call. Here res is the business result,
                    // and its ToString output becomes part of the "Finished" log line.
                    var res = await sm.BusinessCore.InitPrecalculateCombinedPropertiesAsync(logger, actionRegistration);
                    if (logger != null)
                        logger.Write("Finished InitPrecalculateCombinedPropertiesAsync - " + (res).ToString());
                    // Only Result is copied. A false business result therefore returns with Error
                    // and Message left null, and its details appear only in the log line above.
                    result.Result = res.Result;
                    return result;
                }
            }
            catch (ThreadAbortException tEx)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Aborted = true;
                res.Error = tEx;
                if (logger != null)
                    logger.Write("callInitCombinedPropertiesPrecalculationAsync", tEx);
                return res;
            }
            catch (Exception ex)
            {
                // In this catch, res is a new AsyncActionResult, not the business result from the
                // try block. Two log lines are written: a plain failure note, then the exception.
                var res = new AsyncActionResult();
                res.Result = false;
                res.Error = ex;
                if (logger != null)
                    logger.Write("failed InitPrecalculateCombinedPropertiesAsync");
                if (logger != null)
                    logger.Write("callInitCombinedPropertiesPrecalculationAsync", ex);
                return res;
            }
        }

        /// <summary>
        /// Handler for PRECALCCOMBINEDPROPERTIES, running "precalccombinedproperties" through
        /// ProcessActionAsync. It forwards parameters as received, including null, without the
        /// empty-table replacement other handlers do. It has no inner catch, so nothing goes to
        /// BusinessCore.LogError.
        /// </summary>
        private static async Task<AsyncActionResult> callPrecalcCombinedPropertiesAsync(InShopModuleParametersTable parameters, AsyncActionRegistration actionRegistration, ILogger logger)
        {
            try
            {
                using (var sm = new ShopManager(nameof(callPrecalcCombinedPropertiesAsync)))
                {
                    var result = new AsyncActionResult();
                    if (logger != null)
                        logger.Write("Starting PrecalcCombinedPropertiesAsync");
                    sm.BusinessCore.RegisterDBSessionContext();
                    var res = await sm.ProcessActionAsync("precalccombinedproperties", parameters, logger, actionRegistration);
                    if (logger != null)
                        logger.Write("Finished PrecalcCombinedPropertiesAsync - " + (res).ToString());
                    result.Result = res.Result;
                    // Message and Error depend on the outcome here: SystemMessage is copied only
                    // on success, and ActionError or the Error string only on failure. The other
                    // handlers in this file that copy SystemMessage do so without checking Result.
                    if (res.Result)
                    {
                        if (res.SystemMessage != null)
                            result.Message = (res.SystemMessage).ToString();
                    }
                    else
                    {
                        if (res.ActionError != null)
                            result.Error = res.ActionError.LastException;
                        else if (!String.IsNullOrEmpty(res.Error))
                            result.Error = new Exception(res.Error);
                    }
                    return result;
                }
            }
            catch (ThreadAbortException tEx)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Aborted = true;
                res.Error = tEx;
                if (logger != null)
                    logger.Write("callPrecalcCombinedPropertiesAsync", tEx);
                return res;
            }
            catch (Exception ex)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Error = ex;
                if (logger != null)
                    logger.Write("failed PrecalcCombinedPropertiesAsync");
                if (logger != null)
                    logger.Write("callPrecalcCombinedPropertiesAsync", ex);
                return res;
            }
        }

        /// <summary>
        /// Handler for RELOADPICKUPPOINTS through "reloadpickuppoints". It has the same shape as
        /// callDownloadProductFileAsync and also copies SystemMessage.
        /// </summary>
        private static async Task<AsyncActionResult> callReloadPickupPointsAsync(InShopModuleParametersTable parameters,
            AsyncActionRegistration actionRegistration, ILogger logger)
        {
            try
            {
                using (var sm = new ShopManager(nameof(callReloadPickupPointsAsync)))
                {
                    try
                    {
                        var result = new AsyncActionResult();
                        if (parameters == null)
                            parameters = new InShopModuleParametersTable();
                        sm.BusinessCore.RegisterDBSessionContext();
                        var aResult = await sm.ProcessActionAsync("reloadpickuppoints", parameters, logger, actionRegistration);
                        result.Result = aResult.Result;
                        if (aResult.ActionError != null)
                            result.Error = aResult.ActionError.LastException;
                        else if (!String.IsNullOrEmpty(aResult.Error))
                            result.Error = new Exception(aResult.Error);
                        // SystemMessage is copied as text whatever the Result, so a failed result
                        // can carry both an Error and a Message.
                        if (aResult.SystemMessage != null)
                            result.Message = (aResult.SystemMessage).ToString();
                        return result;
                    }
                    catch (Exception ex)
                    {
                        // As in the other handlers, the exception is logged while sm is still
                        // usable, then rethrown to the outer catch.
                        sm.BusinessCore.LogError(ex.Message, 1, 999, 0, "ReloadPickupPointsAsync");
                        throw;
                    }
                }
            }
            catch (ThreadAbortException tEx)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Aborted = true;
                res.Error = tEx;
                if (logger != null)
                    logger.Write("callReloadPickupPointsAsync", tEx);
                return res;
            }
            catch (Exception ex)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Error = ex;
                if (logger != null)
                    logger.Write("callReloadPickupPointsAsync", ex);
                return res;
            }
        }

        /// <summary>
        /// Handler for LOADCURRENCYRATES. It passes the mixed-case name "AutoUpdateCurrencyRates",
        /// where several other handlers pass lower-case names, and GetKnownAsyncAction accepts this
        /// name as an alias.
        /// </summary>
        private static async Task<AsyncActionResult> callLoadCurrencyRatesAsync(InShopModuleParametersTable parameters,
            AsyncActionRegistration actionRegistration, ILogger logger)
        {
            try
            {
                using (var sm = new ShopManager(nameof(callLoadCurrencyRatesAsync)))
                {
                    try
                    {
                        var result = new AsyncActionResult();
                        if (parameters == null)
                            parameters = new InShopModuleParametersTable();
                        sm.BusinessCore.RegisterDBSessionContext();
                        var aResult = await sm.ProcessActionAsync("AutoUpdateCurrencyRates", parameters, logger, actionRegistration);
                        result.Result = aResult.Result;
                        if (aResult.ActionError != null)
                            result.Error = aResult.ActionError.LastException;
                        else if (!String.IsNullOrEmpty(aResult.Error))
                            result.Error = new Exception(aResult.Error);
                        if (aResult.SystemMessage != null)
                            result.Message = (aResult.SystemMessage).ToString();
                        return result;
                    }
                    catch (Exception ex)
                    {
                        // The LogError tag drops the "call" prefix of the method name, as the tags
                        // of the other ProcessActionAsync handlers do.
                        sm.BusinessCore.LogError(ex.Message, 1, 999, 0, "LoadCurrencyRatesAsync");
                        throw;
                    }
                }
            }
            catch (ThreadAbortException tEx)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Aborted = true;
                res.Error = tEx;
                if (logger != null)
                    logger.Write("callLoadCurrencyRatesAsync", tEx);
                return res;
            }
            catch (Exception ex)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Error = ex;
                if (logger != null)
                    logger.Write("callLoadCurrencyRatesAsync", ex);
                return res;
            }
        }

        /// <summary>
        /// Handler for AUTOGROUPING through "DoGrouping", with the same shape as
        /// callReloadPickupPointsAsync, including the SystemMessage copy.
        /// </summary>
        private static async Task<AsyncActionResult> callAutogroupingAsync(InShopModuleParametersTable parameters,
            AsyncActionRegistration actionRegistration, ILogger logger)
        {
            try
            {
                using (var sm = new ShopManager(nameof(callAutogroupingAsync)))
                {
                    try
                    {
                        var result = new AsyncActionResult();
                        if (parameters == null)
                            parameters = new InShopModuleParametersTable();
                        sm.BusinessCore.RegisterDBSessionContext();
                        var aResult = await sm.ProcessActionAsync("DoGrouping", parameters, logger, actionRegistration);
                        result.Result = aResult.Result;
                        if (aResult.ActionError != null)
                            result.Error = aResult.ActionError.LastException;
                        else if (!String.IsNullOrEmpty(aResult.Error))
                            result.Error = new Exception(aResult.Error);
                        if (aResult.SystemMessage != null)
                            result.Message = (aResult.SystemMessage).ToString();
                        return result;
                    }
                    catch (Exception ex)
                    {
                        sm.BusinessCore.LogError(ex.Message, 1, 999, 0, "AutogroupingAsync");
                        throw;
                    }
                }
            }
            catch (ThreadAbortException tEx)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                // Setting Error before Aborted does not change the result, because the two fields
                // are assigned independently.
                res.Error = tEx;
                res.Aborted = true;
                if (logger != null)
                    logger.Write("callAutogroupingAsync", tEx);
                return res;
            }
            catch (Exception ex)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Error = ex;
                if (logger != null)
                    logger.Write("callAutogroupingAsync", ex);
                return res;
            }
        }
        
        /// <summary>
        /// Handler for DELETEREMOVEDPRODUCTFILES through "DeleteRemovedProductFiles", with the same
        /// shape as callReloadPickupPointsAsync.
        /// </summary>
        private static async Task<AsyncActionResult> callDeleteRemovedProductFilesAsync(InShopModuleParametersTable parameters,
          AsyncActionRegistration actionRegistration, ILogger logger)
        {
            try
            {
                using (var sm = new ShopManager(nameof(callDeleteRemovedProductFilesAsync)))
                {
                    try
                    {
                        var result = new AsyncActionResult();
                        if (parameters == null)
                            parameters = new InShopModuleParametersTable();
                        sm.BusinessCore.RegisterDBSessionContext();
                        // The action name is passed in mixed case, just as it is spelled here.
                        var aResult = await sm.ProcessActionAsync("DeleteRemovedProductFiles", parameters, logger, actionRegistration);
                        result.Result = aResult.Result;
                        if (aResult.ActionError != null)
                            result.Error = aResult.ActionError.LastException;
                        else if (!String.IsNullOrEmpty(aResult.Error))
                            result.Error = new Exception(aResult.Error);
                        if (aResult.SystemMessage != null)
                            result.Message = (aResult.SystemMessage).ToString();
                        return result;
                    }
                    catch (Exception ex)
                    {
                        sm.BusinessCore.LogError(ex.Message, 1, 999, 0, "DeleteRemovedProductFilesAsync");
                        throw;
                    }
                }
            }
            catch (ThreadAbortException tEx)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Error = tEx;
                res.Aborted = true;
                if (logger != null)
                    logger.Write("callDeleteRemovedProductFilesAsync", tEx);
                return res;
            }
            catch (Exception ex)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Error = ex;
                if (logger != null)
                    logger.Write("callDeleteRemovedProductFilesAsync", ex);
                return res;
            }
        }

        /// <summary>
        /// Handler for EVENT. Instead of running a named action, it raises an event through
        /// ProcessEventAsync. The interface name, event name and sender come from the parameters
        /// table, and the whole table is passed on inside InshopEventArgs.
        /// </summary>
        private static async Task<AsyncActionResult> callEventAsync(InShopModuleParametersTable parameters, AsyncActionRegistration actionRegistration, ILogger logger)
        {
            try
            {
                using (var sm = new ShopManager(nameof(callEventAsync)))
                {
                    try
                    {
                        var result = new AsyncActionResult();
                        if (parameters == null)
                            parameters = new InShopModuleParametersTable();
                        // A missing InterfaceName or EventName defaults to an empty string. This
                        // method does not check for empty names before calling ProcessEventAsync.
                        string interfaceName = parameters.GetValue("InterfaceName", String.Empty);
                        string eventName = parameters.GetValue("EventName", String.Empty);
                        // Sender is read through the indexer as an untyped value and forwarded
                        // unchanged.
                        var Sender = (parameters)["Sender"];
                        var args = new InshopEventArgs();
                        // The full table is attached to the args, so event handlers can read keys
                        // beyond the three read here.
                        args.Parameters = parameters;
                        sm.BusinessCore.RegisterDBSessionContext();
                        // The session context is registered just before this call, after the
                        // parameters have been read, which keeps the same order as the action
                        // handlers.
                        var aResult = await sm.ProcessEventAsync(interfaceName, Sender, eventName, args, logger, actionRegistration);
                        result.Result = aResult.Result;
                        if (aResult.ActionError != null)
                            result.Error = aResult.ActionError.LastException;
                        else if (!String.IsNullOrEmpty(aResult.Error))
                            result.Error = new Exception(aResult.Error);
                        if (aResult.SystemMessage != null)
                            result.Message = (aResult.SystemMessage).ToString();
                        return result;
                    }
                    catch (Exception ex)
                    {
                        // The LogError tag here is the full method name, unlike the shorter tags
                        // in the action handlers.
                        sm.BusinessCore.LogError(ex.Message, 1, 999, 0, "callEventAsync");
                        throw;
                    }
                }
            }
            catch (ThreadAbortException tEx)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Error = tEx;
                res.Aborted = true;
                if (logger != null)
                    logger.Write("callEventAsync", tEx);
                return res;
            }
            catch (Exception ex)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Error = ex;
                if (logger != null)
                    logger.Write("callEventAsync", ex);
                return res;
            }
        }

        /// <summary>
        /// Handler for PRODUCTEVENT. It works like callEventAsync but passes ProductEventArgs,
        /// which also carry a product id read from the table.
        /// </summary>
        private static async Task<AsyncActionResult> callProductEventAsync(InShopModuleParametersTable parameters, AsyncActionRegistration actionRegistration, ILogger logger)
        {
            try
            {
                using (var sm = new ShopManager(nameof(callProductEventAsync)))
                {
                    try
                    {
                        var result = new AsyncActionResult();
                        if (parameters == null)
                            parameters = new InShopModuleParametersTable();
                        string interfaceName = parameters.GetValue("InterfaceName", String.Empty);
                        string eventName = parameters.GetValue("EventName", String.Empty);
                        var Sender = (parameters)["Sender"];
                        var args = new Modules.Events.ProductEventArgs();
                        // IDProduct is read as an int with a default of 0. For example, a table
                        // without an IDProduct key yields args.IDProduct == 0. The cast converts
                        // GetValue's result to int.
                        args.IDProduct = (int)parameters.GetValue("IDProduct", typeof(int), 0);
                        args.Parameters = parameters;
                        sm.BusinessCore.RegisterDBSessionContext();
                        // The same ProcessEventAsync path as callEventAsync is used, with only the
                        // args type differing.
                        var aResult = await sm.ProcessEventAsync(interfaceName, Sender, eventName, args, logger, actionRegistration);
                        result.Result = aResult.Result;
                        if (aResult.ActionError != null)
                            result.Error = aResult.ActionError.LastException;
                        else if (!String.IsNullOrEmpty(aResult.Error))
                            result.Error = new Exception(aResult.Error);
                        if (aResult.SystemMessage != null)
                            result.Message = (aResult.SystemMessage).ToString();
                        return result;
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged with this handler's tag, then rethrown to the
                        // outer catch clauses.
                        sm.BusinessCore.LogError(ex.Message, 1, 999, 0, "callProductEventAsync");
                        throw;
                    }
                }
            }
            catch (ThreadAbortException tEx)
            {
                var res = new AsyncActionResult();
                res.Result = false;
                res.Error = tEx;
                res.Aborted = true;
                if (logger != null)
                    logger.Write("callProductEventAsync", tEx);
                return res;
            }
            catch (Exception ex)
            {
                // As in every handler here, a non-abort exception produces a failed result that
                // carries the exception.
                var res = new AsyncActionResult();
                res.Result = false;
                res.Error = ex;
                if (logger != null)
                    logger.Write("callProductEventAsync", ex);
                return res;
            }
        }
    }
}
