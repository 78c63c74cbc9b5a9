/*
 * Queues, persists, restores and runs background shop actions, and converts each action's outcome
 * into an AsyncActionResult. The instance InvokeAsyncAction overloads copy the caller's parameters
 * and add reserved "@_Async_" keys for the action name, target, domain, session, account and nest.
 * They then pass the table to RunAsyncAction, which stores persistent actions in dbo.AsyncActions
 * and queues a WorkLoad on the thread pool. RunAsyncActionInternal builds an AsyncAction around
 * the call* delegate for the type, awaits it, and deletes the stored row unless the run was
 * aborted. LoadUnfinishedAsyncTasksAsync reads the rows left behind and queues them again under
 * their existing IDs.
 */
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Misc;
using Quaretix.InShop.Misc.Cache;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Data;
using System.Xml.XPath;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Security.Principal;
using System.Collections.Concurrent;

using System.Web.Configuration;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.Modules;
using Quaretix.InShop.GlobalConstants;
using BExchanger = Quaretix.InShop.ExchangerModule.Exchanger;
using Microsoft.SqlServer.Server;
using System.Net.Http;

namespace Quaretix.InShop.ShopManager
{
    public partial class ShopManager : IDisposable, IBaseShopManager
    {
        #region' Properties '

        /// <summary>
        /// Runs the "RemindAbandonedCarts" module action on a fresh ShopManager and returns its
        /// outcome. Every failure is returned as a result with Result false rather than thrown, and
        /// a ThreadAbortException also sets Aborted.
        /// </summary>
        private static async Task<AsyncActionResult> callRemindCartsAsync(InShopModuleParametersTable parameters, AsyncActionRegistration actionRegistration, ILogger logger)
        {
            try
            {
                using (ShopManager sm = new ShopManager("callRemindCartsAsync"))
                {
                    try
                    {
                        AsyncActionResult result = new AsyncActionResult();
                        if (parameters == null)
                            parameters = new InShopModuleParametersTable();
                        // The DB session context is registered before the action runs, so the
                        // action's database work sees this manager's context.
                        sm.BusinessCore.RegisterDBSessionContext();
                        InShopModuleActionProcessorResult aResult = await sm.ProcessActionAsync("RemindAbandonedCarts", parameters, logger, actionRegistration);

                        result.Result = aResult.Result;
                        // The processor's captured exception takes precedence; a bare error string
                        // is wrapped in an Exception only when no ActionError is present.
                        if (aResult.ActionError != null)
                            result.Error = aResult.ActionError.LastException;
                        else if (!string.IsNullOrEmpty(aResult.Error))
                            result.Error = new Exception(aResult.Error);

                        if (aResult.SystemMessage != null)
                            result.Message = aResult.SystemMessage.ToString();

                        return result;
                    }
                    catch (Exception ex)
                    {
                        // The error is logged through the manager while it is still open, then
                        // rethrown so the outer handlers turn it into a failed result.
                        sm.BusinessCore.LogError(ex.Message, 1, 999, 0, "RemindCartsAsync");
                        throw;
                    }
                }
            }
            catch (ThreadAbortException tex)
            {
                // Aborted marks the run as interrupted. RunAsyncActionInternal then keeps the
                // stored row, so LoadUnfinishedAsyncTasksAsync can restart the action later.
                AsyncActionResult res = new AsyncActionResult() { Result = false, Error = tex, Aborted = true };
                logger?.Write("callRemindCartsAsync", tex);
                return res;
            }
            catch (Exception ex)
            {
                AsyncActionResult res = new AsyncActionResult() { Result = false, Error = ex };
                logger?.Write("callRemindCartsAsync", ex);
                return res;
            }
        }

        private static async Task<AsyncActionResult> callProcessAsyncActionAsync(InShopModuleParametersTable parameters, AsyncActionRegistration actionRegistration, ILogger logger)
        {
            // Declared outside the try so the log lines in the catch blocks can name the action.
            // It stays empty if the failure happens before the name is read.
            string actionName = string.Empty;
            try
            {
                using (ShopManager sm = new ShopManager("callProcessActionAsync"))
                {
                    try
                    {
                        AsyncActionResult result = new AsyncActionResult();
                        if (parameters == null)
                            parameters = new InShopModuleParametersTable();

                        // The action name is required. Without it the throw lands in the outer
                        // catch and comes back as a failed result, not as an exception.
                        actionName = parameters.GetValue("@_Async_ActionName", string.Empty);
                        if (String.IsNullOrEmpty(actionName))
                            throw new ArgumentNullException("Parameter ActionName cannot be empty for async action invoking");

                        // A zero for any of these IDs means the key was missing, and zero disables
                        // the matching restore step below.
                        long IDAccount = parameters.GetLong("@_Async_UserSession.IDAccount", 0);
                        long IDSession = parameters.GetLong("@_Async_UserSession.IDSession", 0);
                        int IDNest = parameters.GetInt("@_Async_UserSession.IDNest", 0);

                        // An empty domain leaves the manager's domain unchanged.
                        string domain = parameters.GetValue("@_Async_Domain", string.Empty);
                        if (!string.IsNullOrEmpty(domain))
                            sm.SetAsyncActionDomain(domain);

                        // Reconnects the stored session. If that session now belongs to a
                        // different account than the one captured, the current user is logged out
                        // and the captured account is logged in, so the action runs as its
                        // original caller.
                        if (IDSession > 0)
                        {
                            // ACTUALLY CONNECT USER SESSION
                            try
                            {
                                Session session = sm.BusinessCore.ConnectSession((int)IDSession, connect: true);
                                if (IDAccount > 0 && session.IDAccount != IDAccount)
                                {
                                    if (sm.BusinessCore.UserSession != null)
                                        sm.BusinessCore.LogOut();
                                    // Example: the session row now shows account 7 but the
                                    // parameters captured account 12, so the manager logs in
                                    // account 12.
                                    sm.BusinessCore.Login(new Account(sm.BusinessCore, (int)IDAccount));
                                }
                                // select nest
                                if (IDNest > 0)
                                    session.UserNest = new Nest(sm.BusinessCore, IDNest);
                            }
                            catch (Exception exs)
                            {
                                // When the session cannot be connected, it falls back to logging
                                // in the captured account alone, so the action still runs under
                                // that user. With no account ID it runs without a user.
                                if (IDAccount > 0)
                                {
                                    if (sm.BusinessCore.UserSession != null)
                                        sm.BusinessCore.LogOut();
                                    sm.BusinessCore.Login(new Account(sm.BusinessCore, (int)IDAccount));
                                }
                            }
                        }

                        InShopModuleActionProcessorResult aResult = await sm.ProcessActionAsync(actionName, parameters, logger, actionRegistration);

                        result.Result = aResult.Result;
                        if (aResult.ActionError != null)
                            result.Error = aResult.ActionError.LastException;
                        else if (!string.IsNullOrEmpty(aResult.Error))
                            result.Error = new Exception(aResult.Error);
                        if (aResult.SystemMessage != null)
                            result.Message = aResult.SystemMessage.ToString();

                        // Only the async processor result carries RepeatDisabled. It is copied
                        // just for a failed run, which lets a failing action ask not to be
                        // repeated.
                        if (aResult is InShopModuleAsyncActionProcessorResult)
                        {
                            InShopModuleAsyncActionProcessorResult asyncActionResult = aResult as InShopModuleAsyncActionProcessorResult;
                            if (!aResult.Result)
                                result.RepeatDisabled = asyncActionResult.RepeatDisabled;
                        }
                        return result;
                    }
                    catch (Exception ex)
                    {
                        sm.BusinessCore.LogError(ex.Message, 1, 999, 0, "callProcessActionAsync-" + actionName);
                        throw;
                    }
                }
            }
            catch (ThreadAbortException tex)
            {
                AsyncActionResult res = new AsyncActionResult() { Result = false, Error = tex, Aborted = true };
                logger?.Write("callProcessActionAsync-" + actionName, tex);
                return res;
            }
            catch (Exception ex)
            {
                AsyncActionResult res = new AsyncActionResult() { Result = false, Error = ex };
                logger?.Write("callProcessActionAsync-" + actionName, ex);
                return res;
            }
        }

        /// <summary>
        /// Applies the save rules to all products on a fresh ShopManager. The using block disposes
        /// the manager after the awaited work completes, and failures become failed results.
        /// </summary>
        private static async Task<AsyncActionResult> callApplySaveRulesOnAllProductsAsync(InShopModuleParametersTable parameters, AsyncActionRegistration actionRegistration, ILogger logger)
        {
            try
            {
                using (ShopManager sm = new ShopManager("callApplySaveRulesOnAllProductsAsync"))
                {
                    sm.BusinessCore.RegisterDBSessionContext();
                    return await applySaveRulesOnAllProductsAsync(sm.BusinessCore, logger, actionRegistration);
                }
            }
            catch (ThreadAbortException tex)
            {
                AsyncActionResult res = new AsyncActionResult() { Result = false, Aborted = true, Error = tex };
                logger?.Write("callApplySaveRulesOnAllProductsAsync", tex);
                return res;
            }
            catch (Exception ex)
            {
                AsyncActionResult res = new AsyncActionResult() { Result = false, Error = ex };
                logger?.Write("callApplySaveRulesOnAllProductsAsync()", ex);
                return res;
            }
        }

        /// <summary>
        /// Clears the shared shop cache. Only exceptions other than ThreadAbortException are caught
        /// here, so this wrapper never reports Aborted.
        /// </summary>
        private static async Task<AsyncActionResult> callClearShopCacheAsync(InShopModuleParametersTable parameters, AsyncActionRegistration actionRegistration, ILogger logger)
        {
            try
            {
                return await doClearShopCache(logger, actionRegistration);
            }
            catch (Exception ex)
            {
                AsyncActionResult res = new AsyncActionResult() { Result = false, Error = ex };
                logger?.Write("callClearShopCacheAsync()", ex);
                return res;
            }
        }

        private static async Task<AsyncActionResult> doClearShopCache(ILogger logger, AsyncActionRegistration actionRegistration)
        {
            // The static cache is skipped when it is null or already disposed. The result is
            // success either way.
            if (_shopCache != null && !_shopCache.IsDisposed)
            {
                _shopCache.ClearCache();
                logger.Write("..shopCache is cleared. Caller: " + actionRegistration.Source);
            }

            AsyncActionResult result = new AsyncActionResult();
            result.Result = true;
            return result;
        }


        /// <summary>
        /// Builds the search-engine XML for one domain. The manager is used only to read options
        /// and the domain, and it is released before the long-running generation step.
        /// </summary>
        private static async Task<AsyncActionResult> callGenerateXmlForSearchEnginesAsync(InShopModuleParametersTable parameters, AsyncActionRegistration actionRegistration, ILogger logger)
        {
            try
            {
                ShopManager sm = new ShopManager("callGenerateXmlForSearchEnginesAsync");
                try
                {
                    AsyncActionResult result = new AsyncActionResult();
                    if (parameters == null)
                        parameters = new InShopModuleParametersTable();
                    sm.BusinessCore.RegisterDBSessionContext();
                    // An explicit "domain" parameter is saved as the last used SEO domain. Without
                    // one, the value saved by an earlier run is read back, so repeated calls keep
                    // targeting the same domain.
                    string domainForSeo = parameters.GetValue("domain", string.Empty);
                    if (string.IsNullOrEmpty(domainForSeo))
                        domainForSeo = await sm.BusinessCore.readSVRGarbageAsync("LastUsedDomainForSEO");
                    else
                        await sm.BusinessCore.writeSVRGarbageAsync("LastUsedDomainForSEO", domainForSeo);
                    bool force = parameters.GetBool("force", false);
                    // The "smallchangeonly" key wins, and "smallchangesonly" is read only as its
                    // default. If neither key is present the value is false.
                    bool smallChangeOnly = parameters.GetBool("smallchangeonly", parameters.GetBool("smallchangesonly", defaultValue: false));
                    if (logger == null)
                        logger = getAsyncActionsLogger();
                    // The manager is disposed before generation so its resources are not held
                    // during the long run. Setting it to null keeps the finally block from
                    // disposing it a second time.
                    sm.Dispose();
                    sm = null;

                    return await doGenerateXmlForSearchEnginesInternalAsync(domainForSeo, force, smallChangeOnly, actionRegistration.Source, logger, actionRegistration);
                }
                finally
                {
                    // Disposes the manager only when an exception occurred before the early
                    // dispose above.
                    sm?.Dispose();
                }
            }
            catch (ThreadAbortException tex)
            {
                AsyncActionResult res = new AsyncActionResult() { Result = false, Aborted = true, Error = tex };
                logger?.Write("callGenerateXmlForSearchEnginesAsync", tex);
                return res;
            }
            catch (Exception ex)
            {
                AsyncActionResult res = new AsyncActionResult() { Result = false, Error = ex };
                logger?.Write("callGenerateXmlForSearchEnginesAsync()", ex);
                return res;
            }
        }
        #endregion


        #region ' Async & parallel processing '

        // can be called from parallel threads
        public void InvokeAsyncAction(string asyncActionName, long targetID, InShopModuleParametersTable parameters, int initialDelaySeconds, string caller, ILogger logger)
        {
            // Converts the numeric target ID to text and forwards to the string overload.
            InvokeAsyncAction(asyncActionName, targetID.ToString(), parameters, initialDelaySeconds, caller, logger);
        }
        /// <summary>
        /// Queues the named module action for callProcessAsyncActionAsync, together with the
        /// current domain and the user's session, account and nest. BusinessCore.UserSession must
        /// be non-null here.
        /// </summary>
        public void InvokeAsyncAction(string asyncActionName, string targetID, InShopModuleParametersTable parameters, int initialDelaySeconds, string caller, ILogger logger)
        {
            // Works on a copy, so the reserved keys added below never alter the caller's table.
            InShopModuleParametersTable pars = new InShopModuleParametersTable(parameters, false);
            pars.PrivateCall = true;
            //remove any old values for repeatable invoking within async
            foreach (string key in new string[] { "@_Async_ActionName", "@_Async_ActionTargetID", "@_Async_ActionTargetUID", "@_Async_ActionTargetType", "@_Async_Domain", "@_Async_UserSession.IDSession", "@_Async_UserSession.IDAccount", "@_Async_UserSession.IDNest" })
                if (pars.ContainsKey(key))
                    pars.Remove(key);
            pars.Add("@_Async_ActionName", asyncActionName);
            pars.Add("@_Async_ActionTargetID", targetID);
            pars.Add("@_Async_Domain", getCurrentDomain());
            pars.Add("@_Async_UserSession.IDSession", BusinessCore.UserSession.IDSession);
            pars.Add("@_Async_UserSession.IDAccount", BusinessCore.UserSession.IDAccount);
            // The nest key is written only when the user has a nest. In that case the worker reads
            // 0 and skips nest selection.
            if (BusinessCore.UserSession.UserNest != null)
                pars.Add("@_Async_UserSession.IDNest", BusinessCore.UserSession.UserNest.IDNest);

            RunAsyncAction(AsyncActionTypeEnum.PROCESSASYNCACTION, initialDelaySeconds, pars, caller, logger);

        }

        // can be called from parallel threads
        public void InvokeAsyncAction(string asyncActionName, ISObjectBase target, InShopModuleParametersTable parameters, int initialDelaySeconds, string caller, ILogger logger)
        {
            InShopModuleParametersTable pars = new InShopModuleParametersTable(parameters, false);
            pars.PrivateCall = true;
            //remove any old values for repeatable invoking within async
            if (pars.ContainsKey("@_Async_ActionName"))
                pars.Remove("@_Async_ActionName");
            // An inherited domain is dropped only when a current domain exists to replace it.
            // Example: the parameters hold "@_Async_Domain" and getCurrentDomain() returns empty,
            // so the inherited value is kept.
            if (pars.ContainsKey("@_Async_Domain") && !string.IsNullOrEmpty(getCurrentDomain()))
                pars.Remove("@_Async_Domain");
            if (pars.ContainsKey("@_Async_ActionTargetID"))
                pars.Remove("@_Async_ActionTargetID");
            if (pars.ContainsKey("@_Async_ActionTargetUID"))
                pars.Remove("@_Async_ActionTargetUID");
            if (pars.ContainsKey("@_Async_ActionTargetType"))
                pars.Remove("@_Async_ActionTargetType");
            if (pars.ContainsKey("@_Async_UserSession.IDSession"))
                pars.Remove("@_Async_UserSession.IDSession");
            if (pars.ContainsKey("@_Async_UserSession.IDAccount"))
                pars.Remove("@_Async_UserSession.IDAccount");
            if (pars.ContainsKey("@_Async_UserSession.IDNest"))
                pars.Remove("@_Async_UserSession.IDNest");

            pars.Add("@_Async_ActionName", asyncActionName);
            if (!pars.ContainsKey("@_Async_Domain"))
                pars.Add("@_Async_Domain", getCurrentDomain());

            // A null target adds no target keys. A non-null target must be a BaseBusinessObject
            // for the cast to succeed.
            if (target != null)
            {
                pars.Add("@_Async_ActionTargetID", ((BaseBusinessObject)target).LongPrimaryKey);
                pars.Add("@_Async_ActionTargetUID", target.UniqueID);
                pars.Add("@_Async_ActionTargetType", target.GetType().Name);
            }
            pars.Add("@_Async_UserSession.IDSession", BusinessCore.UserSession.IDSession);
            pars.Add("@_Async_UserSession.IDAccount", BusinessCore.UserSession.IDAccount);
            if (BusinessCore.UserSession.UserNest != null)
                pars.Add("@_Async_UserSession.IDNest", BusinessCore.UserSession.UserNest.IDNest);

            RunAsyncAction(AsyncActionTypeEnum.PROCESSASYNCACTION, initialDelaySeconds, pars, caller, logger);

        }

        // can be called from parallel threads
        public static void RunAsyncAction(AsyncActionTypeEnum actionType, int initialDelaySeconds, InShopModuleParametersTable parameters, string caller, ILogger logger)
        {
            // ID 0 marks a new action, so persistent types get a fresh stored row in the overload
            // called here.
            RunAsyncAction(ID: 0, actionType, initialDelaySeconds, parameters, caller, logger);
        }

        /// <summary>
        /// Fire-and-forget entry point. It starts restoring at attempt 0, which allows up to three
        /// load attempts in total.
        /// </summary>
        public static async void LoadUnfinishedAsyncTasks(DateTime before)
        {
            await LoadUnfinishedAsyncTasksAsync(before, 0);
        }

        public static async void CheckScheduledTasksCalling()
        {
            bool isDevelop = false;
            if (isDevelop)
                await CheckScheduledTasksCallingAsync();
        }

        /// <summary>
        /// Runs startup maintenance in the background and logs any exception instead of letting it
        /// escape.
        /// </summary>
        public static async void RunStartupAppChecksAsync()
        {
            ILogger logger = getAsyncActionsLogger();
            try
            {
                using (DBEngine dbEngine = createDBEngine("RunStartupAppChecksAsync"))
                {
                    logger.Write("RunStartupAppChecksAsync started");
                    // DateTime.MinValue is the default when no time has been stored, so on that
                    // path more than one hour has always passed and the procedure runs.
                    DateTime lastRun = await BusinessCore.readSVRGarbageDateAsync(dbEngine, "CheckMaxTableIDs.Last", DateTime.MinValue);
                    var sinceLastRun = DateTime.Now - lastRun;
                    if (sinceLastRun.TotalHours > 1)
                    {
                        logger.Write("RunStartupAppChecksAsync: calling sp_adm_checkMaxIDs");
                        // The Object_ID check runs the procedure only when it exists in the
                        // database, so databases without it skip the call without an error.
                        await dbEngine.ExecuteNonQueryAsync(CommandType.Text, "if Object_ID('dbo.sp_adm_CheckMaxIDs') IS NOT NULL exec dbo.sp_adm_CheckMaxIDs");
                    }
                    logger.Write("RunStartupAppChecksAsync finished");
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "RunStartupAppChecksAsync");
            }
        }

        /// <summary>
        /// Requeues the stored actions that started before the cutoff, such as the rows left over
        /// from an earlier run of the application. After a failure it schedules a retry 15 seconds
        /// later, and the attempt counter limits retries.
        /// </summary>
        private static async Task LoadUnfinishedAsyncTasksAsync(DateTime before, int attempt)
        {
            try
            {
                ILogger logger = getAsyncActionsLogger();
                // A true config value turns restoring off entirely, and the stored rows are left
                // untouched.
                bool restoreDisabled = getWebConfigValue("AsyncActions.Restore.Disabled", false);

                if (restoreDisabled)
                    return;

                DBEngine dbEngine = createDBEngine("LoadUnfinishedAsyncTasksAsync");
                try
                {
                    // Only rows whose start time is earlier than the cutoff are read, so actions
                    // written after the cutoff are not queued twice.
                    string cmd = "Select intID, intActionType, intInitDelay, strParameters, strCaller, datStartTime from dbo.AsyncActions where datStartTime < @before";
                    int cnt = 0;
                    using (SqlDataReader reader = await dbEngine.ExecuteReaderAsync(CommandType.Text, cmd,
                        new SqlParameter("before", before)))
                    {
                        while (await reader.ReadAsync())
                        {
                            int id = (await reader.GetFieldValueAsync<int>(0));
                            // The action type is read as a short, which matches the short value
                            // that WriteAsyncActionToDB stores.
                            AsyncActionTypeEnum actionType = (AsyncActionTypeEnum)(await reader.GetFieldValueAsync<short>(1));
                            int initialDelay = (await reader.GetFieldValueAsync<int>(2));
                            string strParams = string.Empty;
                            if (!(await reader.IsDBNullAsync(3)))
                                strParams = await reader.GetFieldValueAsync<string>(3);
                            string caller = String.Empty;
                            if (!(await reader.IsDBNullAsync(4)))
                                caller = await reader.GetFieldValueAsync<string>(4);
                            DateTime startTime = await reader.GetFieldValueAsync<DateTime>(5);
                            // The parameter table is built from the stored text that
                            // WriteAsyncActionToDB wrote using parameters.ToString(). A null
                            // column becomes an empty string.
                            InShopModuleParametersTable parameters = new InShopModuleParametersTable(strParams);
                            // The remaining delay is the original delay minus the time elapsed
                            // since the stored start. Example: a 60 s delay that started 45 s ago
                            // becomes 15 s, and one that started 100 s ago becomes 0.
                            if (initialDelay > 0)
                            {
                                var elapsed = DateTime.Now - startTime;
                                double elapsedSeconds = elapsed.TotalSeconds;
                                if (elapsedSeconds > initialDelay)
                                    initialDelay = 0;
                                else
                                    initialDelay -= (int)elapsedSeconds;
                            }
                            // A minimum of 5 s is enforced, so a restored action never starts
                            // right after the restart. Example: a computed delay of 0 becomes 5.
                            if (initialDelay < 5)
                                initialDelay = 5; //at least five seconds after app restart

                            // Passing the stored ID means RunAsyncAction does not write the row
                            // again, and RunAsyncActionInternal deletes it when the run finishes.
                            // A null logger falls back to the async actions logger, and
                            // ".RESTORED" marks the caller in the log.
                            RunAsyncAction(id, actionType, initialDelay, parameters, caller + ".RESTORED", null); 
                            cnt++;
                        }
                    }
                    if (cnt > 0)
                        logger.Write($"LoadUnfinishedAsyncTasks: Restored {cnt} unifinished tasks");
                }
                catch (Exception ex)
                {
                    logger.Write("LoadUnfinishedAsyncTasks", ex);
                    // Retries when attempt is below 2. The lambda passes attempt + 1, so the calls
                    // carry attempts 0, 1 and 2.
                    if (attempt < 2)
                    {
                        Task.Delay(15000).ContinueWith((task) => LoadUnfinishedAsyncTasksAsync(before, ++attempt));
                    }
                }
                finally
                {
                    dbEngine.Dispose();
                }
            }
            catch (Exception ex)
            {
                ILogger logger = getAsyncActionsLogger();
                logger.Write("LoadUnfinishedAsyncTasks2", ex);
            }
        }


        /// <summary>
        /// Persists the action when needed and queues it on the thread pool. This method returns as
        /// soon as the work item is queued, and the delay is applied later by the worker.
        /// </summary>
        internal static void RunAsyncAction(int ID, AsyncActionTypeEnum actionType, int initialDelaySeconds, InShopModuleParametersTable parameters, string caller, ILogger logger)
        {
            // Only new actions (ID 0 or less) of a persistent type get a row. The write is
            // synchronous so the ID is known before queuing. If it fails it returns 0, and the
            // action still runs but cannot be restored.
            if (ID <= 0 && IsPersistentAsyncAction(actionType))
            {
                // Persistent task - we must store it to enable restoring after app restart
                ID = WriteAsyncActionToDB(actionType, initialDelaySeconds, parameters, caller, logger);
            }
            ThreadPool.QueueUserWorkItem(runAsyncAction, new WorkLoad(ID, actionType, initialDelaySeconds, parameters, caller, logger));
        }

        public void SetAsyncActionDomain(string domain)
        {
            _asyncActionDomain = domain;
        }

        /// <summary>
        /// Thread pool callback. The state must be the WorkLoad created in RunAsyncAction, and its
        /// fields are unpacked into RunAsyncActionInternal.
        /// </summary>
        internal static async void runAsyncAction(object userState)
        {
            WorkLoad wl = userState as WorkLoad;
            await RunAsyncActionInternal(wl.ID, wl.ActionType, wl.InitialDelay, wl.Parameters, wl.Caller, wl.Logger);
        }

        /// <summary>
        /// Runs one action to completion through AsyncAction.StartOrWaitAsync, logs its outcome and
        /// managed memory use, and removes its stored row unless it was aborted.
        /// </summary>
        internal static async Task<AsyncActionResult> RunAsyncActionInternal(int ID, AsyncActionTypeEnum actionType, int initialDelaySeconds, InShopModuleParametersTable parameters, string caller, ILogger logger)
        {
            if (logger == null)
                logger = getAsyncActionsLogger();
            try
            {
                // Passing true to GetTotalMemory forces a collection before the memory is
                // measured, so the before and after figures logged below are comparable.
                long startingMemory = GC.GetTotalMemory(true);

                if (parameters == null)
                    parameters = new InShopModuleParametersTable();
                logger?.Write($"RunAsyncActionInternal(ID={ID}, actionType={actionType}, initDelay={initialDelaySeconds}, parameters={parameters.ToString()})");
                logger?.Write($"..Starting memory={startingMemory / 1024} kB");

                // Picks the call* delegate for the action type. AsyncAction receives it together
                // with the parameters and the caller.
                Func<InShopModuleParametersTable, AsyncActionRegistration, ILogger, Task<AsyncActionResult>> callProc = getCallProcByActionType(actionType);

                AsyncAction asyncAction = new AsyncAction(actionType, parameters, callProc, caller, logger);
                asyncAction.ID = ID;
                logger?.Write($"..ActionName={asyncAction.ActionName}, calling StartOrWaitAsync");

                AsyncActionResult result = await asyncAction.StartOrWaitAsync(initialDelaySeconds);

                // An aborted run keeps its row so the next restore can restart it. Unpersisted
                // actions have ID 0 and have no row to delete.
                if (ID > 0 && !result.Aborted)
                    await RemoveAsyncActionFromDBAsync(ID, logger);

                long finalMemory = GC.GetTotalMemory(true);
                logger?.Write($"..ActionName={asyncAction.ActionName} finished, result.Result={result.Result}, Skipped={result.Skipped}, Cancelled={result.Cancelled}, Aborted={result.Aborted}, Error={result.Error}, Message={result.Message}");
                // Values are in kB. Example: 10240 kB before and 11264 kB after gives +1024 kB.
                var difMemory = (finalMemory - startingMemory) / 1024;
                if (difMemory > 0)
                    logger.Write($"..Final memory: {finalMemory / 1024} kB, difference: +{difMemory} kB");
                else
                    logger.Write($"..Final memory: {finalMemory / 1024} kB, difference: {difMemory} kB");

                return result;
            }
            catch (Exception ex)
            {
                logger.Write("RunAsyncActionInternal", ex);
                AsyncActionResult res = new AsyncActionResult();
                res.Error = ex;
                return res;
            }
        }

        /// <summary>
        /// Deletes the stored row through sp_delete_AsyncAction. A failure is only logged, which
        /// leaves the row in place to be restored on a later load.
        /// </summary>
        private static async Task RemoveAsyncActionFromDBAsync(int id, ILogger logger)
        {
            DBEngine dbEngine = createDBEngine("RemoveAsyncActionFromDBAsync");
            try
            {
                List<SqlParameter> sqlParameters = new List<SqlParameter>();
                sqlParameters.Add(new SqlParameter("intID", id));

                await dbEngine.ExecuteNonQueryAsync("RemoveAsyncActionFromDB", System.Data.CommandType.StoredProcedure, "sp_delete_AsyncAction",
                    new SqlParameter("intID", id));
            }
            catch (Exception ex)
            {
                logger.Write("RemoveAsyncActionFromDBAsync", ex);
            }
            finally
            {
                dbEngine.Dispose();
            }
        }

        private static async Task<int> WriteAsyncActionToDBAsync(AsyncActionTypeEnum actionType, int initialDelaySeconds, InShopModuleParametersTable parameters, string caller, ILogger logger)
        {
            DBEngine dbEngine = createDBEngine("WriteAsyncActionToDBAsync");
            try
            {
                List<SqlParameter> sqlParameters = new List<SqlParameter>();
                sqlParameters.Add(new SqlParameter("intActionType", (short)actionType));
                sqlParameters.Add(new SqlParameter("intInitDelay", initialDelaySeconds));
                string strParameters = null;
                if (parameters != null)
                    strParameters = parameters.ToString();
                sqlParameters.Add(new SqlParameter("strParameters", strParameters));
                sqlParameters.Add(new SqlParameter("strCaller", caller));

                var result = await dbEngine.ExecuteScalarAsync("WriteAsyncActionToDB", System.Data.CommandType.StoredProcedure, "sp_write_AsyncAction", sqlParameters.ToArray());

                int id = Convert.ToInt32(result);
                return id;
            }
            catch (Exception ex)
            {
                logger?.Write("WriteAsyncActionToDBAsync", ex);
                return 0;
            }
            finally
            {
                dbEngine.Dispose();
            }
        }

        /// <summary>
        /// Inserts the action through sp_write_AsyncAction and returns the scalar it produces as
        /// the new row ID. On any exception it returns 0, which RunAsyncAction treats as "not
        /// persisted".
        /// </summary>
        private static int WriteAsyncActionToDB(AsyncActionTypeEnum actionType, int initialDelaySeconds, InShopModuleParametersTable parameters, string caller, ILogger logger)
        {
            DBEngine dbEngine = createDBEngine("WriteAsyncActionToDBAsync");
            try
            {
                List<SqlParameter> sqlParameters = new List<SqlParameter>();
                sqlParameters.Add(new SqlParameter("intActionType", (short)actionType));
                sqlParameters.Add(new SqlParameter("intInitDelay", initialDelaySeconds));
                // A null table is stored as a null parameter string. LoadUnfinishedAsyncTasksAsync
                // reads that back as an empty string.
                string strParameters = null;
                if (parameters != null)
                    strParameters = parameters.ToString();
                sqlParameters.Add(new SqlParameter("strParameters", strParameters));
                sqlParameters.Add(new SqlParameter("strCaller", caller));

                var result = dbEngine.ExecuteScalar("WriteAsyncActionToDB", System.Data.CommandType.StoredProcedure, "sp_write_AsyncAction", sqlParameters.ToArray());

                int id = Convert.ToInt32(result);
                return id;
            }
            catch (Exception ex)
            {
                logger?.Write("WriteAsyncActionToDBAsync", ex);
                return 0;
            }
            finally
            {
                dbEngine.Dispose();
            }
        }

        /// <summary>
        /// Every action type except CLEARCACHE is stored for restoring after a restart.
        /// </summary>
        private static bool IsPersistentAsyncAction(AsyncActionTypeEnum actionType)
        {
            if (actionType == AsyncActionTypeEnum.CLEARCACHE)
                return false;

            return true;
        }

        /// <summary>
        /// Runs an action inline and returns its result to the caller. It skips the database
        /// entirely, so the action is never persisted, restored or deleted.
        /// </summary>
        public static async Task<AsyncActionResult> RunAsyncActionAsync(AsyncActionTypeEnum actionType, int initialDelaySeconds, InShopModuleParametersTable parameters, string caller, ILogger logger)
        {
            if (logger == null)
                logger = getAsyncActionsLogger();

            Func<InShopModuleParametersTable, AsyncActionRegistration, ILogger, Task<AsyncActionResult>> callProc = getCallProcByActionType(actionType);

            AsyncAction asyncAction = new AsyncAction(actionType, parameters, callProc, caller, logger);

            return await asyncAction.StartOrWaitAsync(initialDelaySeconds);
        }
        #endregion
    }
}
