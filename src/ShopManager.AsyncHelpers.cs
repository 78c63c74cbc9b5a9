/*
 * Runs the shop's long background jobs and sets up per-request profile state on the shared
 * ShopManager class. The XML feed job builds its own ShopManager and registers an abortable action
 * when the caller gave none. It exports feeds through SearchEngineSettings and folds the outcome
 * into an AsyncActionResult. Save-rule application applies rules either by per-rule SQL updates or
 * by a per-product in-memory pass, records run statistics through writeSVRGarbageAsync, then
 * refreshes derived tables and queues a cache clear. A watchdog tracks scheduler outages in the
 * static _sysErrors dictionary, and EnsureProfileChanges configures the business core from the
 * layout profile, fully on a profile change or only for missing pieces otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using System.Web;
using System.Xml.XPath;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.DataExchange;
using Quaretix.InShop.DataExchange.SearchEngines;
using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.Configuration;
using Quaretix.InShop.Misc.Exceptions;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.ShopManager
{
    public partial class ShopManager : IDisposable, IBaseShopManager
    {
        #region helper async methods

        /// <summary>
        /// Vygeneruje XML feedy pro vyhledávače
        /// </summary>
        private static async Task<AsyncActionResult> doGenerateXmlForSearchEnginesInternalAsync(string domainForSeo, bool Force, bool smallChangeOnly, string caller, ILogger logger, IAbortableAction abortableAction)
        {
            // The application root is the base for both the search engine config directory and the
            // robots output directory built further down.
            string appRootPath = HttpRuntime.AppDomainAppPath;
            AsyncActionResult result = new AsyncActionResult();
            AsyncActionRegistration localRegistration = null;

            // A requested full export is downgraded to small changes only when
            // XmlFeeds.FullExport.NotInDayHours is true and the local hour is 7 through 17. For
            // example 06:59 gives hour 6 and stays full, 17:30 gives hour 17 and is downgraded,
            // and 18:00 is full again.
            if (!smallChangeOnly)
            {
                // přes den se dělá jen export malých změn, pokud je to nastaveno
                bool notInDayHours = getWebConfigValue("XmlFeeds.FullExport.NotInDayHours", false);
                if (notInDayHours)
                {
                    int hour = DateTime.Now.Hour;
                    if (hour > 6 && hour < 18)
                        smallChangeOnly = true;
                }
            }

            // The log is written after the downgrade, so it shows the smallChangeOnly value the
            // export really uses.
            logger.Write(string.Format("Spoustim asynchronni generovani XML..., domainForSeo={0}, Force={1}, smallChangeOnly={2}", domainForSeo, Force, smallChangeOnly));

            // The outer catch also receives exceptions thrown from the inner finally blocks, such
            // as Dispose. It logs them and returns the result with Error set instead of
            // rethrowing.
            try
            {
                DateTime startTime = DateTime.Now;
                // The finish state is kept outside the export block only so the success log can
                // print it.
                EnumFinishState finishState = default(EnumFinishState);
                // The job works on its own ShopManager and business core, so changes such as
                // ServerMode and WebAppDomain do not touch any request's instance. The finally
                // below disposes it.
                ShopManager sm = new ShopManager("doGenerateXmlForSearchEnginesInternalAsync");
                try
                {
                    // A registration is created only when the caller passed no abortable action.
                    // Otherwise localRegistration stays null and that null is what
                    // unregisterAsyncAction later receives.
                    if (abortableAction == null)
                    {
                        localRegistration = registerAsyncAction("GenerateXmlForSearchEngines", caller);
                        abortableAction = localRegistration;
                    }

                    BusinessCore businessCore = sm.BusinessCore;
                    businessCore.ServerMode = true;

                    IFriendlyFilterTranslator friendlyFilterTranslator = null;
                    // When the business core has no friendly URL manager, the accessor's current
                    // one is used. If both are null, the export runs with a null friendly filter
                    // translator and plain http.
                    IFriendlyURLManager FURLM = businessCore.FriendlyUrlManager;
                    if (FURLM == null)
                        FURLM = FriendlyURLManagerAccessor.Current;

                    if (FURLM != null)
                    {
                        // InitTranslationByID is paired with DeinitTranslationByID in the inner
                        // finally, so the translation state is released even when the export
                        // throws.
                        FURLM.InitTranslationByID(sm.Infrastructure);
                        logger.Write("..generovani XML: FURLM.Enabled=" + FURLM.Enabled.ToString() + ", FURLM.IsInitialized=" + FURLM.IsInitialized.ToString());
                        friendlyFilterTranslator = sm.GetFriendlyFilterTranslator();
                    }
                    else
                    {
                        logger.Write("..generovani XML: FURLM is null!");
                    }

                    ShutdownHelper shutdown = null;
                    try
                    {
                        // A non-empty XmlFeedSettings.MainDomain overrides the domain passed by
                        // the caller for both the protocol check and the SEO domain.
                        string domain = domainForSeo;
                        if (!string.IsNullOrEmpty(businessCore.XmlFeedSettings.MainDomain))
                            domain = businessCore.XmlFeedSettings.MainDomain;

                        string protocol = "http:";
                        if (FURLM != null && FURLM.IsRequiredHTTPS(domain))
                            protocol = "https:";

                        businessCore.WebAppDomain = protocol + "//" + domain;
                        businessCore.ElectronicGoodsSetting = sm.getElectronicGoodsSetting();

                        // An empty setting makes the output land directly in the robots directory
                        // under the application root.
                        string outputSubDir = getWebConfigValue("searchengines.outputdirectory", string.Empty);

                        // The shutdown helper runs for the whole export and is disposed in the
                        // inner finally on every exit.
                        shutdown = new ShutdownHelper(logger);
                        shutdown.Start();

                        SearchEngineSettings ses = new SearchEngineSettings(Path.Combine(appRootPath, "searchengines\\config\\"), Path.Combine(appRootPath, "robots\\" + outputSubDir));
                        ses.StartupConditionsForDomains = sm.GetStartupConditionsForAllDomains();
                        ses.DomainForSeo = domain;
                        ses.ProtocolForSeo = protocol;

                        // Result is set to true as soon as the export returns. The block below
                        // turns it back to false for any finish state other than Success or
                        // NoChanges.
                        SearchEngineSettings.FeedsExportResult feedsResult = await ses.ExportXmlAsync(businessCore, friendlyFilterTranslator, Force, null, logger, smallChangeOnly, abortableAction);
                        finishState = feedsResult.Result;
                        result.Details = feedsResult.ToXml();
                        result.Message = feedsResult.Message;
                        result.Result = true;

                        // On failure the message is rebuilt from the settings' last exception. Its
                        // inner chain is unwrapped past TargetInvocationException wrappers,
                        // stopping at a wrapper with no inner. For example, outer message "A" with
                        // two nested wrappers around "B" gives "A; B". If LastException is null,
                        // Error ends up null while Result is still false.
                        if (finishState != EnumFinishState.Success && finishState != EnumFinishState.NoChanges)
                        {
                            if (ses.LastException != null)
                            {
                                feedsResult.Message = ses.LastException.Message;
                                if (ses.LastException.InnerException != null)
                                {
                                    // dohledáme skutečnou příčinu za TargetInvocationException
                                    Exception inner = ses.LastException.InnerException;
                                    while (inner is TargetInvocationException && inner.InnerException != null)
                                    {
                                        inner = inner.InnerException;
                                    }
                                    feedsResult.Message = feedsResult.Message + "; " + inner.Message;
                                }
                            }

                            // Details are serialized again because the feed result's Message was
                            // changed after the first ToXml call.
                            result.Details = feedsResult.ToXml();
                            result.Error = ses.LastException;
                            result.Result = false;
                        }
                    }
                    finally
                    {
                        // The cancellation flag is set on every exit from the export block,
                        // including a successful one.
                        BusinessCore.SetXmlExportCancelled();
                        if (shutdown != null)
                            shutdown.Dispose();
                        if (FURLM != null)
                            FURLM.DeinitTranslationByID();
                    }

                    // The duration counts from before the ShopManager was created, so setup time
                    // is included. It is logged only when the result is true.
                    TimeSpan duration = DateTime.Now - startTime;
                    if (result.Result)
                    {
                        logger.Write(string.Format("SUCCESS generovani XML with result: {1}...Trvani: {0}", StaticFunctions.FormatDuration(duration), finishState.ToString()));
                    }
                }
                finally
                {
                    // FAILED is also logged when an exception is escaping; in that case the outer
                    // catch logs the exception as well.
                    if (!result.Result)
                        logger.Write("FAILED generovani XML...");

                    if (sm != null)
                    {
                        // The helper ShopManager is disposed before the action is unregistered.
                        sm.Dispose();
                        unregisterAsyncAction(localRegistration);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Write("doGenerateXmlForSearchEnginesInternalAsync()", ex);
                result.Error = ex;
                return result;
            }
        }

        /// <summary>
        /// Aplikuje na všechny produkty nová pravidla buď PŘÍMO v SQL k jednotlivým ruletám (vždy pro jednotlivé produkty)
        /// nebo v Sequential módu, kdy se funkcí ApplyOn() udělají pravidla na objektu Product v paměti (a volání SAVE na objektu ho uloží).
        /// </summary>
        private static async Task<AsyncActionResult> applySaveRulesOnAllProductsAsync(BusinessCore businessCore, ILogger logger, IAbortableAction actionRegistration)
        {
            // The start time stamped here is what gets stored as LastFullAppliedOn on success, so
            // the recorded time is the beginning of this run, not its end.
            AsyncActionResult result = new AsyncActionResult();
            DateTime start = DateTime.Now;
            try
            {
                // actionRegistration is used without a null check, so a null registration ends in
                // the outer catch.
                actionRegistration.StartPhase("START");

                int updatedCount = 0;
                int totalCount = 0;
                result.Result = false;

                businessCore.ForExchange = false; // pracujeme zde až na úrovni objektových business-tříd tak, jak je normálně používáme - tj. je potřeba vytáhnout i podřízené příznaky o aktivním stavu objektů (SalePercent, Availability atp.) apod.

                // The replacement happens only when an enabled cache exists; a null or already
                // disabled cache is left as it is.
                if (businessCore.Cache != null && businessCore.Cache.Enabled)
                {
                    businessCore.Cache = new CacheManager("CacheEmpty", "CacheEmpty"); // zde nechceme pracovat s cache databaze (Cache = Nothing)
                    businessCore.Cache.Enabled = false;
                }

                // The AUTOSAVERULE nest is looked up by name and created only when missing, so
                // repeated runs reuse the same nest.
                businessCore.UserSession.UserNest = businessCore.GetNest("AUTOSAVERULE");
                if (businessCore.UserSession.UserNest == null)
                {
                    businessCore.UserSession.UserNest = businessCore.CreateNest("AUTOSAVERULE");
                }

                // The previous successful run time is read before LastFullStart is written. It
                // defaults to DateTime.MinValue when nothing was ever recorded, and it is passed
                // to GetSaveRules as the reference date.
                DateTime lastApplied = await businessCore.readSVRGarbageDateAsync("ProductSaveRules.LastFullAppliedOn", DateTime.MinValue);

                // jako první dáme záznam, že je spuštěna plná synchronizace, kvůli detailům na BO
                await businessCore.writeSVRGarbageAsync("ProductSaveRules.LastFullStart", DateTime.Now);



                // The Initialization phase covers the rule lookup and the counting loop below.
                actionRegistration.StartPhase("Initialization");
                // vyhledání pravidel
                SaveRulesList saveRules = businessCore.GetSaveRules(ISObjectTypeEnum.Product, true, lastApplied, true);

                // Rules are classified in order. A removing rule counts only as removing; a
                // switch-case rule counts as applied without a new check; any other rule counts as
                // applied and also as new when its ProductSaveRule is not yet used. For example,
                // one removing, one switch-case and two plain rules, one of them unused, give
                // applied 3, new 1 and removing 1.
                int appliedRulesCount = 0;
                int removingRulesCount = 0;
                int newRulesCount = 0;
                // The flag lives outside the inner try so the finally can choose between the
                // finished and the aborted message.
                bool isAbort = false; // evidujeme, že nebyla asyncaction ukončena zvenčí

                foreach (SaveRule rule in saveRules)
                {
                    if (rule.Removing)
                    {
                        logger.Write(string.Format("..removing Rule {0}", rule.ToString()));
                        removingRulesCount++;
                    }
                    else if (rule is SwitchCaseSaveRule)
                    {
                        logger.Write(string.Format("..applying switch-case Rule {0}", rule.ToString()));
                        appliedRulesCount++;
                    }
                    else
                    {
                        appliedRulesCount++;
                        if (!rule.ProductSaveRule.IsUsed)
                        {
                            logger.Write(string.Format("..new Rule {0}", rule.ToString()));
                            newRulesCount++;
                        }
                        else
                        {
                            logger.Write(string.Format("..existing Rule {0}", rule.ToString()));
                        }
                    }
                }

                logger.Write(string.Format("..applying newRules: {0}, allRules: {1}, removingRules: {2}", newRulesCount, appliedRulesCount, removingRulesCount));


                try
                {
                    ApplySaveRulesResult applyResult;
                    // The boundary is strict. Exactly 10 rules still go through SQL, 11 go
                    // sequential, and an empty list takes the SQL path, which then does nothing
                    // and reports success.
                    if (saveRules.Count > 10)
                    {
                        // více než 10 pravidel, jdeme na to sekvenčně a aplikujeme pravidla postupně na každý produkt
                        applyResult = await applySaveRulesOnAllProductsSequentiallyAsync(businessCore, saveRules, logger, actionRegistration);
                    }
                    else
                    {
                        // do 10 pravidel dáme radši přednost DynSQL UPDATE se zadrátovanými podmínkami a změnami
                        // jde to lépe sledovat i debugovat přímo v jedné SQL a při řádu tisíců produktů to bude i mnohem
                        // výrazně rychlejší
                        applyResult = await applySaveRulesOnAllProductsBySQLAsync(businessCore, saveRules, logger, actionRegistration);
                    }

                    // If the chosen apply method throws, these assignments are skipped, the
                    // counters stay 0 and the finally still writes LastFullResult as false.
                    isAbort = applyResult.IsAbort;
                    updatedCount = applyResult.UpdatedCount;
                    totalCount = applyResult.TotalCount;
                    // The removed count is just the number of removing rules found during
                    // classification, not a count reported by the apply step.
                    int removedRulesCount = removingRulesCount;

                    result.Error = applyResult.Error;

                    // Run statistics are written only for a successful, non-aborted run. An
                    // aborted or failed run keeps the previous LastFullAppliedOn, so the next
                    // GetSaveRules call gets the older date again.
                    if (applyResult.Result && isAbort == false)
                    {
                        result.Result = true;

                        await businessCore.writeSVRGarbageAsync("ProductSaveRules.LastFullAppliedOn", start);
                        TimeSpan elapsed = DateTime.Now - start;
                        await businessCore.writeSVRGarbageAsync("ProductSaveRules.LastFullApply.Duration", elapsed);
                        await businessCore.writeSVRGarbageAsync("ProductSaveRules.LastFullApply.UpdatedProducts", updatedCount);
                        await businessCore.writeSVRGarbageAsync("ProductSaveRules.LastFullApply.AppliedRulesCount", appliedRulesCount);
                        await businessCore.writeSVRGarbageAsync("ProductSaveRules.LastFullApply.NewRulesCount", newRulesCount);
                        await businessCore.writeSVRGarbageAsync("ProductSaveRules.LastFullApply.RemovedRulesCount", removedRulesCount);
                    }

                }
                finally
                {
                    // The finally runs before the outer catch when an exception escapes, so
                    // LastFullResult is written as false before the error entries.
                    TimeSpan elapsed = DateTime.Now - start;

                    await businessCore.writeSVRGarbageAsync("ProductSaveRules.LastFullResult", result.Result);

                    string msg;

                    if (isAbort == false)
                    {
                        msg = string.Format("ApplySaveRulesOnAllProductsAsync finished with result: {2}, updated {0}/{1} products, duration: {3}",
                            updatedCount,
                            totalCount,
                            result.Result,
                            elapsed);
                    }
                    else
                    {
                        msg = string.Format("ApplySaveRulesOnAllProductsAsync ABORTED, updated {0}/{1} products, duration: {2}",
                            updatedCount,
                            totalCount,
                            elapsed);
                    }

                    result.Message = msg;
                    logger.Write(msg);

                    // Derived tables are refreshed and a cache clear is queued whenever at least
                    // one product changed, even after an abort or a failed rule.
                    if (updatedCount > 0)
                    {
                        actionRegistration.StartPhase("Update prefilled tables");

                        logger.Write("..calling updatePrefilledSignTablesAsync");

                        await UpdatePrefilledSignTablesAsync(businessCore, logger);

                        logger.Write("..calling callUpdateProductCountInLevelExAsync");

                        await callUpdateProductCountInLevelExAsync(businessCore, logger);

                        logger.Write("..invoking async CLEARCACHE");

                        // The cache clear is started through RunAsyncAction and not awaited here.
                        RunAsyncAction(AsyncActionTypeEnum.CLEARCACHE, 5, null, "applySaveRulesOnAllProductsAsync", logger);
                    }
                }

            }
            catch (Exception ex)
            {
                // The error message and time go to their own entries, and the error is also logged
                // through the business core.
                result.Result = false;
                result.Error = ex;
                await businessCore.writeSVRGarbageAsync("ProductSaveRules.LastFullError", ex.Message);
                await businessCore.writeSVRGarbageAsync("ProductSaveRules.LastFullErrorDate", DateTime.Now);
                logger.Write("applySaveRulesOnAllProductsAsync()", ex);

                businessCore.LogError(ex.Message, 1, 999, 0, "applySaveRulesOnAllProductsAsync");
            }
            finally
            {
                // The product save rules lock is released on every path, including failures, so
                // the code that starts this method must have taken it.
                _productSaveRulesLock.Unlock(string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Aplikuje zadaná pravidla na všechny produkty - pomocí přímého SQL updatu programově generovaného
        /// </summary>
        private static async Task<ApplySaveRulesResult> applySaveRulesOnAllProductsBySQLAsync(BusinessCore businessCore, SaveRulesList saveRules, ILogger logger, IAbortableAction actionRegistration)
        {
            // The overall result starts as true and is ANDed with each rule's result. One failing
            // rule makes it false, and an empty rule list returns true with zero counts.
            ApplySaveRulesResult result = new ApplySaveRulesResult();
            result.Result = true;

            // The debug flag is static on SaveRule and is set once from config for every rule in
            // this pass.
            SaveRule.DebugEnabled = businessCore.getWebConfigValue("ProductSaveRules.DebugEnabled", false);

            foreach (SaveRule rule in saveRules)
            {
                try
                {
                    // In this method the logger may be null, but actionRegistration is still used
                    // without a check.
                    if(logger != null)
                    {
                        logger.Write("..applying SaveRule with SQL: " + rule.ToString());
                    }

                    actionRegistration.StartPhase("Rule: " + rule.ToString()); // aktualizuje launcher rozcestník (status proces)

                    // Each rule performs its own update over all products, one rule after another.
                    ApplySaveRulesResult res = await rule.ApplyOnAllAsync(businessCore, logger, actionRegistration);

                    // zaznam, ze tohle pravidlo bylo pouzito pro plnou syncronizaci
                    rule.MarkAsUsed();

                    if (logger != null)
                    {
                        logger.Write("..SaveRule SUCCEEDED: " + rule.ToString() + ", result: " + res.ToString());
                    }

                    // An abort reported by one rule sets the flag but does not stop the remaining
                    // rules from running.
                    if (res.IsAbort)
                        result.IsAbort = true;

                    // The total comes from the first rule that reports a nonzero count; for
                    // example 0 then 500 gives 500. Updated counts are summed, so a product
                    // changed by two rules counts twice: 30 plus 20 gives 50.
                    if (result.TotalCount == 0)
                        result.TotalCount = res.TotalCount; // ukladame jen prvni nejvetsi cislo (dalsi uz nepridavame, protoze tam uz je onen nejvetsi pocet)

                    result.UpdatedCount += res.UpdatedCount;
                    result.Result = result.Result && res.Result;
                }
                catch (Exception ex)
                {
                    // Only the last exception is kept in Error when several rules fail.
                    result.Result = false;
                    result.Error = ex;

                    if (logger != null)
                    {
                        logger.Write(ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Aplikuje zadaná pravidla na všechny produkty - SEKVENČNĚ UPDATEM ALL z frameworku, nahraje se do paměti seznam všech produktů v katalogu,
        /// kde vše musí existovat, lze použít i podřízené inlevelly apod. a následně se díky funkci Apply() u pravidel provede vyhodnocení těchto pravidel jednotlivě nad každým
        /// objektem (to je ale pomalé) až nakonec se provede UPDATE ALL změněných objektů
        /// </summary>
        private static async Task<ApplySaveRulesResult> applySaveRulesOnAllProductsSequentiallyAsync(BusinessCore businessCore, SaveRulesList saveRules, ILogger logger, IAbortableAction actionRegistration)
        {
            // In this pass Result is never assigned, so the returned value keeps
            // ApplySaveRulesResult's default.
            ApplySaveRulesResult result = new ApplySaveRulesResult();

            // Products are read page by page with 10000 per page, ordered by IDProduct, so the
            // index-based GetObjectAsync calls follow a fixed order.
            ProductCollection products = new ProductCollection(businessCore, "AllProducts");
            products.addOrdering("IDProduct", false);
            products.PageSize = 10000;
            // The total is fixed before the loop. Indexes 0 to TotalCount minus 1 are fetched,
            // whatever changes during the run.
            result.TotalCount = await products.GetCountAsync();

            logger.Write(string.Format("..starting applySaveRulesOnAllProductsAsync, ProductsCount: {0}", result.TotalCount));

            if (saveRules.DependsOnLangAttrs)
            {
                products.DynamicSql.ForCurrentLang = true; // nepotrebujeme lokalizace
            }

            // parametry a inlevely nahrajeme jen tehdy, když na nich pravidla závisí
            bool inlevelsNeeded = saveRules.DependsOnInlevels;
            bool paramsNeeded = saveRules.DependsOnParams;

            int cnt = 0;

            for (int i = 0; i < result.TotalCount; i++)
            {
                Product product = (Product)await products.GetObjectAsync(i);

                if (inlevelsNeeded)
                {
                    await product.LoadInlevelsAsync();
                }

                if (paramsNeeded)
                {
                    await product.LoadProductPropertyRefinementsAsync();
                }

                // Rules change the in-memory product. It is saved, with SaveRulesDisabled set,
                // only when its save state says SaveRequired, and only those saves raise
                // UpdatedCount.
                saveRules.ApplyOn(product);

                if (product.GetTotalSaveState() == EnumSaveState.SaveRequired)
                {
                    product.SaveRulesDisabled = true;
                    await product.SaveAsync();
                    result.UpdatedCount++;
                }

                // cnt always equals i plus 1 here and feeds the progress reports.
                cnt++;

                // Logování po každých 1000 produktech aby nedocházelo k ramce logu, ale i přesto aby bylo vidět jak se načítá
                if (((i + 1) % 1000) == 0)
                    logger.Write(string.Format("..applying rules in progress, {0}/{1}", i + 1, result.TotalCount));

                // heartbeat
                if (((i + 1) % 50) == 0)
                {
                    // Abort is checked only every 50 products, at i = 49, 99, 149 and so on. A
                    // request made during product 120 is noticed after product 150 has been saved.
                    // The break skips that iteration's progress call, but the call after the loop
                    // reports it.
                    if (actionRegistration != null && actionRegistration.IsAbortRequested())
                    {
                        // tento save je jiz "poslední", poté proces podle IsAbortRequested ended
                        result.IsAbort = true;
                        break;
                    }
                }

                // Progress is reported every 10 products, for example at cnt 10, 20 and 30.
                if (((i + 1) % 10) == 0)
                    actionRegistration.Progress(cnt, result.TotalCount); // jen každý 10. produkt

            }

            // po skončení cyklu aktualizujeme průběh ještě jednou, aby odpovídal poslední iteraci
            actionRegistration.Progress(cnt, result.TotalCount);

            // Every rule is marked used even when the loop ended through an abort.
            foreach (SaveRule rule in saveRules)
            {
                // i v režimu aplikace pravidel nad každým produktem individuálně se rule musí zaevidovat jako aplikovaná
                rule.MarkAsUsed();
            }

            return result;
        }



        /// <summary>
        /// Zaktualizuje prefilled tabulky
        /// </summary>
        public static async Task UpdatePrefilledSignTablesAsync(BusinessCore businessCore, ILogger logger)
        {
            // A null logger is replaced with the async actions logger, so callers may pass null.
            if (logger == null)
            {
                logger = getAsyncActionsLogger();
            }

            // The five stored procedures run one after another in this fixed order, each awaited.
            // An exception from one stops the rest and propagates to the caller.
            await businessCore.DBEngineMod.ExecuteSPAsync("sp_UpdateActionProduct");
            logger.Write("  sp_UpdateActionProduct finished.");
            await businessCore.DBEngineMod.ExecuteSPAsync("sp_UpdateTipProduct");
            logger.Write("  sp_UpdateTipProduct finished.");
            await businessCore.DBEngineMod.ExecuteSPAsync("sp_UpdateSaleProduct");
            logger.Write("  sp_UpdateSaleProduct finished.");
            await businessCore.DBEngineMod.ExecuteSPAsync("sp_UpdateNewBieProduct");
            logger.Write("  sp_UpdateNewBieProduct finished.");
            await businessCore.DBEngineMod.ExecuteSPAsync("sp_UpdateAddedOnProduct");
            logger.Write("  sp_UpdateAddedOnProduct finished.");
        }

        /// <summary>
        /// Aktualizace tabulky "ProductCountInLevelEx"
        /// </summary>
        private static async Task callUpdateProductCountInLevelExAsync(BusinessCore businessCore, ILogger logger)
        {
            // As in UpdatePrefilledSignTablesAsync, a null logger falls back to the async actions
            // logger.
            if (logger == null)
            {
                logger = getAsyncActionsLogger();
            }
            // V testovací databázi se ještě nemusí sp_UPdateProductCountInLevelEx vyskytovat, tak pokud se v sqldb nevyskytuje tak se to nezavolá
            await businessCore.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text, "if OBJECT_ID('dbo.sp_UpdateProductCountInLevelEx') IS NOT NULL exec dbo.sp_UpdateProductCountInLevelEx");
            logger.Write("  sp_UpdateProductCountInLevelEx finished.");
        }



        #endregion helper async methods

        public static async Task CheckScheduledTasksCallingAsync()
        {
            // The engine is disposed when this method ends; the delayed continuation scheduled
            // below does not use it.
            using (DBEngine dbEngine = createDBEngine("CheckScheduledTasksCallingAsync"))
            {
                KnownSystemError errType = KnownSystemError.SCHEDULEDTASKSCALLING;
                // With no recorded last call the value is DateTime.MinValue and no error check is
                // done.
                DateTime lastCall = await BusinessCore.readSVRGarbageDateAsync(dbEngine, "SCHEDULER.RUNTASKS.LASTCALL", DateTime.MinValue);
                if (lastCall > DateTime.MinValue)
                {
                    TimeSpan elapsed = DateTime.Now - lastCall;
                    // More than 90 minutes since the last scheduler call registers the error with
                    // a formatted duration. For example, 95 minutes registers it, while 60 minutes
                    // only closes an error that is still in progress.
                    if (elapsed.TotalMinutes > 90)
                    {
                        string strElapsed = StaticFunctions.FormatDuration(elapsed);
                        string msg = string.Format("Scheduled tasks was not called {0}", strElapsed);
                        await RegisterSystemErrorAsync(dbEngine, errType, msg);
                    }
                    else if (await IsSystemErrorInProgressAsync(dbEngine, errType))
                    {
                        // úlohy se opět volají, takže systémová chyba skončila
                        await RegisterEndOfSystemErrorAsync(dbEngine, errType);
                    }
                }

                // 15 minutes is 15 × 60 × 1000 = 900000 ms. The continuation is not awaited, so
                // this method returns right away and the next check runs later on its own.
                int minsDelay = 15;
                int delay = minsDelay * 60 * 1000;
                Task.Delay(delay).ContinueWith(task => CheckScheduledTasksCalling());
            }
        }

        /// <summary>
        /// The registration lives only in the static _sysErrors dictionary. This method and the two
        /// below run synchronously because they contain no await.
        /// </summary>
        public static async Task RegisterSystemErrorAsync(DBEngine dbEngine, KnownSystemError errorType, string msg)
        {
            SystemErrorRegistration registration;
            // The first occurrence creates a registration marked in progress with the message. A
            // repeat reopens the existing one: EndTime is cleared and LastCheck refreshed, but
            // StartTime and Message stay from the first occurrence.
            if (_sysErrors.TryGetValue(errorType, out registration) == false)
            {
                registration = new SystemErrorRegistration();
                registration.StartTime = new LockDateTime();
                registration.InProgress = new LockBool(true);
                registration.LastCheck = new LockDateTime();
                registration.Message = msg;
                // TryAdd does nothing if another thread added the same error type first, so that
                // thread's registration wins.
                _sysErrors.TryAdd(errorType, registration);
            }
            else
            {
                registration.InProgress.Change(true);
                registration.EndTime = null;
                registration.LastCheck.DateTime = DateTime.Now;
            }

        }

        /// <summary>
        /// An error type that was never registered counts as not in progress.
        /// </summary>
        public static async Task<bool> IsSystemErrorInProgressAsync(DBEngine dbEngine, KnownSystemError errorType)
        {
            SystemErrorRegistration registration;
            if (_sysErrors.TryGetValue(errorType, out registration))
            {
                return registration.InProgress.Bool;

            }

            return false;
        }

        /// <summary>
        /// Ending an unknown error type does nothing. EndTime is set only when it is still null, so
        /// repeated end calls keep the first end time.
        /// </summary>
        public static async Task RegisterEndOfSystemErrorAsync(DBEngine dbEngine, KnownSystemError errorType)
        {
            SystemErrorRegistration registration;
            if (_sysErrors.TryGetValue(errorType, out registration))
            {
                registration.InProgress.Change(false);
                if (registration.EndTime == null)
                    registration.EndTime = new LockDateTime();
            }
        }





        #region layout and profile

        /// <summary>
        /// Only the request overload copies the preview mode into the business core; the ID
        /// overload leaves it unchanged.
        /// </summary>
        public void SetActiveProfileToBusinessCore(HttpRequest request)
        {
            Quaretix.InShop.LayoutModule.Profile profile = layoutModule.GetProfile(request);
            EnsureProfileChanges(profile);
            this.businessCore.PreviewMode = this.IsPreviewMode;
        }

        public void SetActiveProfileToBusinessCore(int IDProfile)
        {
            Quaretix.InShop.LayoutModule.Profile profile = layoutModule.GetProfile(IDProfile);
            EnsureProfileChanges(profile);
        }

        /// <summary>
        /// The profile is looked up again on each access from ActualProfileID.
        /// </summary>
        public Quaretix.InShop.LayoutModule.Profile CurrentProfile
        {
            get
            {
                return layoutModule.GetProfile(ActualProfileID);
            }
        }

        /// <summary>
        /// Zkontroluje jestli nemělo dojít ke změně profilu a provede patřičné řekonfigurace celého vnitřního stavu ShopManagera
        /// Toto je vstupní metoda do celé konfigurace atp. tj. po vytvoření ShopManager odsud vždy startuje inicializace SM z LayoutModule informací
        /// </summary>
        private void EnsureProfileChanges(Quaretix.InShop.LayoutModule.Profile profile)
        {
            // The timing is stopped in the finally, so it is closed even when a missing language
            // throws.
            TimeLogStart("EnsureProfileChanges");
            try
            {
                // A changed profile rebuilds language, country, level, skin, filters and cart
                // sharing. An unchanged profile only fills what the business core is missing and
                // handles login sharing.
                bool profileChanged = ProfileChanged(profile);

                if (profileChanged)
                {
                    // pokud došlo k u nás evidovanou změnu profilu
                    businessCore.ActiveProfile = profile;
                    ActualProfileID = profile.IDProfile;

                    // The language falls back from the profile default to the first profile
                    // language. A profile with neither throws ENoLanguageForProfile before any
                    // further setup.
                    Language lang = profile.DefaultLanguage;
                    if (lang == null)
                    {
                        if (profile.ProfileLanguages.Count > 0)
                            lang = profile.ProfileLanguages[0].Language;
                        else
                            throw new ENoLanguageForProfile();
                    }

                    SetDefaultLanguageFromProfileToBusinessCore(lang);


                    // detekce cizi zeme podle IP - pokud je zapnuto
                    bool countryByIP = (bool)GetConfigValue("CountryByIP", "Enabled", typeof(bool), false);
                    if (countryByIP == true)
                    {
                        countryByIP = CheckRestriction("CountryByIP_Enabled");
                        if (countryByIP)
                        {
                            string ipAddress = getCurrentIPAddress();
                            if (string.IsNullOrEmpty(ipAddress) == false)
                            {
                                SetTargetCountryByIPAddress(profile, ipAddress);
                            }
                        }
                    }

                    // The default level is reset only when its ID differs from the stored
                    // DefaultLevelID.
                    Level defaultLevel = layoutModule.GetDefaultLevel(profile);
                    if (DefaultLevelID != defaultLevel.IDLevel)
                        SetDefaultLevel(defaultLevel.IDLevel);


                    // When debugging is on, a default level other than 200 on the listed domains
                    // is written to the database log, with the raw URL when a request exists.
                    if (DebugLayoutByDomain == true)
                    {
                        if (defaultLevel.IDLevel != 200 && isDomain("shop.example|www.shop.example"))
                        {
                            string rawUrl = string.Empty;
                            if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Request != null)
                                rawUrl = System.Web.HttpContext.Current.Request.RawUrl;

                            LogToDB("shop.example: INVALID DEFAULT LEVEL IDLevel:" + defaultLevel.IDLevel + ", url: " + rawUrl);
                        }
                    }


                    // pokud došlo k uložení LevelID do session proměnné - pak s tím počítáme a aktuální level se už dále nemění
                    if (ActualLevelID == 0)
                    {
                        // The default level becomes the actual level only when none is stored yet;
                        // otherwise the stored level is reloaded.
                        SetActualLevelID(defaultLevel.IDLevel, false);
                    }
                    else
                    {
                        actualLevel = businessCore.GetLevel(ActualLevelID, true);
                    }

                    // The skin is set after the level.
                    SetActiveSkinToBusinessCore(false);

                    SetFullTimeFilters(profile);

                    // A share_id from the query string is taken only when the session has no
                    // MainCartSessionID yet, so an existing shared cart is not replaced by a new
                    // link.
                    if (this.CartSharingEnabled == true)
                    {
                        if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Request != null)
                        {
                            string currentSessionID = (string)this.LoadDataFromSession("MainCartSessionID");

                            if (string.IsNullOrEmpty(currentSessionID))
                            {
                                string share_id = System.Web.HttpContext.Current.Request.QueryString["share_id"];
                                if (string.IsNullOrEmpty(share_id) == false)
                                {
                                    this.MainCartSessionID = share_id;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Login sharing runs only when the profile did not change. It reads user_id
                    // through the request indexer, which searches query string, form, cookies and
                    // server variables.
                    if (LoginSharingEnabled)
                    {
                        if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Request != null)
                        {
                            // Login převáděný z jiného webu/katalogu, je potřeba se přihlásit se stejnou skupinou jako mateřský web/katalog
                            string share_id = System.Web.HttpContext.Current.Request["user_id"];
                            if (string.IsNullOrEmpty(share_id) == false)
                            {
                                LoginAccountBySharedUserId(share_id);
                            }
                        }
                    }

                    // profil je stejný - tj. pokud o businesscore není nic známo (new businesscore) - pak to zařídíme
                    if (businessCore.ActiveProfile == null)
                        businessCore.ActiveProfile = profile;

                    // A business core that is new or reset gets each missing part filled
                    // individually, so existing values are kept.
                    if (businessCore.DefaultCountry == null)
                        SetDefaultCountryToBusinessCore();

                    if (businessCore.ActiveLanguage == null)
                    {
                        // When the stored language ID differs from the default language's ID, the
                        // language is loaded by that ID instead.
                        Language defaultLanguage = profile.DefaultLanguage;
                        if (defaultLanguage == null)
                            defaultLanguage = businessCore.GetDefaultLanguage();
                        if (this.ActualLanguageID == defaultLanguage.IDLanguage)
                            businessCore.ActiveLanguage = defaultLanguage;
                        else
                            businessCore.ActiveLanguage = businessCore.GetLanguage(this.ActualLanguageID);
                    }

                    // The active currency is replaced when it is missing or its ID differs from
                    // the stored currency ID.
                    if (businessCore.PriceModule.ActiveCurrency == null || businessCore.PriceModule.ActiveCurrency.IDCurrency != this.ActualCurrencyID)
                        businessCore.PriceModule.ActiveCurrency = (Currency)businessCore.PriceModule.Currencies.FindByPrimaryKey(this.ActualCurrencyID);

                    if (actualLevel == null)
                        actualLevel = businessCore.GetLevel(this.ActualLevelID, true);

                    if (businessCore.ActiveSkin == null)
                    {
                        // A stored skin ID of 0 means no skin has been chosen, so the default skin
                        // selection runs.
                        if (this.ActualSkinID == 0)
                            this.SetActiveSkinToBusinessCore();
                        else
                            businessCore.ActiveSkin = layoutModule.GetSkin(this.ActualSkinID);
                    }

                    // A target country is restored only for a positive stored ID.
                    if (this.ActualTargetCountryID > 0)
                        businessCore.PriceModule.TargetCountry = businessCore.GetCountry(this.ActualTargetCountryID);
                }

                // obrázky a texty aktivního skinu a jazyka uložíme do cache
                layoutModule.SaveImagesToCache(((Quaretix.InShop.LayoutModule.Skin)businessCore.ActiveSkin).Schema, businessCore.ActiveLanguage);
                layoutModule.SaveTextsToCache(profile, businessCore.ActiveLanguage);
            }
            finally
            {
                TimeLogStop("EnsureProfileChanges");
            }
        }

        /// <summary>
        /// Vrací konfiguraci (Language,Currency) pro nalezení správného Targetu
        /// </summary>
        /// <returns></returns>
        internal TargetCountryByIPSetting GetTargetCountryByIPSetting()
        {
            // Missing config values fall back to the currency code "EUR" and the language code
            // "EN".
            TargetCountryByIPSetting setting = new TargetCountryByIPSetting();
            setting.DefCurrencyCode = (string)GetConfigValue("CountryByIP", "DefCurrencyCode", typeof(string), "EUR");
            setting.DefLangCode = (string)GetConfigValue("CountryByIP", "DefLangCode", typeof(string), "EN");
            return setting;
        }

        #endregion
    }
}
