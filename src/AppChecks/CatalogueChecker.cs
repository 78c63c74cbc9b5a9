/*
 * Runs a health check over catalogue maintenance and reports it as one AppCheckResult holding
 * messages and a status. RunCheck first inspects recent catalogue uploads in the exchange log. It
 * then derives "last change" timestamps by taking the latest of several per-table change times and
 * passes them to the finalization, autogrouping and price precalculation checks. Those checks
 * compare the timestamps with start and finish markers read through BusinessCore's readSVRGarbage
 * calls, while the save-rule check reads its own markers. Every step writes into the same result
 * object, so messages build up in call order, and DateTime.MinValue stands for "no record". Ages
 * are measured against DateTime.Now, so verdicts depend on when the check runs, and an exception
 * in any step stops the remaining steps.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

using Quaretix.InShop.UnitedHttp;
using HttpError = Quaretix.InShop.UnitedHttp.HttpResult.Error;

using System.Data;
using Quaretix.InShop.DataExchange;
using Quaretix.InShop.ShopManager;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.ShopManager.AppChecks
{
    /// <summary>
    /// Has no fields, so all state comes from the database and the stored markers read on each run.
    /// </summary>
    class CatalogueChecker : IAppChecker
    {
        #region IAppChecker Members

        /// <summary>
        /// Label copied into AppCheckResult.CheckName and into the log text written when the check
        /// throws.
        /// </summary>
        public string CheckName
        {
            get { return "Catalog Updates"; }
        }

        /// <summary>
        /// The options argument is not read here. The call order below fixes the order of messages
        /// in the result. CheckCatalogUpload and CheckPricePrecalculation also assign Status
        /// directly, so a later step can change what an earlier one set.
        /// </summary>
        public AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options)
        {
            AppCheckResult result = new AppCheckResult();
            result.CheckName = this.CheckName;
            try
            {
                // KONTROLA CAT UPLOADU
                this.CheckCatalogUpload(shopMan, result);

                // Three different "last change" times are computed once and passed down. The price
                // one counts product edits made by autogrouping and skips deleted products. The
                // other two leave autogrouping edits out, so edits written by autogrouping itself
                // do not move the time that the autogrouping and finalization checks compare
                // against.
                DateTime lastChangeForPrices = getLastCatalogChangeForPricePrecalculation(shopMan);
                DateTime lastCatalogChange = getLastCatalogChange(shopMan, allChanges: true, includingChangesByAutogrouping: false);
                DateTime lastProductLevelChange = getLastProductLevelChange(shopMan, includingChangesByAutogrouping: false);

                // Finalization is judged against product and level changes only; currency,
                // property and manufacturer changes do not call for a new finalization run here.
                this.CheckCatalogFinalizations(shopMan, result, lastProductLevelChange);
                // This time includes deleted products plus property and manufacturer changes,
                // because allChanges is true.
                this.CheckAutogrouping(shopMan, result, lastCatalogChange);
                this.CheckRules(shopMan, result);
                // Static, unlike the other steps; it may raise Status to WITHPROBLEMS on its own.
                CheckPricePrecalculation(shopMan, result, lastChangeForPrices);



                // Only a status that no step touched becomes OK; a FAILED or WITHPROBLEMS value
                // set during the steps is kept.
                if (result.Status == AppCheckStatus.UNKNOWN) result.Status = AppCheckStatus.OK;
            }
            catch (Exception ex)
            {
                // Messages added before the exception stay in the result, followed by the failure
                // text. The full exception, with its stack trace, goes to the database log.
                result.Status = AppCheckStatus.CHECK_FAILED;
                result.Messages.Add("CHECK FAILED: " + ex.Message);
                shopMan.LogToDB(string.Format("CHECK {0} FAILED: ", CheckName) + ex.Message, ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Latest of the product, level and currency change times, with autogrouping product edits
        /// counted and deleted products excluded. Example: products at 10:00, levels at 11:30 and
        /// currency at MinValue give 11:30. Returns MinValue only when none of the three queries
        /// found a row.
        /// </summary>
        private DateTime getLastCatalogChangeForPricePrecalculation(ShopManager shopMan)
        {
            bool includingChangesByAutogrouing = true;
            DateTime lastProductChange = this.getLastProductChange(shopMan, includingChangesByAutogrouing, includingDeleted: false);
            DateTime lastLevelChange = this.getLastLevelChange(shopMan);
            DateTime lastCurrencyChange = this.getLastCurrencyChange(shopMan);

            DateTime lastChange = lastProductChange;
            if (lastLevelChange > lastChange) lastChange = lastLevelChange;
            if (lastCurrencyChange > lastChange) lastChange = lastCurrencyChange;

            return lastChange;
        }

        /// <summary>
        /// Running maximum over the product, level and currency times, plus the property and
        /// manufacturer times when allChanges is true. With allChanges false, those two stay
        /// MinValue and cannot win any comparison. Deleted products are counted here, so removing a
        /// product also counts as a change.
        /// </summary>
        private DateTime getLastCatalogChange(ShopManager shopMan, bool allChanges, bool includingChangesByAutogrouping)
        {
            DateTime lastProductChange = this.getLastProductChange(shopMan, includingChangesByAutogrouping, includingDeleted: true);
            DateTime lastLevelChange = this.getLastLevelChange(shopMan);
            DateTime lastCurrencyChange = this.getLastCurrencyChange(shopMan);
            DateTime lastPropertyChange = DateTime.MinValue;
            DateTime lastManufacturerChange = DateTime.MinValue;

            if (allChanges)
            {
                lastPropertyChange = this.getLastPropertyChange(shopMan, includingChangesByAutogrouping);
                lastManufacturerChange = this.getLastManufacturerChange(shopMan);
            }


            DateTime lastChange = lastProductChange;
            if (lastLevelChange > lastChange) lastChange = lastLevelChange;
            if (lastCurrencyChange > lastChange) lastChange = lastCurrencyChange;

            if (lastPropertyChange > lastChange) lastChange = lastPropertyChange;
            if (lastManufacturerChange > lastChange) lastChange = lastManufacturerChange;

            return lastChange;
        }

        /// <summary>
        /// Maximum of the product and level change times only. Deleted products are counted, so a
        /// deletion moves this time forward.
        /// </summary>
        private DateTime getLastProductLevelChange(ShopManager shopMan, bool includingChangesByAutogrouping)
        {
            DateTime lastProductChange = this.getLastProductChange(shopMan, includingChangesByAutogrouping, includingDeleted: true);
            DateTime lastLevelChange = this.getLastLevelChange(shopMan);

            DateTime lastChange = lastProductChange;
            if (lastLevelChange > lastChange) lastChange = lastLevelChange;

            return lastChange;
        }

        /// <summary>
        /// Builds the query from fixed pieces. The two optional conditions are appended to the ON
        /// clause of the ISObject join, before ORDER BY, so they narrow which products are
        /// considered. A row's effective time is its change date, or its creation date if it was
        /// never changed. Returns MinValue when no product matches.
        /// </summary>
        private DateTime getLastProductChange(ShopManager shopMan, bool includingChangesByAutogrouping, bool includingDeleted)
        {
            // The AUTOGROUPING nest id is looked up in the same batch so the optional filter can
            // compare intChangedByNest against it.
            string query = @"Declare @AGNestID int
Select @AGNestID = intIDNest from dbo.Nest where strTextID = 'AUTOGROUPING'

SELECT TOP 1 intIDProduct, IsNull(datChangedOn, datCreatedOn) 
FROM Product 
    INNER JOIN ISObject 
        ON ISObject.intIDISObject = Product.intIDISObject 
            and ISObject.intIDISObjectType=4 
            and ISObject.bitIsDraft=0 ";
            if (!includingChangesByAutogrouping) query += @"           and intChangedByNest != @AGNestID

";
            // getLastCatalogChange and getLastProductLevelChange pass true here so deletions
            // count; the price variant passes false.
            if (!includingDeleted) query += @"            and IsObject.bitIsDeleted=0
";
            // Newest first, so the single TOP 1 row carries the latest product change.
            query += @"ORDER BY IsNull(datChangedOn, datCreatedOn) desc";

            using (SqlDataReader reader = shopMan.DBEngine.ExecuteReader(CommandType.Text, query))
            {
                if (reader.Read())
                {
                    // Column 1 is the date; column 0, the product id, is not used.
                    DateTime dt = reader.GetDateTime(1);
                    return dt;
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Level changes are read straight from ISObject, with changes by autogrouping counted.
        /// </summary>
        private DateTime getLastLevelChange(ShopManager shopMan)
        {
            var res = this.getLastISObjectTypeChange(shopMan, ISObjectTypeEnum.ISOT_LEVEL);
            return res;
        }

        /// <summary>
        /// Inverts the flag: including autogrouping changes means not omitting them.
        /// </summary>
        private DateTime getLastPropertyChange(ShopManager shopMan, bool includingChangesByAutogrouping)
        {
            var res = this.getLastISObjectTypeChange(shopMan, ISObjectTypeEnum.ISOT_PROPERTIES, omitChangesByAutogrouping: !includingChangesByAutogrouping);
            return res;
        }

        private DateTime getLastManufacturerChange(ShopManager shopMan)
        {
            var res = this.getLastISObjectTypeChange(shopMan, ISObjectTypeEnum.ISOT_MANUFACTURER);
            return res;
        }

        /// <summary>
        /// Overload that counts every change regardless of which nest made it.
        /// </summary>
        private DateTime getLastISObjectTypeChange(ShopManager shopMan, ISObjectTypeEnum isObjectType)
        {
            return this.getLastISObjectTypeChange(shopMan, isObjectType, false);
        }

        /// <summary>
        /// Chooses one of two fixed query texts; the second adds the same AUTOGROUPING nest filter
        /// used for products. Deleted and draft objects are not filtered out here. Reads column 0
        /// and returns MinValue when no object of that type exists.
        /// </summary>
        private DateTime getLastISObjectTypeChange(ShopManager shopMan, ISObjectTypeEnum isObjectType, bool omitChangesByAutogrouping)
        {
            string query =
@"SELECT TOP 1 IsNull(datChangedOn, datCreatedOn) 
FROM ISObject 
WHERE ISObject.intIDISObjectType={0} 
ORDER BY IsNull(datChangedOn, datCreatedOn) desc";
            string queryWithoutAG =
@"Declare @AGNestID int
Select @AGNestID = intIDNest from dbo.Nest where strTextID = 'AUTOGROUPING'

SELECT TOP 1 IsNull(datChangedOn, datCreatedOn) 
FROM ISObject 
WHERE ISObject.intIDISObjectType={0} 
    and intChangedByNest != @AGNestID  
ORDER BY IsNull(datChangedOn, datCreatedOn) desc";
            if (omitChangesByAutogrouping) query = queryWithoutAG;
            // The enum's integer value is inserted into the {0} placeholder of whichever text was
            // chosen.
            query = string.Format(query, (int)isObjectType);
            using (SqlDataReader reader = shopMan.DBEngine.ExecuteReader(CommandType.Text, query))
            {
                if (reader.Read())
                {
                    DateTime dt = reader.GetDateTime(0);
                    return dt;
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Same pattern as the product query, but without deleted, draft or autogrouping filters.
        /// Column 1 holds the date and MinValue means no currency row.
        /// </summary>
        private DateTime getLastCurrencyChange(ShopManager shopMan)
        {
            string query =
@"Select top 1 intIDCurrency, IsNull(datChangedOn, datCreatedOn) FROM [Currency] INNER JOIN ISObject ON ISObject.intIDISObject = [Currency].intIDISObject and ISObject.intIDISObjectType=14 ORDER BY IsNull(datChangedOn, datCreatedOn) desc";
            using (SqlDataReader reader = shopMan.DBEngine.ExecuteReader(CommandType.Text, query))
            {
                if (reader.Read())
                {
                    DateTime dt = reader.GetDateTime(1);
                    return dt;
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Derives two separate verdicts, one for inlevel generation and one for ordering by price.
        /// Each uses stored start and finish markers, the last logged error of that step, and the
        /// given change time. A third step, auto friendly names, is judged only by its stored
        /// duration. Once both verdicts are known, the end of the method decides which single set
        /// of messages to add.
        /// </summary>
        private void CheckCatalogFinalizations(ShopManager shopMan, AppCheckResult result, DateTime lastCatalogChange)
        {
            DateTime genInlevelsStart = shopMan.BusinessCore.readSVRGarbageDate("CatalogueFinalization.AllInlevelsStart", DateTime.MinValue);
            DateTime genInlevelsFinished = shopMan.BusinessCore.readSVRGarbageDate("CatalogueFinalization.AllInlevelsFinished", DateTime.MinValue);
            // Last error log entries for the three finalization steps; each may be null, and the
            // code checks for that before use.
            ErrorLogItem genInlevelsError = ErrorLogItem.getLastErrorLog(shopMan, "CatalogueFinalization", "GenerateInlevels", 7);
            ErrorLogItem genOrderQueryError = ErrorLogItem.getLastErrorLog(shopMan, "CatalogueFinalization", "GenerateOrderingQByPrice", 7);
            ErrorLogItem autoFriendlyNamesError = ErrorLogItem.getLastErrorLog(shopMan, "FriendlyUrlManager", "GenerateAutoFriendlyNames", 7);
            // When no change was found, lastCatalogChange is MinValue, so any real start marker is
            // later and the first branches decide.
            TimeSpan timeSinceLastCatalogChange = DateTime.Now - lastCatalogChange;

            AppCheckStatus inlevelsStatus = AppCheckStatus.UNKNOWN;
            string inlevelsMessage = string.Empty;
            // A MinValue start means the marker was never written. The status stays UNKNOWN, so
            // the combination at the end adds neither the OK info nor an error for this step.
            if (genInlevelsStart == DateTime.MinValue)
            {
                result.Messages.Add("GenerateInlevels was not started, yet");
            }
            else if (genInlevelsStart > lastCatalogChange && genInlevelsFinished >= genInlevelsStart)
            {
                // Started after the last change and finished no earlier than it started, so the
                // current catalogue has been processed.
                inlevelsStatus = AppCheckStatus.OK;
            }
            else if (genInlevelsStart > lastCatalogChange)
            {
                TimeSpan timeSinceInLevelsStart = DateTime.Now - genInlevelsStart;
                // Started after the change but not yet finished. An error logged at or after the
                // start marks the run as failed. Otherwise a run younger than 60 seconds counts as
                // still running and gets only a warning. Example: a start at 10:00:00 checked at
                // 10:00:45 gives 45 s and WITHPROBLEMS; checked at 10:02:00 it is FAILED.
                if (genInlevelsError != null && genInlevelsError.Time >= genInlevelsStart)
                {
                    inlevelsStatus = AppCheckStatus.FAILED;
                    inlevelsMessage = string.Format("GenerateInlevels FAILED at {0:yyyy-MM-dd H:mm} with error: {1}", genInlevelsError.Time, trimError(genInlevelsError.Error));
                }
                else
                {
                    if (timeSinceInLevelsStart.TotalSeconds < 60)
                    {
                        inlevelsStatus = AppCheckStatus.WITHPROBLEMS;
                        inlevelsMessage = string.Format("GenerateInlevels was started at {0:H:mm:ss} but not finished yet", genInlevelsStart);
                    }
                    else
                    {
                        inlevelsStatus = AppCheckStatus.FAILED;
                        inlevelsMessage = string.Format("GenerateInlevels was started at {0:yyyy-MM-dd H:mm} but not finished after last catalog change", genInlevelsStart);
                    }
                }
            }
            else
            {
                // Not started since the last change. A 30-minute grace period gives a warning, and
                // after that the step fails. Example: a change at 9:40 checked at 10:00 is 20
                // minutes and WITHPROBLEMS; checked at 10:15 it is 35 minutes and FAILED. The
                // failure wording differs only by whether the change happened today.
                if ((timeSinceLastCatalogChange).TotalMinutes < 30)
                {
                    inlevelsStatus = AppCheckStatus.WITHPROBLEMS;
                    inlevelsMessage = String.Format("GenerateInlevels was not started yet after todays catalog change at {0:H:mm}", lastCatalogChange);
                }
                else
                {
                    inlevelsStatus = AppCheckStatus.FAILED;
                    if (lastCatalogChange.Date == DateTime.Today) inlevelsMessage = String.Format("GenerateInlevels was not started after todays catalog change at {0:H:mm}", lastCatalogChange);
                    else inlevelsMessage = String.Format("GenerateInlevels was not started after last catalog change: {0:yyyy-MM-dd H:mm}", lastCatalogChange);
                }
            }

            // The ordering-by-price markers follow the same rules as inlevels, except in the
            // not-started case further below.
            DateTime genOrderQStart = shopMan.BusinessCore.readSVRGarbageDate("CatalogueFinalization.OrderingQByPriceStart", DateTime.MinValue);
            DateTime genOrderQFinished = shopMan.BusinessCore.readSVRGarbageDate("CatalogueFinalization.OrderingQByPriceFinished", DateTime.MinValue);

            DateTime genAutoFriendlyNamesStart = shopMan.BusinessCore.readSVRGarbageDate("CatalogueFinalization.AutoFriendlyNamesStart", DateTime.MinValue);
            DateTime genAutoFriendlyNamesFinished = shopMan.BusinessCore.readSVRGarbageDate("CatalogueFinalization.AutoFriendlyNamesFinished", DateTime.MinValue);
            // The default TimeSpan.MinValue is negative, so a missing duration never passes the
            // length thresholds.
            TimeSpan genAutoFriendlyNamesDuration = shopMan.BusinessCore.readSVRGarbageTime("CatalogueFinalization.AutoFriendlyNames.Duration", TimeSpan.MinValue);

            AppCheckStatus orderQStatus = AppCheckStatus.UNKNOWN;
            string orderQMessage = string.Empty;
            if (genOrderQStart == DateTime.MinValue)
            {
                result.Messages.Add("OrderingQByPrice was not started, yet");
            }
            else if (genOrderQStart > lastCatalogChange && genOrderQFinished >= genOrderQStart)
            {
                orderQStatus = AppCheckStatus.OK;
            }
            else if (genOrderQStart > lastCatalogChange)
            {
                if (genOrderQueryError != null && genOrderQueryError.Time >= genOrderQStart)
                {
                    orderQStatus = AppCheckStatus.FAILED;
                    orderQMessage = string.Format("OrderingQByPrice FAILED at {0:yyyy-MM-dd H:mm} with error {1}", genOrderQueryError.Time, trimError(genOrderQueryError.Error));
                }
                else
                {
                    if ((DateTime.Now - genOrderQStart).TotalSeconds < 60)
                    {
                        orderQStatus = AppCheckStatus.WITHPROBLEMS;
                        orderQMessage = string.Format("OrderingQByPrice was started at {0:H:mm:ss} but not finished yet", genOrderQStart);
                    }
                    else
                    {
                        orderQStatus = AppCheckStatus.FAILED;
                        orderQMessage = string.Format("OrderingQByPrice was started at {0:yyyy-MM-dd H:mm} but not finished.", genOrderQStart);
                    }
                }
            }
            else
            {
                // Unlike the inlevels branch, there is no grace period: if the last start precedes
                // the last change, the step fails at once.
                orderQStatus = AppCheckStatus.FAILED;
                if (lastCatalogChange.Date == DateTime.Today) orderQMessage = string.Format("OrderingByPrice was not started after todays catalog change: {0:H:mm}", lastCatalogChange);
                else orderQMessage = string.Format("OrderingByPrice was not started after last catalog change: {0:yyyy-MM-dd H:mm}", lastCatalogChange);
            }


            //kontrola autogenerace 
            if (genAutoFriendlyNamesStart > lastCatalogChange)
            {
                // Duration only matters for a run started after the last change. Over 120 s gives
                // a warning and over 5 minutes an error; for example, 3 minutes warns and 7
                // minutes errors. These messages are added whatever the other two verdicts are.
                if (genAutoFriendlyNamesDuration.TotalSeconds > 120)
                {
                    if (genAutoFriendlyNamesDuration.TotalMinutes > 5) result.AddError("GenerateAutoFriendlyNames too long: {0}", StaticFunctions.FormatDuration(genAutoFriendlyNamesDuration));
                    else result.AddWarning("GenerateAutoFriendlyNames long: {0}", StaticFunctions.FormatDuration(genAutoFriendlyNamesDuration));
                }
            }

            // Order of precedence: if both are OK, add main info plus warnings about any logged
            // errors. Otherwise report an inlevels failure alone, else an ordering failure, else
            // the warnings of steps still running. An UNKNOWN step therefore adds nothing here;
            // for example, inlevels OK with ordering UNKNOWN adds no message at all.
            if (inlevelsStatus == AppCheckStatus.OK && orderQStatus == AppCheckStatus.OK)
            {
                result.AddMainInfo("Catalogue finalization finished");
                if (genInlevelsError != null)
                {
                    // Even with both steps OK, the last logged error of each step is still shown
                    // as a warning. Ages under a day are shown in hours. Example: an error 30
                    // hours old has TotalDays 1.25, which the f0 format prints as 1.
                    TimeSpan inlevelsErrorAge = DateTime.Now - genInlevelsError.Time;
                    if (inlevelsErrorAge.TotalDays < 1) result.AddWarning("Error in catalogue finalization occured in last {0:f0} hours (GenerateInlevels): {1}", inlevelsErrorAge.TotalHours, trimError(genInlevelsError.Error));
                    else result.AddWarning("Error in catalogue finalization occured in last {0:f0} days (GenerateInlevels): {1}", inlevelsErrorAge.TotalDays, trimError(genInlevelsError.Error));
                }
                if (genOrderQueryError != null)
                {
                    TimeSpan orderErrorAge = DateTime.Now - genOrderQueryError.Time;
                    if (orderErrorAge.TotalDays < 1) result.AddWarning("Error in catalogue finalization occured in last {0:f0} hours (GenerateOrderingQByPrice): {1}", orderErrorAge.TotalHours, trimError(genOrderQueryError.Error));
                    else result.AddWarning("Error in catalogue finalization occured in last {0:f0} days (GenerateOrderingQByPrice): {1}", orderErrorAge.TotalDays, trimError(genOrderQueryError.Error));
                }
            }
            else if (inlevelsStatus == AppCheckStatus.FAILED)
            {
                result.AddError(inlevelsMessage);
            }
            else if (orderQStatus == AppCheckStatus.FAILED) result.AddError(orderQMessage);
            else
            {
                if (inlevelsStatus == AppCheckStatus.WITHPROBLEMS) result.AddWarning(inlevelsMessage);
                if (orderQStatus == AppCheckStatus.WITHPROBLEMS) result.AddWarning(orderQMessage);
            }
        }

        /// <summary>
        /// Runs the detailed checks only when autogrouping is enabled. Success means the stored
        /// autogrouping date is not older than the last catalogue change. Otherwise the last
        /// attempt's date, result flag, reason and action explain the outcome.
        /// </summary>
        private void CheckAutogrouping(ShopManager shopMan, AppCheckResult result, DateTime lastCatalogChange)
        {
            bool autogroupingEnabled = shopMan.BusinessCore.AutoGroupingEnabled;
            if (autogroupingEnabled)
            {
                result.AddInfo("Autogrouping is ENABLED");
                DateTime lastAutogrouping = shopMan.BusinessCore.readSVRGarbageDate("AUTOGROUPINGDATE", DateTime.MinValue);
                // If both dates are MinValue (no marker and no change found), this comparison
                // holds and the success message shows the MinValue date.
                if (lastAutogrouping >= lastCatalogChange)
                {
                    if (lastAutogrouping.Date == DateTime.Today) result.AddMainInfo("Autogrouping finished successfully today at {0:H:mm}", lastAutogrouping);
                    else result.AddMainInfo("Autogrouping finished successfully at {0:yyyy-MM-dd H:mm}", lastAutogrouping);
                }
                else
                {
                    // A separate marker records the last attempt, whether or not it succeeded.
                    DateTime lastAutogroupingAttempt = shopMan.BusinessCore.readSVRGarbageDate("LASTAUTOGROUPING-DateExecuted", DateTime.MinValue);
                    if (lastAutogroupingAttempt > DateTime.MinValue)
                    {
                        // An attempt after the change that did not update the success date is an
                        // error only when its stored result is false; a true result adds no
                        // message.
                        if (lastAutogroupingAttempt > lastCatalogChange)
                        {
                            bool lastAutoGroupingResult = shopMan.BusinessCore.readSVRGarbageBool("LASTAUTOGROUPING-Result", false);
                            string lastAutoGroupingReason = shopMan.BusinessCore.readSVRGarbage("LASTAUTOGROUPING-Reason");
                            string lastAutoGroupingAction = shopMan.BusinessCore.readSVRGarbage("LASTAUTOGROUPING-LastAction");
                            if (!lastAutoGroupingResult) result.AddError("Autogrouping FAILED at {0:yyyy-MM-dd H:mm} in action {1}, reason {2}", lastAutogroupingAttempt, lastAutoGroupingAction, lastAutoGroupingReason);
                        }
                        else
                        {
                            // No attempt since the change, so severity grows with time. Example: a
                            // change 42 minutes ago gives a warning, 75 minutes ago an error, and
                            // under 1 minute only info.
                            TimeSpan sinceCatalogUpdate = DateTime.Now - lastCatalogChange;
                            if (sinceCatalogUpdate.TotalMinutes > 60) result.AddError("Autogrouping NOT STARTED after last catalog update: {0:yyyy-MM-dd H:mm}!", lastCatalogChange);
                            else if (sinceCatalogUpdate.TotalMinutes > 1) result.AddWarning("Autogrouping NOT STARTED after todays catalog update: {0:H:mm}!", lastCatalogChange);
                            else result.AddInfo("Autogrouping not started after todays catalog update: {0:H:mm}!", lastCatalogChange);
                        }
                    }
                    else
                    {
                        result.AddError("Autogrouping was not started, yet!");
                    }
                }


            }
            else
            {
                result.AddInfo("Autogrouping is disabled");
            }
        }

        /// <summary>
        /// Reads the stored start, finish and result of the last precalculation and reports the
        /// outcome against the given change time. It then runs six count queries over the stored
        /// final prices. One run can add several messages: a false result flag warns on its own,
        /// and the timing comparison may add another.
        /// </summary>
        private static void CheckPricePrecalculation(ShopManager shopMan, AppCheckResult result, DateTime lastCatalogChange)
        {
            DateTime lastPrecalculationStart = shopMan.BusinessCore.readSVRGarbageDate("FINALPRICES.LASTSTART", DateTime.MinValue);
            DateTime lastPrecalculationFinish = shopMan.BusinessCore.readSVRGarbageDate("FINALPRICES.LASTFINISHED", DateTime.MinValue);
            bool lastPrecalculatinResult = shopMan.BusinessCore.readSVRGarbageBool("FINALPRICES.LASTRESULT", false);

            // A false flag also covers a missing marker; the start marker tells these two cases
            // apart.
            if (!lastPrecalculatinResult)
            {
                if (lastPrecalculationStart > DateTime.MinValue)
                {
                    result.AddWarning("Last price precalculation FAILED at {0:yyyy-MM-dd H:mm}", lastPrecalculationFinish);
                }
                else
                {
                    result.AddWarning("Price precalculation was not started, yet");
                }
            }
            // Success needs the finish after the start and the start after the last change. A true
            // result flag then adds main info. A false flag adds nothing more here, because it was
            // already warned about above.
            if (lastPrecalculationFinish > lastPrecalculationStart && lastPrecalculationStart > lastCatalogChange)
            {
                if (lastPrecalculatinResult)
                {
                    if (lastCatalogChange.Date == DateTime.Today) result.AddMainInfo("Prices precalculated today at {0:H:mm:ss} after last catalogue change: {1:H:mm:ss}", lastPrecalculationFinish, lastCatalogChange);
                    else result.AddMainInfo("Prices precalculated at {0:yyyy-MM-dd H:mm} after last catalogue change: {1:yyyy-MM-dd H:mm}", lastPrecalculationFinish, lastCatalogChange);
                }
            }
            else
            {
                // Reached when prices predate the last change or the run did not finish. Status
                // becomes WITHPROBLEMS unless FAILED was already set by an earlier step.
                if (result.Status != AppCheckStatus.FAILED) result.Status = AppCheckStatus.WITHPROBLEMS;
                if (lastCatalogChange.Date == DateTime.Today) result.AddWarning("Price precalculation was not started after last catalog change today at {0:H:mm}", lastCatalogChange);
                else result.AddWarning("Price precalculation was not started after last catalog change at {0:yyyy-MM-dd H:mm}", lastCatalogChange);
            }

            //kontrola produktu
            int productsCountWithoutPrecalculatedPrice = CatalogueChecker.getProductsCountWithoutPrecalculatedPrice(shopMan);
            // Each outdated count compares FinalProductPrices.datCreatedOn with a different source
            // of change: the product itself, its own discounts, discounts on its levels, currency
            // objects, and the price-settings date.
            int productsCountWithOutdatedPrecalculatedPrice = CatalogueChecker.getProductsCountWithOutdatedPrecalculatedPrice(shopMan);
            int productsCountWithOutdatedPrecalculatedPriceByProductDiscount = CatalogueChecker.getProductsCountWithOutdatedPrecalculatedPriceByProductDiscount(shopMan);
            int productsCountWithOutdatedPrecalculatedPriceByLevelDiscount = CatalogueChecker.getProductsCountWithOutdatedPrecalculatedPriceByLevelDiscount(shopMan);
            int productsCountWithOutdatedPrecalculatedPriceByCurrency = CatalogueChecker.getProductsCountWithOutdatedPrecalculatedPriceByCurrency(shopMan);
            int productsCountWithOutdatedPrecalculatedPriceBySetting = CatalogueChecker.getProductsCountWithOutdatedPrecalculatedPriceBySetting(shopMan);

            // The five outdated counts are summed only to decide whether any outdated price
            // exists; each count is reported separately below.
            bool isNeedToCheckOutdatedPrice = (productsCountWithOutdatedPrecalculatedPrice +
                                               productsCountWithOutdatedPrecalculatedPriceByProductDiscount +
                                               productsCountWithOutdatedPrecalculatedPriceByLevelDiscount +
                                               productsCountWithOutdatedPrecalculatedPriceByCurrency +
                                               productsCountWithOutdatedPrecalculatedPriceBySetting) > 0;

            // Set when the combined "nothing missing, nothing outdated" info has been added, so
            // the outdated-only info is not added as well.
            bool priceForAllShown = false;

            if (productsCountWithoutPrecalculatedPrice > 0) result.AddWarning("Found {0} products without precalculated price!", productsCountWithoutPrecalculatedPrice);
            else
            {
                if (!isNeedToCheckOutdatedPrice)
                {
                    result.AddInfo("No products without precalculated price, no outdated prices found");
                    priceForAllShown = true;
                }
            }

            if (!isNeedToCheckOutdatedPrice)
            {
                if (!priceForAllShown) result.AddInfo("No products with outdated precalculated price");
            }
            else
            {
                // The product-change count goes into Messages directly with its own prefix instead
                // of through AddWarning or AddError; its text notes that a store amount update
                // alone can cause it. The other four counts become errors.
                if (productsCountWithOutdatedPrecalculatedPrice > 0) result.Messages.Add(String.Format("WARNING*: Found {0} products with PRICE OLDER than last PRODUCT CHANGE. (*It is possible when only amount in store is updated.)", productsCountWithOutdatedPrecalculatedPrice));
                if (productsCountWithOutdatedPrecalculatedPriceBySetting > 0) result.AddError("Found {0} products with PRICE OLDER than last PRICE-SETTING CHANGE", productsCountWithOutdatedPrecalculatedPriceBySetting);
                if (productsCountWithOutdatedPrecalculatedPriceByProductDiscount > 0) result.AddError("Found {0} products with PRICE OLDER than last PRODUCT DISCOUNT CHANGE", productsCountWithOutdatedPrecalculatedPriceByProductDiscount);
                if (productsCountWithOutdatedPrecalculatedPriceByLevelDiscount > 0) result.AddError("Found {0} products with PRICE OLDER than last LEVEL DISCOUNT CHANGE", productsCountWithOutdatedPrecalculatedPriceByLevelDiscount);
                if (productsCountWithOutdatedPrecalculatedPriceByCurrency > 0) result.AddError("Found {0} products with PRICE OLDER than last CURRENCY CHANGE", productsCountWithOutdatedPrecalculatedPriceByCurrency);
                // Reached only when something is outdated, so the "no missing price" info that the
                // combined message would have carried is added on its own.
                if (productsCountWithoutPrecalculatedPrice == 0) result.AddInfo("No products without precalculated price");
            }
        }

        /// <summary>
        /// Counts products that are not deleted, not drafts and not forbidden, and whose
        /// ProductBase type is not the excluded one, that have at least one Price row but no
        /// FinalProductPrices row. DISTINCT stops products with several price rows from being
        /// counted more than once. The NOLOCK hints let the count read uncommitted rows.
        /// </summary>
        private static int getProductsCountWithoutPrecalculatedPrice(ShopManager shopMan)
        {
            string query =
 @"SELECT COUNT(DISTINCT Product.intIDProduct) 
from Product WITH (NOLOCK) 
    INNER JOIN ProductBase ON ProductBase.intIDproductBase = Product.intIDProductBase and ProductBase.Type != 3 --ne komponenty
    INNER JOIN ISObject  WITH (NOLOCK) 
            ON Product.intIDISObject = ISObject.intIDISObject 
                and ISObject.bitIsDeleted=0 
                and ISObject.intIDISObjectType=4 
                and ISObject.bitIsDraft=0
    LEFT JOIN FinalProductPrices  WITH (NOLOCK) ON FinalProductPrices.intIDProduct = Product.intIDProduct 
    LEFT JOIN Price  WITH (NOLOCK) ON Product.intIDProduct = Price.intIDProduct
WHERE FinalProductPrices.intIDProduct is null and Price.intIDPrice is not null and Product.bitForbidden=0";
            // COUNT returns 0 rather than NULL on no rows, so the conversion yields 0 in that
            // case.
            var read = shopMan.DBEngine.ExecuteScalar(CommandType.Text, query);
            return Convert.ToInt32(read);
        }

        /// <summary>
        /// A product counts when its final price row was created before the product's own ISObject
        /// change or creation time. Example: a price built at 08:00 and a product edited at 09:00
        /// make one outdated product.
        /// </summary>
        private static int getProductsCountWithOutdatedPrecalculatedPrice(ShopManager shopMan)
        {

            string query =
@"SELECT COUNT(DISTINCT FinalProductPrices.intIDProduct) 
from Product 
    INNER JOIN ProductBase ON ProductBase.intIDproductBase = Product.intIDProductBase and ProductBase.Type != 3 --ne komponenty
    INNER JOIN ISObject 
        ON Product.intIDISObject = ISObject.intIDISObject 
            and ISObject.bitIsDeleted=0 
            and ISObject.intIDISObjectType=4 
            and ISObject.bitIsDraft=0
    INNER JOIN FinalProductPrices ON FinalProductPrices.intIDProduct = Product.intIDProduct 
WHERE FinalProductPrices.datCreatedOn < IsNull(ISObject.datChangedOn, ISObject.datCreatedOn)
    and Product.bitForbidden=0";
            var read = shopMan.DBEngine.ExecuteScalar(CommandType.Text, query);
            return Convert.ToInt32(read);
        }


        /// <summary>
        /// The comparison date comes from the price module and is passed as a SQL parameter. Every
        /// final price created before it counts, regardless of the product's own changes.
        /// </summary>
        private static int getProductsCountWithOutdatedPrecalculatedPriceBySetting(ShopManager shopMan)
        {
            DateTime priceSettingsChange = shopMan.BusinessCore.PriceModule.PriceSettingLastModification;

            String query =
@"SELECT COUNT(DISTINCT FinalProductPrices.intIDProduct) 
from Product 
    INNER JOIN ProductBase ON ProductBase.intIDproductBase = Product.intIDProductBase and ProductBase.Type != 3 --ne komponenty
    INNER JOIN ISObject 
        ON Product.intIDISObject = ISObject.intIDISObject 
            and ISObject.bitIsDeleted=0 
            and ISObject.intIDISObjectType=4 
            and ISObject.bitIsDraft=0
    INNER JOIN FinalProductPrices ON FinalProductPrices.intIDProduct = Product.intIDProduct 
WHERE FinalProductPrices.datCreatedOn < @settingChange and Product.bitForbidden=0
";
            var read = shopMan.DBEngine.ExecuteScalar(CommandType.Text, query, new SqlParameter("@settingChange", priceSettingsChange));
            return Convert.ToInt32(read);
        }

        /// <summary>
        /// Joins each product to its discounts granted to the rights holder of the role in the
        /// query. A product counts when its final price was created before the discount's change or
        /// creation time, before its validity start once that start has passed, or before its
        /// validity end once that end has passed. A missing start counts as already begun and a
        /// missing end as not yet reached. Example: a discount valid from the 1st, a price computed
        /// on the day before, and a check on the 2nd make one outdated product.
        /// </summary>
        private static int getProductsCountWithOutdatedPrecalculatedPriceByProductDiscount(ShopManager shopMan)
        {
            string query =
    @"declare @roleRightsHolderID int
select @roleRightsHolderID = intIDRightsHolder from Role where intIDRole = 1 -- role=CUSTOMER

SELECT COUNT(DISTINCT FinalProductPrices.intIDProduct) 
from Product 
    INNER JOIN ProductBase ON ProductBase.intIDproductBase = Product.intIDProductBase and ProductBase.Type != 3 --ne komponenty
    INNER JOIN ISObject 
        ON Product.intIDISObject = ISObject.intIDISObject 
            and ISObject.bitIsDeleted=0 
            and ISObject.intIDISObjectType=4 
            and ISObject.bitIsDraft=0
    INNER JOIN ProductInDiscount ON Product.intIDProduct = ProductInDiscount.intIDProduct
    INNER JOIN Discount ON ProductInDiscount.intIDDiscount = Discount.intIDDiscount
	INNER JOIN DiscountForRightsHolder WITH (NOLOCK) ON DiscountForRightsHolder.intIDDiscount = Discount.intIDDiscount and DiscountForRightsHolder.intIDRightsHolder = @roleRightsHolderID
    INNER JOIN ISObject as DiscountISO ON DiscountISO.intIDISObject = Discount.intIDISObject and DiscountISO.intIDISObjectType = 22
    INNER JOIN FinalProductPrices ON FinalProductPrices.intIDProduct = Product.intIDProduct 
WHERE (FinalProductPrices.datCreatedOn < IsNull(DiscountISO.datChangedOn, DiscountISO.datCreatedOn)  -- pred zmenou slevy
    OR (    -- pred zacatkem platnosti slevy
            IsNull(Discount.datValidSince, '2000-01-01') < GetDate() -- platnost slevy uz zacala
            and FinalProductPrices.datCreatedOn < IsNull(Discount.datValidSince, '2000-01-01') --cena spocitana pred platnosti slevy
       )
    OR ( 
            -- pred skoncenim platnosti slevy
            IsNull(Discount.datValidThru, '3000-01-01') < GetDate()  -- platnost slevy uz skoncila
            and FinalProductPrices.datCreatedOn < IsNull(Discount.datValidThru, '3000-01-01') -- ale cena spocitana pred koncem platnosti slevy
       ) 
    )
    AND Product.bitForbidden=0
            ";
            var read = shopMan.DBEngine.ExecuteScalar(CommandType.Text, query);
            return Convert.ToInt32(read);
        }

        /// <summary>
        /// Same conditions as the product-discount count, but discounts are reached through the
        /// product's Inlevels rows and the discount's level. A change to a level discount therefore
        /// makes every product placed in that level outdated.
        /// </summary>
        private static int getProductsCountWithOutdatedPrecalculatedPriceByLevelDiscount(ShopManager shopMan)
        {
            string query =
    @"declare @roleRightsHolderID int
select @roleRightsHolderID = intIDRightsHolder from Role where intIDRole = 1 -- role=CUSTOMER

SELECT COUNT(DISTINCT FinalProductPrices.intIDProduct) 
from Product WITH (NOLOCK)
    INNER JOIN ProductBase ON ProductBase.intIDproductBase = Product.intIDProductBase and ProductBase.Type != 3 --ne komponenty
    INNER JOIN ISObject 
        ON Product.intIDISObject = ISObject.intIDISObject 
            and ISObject.bitIsDeleted=0 
            and ISObject.intIDISObjectType=4 
            and ISObject.bitIsDraft=0
    INNER JOIN Inlevels WITH (NOLOCK) ON Product.intIDProduct = Inlevels.intIDProduct
    INNER JOIN Discount WITH (NOLOCK) ON inlevels.intIDLevel = Discount.intIDLevel
	INNER JOIN DiscountForRightsHolder WITH (NOLOCK) ON DiscountForRightsHolder.intIDDiscount = Discount.intIDDiscount and DiscountForRightsHolder.intIDRightsHolder = @roleRightsHolderID

    INNER JOIN ISObject as DiscountISO WITH (NOLOCK) ON DiscountISO.intIDISObject = Discount.intIDISObject and DiscountISO.intIDISObjectType = 22 
    INNER JOIN FinalProductPrices WITH (NOLOCK) ON FinalProductPrices.intIDProduct = Product.intIDProduct 
WHERE (FinalProductPrices.datCreatedOn < IsNull(DiscountISO.datChangedOn, DiscountISO.datCreatedOn)  -- pred zmenou slevy
    OR (    -- pred zacatkem platnosti slevy
            IsNull(Discount.datValidSince, '2000-01-01') < GetDate() -- platnost slevy uz zacala
            and FinalProductPrices.datCreatedOn < IsNull(Discount.datValidSince, '2000-01-01') --cena spocitana pred platnosti slevy
       )
    OR ( 
            -- pred skoncenim platnosti slevy
            IsNull(Discount.datValidThru, '3000-01-01') < GetDate()  -- platnost slevy uz skoncila
            and FinalProductPrices.datCreatedOn < IsNull(Discount.datValidThru, '3000-01-01') -- ale cena spocitana pred koncem platnosti slevy
       ) 
    )
    AND Product.bitForbidden=0
            ";

            var read = shopMan.DBEngine.ExecuteScalar(CommandType.Text, query);
            return Convert.ToInt32(read);
        }

        /// <summary>
        /// Counts products whose final price for a currency context was created before that
        /// currency's change or creation time. Deleted currencies are ignored, and prices whose
        /// init currency equals the context currency are skipped, as the inline note says.
        /// </summary>
        private static int getProductsCountWithOutdatedPrecalculatedPriceByCurrency(ShopManager shopMan)
        {
            string query =
@"SELECT COUNT(DISTINCT Product.intIDProduct) 
from Product 
    INNER JOIN ProductBase ON ProductBase.intIDproductBase = Product.intIDProductBase and ProductBase.Type != 3 --ne komponenty
    INNER JOIN ISObject 
        ON Product.intIDISObject = ISObject.intIDISObject 
            and ISObject.bitIsDeleted=0
            and ISObject.intIDISObjectType=4 
            and ISObject.bitIsDraft=0
    INNER JOIN FinalProductPrices ON FinalProductPrices.intIDProduct = Product.intIDProduct 
    INNER JOIN PriceContextCountryCurrency as PriceContextCC ON FinalProductPrices.intIDPriceContextCC = PriceContextCC.intIDPriceContextCC
    INNER JOIN Currency ON PriceContextCC.intIDCurrency = Currency.intIDCurrency
    INNER JOIN ISObject as CurrencyISO ON Currency.intIDISObject = CurrencyISO.intIDISObject and CurrencyISO.bitIsDeleted=0 and CUrrencyISO.intIDISObjectType = 14
WHERE FinalProductPrices.datCreatedOn < IsNull(CurrencyISO.datChangedOn, CurrencyISO.datCreatedOn) 
    and FinalProductPrices.intIDInitCurrency != Currency.intIDCurrency --ceny v mene, spocitane z ceny zadane ve stejne mene, se pri zmene kurzu nemeni
    and Product.bitForbidden=0
            ";

            var read = shopMan.DBEngine.ExecuteScalar(CommandType.Text, query);
            return Convert.ToInt32(read);
        }


        /// <summary>
        /// Reads up to three exchange records: the newest catalogue upload within 14 days, the
        /// newest successful one, and the newest failed one within 14 days. The successful one is
        /// the same record if the newest upload succeeded; otherwise it is searched over 30 days.
        /// Messages depend on the newest upload's status and on how long ago a success happened,
        /// followed by a count of recent failed uploads.
        /// </summary>
        private void CheckCatalogUpload(ShopManager shopMan, AppCheckResult result)
        {
            ExchangeRecord lastUpload = getLastCatalogUpload(shopMan, null, 14);
            if (lastUpload != null)
            {
                ExchangeRecord lastSuccessfull = null;
                if (lastUpload.Status == EnumExchangeStatus.ES_success) lastSuccessfull = lastUpload;
                else lastSuccessfull = getLastCatalogUpload(shopMan, EnumExchangeStatus.ES_success, 30);
                ExchangeRecord lastFailed = getLastCatalogUpload(shopMan, EnumExchangeStatus.ES_fail, 14);

                TimeSpan age = DateTime.Now - lastUpload.Time;

                // An upload still in process warns after more than 2 hours; until then it is
                // reported as info with its start time.
                if (lastUpload.Status == EnumExchangeStatus.ES_inProcess)
                {
                    if (age.TotalHours > 2)
                    {
                        result.AddWarning("Last upload of catalog is in process more than {0:f0} hours!", age.TotalHours);
                    }
                    else result.AddInfo("Last upload of catalog is in process since {0:H:mm}", lastUpload.Time);
                }

                // No success within 30 days. A finished, unsuccessful newest upload with a failed
                // record in 14 days gives an error; a running upload or no failure record gives
                // only a warning.
                if (lastSuccessfull == null)
                {
                    if (lastFailed != null && lastUpload.Status != EnumExchangeStatus.ES_inProcess)
                    {
                        //selhani posledniho
                        if (lastUpload.Time.Date == DateTime.Today) result.AddError("Last upload of catalog FAILED at {0:H:mm}, no success in 30 days!", lastUpload.Time);
                        else result.AddError("Last upload of catalog FAILED at {0:yyyy-MM-dd H:mm}, no success in 30 days!", lastUpload.Time);
                    }
                    else
                    {
                        result.AddWarning("No successfull upload of catalog in 30 days!");
                    }
                }
                else
                {
                    // The newest upload neither succeeded nor is running. Example: a success 3
                    // days ago and a failure today give the "more than 3 days" error and set
                    // Status to FAILED. A success 5 hours ago gives an error only when the newest
                    // status is the fail value; other statuses add nothing.
                    if (lastUpload.Status != EnumExchangeStatus.ES_success && lastUpload.Status != EnumExchangeStatus.ES_inProcess)
                    {
                        TimeSpan timeFromSuccessfull = DateTime.Now - lastSuccessfull.Time;
                        if (timeFromSuccessfull.TotalDays > 1)
                        {
                            //selhani posledniho a neuspesny byl pred vic jak 1 den
                            if (lastUpload.Time.Date == DateTime.Today) result.AddError("Upload of catalog FAILED today at {0:H:mm}, last success more than {1:f0} days ago.", lastUpload.Time, timeFromSuccessfull.TotalDays);
                            else result.AddError("Upload of catalog FAILED at {0:yyyy-MM-dd H:mm}, last success more than {1:f0} days ago.", lastUpload.Time, timeFromSuccessfull.TotalDays);
                            result.Status = AppCheckStatus.FAILED;
                        }
                        else
                        {
                            if (lastUpload.Status == EnumExchangeStatus.ES_fail)
                            {
                                if (lastUpload.Time.Date == DateTime.Today) result.AddError("Upload of catalog FAILED today at {0:H:mm}, last success at {1:yyyy-MM-dd H:mm}", lastUpload.Time, lastSuccessfull.Time);
                                else result.AddError("Upload of catalog FAILED at {0:yyyy-MM-dd H:mm}, last success at {1:yyyy-MM-dd H:mm}", lastUpload.Time, lastSuccessfull.Time);
                            }
                        }

                    }
                    else if (lastUpload.Status == EnumExchangeStatus.ES_success)
                    {
                        if (lastUpload.Time.Date == DateTime.Today) result.AddMainInfo("Last upload of catalog SUCCEEDED today at {0:H:mm}", lastUpload.Time);
                        else result.AddMainInfo("Last upload of catalog SUCCEEDED at {0:yyyy-MM-dd H:mm}", lastUpload.Time);
                    }
                }

                //pocet selhani
                int failedFor1Day = getCatalogUploadErrors(shopMan, 1);
                // Failures over 24 hours: more than one is an error, and exactly one is a warning
                // that shows its time when the newest failed record is within 24 hours. With none,
                // the window widens to seven days for a warning or an info message.
                if (failedFor1Day > 0)
                {
                    if (failedFor1Day > 1)
                    {
                        result.AddError("{0} uploads FAILED in 24 hours!", failedFor1Day);
                    }
                    else
                    {
                        if (lastFailed != null && (DateTime.Now - lastFailed.Time).TotalHours < 24) result.AddWarning("1 upload FAILED in 24 hours at {0:H:mm}", lastFailed.Time);
                        else result.AddWarning("1 upload FAILED in 24 hours!");
                    }


                }
                else
                {
                    int failedFor7Days = getCatalogUploadErrors(shopMan, 7);
                    if (failedFor7Days > 0)
                    {
                        result.AddWarning("{0} uploads FAILED in last 7 days.", failedFor7Days);
                    }
                    else result.AddInfo("No failed uploads in last 7 days");
                }
            }
            else
            {
                result.AddMainInfo("No upload of catalog in last 14 days.");
            }

        }

        /// <summary>
        /// Queries EXCH_Exchange for inbound catalogue exchanges within the given number of days,
        /// optionally filtered by status. Newest is decided by intIDRow, not datDateTime. Returns
        /// null when nothing matches; callers pass null to accept any status.
        /// </summary>
        private ExchangeRecord getLastCatalogUpload(ShopManager shopMan, EnumExchangeStatus? WithStatus, int days)
        {
            string sql = "SELECT TOP 1 * \r\n" +
    "from EXCH_Exchange \r\n" +
    "where intExchangeDirect=@direct \r\n" +
    @"    AND (strExchangeType like 'SETTINGS_CATALOGUE%' or strExchangeType like 'ES_CATALOGUE' )
    and datDateTime > DateAdd(day, -@days, GetDate()) "; //dany posledni den interpretace inbound nebo outbound

            // The nullable status is written into the SQL text as its integer value; direction and
            // days go in as parameters.
            if (WithStatus != null) sql += string.Format(" AND intExchangeStatus={0}", (int)WithStatus);

            sql += " ORDER BY intIDRow desc";
            int direction = (int)EnumExchangeDirect.InputData;

            using (SqlDataReader reader = shopMan.DBEngine.ExecuteReaderTypedParams("getLastCatalogUpload", CommandType.Text, sql, new SqlParameter("@direct", direction), new SqlParameter("@days", days)))
            {
                if (reader.Read())
                {
                    ExchangeRecord rec = new ExchangeRecord(reader);
                    return rec;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts failed inbound exchanges whose type matches the SETTINGS_CATALOGUE pattern within
        /// the last given number of days. Direction and fail status are formatted into the text,
        /// and days is a parameter.
        /// </summary>
        private int getCatalogUploadErrors(ShopManager shopMan, int days)
        {
            string sql = String.Format("SELECT count(*) from EXCH_Exchange where intExchangeDirect={0} AND strExchangeType like 'SETTINGS_CATALOGUE' and datDateTime > DateAdd(day, -@days, GetDate()) ", (int)EnumExchangeDirect.InputData);//dany posledni den interpretace inbound nebo outbound
            sql += string.Format(" AND intExchangeStatus={0}", (int)EnumExchangeStatus.ES_fail);
            var read = shopMan.DBEngine.ExecuteScalar(CommandType.Text, sql, new SqlParameter("@days", days));
            return Convert.ToInt32(read);
        }

        /// <summary>
        /// Reports how many active, non-deleted save rules exist. Then, if any rule has a change
        /// date, compares that date with the markers of the last full apply run.
        /// </summary>
        private void CheckRules(ShopManager shopMan, AppCheckResult result)
        {
            string query = "Select count(*) from ProductSaveRule \r\n" +
                "    INNER JOIN ISObject ON ProductSaveRule.intIDISObject = ISObject.intIDISObject and ISObject.bitIsDeleted=0\r\n" +
                "where bitActive=1";
            var read = shopMan.DBEngine.ExecuteScalar(CommandType.Text, query);
            int count = Convert.ToInt32(read);
            if (count == 0) result.AddMainInfo("No active product save rules found");
            else if (count==1)result.AddInfo("{0} active product save rule found", count);
            else result.AddInfo("{0} active product save rules found", count);

            DateTime lastChange = getLastProductSaveRulesChange(shopMan);
            if (lastChange > DateTime.MinValue)
            {
                DateTime lastAppliedOn = shopMan.BusinessCore.readSVRGarbageDate("ProductSaveRules.LastFullAppliedOn", DateTime.MinValue);
                DateTime lastAppliedStart = shopMan.BusinessCore.readSVRGarbageDate("ProductSaveRules.LastFullStart", DateTime.MinValue);
                // With no start marker, the finish time stands in as the start, so the comparison
                // below can still tell whether a run happened after the change.
                if (lastAppliedStart == DateTime.MinValue) lastAppliedStart = lastAppliedOn;

                // Example: rules changed at 10:00, with a run started at 10:05 but the finish
                // still at 9:00, gives "not finished"; a start at 9:30 gives the error.
                if (lastAppliedStart < lastChange) result.AddError("Full save rules apply was not started after rules change at {0:yyyy-MM-dd H:mm}!", lastChange);
                else if (lastAppliedOn < lastChange) result.AddWarning("Full save rules apply on catalog was not finished.");  //je rozpracovany
                else result.AddMainInfo("Full save rules applied at {0:yyyy-MM-dd H:mm}", lastAppliedOn);

                string lastAppliedError = shopMan.BusinessCore.readSVRGarbage("ProductSaveRules.LastFullError");
                DateTime lastErrorDate = shopMan.BusinessCore.readSVRGarbageDate("ProductSaveRules.LastFullErrorDate", DateTime.MinValue);
                // A stored error is shown only if its date is less than 3 days old and its text is
                // not empty. With no date marker, the MinValue age is huge and the error is
                // ignored.
                if ((DateTime.Now - lastErrorDate).TotalDays < 3 && !string.IsNullOrEmpty(lastAppliedError))
                {
                    result.AddError("Full apply of save rules error: " + lastAppliedError);
                }
            }
        }



        /// <summary>
        /// Uses BusinessCore's DBEngineMod rather than shopMan.DBEngine. MAX over no rows or
        /// all-NULL dates yields DBNull, which maps to MinValue and makes CheckRules skip the apply
        /// comparison.
        /// </summary>
        private static DateTime getLastProductSaveRulesChange(ShopManager shopManager)
        {
            string query = "Select Max(datChangedOn) from dbo.ProductSaveRule";
            object read = shopManager.BusinessCore.DBEngineMod.ExecuteScalar(System.Data.CommandType.Text, query);
            if (read != null && read != System.DBNull.Value)
            {
                DateTime lastChange = Convert.ToDateTime(read);
                return lastChange;
            }
            else return DateTime.MinValue;
        }

        /// <summary>
        /// Shortens an error text for a message. It cuts at the first "  v " marker or, if that is
        /// absent, the first "  at " marker, then caps the result at 350 characters. Example:
        /// "Timeout expired.  at Db.Run()" becomes "Timeout expired.". A marker found at position 0
        /// causes no cut.
        /// </summary>
        private static string trimError(string value)
        {
            string error = value;
            int pos = error.IndexOf("  v ");
            if (pos == -1) pos = error.IndexOf("  at ");
            if (pos > 0) error = error.Substring(0, pos).Trim();
            if (error.Length > 350) error = error.Substring(0, 350);
            return error;
        }

        #endregion

        /// <summary>
        /// Runs the whole check synchronously on the calling thread and wraps the finished result.
        /// Because RunCheck catches exceptions from its steps, those failures appear in the result
        /// rather than as a faulted task.
        /// </summary>
        public System.Threading.Tasks.Task<AppCheckResult> RunCheckAsync(ShopManager shopMan, AppCheckOptions options)
        {
            return System.Threading.Tasks.Task.FromResult(RunCheck(shopMan, options));
        }
    }
}
