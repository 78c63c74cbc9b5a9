/*
 * Checks that enabled scheduled tasks have run and succeeded over the last week. RunCheck loads
 * the enabled tasks, then the task runs from the last 24 hours and from the last 7 days. When week
 * runs exist, it narrows them by result, groups the remaining non-DONE runs per task into
 * FailedTask entries, and reports each task as a warning or an error depending on whether its
 * latest run in the week succeeded. The two helper queries read dbo.SCHED_ScheduledTaskRun
 * directly to find that latest run and the last success. Any exception sets CHECK_FAILED and is
 * written to the database log.
 */
namespace Quaretix.InShop.ShopManager.AppChecks
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Quaretix.InShop.Misc.General;
    using Quaretix.InShop.DataExchange;
    using Quaretix.InShop.BusinessLayer;
    using Quaretix.InShop.BusinessLayer.DynSql;
    using System.Data.SqlClient;
    using Quaretix.InShop.DatabaseLayer;
    using System.Data;

    class ScheduledTasksChecker : IAppChecker
    {
        /// <summary>
        /// Caps how many failed runs are listed for each task.
        /// </summary>
        private const int MAX_LAST_ERRORS = 3;

        public string CheckName => "Scheduled Tasks";

        /// <summary>
        /// Checks runs of active scheduled tasks in the last week.
        /// </summary>
        public AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options)
        {
            AppCheckResult checkResult = new AppCheckResult();
            checkResult.CheckName = CheckName;
            if (options == null) options = new AppCheckOptions();

            bool includeDuration = options.IncludeDuration;

            // The status starts as UNKNOWN; several paths below only add messages and do not set
            // it directly.
            checkResult.Status = AppCheckStatus.UNKNOWN;
            DateTime allStart = DateTime.Now;
            try
            {
                ScheduledTaskCollection tasks = new ScheduledTaskCollection(shopMan.BusinessCore, "ActiveTasks");
                tasks.setBoolFilterCondition("IsEnabled", true);
                int tasksCountAll = tasks.Count;
                // With no enabled tasks there is nothing to check, so only a warning is added.
                if (tasks.Count == 0)
                {
                    checkResult.AddWarning("There is not any active scheduled task");
                }
                else
                {
                    ScheduledTaskRunCollection runsToday = new ScheduledTaskRunCollection(shopMan.BusinessCore, "TaskRuns");
                    // A rolling 24-hour window, not the calendar day; the "today" message below
                    // refers to this count.
                    runsToday.setFilterCondition("TaskRunStart", DateTime.Now.AddHours(-24), EnumCompareOperator.GreaterThan);
                    runsToday.setOrdering("TaskRunStart", true);
                    int runsToday_all = runsToday.Count;

                    ScheduledTaskRunCollection runsWeek = new ScheduledTaskRunCollection(shopMan.BusinessCore, "TaskRuns");
                    runsWeek.setFilterCondition("TaskRunStart", DateTime.Now.AddDays(-7), EnumCompareOperator.GreaterThan);
                    runsWeek.setOrdering("TaskRunStart", true);
                    // The unfiltered week total is captured here, before the result filter narrows
                    // runsWeek, so the success messages can still report all runs.
                    int runsWeek_all = runsWeek.Count;
                    if (runsWeek.Count > 0)
                    {
                        // now check for failed runs
                        runsWeek.setFilterCondition("TaskRunResult", (int)TaskRunResultEnum.TASK_RESULT_FAILED, EnumCompareOperator.GreaterThan);
                        // any item - there is failed run
                        bool anyFailed = runsWeek.Count > 0;
                        // The result condition was added to the same collection, so the Count
                        // above and the indexer below see only week runs that also match it.
                        if (anyFailed)
                        {
                            // get failed items
                            Dictionary<int, FailedTask> failedRuns = new Dictionary<int, FailedTask>();

                            for (int i = 0; i < runsWeek.Count; i++)
                            {
                                ScheduledTaskRun run = runsWeek[i];
                                // Runs with result DONE are skipped; each remaining run counts as
                                // a failure of its task.
                                if (run.TaskResult != TaskRunResultEnum.TASK_RESULT_DONE)
                                {
                                    FailedTask failed;
                                    // The first failing run of a task creates its entry and
                                    // triggers the two database lookups, so they run once per
                                    // distinct task.
                                    if (!failedRuns.TryGetValue(run.IDScheduledTask, out failed))
                                    {
                                        failed = new FailedTask() { IDScheduledTask = run.IDScheduledTask, TaskName = run.ScheduledTask.Name, FailedRunsCount = 0 };
                                        failed.LastRunSucceeded = getLastTaskRunSucceeded(shopMan.DBEngine, failed.IDScheduledTask);
                                        failed.LastSuccessRun = getLastSuccessRun(shopMan.DBEngine, failed.IDScheduledTask);
                                        failedRuns.Add(failed.IDScheduledTask, failed);
                                    }
                                    failed.FailedRunsCount++;
                                    // Keeps the first three failed runs in the collection's order;
                                    // later ones only raise FailedRunsCount.
                                    if (failed.LastFailedRuns.Count < MAX_LAST_ERRORS)
                                        failed.LastFailedRuns.Add(new FailedTaskRun() { startAt = run.Run, Error = run.LastErrorDesc });
                                    // Scanning stops once 15 distinct tasks are collected, so run
                                    // counts for those tasks can be lower than the real totals.
                                    // With more than 15 enabled tasks, the FAILED status below
                                    // cannot be reached.
                                    if (failedRuns.Count >= 15)
                                        break; // too much
                                }
                            }

                            // No entries means every run matching the result filter had result
                            // DONE. Otherwise FAILED is set only when the number of distinct
                            // failing tasks equals the enabled task count; 2 failing tasks out of
                            // 5 enabled give WITHPROBLEMS.
                            if (failedRuns.Count > 0)
                            {
                                // some task were not executed at all, or they failed
                                if (failedRuns.Count == tasksCountAll)
                                    checkResult.Status = AppCheckStatus.FAILED;
                                else
                                    checkResult.Status = AppCheckStatus.WITHPROBLEMS;

                                foreach (var failed in failedRuns.Values)
                                {
                                    // A task whose latest run in the week succeeded is only a
                                    // warning, with its kept failures listed under it.
                                    if (failed.LastRunSucceeded)
                                    {
                                        checkResult.AddWarning("TASK '{0}' Failed {1}x, but last run at {2:yyyy-MM-dd H:mm} SUCCEEDED", failed.TaskName, failed.FailedRunsCount, failed.LastSuccessRun);
                                        // show failed runs
                                        foreach (var failedRun in failed.LastFailedRuns)
                                        {
                                            checkResult.AddWarning("— {0:yyyy-MM-dd H:mm}: {1}", failedRun.startAt, trimError(failedRun.Error));
                                        }
                                    }
                                    else
                                    {
                                        // DateTime.MinValue is what getLastSuccessRun returns when
                                        // its query fails or yields a null value, so it selects
                                        // the "never succeeded" message.
                                        if (failed.LastSuccessRun > DateTime.MinValue)
                                            checkResult.AddError("TASK '{0}' FAILED {1}x. Last success was at {2:yyyy-MM-dd H:mm}", failed.TaskName, failed.FailedRunsCount, failed.LastSuccessRun);
                                        else
                                            checkResult.AddError("TASK '{0}' FAILED {1}x. Never succeeded in last week", failed.TaskName, failed.FailedRunsCount, failed.LastSuccessRun);
                                        // show failed runs
                                        foreach (var failedRun in failed.LastFailedRuns)
                                        {
                                            checkResult.AddError("— {0:yyyy-MM-dd H:mm}: {1}", failedRun.startAt, trimError(failedRun.Error));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                checkResult.AddWarning("some tasks were cancelled");
                            }
                        }
                        else
                        {
                            // There are no failing runs in the week. A missing run in the last 24
                            // hours still gives a warning; otherwise the status is OK.
                            if (runsToday_all == 0)
                            {
                                checkResult.AddWarning("No tasks were executed today");
                                checkResult.AddInfo("All {0} task runs succeeded this week", runsWeek_all);
                            }
                            else
                            {
                                checkResult.Status = AppCheckStatus.OK;
                                checkResult.AddInfo("All {0} task runs succeeded in this week", runsWeek_all);
                            }
                        }
                    }
                    else
                    {
                        // Enabled tasks exist, but none ran in the last 7 days.
                        checkResult.AddError("No task was executed in last week");
                    }
                }

                if (includeDuration)
                {
                    var fullDuration = DateTime.Now - allStart;
                    checkResult.Messages.Add($"DURATION: full {StaticFunctions.FormatDuration(fullDuration)}");
                }
            }
            catch (Exception exc)
            {
                checkResult.Status = AppCheckStatus.CHECK_FAILED;
                checkResult.Messages.Add("CHECK FAILED: " + exc.Message);
                shopMan.LogToDB($"CHECK {CheckName} FAILED: " + exc.Message, exc.ToString());
            }
            return checkResult;
        }

        /// <summary>
        /// Returns whether the newest run of the task in the last 7 days has intTaskResult 1. A
        /// null scalar converts to false, and any exception also returns false, so a failed lookup
        /// looks like an unsuccessful last run.
        /// </summary>
        bool getLastTaskRunSucceeded(DBEngine dbEngine, int IDScheduledTask)
        {
            const string cmdText = @"Select top 1 case when intTaskResult=1 then 1 else 0 end as bitSucceeded from dbo.SCHED_ScheduledTaskRun where datRun > @StartTime and intIDScheduledTask=@IDSchedTask order by intIDScheduledTaskRun desc";
            try
            {
                bool result = Convert.ToBoolean(dbEngine.ExecuteScalar(CommandType.Text, cmdText,
                    new SqlParameter("@IDSchedTask", IDScheduledTask),
                    new SqlParameter("@StartTime", DateTime.Now.AddDays(-7))));
                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the start of the newest successful run in the last 7 days; a null scalar
        /// converts to DateTime.MinValue, and exceptions return it too.
        /// </summary>
        DateTime getLastSuccessRun(DBEngine dbEngine, int IDScheduledTask)
        {
            try
            {
                const string cmdText = @"Select top 1 datRun from dbo.SCHED_ScheduledTaskRun where datRun > @StartTime and intIDScheduledTask=@IDSchedTask and intTaskResult=1 order by intIDScheduledTaskRun desc";
                DateTime result = Convert.ToDateTime(dbEngine.ExecuteScalar(CommandType.Text, cmdText,
                    new SqlParameter("@IDSchedTask", IDScheduledTask),
                    new SqlParameter("@StartTime", DateTime.Now.AddDays(-7))));
                return result;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Same trimming as ErrorLogChecker.trimError, except the text is capped at 350 characters.
        /// </summary>
        static string trimError(string value)
        {
            string error = value;
            // cut callstack
            int iPos = error.IndexOf("  v ");
            if (iPos == -1) iPos = error.IndexOf("  at ");
            if (iPos > 0) error = error.Substring(0, iPos).Trim();
            if (error.Length > 350) error = error.Substring(0, 350);
            return error;
        }

        /// <summary>
        /// Aggregates one task's failures for reporting: the total count, up to MAX_LAST_ERRORS
        /// sample runs, and the results of the two history lookups.
        /// </summary>
        private class FailedTask
        {
            public int IDScheduledTask { get; set; }
            public string TaskName { get; set; }
            public bool LastRunSucceeded { get; set; }
            public DateTime LastSuccessRun { get; set; }
            public int FailedRunsCount { get; set; }

            public List<FailedTaskRun> LastFailedRuns { get; } = new List<FailedTaskRun>();
        }

        private class FailedTaskRun
        {
            public DateTime startAt { get; set; }
            public string Error { get; set; }
        }

        public System.Threading.Tasks.Task<AppCheckResult> RunCheckAsync(ShopManager shopMan, AppCheckOptions options)
        {
            // Runs synchronously and returns an already completed task.
            return System.Threading.Tasks.Task.FromResult(RunCheck(shopMan, options));
        }
    }
}
