/*
 * Builds an availability health result from rolling counters for pages, error pages, unfinished
 * pages, lock rejections, slow pages and restarts. RunCheck first reads the counters and turns
 * them into percentages of the matching page total. It then compares them with fixed thresholds
 * and adds errors, warnings or info lines to one AppCheckResult. Later rules read oRes.Status, so
 * the order of the blocks matters: unfinished-page warnings are skipped once Status equals FAILED,
 * and summary lines are added only while Status is still UNKNOWN. Any exception marks the result
 * CHECK_FAILED and is logged through the passed ShopManager, and RunCheckAsync only wraps the
 * synchronous call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.ShopManager.AppChecks
{
    class AvailabilityChecker : IAppChecker
    {
        public string CheckName
        {
            get { return "Availability"; }
        }

        public AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options)
        {
            AppCheckResult oRes = new AppCheckResult();
            oRes.CheckName = CheckName;

            // A null options is replaced by a default instance, so IncludeDuration can always be
            // read.
            if (options == null)
                options = new AppCheckOptions();

            bool measureDuration = options.IncludeDuration;
            // The start time is taken before any counter is read, so the measured duration covers
            // the whole check.
            DateTime tmStart = DateTime.Now;
            TimeSpan tmDuration;

            string currentDescription = "checking counters";

            try
            {
                // The counters are read through the ShopManager type itself; the shopMan argument
                // is used only for logging in the catch block.
                int iPagesError24Hours = ShopManager.ErrorPages24HoursCounter.GetCount();
                int iPagesError1Hour = ShopManager.ErrorPages1HourCounter.GetCount();

                int iPages24Hours = ShopManager.Pages24HoursCounter.GetCount();
                int iPages1Hour = ShopManager.Pages1HourCounter.GetCount();
                int iPages10Mins = ShopManager.Pages10MinsCounter.GetCount();
                int iPagesLongStart1Hour = ShopManager.UnfinishedPages1HourCounter.GetCount();
                // The value stays 0 when no pages were counted in the hour, which avoids dividing
                // by zero. For example, 5 unfinished pages out of 200 give 2.5, which is above the
                // 2 % warning threshold below.
                double iAvgLongStart1Hour = 0;
                if (iPages1Hour > 0)
                    iAvgLongStart1Hour = (100.0 * iPagesLongStart1Hour / iPages1Hour);
                // The 24-hour unfinished total is the 24-hour counter plus the 1-hour counter, and
                // that sum is divided by the 24-hour page count.
                int iPagesLongStart24Hours = ShopManager.UnfinishedPages24HoursCounter.GetCount() + iPagesLongStart1Hour;
                double iAvgLongStart24Hours = 0;
                if (iPages24Hours > 0)
                    iAvgLongStart24Hours = (100.0 * iPagesLongStart24Hours / iPages24Hours);

                // starting requests rejects
                int iLockStart10Mins = ShopManager.StartingWaitPages10MinsCounter.GetCount();
                int iLockStart1Hour = ShopManager.StartingWaitPages1HourCounter.GetCount();
                int iLockStart24Hours = ShopManager.StartingWaitPages24HoursCounter.GetCount();

                int iPagesVeryLong10Mins = ShopManager.Long30sPages10MinsCounter.GetCount();
                int iPagesLong10Mins = ShopManager.Long10sPages10MinsCounter.GetCount();
                int iPagesVeryLong1Hour = ShopManager.Long30sPages1HourCounter.GetCount();
                int iPagesLong1Hour = ShopManager.Long10sPages1HourCounter.GetCount();
                int iPagesVeryLong24Hours = ShopManager.Long30sPages24HoursCounter.GetCount();
                int iPagesLong24Hours = ShopManager.Long10sPages24HoursCounter.GetCount();

                // Each slow-page rate is a float percentage for its window and stays 0 when that
                // window had no pages. For example, 3 pages over 30 s out of 20 in 10 minutes give
                // 15, which later counts as an error.
                float iVeryLongPagesRate10Mins = 0;
                if (iPages10Mins > 0)
                    iVeryLongPagesRate10Mins = (100f * iPagesVeryLong10Mins / iPages10Mins);
                float iVeryLongPagesRate1Hour = 0;
                if (iPages1Hour > 0)
                    iVeryLongPagesRate1Hour = (100f * iPagesVeryLong1Hour / iPages1Hour);
                float iVeryLongPagesRate24Hours = 0;
                if (iPages24Hours > 0)
                    iVeryLongPagesRate24Hours = (100f * iPagesVeryLong24Hours / iPages24Hours);

                float iLongPagesRate10Mins = 0;
                if (iPages10Mins > 0)
                    iLongPagesRate10Mins = (100f * iPagesLong10Mins / iPages10Mins);
                float iLongPagesRate1Hour = 0;
                if (iPages1Hour > 0)
                    iLongPagesRate1Hour = (100f * iPagesLong1Hour / iPages1Hour);
                float iLongPagesRate24Hours = 0;
                if (iPages24Hours > 0)
                    iLongPagesRate24Hours = (100f * iPagesLong24Hours / iPages24Hours);

                int iRestarts24Hours = ShopManager.Restart24HoursCounter.GetCount();
                int iRestarts1Hour = ShopManager.Restart1HourCounter.GetCount();

                // Restarts raise a warning when the hour count is above 3 or the day count is
                // above 5, so 4 restarts in the last hour warn even when the day total is also 4.
                if (iRestarts1Hour > 3 || iRestarts24Hours > 5)
                {
                    oRes.AddWarning("Too much application restarts, in last 24 hours: {0}, in last hour: {1}", iRestarts24Hours, iRestarts1Hour);
                }


                // The error rate starts at 100, so errors with no counted pages read as total
                // failure: 3 errors and 0 pages keep 100, while 0 errors give 0 whatever the page
                // count.
                float iErrorRate24Hours = 100;
                if (iPagesError24Hours == 0)
                    iErrorRate24Hours = 0;
                else if (iPages24Hours > 0)
                    iErrorRate24Hours = (100f * iPagesError24Hours / iPages24Hours);
                float iErrorRate1Hour = 100;
                if (iPagesError1Hour == 0)
                    iErrorRate1Hour = 0;
                else if (iPages1Hour > 0)
                    iErrorRate1Hour = (100f * iPagesError1Hour / iPages1Hour);

                // Collects the labels of metrics that had nothing in 24 hours; they are joined
                // into one info line near the end.
                List<string> _NoValueCounters = new List<string>();
                // The hour rate is checked first: above 10 % it is an error, and the 24-hour rate
                // is then not reported. Only otherwise is the day rate compared with the same 10 %
                // bound.
                if (iErrorRate1Hour > 10)
                {
                    oRes.AddError("Too high failed pages rate in last hour: {0:f1} %, error pages: {1}", iErrorRate1Hour, iPagesError1Hour);
                }
                else if (iErrorRate24Hours > 10)
                {
                    oRes.AddWarning("Too high failed pages rate in 24 hours: {0:f1} %, error pages: {1}", iErrorRate24Hours, iPagesError24Hours);
                }
                else
                {
                    if (iPagesError24Hours == 0)
                    {
                        _NoValueCounters.Add("Failed pages");
                    }
                    else
                        oRes.AddInfo("Failed pages rate in 24 hours: {0:f1} %, in last hour: {1:f1} %", iErrorRate24Hours, iErrorRate1Hour);
                }

                // The unfinished-page warnings are skipped when Status already equals FAILED. The
                // hour threshold is 2 % and the day threshold is 1 %.
                if (iAvgLongStart1Hour > 2)
                {
                    if (oRes.Status != AppCheckStatus.FAILED)
                        oRes.AddWarning("Too high Unfinished pages rate in last hour: {0:f1} %", iAvgLongStart1Hour);
                }
                // The else branches also run when the day rate is above 1 % but Status is FAILED,
                // and in that case the info line with raw counts is added instead.
                if (iAvgLongStart24Hours > 1 && oRes.Status != AppCheckStatus.FAILED)
                {
                    oRes.AddWarning("Too high Unfinished pages rate in 24 hours: {0:f1} %", iAvgLongStart24Hours);
                }
                else if (iPagesLongStart24Hours > 0)
                    oRes.AddInfo("Unfinished pages in 24 hours: {0}, in last hour: {1}", iPagesLongStart24Hours, iPagesLongStart1Hour);
                else
                {
                    _NoValueCounters.Add("Unfinished pages");
                }


                // Lock rejections warn only above 10 in the last 10 minutes; smaller counts appear
                // later in the summary.
                if (iLockStart10Mins > 0)
                {
                    if (iLockStart10Mins > 10)
                    {
                        oRes.AddWarning("Too much requests rejected for templates lock pages: {0}", iLockStart10Mins);
                    }
                }

                // Set when very long pages have already raised an error, so the long-page warning
                // is not added on top of it.
                bool bVeryLongPages = false;

                // we expect less of long pages shortly after application start
                if ((DateTime.Now - ShopManager.AppStartTime).TotalSeconds > 60)
                {
                    // very long page starts
                    if (iVeryLongPagesRate10Mins > 10 || iVeryLongPagesRate1Hour > 10)
                    {
                        bVeryLongPages = true;
                        oRes.AddError("Too high rate of very long pages (>30s): in last 10 mins: {0:f1} %, in last hour: {1:f1} %, 24 hours: {2:f1} %",
                            iVeryLongPagesRate10Mins, iVeryLongPagesRate1Hour, iVeryLongPagesRate24Hours);
                    }
                    else if (iVeryLongPagesRate10Mins > 1 || iVeryLongPagesRate1Hour > 1)
                    {
                        oRes.AddWarning("High rate of very long pages (>30s): in last 10 mins: {0:f1} %, in last hour: {1:f1} %, 24 hours: {2:f1} %",
                            iVeryLongPagesRate10Mins, iVeryLongPagesRate1Hour, iVeryLongPagesRate24Hours);

                    }
                    // Long pages above 10 % raise an error whatever the very-long result is, but
                    // the 1 % warning is skipped when bVeryLongPages is set.
                    if (iLongPagesRate10Mins > 10 || iLongPagesRate1Hour > 10)
                    {
                        oRes.AddError("Too high rate of long pages (>10s): in last 10 mins: {0:f1} %, in last hour: {1:f1} %",
                            iLongPagesRate10Mins, iLongPagesRate1Hour);
                    }
                    else if (!bVeryLongPages && (iLongPagesRate10Mins > 1 || iLongPagesRate1Hour > 1))
                    {
                        oRes.AddWarning("High rate of long pages (>10s): in last 10 mins: {0:f1} %, in last hour: {1:f1} %",
                            iLongPagesRate10Mins, iLongPagesRate1Hour);
                    }
                }
                else if (iPagesVeryLong10Mins > 10)
                {
                    // Within the first 60 s after AppStartTime, only the raw 10-minute count of
                    // very long pages is checked, and it warns above 10.
                    oRes.AddWarning("Very long pages (>30s) in last 10 mins: {0}!", iPagesVeryLong10Mins);
                }

                // Summary lines are added only when Status is still UNKNOWN after all the
                // threshold checks; Status is then set to OK.
                if (oRes.Status == AppCheckStatus.UNKNOWN)
                {
                    oRes.Status = AppCheckStatus.OK;
                    oRes.AddInfo("Pages count in last 10 mins: {0}, last hour: {1}, 24 hours: {2}",
                        iPages10Mins, iPages1Hour, iPages24Hours);
                    // Each metric here either adds its own info line or adds its label to
                    // _NoValueCounters.
                    if (iLockStart1Hour + iLockStart10Mins + iLockStart24Hours > 0)
                        oRes.AddInfo("Rejected requests for templates lock in 10 mins: {0}, last hour: {1}, 24 hours: {2}",
                            iLockStart10Mins, iLockStart1Hour, iLockStart24Hours);
                    else
                    {
                        _NoValueCounters.Add("Rejected requests for templates lock");
                    }

                    if (iPagesVeryLong24Hours > 0)
                        oRes.AddInfo("Very long pages (>30s) in last 10 mins: {0}, in last hour: {1}, 24 hours: {2}",
                            iPagesVeryLong10Mins, iPagesVeryLong1Hour, iPagesVeryLong24Hours);
                    else if (iPagesLong24Hours > 0)
                        oRes.AddInfo("Long pages (>30s) in last 10 mins: {0}, in last hour: {1}, 24 hours: {2}",
                            iPagesLong10Mins, iPagesLong1Hour, iPagesLong24Hours);
                    else
                    {
                        _NoValueCounters.Add("Very long pages");
                    }
                    if (iRestarts24Hours > 0)
                        oRes.AddInfo("App Restarts in last hour: {0}, in 24 hours: {1}", iRestarts1Hour,
                            iRestarts24Hours);
                }

                // add list of counters without no value
                if (_NoValueCounters.Count > 0)
                {
                    // For example, the labels Failed pages and Unfinished pages give "No Failed
                    // pages, no Unfinished pages in last 24 hours".
                    oRes.AddInfo("No " + String.Join(", no ", _NoValueCounters) + " in last 24 hours");
                }

                // The duration is added as a raw message only on the success path; the catch block
                // does not measure it.
                if (measureDuration)
                {
                    tmDuration = DateTime.Now - tmStart;
                    oRes.Messages.Add(String.Format("DURATION: full {0}", StaticFunctions.FormatDuration(tmDuration)));
                }
            }
            catch (Exception oError)
            {
                // Any exception replaces the status with CHECK_FAILED and keeps the messages
                // already added. It also writes the exception message and the full exception text
                // to the database log.
                oRes.Status = AppCheckStatus.CHECK_FAILED;
                oRes.Messages.Add("CHECK FAILED: Error while " + currentDescription + ": " + oError.Message);
                shopMan.LogToDB(String.Format("CHECK {0} FAILED: ", CheckName) + oError.Message, oError.ToString());
            }



            return oRes;
        }

        public Task<AppCheckResult> RunCheckAsync(ShopManager shopMan, AppCheckOptions options)
        {
            // Runs the check synchronously and returns an already completed task.
            return Task.FromResult(RunCheck(shopMan, options));
        }
    }
}
