/*
 * Health check of the search-engine XML feed export. It reads the stored full and incremental
 * export start dates, the feed config change time, and whether catalog changes need a new export.
 * It then inspects two status files in the robots export folder: _lastStatus.xml for the last
 * finished run and _currentStatus.xml for the current run. A good finished run with no stale
 * pending change gives OK. Otherwise the current run's file decides, and a failed last run gives
 * an error carrying its message. Exceptions mark the result CHECK_FAILED and are logged to the
 * database.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DataExchange;
using Quaretix.InShop.DataExchange.SearchEngines;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.ShopManager.AppChecks
{
    class XmlFeedsChecker : IAppChecker
    {
        public string CheckName => "XML Feeds";

        public AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options)
        {
            AppCheckResult result = new AppCheckResult();
            try
            {
                result.CheckName = CheckName;
                // StartIncExport decides the "never started" and one-day cases below;
                // StartFullExport is only shown in messages.
                var StartFullExport = shopMan.BusinessCore.readSVRGarbageDate("FULLSEARCHENGINES");
                var StartIncExport = shopMan.BusinessCore.readSVRGarbageDate("SEARCHENGINES");
                // With the setting absent, subPath is empty and exportPath is the robots folder
                // itself under the web root.
                string subPath = ShopManager.getWebConfigValue("searchengines.outputdirectory", string.Empty);
                string webRoot = HttpRuntime.AppDomainAppPath;
                string exportPath = Path.Combine(webRoot, "robots\\"+ subPath);
                string configPath = Path.Combine(webRoot, "searchengines\\config");
                string customerName = null;
                // customerName stays null, so the interpolation yields "_currentStatus.xml"; the
                // same holds for the last status path.
                string statusNowPath = Path.Combine(exportPath, $"_currentStatus{customerName}.xml");
                SearchEnginesExportStatus statusNow=null;
                SearchEnginesExportStatus statusLast;

                string logCategory;
                var exportData = new SearchEngineSettings(configPath, exportPath);
                if (exportData.UserConfigExists())
                {
                    result.AddInfo("User config found");
                }
                // A MinValue time means no change time was found, so nothing is reported.
                DateTime configTime = exportData.getConfigLastModification(shopMan.BusinessCore, null, out logCategory);
                if (configTime > DateTime.MinValue)
                    result.AddInfo("Config was changed at {0:yyyy-MM-dd H:mm}, detail: {1}", configTime, logCategory);
                DateTime lastChangeDate;
                string lastChangeDetail;

                // lastChangeDate and lastChangeDetail are only read further on when isChange is
                // true.
                bool isChange = SearchEngineSettings.IsChangeXmlDataEx(shopMan.BusinessCore, out lastChangeDate, out lastChangeDetail);
                if (isChange)
                {
                    // A new export pending for over 6 hours is a warning. For example, a change at
                    // 08:00 checked at 15:00 warns, while the same change checked at 13:00 only
                    // informs.
                    if (lastChangeDate < DateTime.Now.AddHours(-6))
                    {
                        result.AddWarning("New export is required more than 6 hours: {0}, last change: {1:yyyy-MM-dd H:mm}", lastChangeDetail, lastChangeDate);
                    }
                    else
                        result.AddInfo("New export is required: {0}, last change: {1:yyyy-MM-dd H:mm}", lastChangeDetail, lastChangeDate);
                }
                if (File.Exists(statusNowPath))
                {
                    // statusNow stays null when the file is absent, and it is read only in the
                    // branch where a pending change is over 30 minutes old.
                    statusNow = new SearchEnginesExportStatus(statusNowPath, true);
                }

                string statusLastPath = Path.Combine(exportPath, $"_lastStatus{customerName}.xml");
                // With neither status file and a MinValue incremental start date, the export has
                // never run, so the check stops here with an error.
                if (!File.Exists(statusLastPath) && !File.Exists(statusNowPath))
                {
                    if (StartIncExport == DateTime.MinValue)
                    {
                        result.AddError("XML feeds export was not started, yet!");
                        return result;
                    }
                    result.AddWarning("status file was not found");
                }
                if (!File.Exists(statusLastPath)) 
                {
                    result.AddWarning("Last status file was not found");
                    // A missing last status file becomes FAILED only when the incremental export
                    // started more than a day ago and a change is pending; otherwise only the
                    // warning remains.
                    if (StartIncExport < DateTime.Now.AddDays(-1) & isChange)
                        result.Status = AppCheckStatus.FAILED;
                }
                else
                {
                    statusLast = new SearchEnginesExportStatus(statusLastPath, true);
                    // Only a finished, OK last run can reach the OK paths. An unfinished or failed
                    // run falls to the error branch, which reports the file's message.
                    if (statusLast.IsFinished && statusLast.Result == EnumFinishState.OK)
                    {
                        // No pending change, or one less than 30 minutes old, counts as up to
                        // date. Example: a change at 10:00 checked at 10:20 gives OK, but checked
                        // at 10:45 the current-run file decides.
                        if (!isChange || lastChangeDate.AddMinutes(30) > DateTime.Now)
                        {
                            result.Status = AppCheckStatus.OK;
                            // DifExport separates diff runs from full runs. Each message's
                            // duration is DateFinished minus DateStarted, formatted by
                            // FormatDuration.
                            if (statusLast.DifExport)
                                if (statusLast.DateFinished.Date == DateTime.Today)
                                    result.AddInfo("Last diff export succeeded today at {0:H:mm}, duration: {1}, last full export at {2:yyyy-MM-dd H:mm}", statusLast.DateFinished, 
                                        StaticFunctions.FormatDuration(statusLast.DateFinished - statusLast.DateStarted), StartFullExport);
                                else
                                    result.AddInfo("Last diff export succeeded at {0:yyyy-MM-dd H:mm}, duration: {1}, last full export at {2:yyyy-MM-dd H:mm}", 
                                        statusLast.DateFinished, StaticFunctions.FormatDuration(statusLast.DateFinished - statusLast.DateStarted), StartFullExport);
                            else
                                if (statusLast.DateFinished.Date == DateTime.Today)
                                result.AddInfo("Last full export succeeded today at {0:H:mm}, duration: {1}", statusLast.DateFinished, 
                                    StaticFunctions.FormatDuration(statusLast.DateFinished - statusLast.DateStarted));
                            else
                                result.AddInfo("Last full export succeeded at {0:yyyy-MM-dd H:mm}, duration: {1}", statusLast.DateFinished, 
                                    StaticFunctions.FormatDuration(statusLast.DateFinished - statusLast.DateStarted));
                        } else
                        {
                            // For a change pending over 30 minutes: a running export gives OK, a
                            // finished failed one gives FAILED, a finished good one is handled
                            // below, and no current status file gives a warning.
                            if (statusNow != null)
                            {
                                if (statusNow.IsFinished)
                                {
                                    if (statusNow.Result != EnumFinishState.OK)
                                    {
                                        result.Status = AppCheckStatus.FAILED;
                                    } else
                                    {
                                        // An export that finished 10 or more minutes ago leaves
                                        // the status as it was but still reports the finish time.
                                        if ((DateTime.Now - statusNow.DateFinished).TotalMinutes < 10)
                                            result.Status = AppCheckStatus.OK;
                                        result.AddInfo("Export is finished at {0:yyyy-MM-dd H:mm}", statusNow.DateFinished);
                                    }
                                } else
                                {
                                    result.Status = AppCheckStatus.OK;
                                    result.AddInfo("Export is in progress, now, started at {0:yyyy-MM-dd H:mm}", statusNow.DateStarted);
                                }
                            } else
                            {
                                result.AddWarning("Export is needed but there is not any in progress more then 30 mins");
                            }

                        }
                    }
                    else
                    {
                        // Uses the start time of the failed run, not its finish time.
                        if (statusLast.DifExport)
                            result.AddError("Last diff export at {0:yyyy-MM-dd H:mm} failed, message: {1}", statusLast.DateStarted, statusLast.GetMessage());
                        else
                            result.AddError("Last full export at {0:yyyy-MM-dd H:mm} failed, message: {1}", statusLast.DateStarted, statusLast.GetMessage());
                    }
                } 
            }
            catch (Exception e)
            {
                result.Status = AppCheckStatus.CHECK_FAILED;
                result.Messages.Add("CHECK FAILED: " + e.Message);
                shopMan.LogToDB($"CHECK {CheckName} FAILED: " + e.Message, e.ToString());
            }
            return result;
        }

        /// <summary>
        /// Runs synchronously on the calling thread and returns an already completed task.
        /// </summary>
        public Task<AppCheckResult> RunCheckAsync(ShopManager shopMan, AppCheckOptions options)
        {
            return Task.FromResult(RunCheck(shopMan, options));
        }
    }
}
