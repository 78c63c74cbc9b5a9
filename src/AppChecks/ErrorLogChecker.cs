/*
 * Reads recent entries from the Log_Errors table and turns them into an application check result.
 * RunCheck loads up to 200 entries of severity 1 or more from the last three days through
 * ErrorLogItem.readErrorLog. It grades the result by how many entries have severity 3 or more and
 * whether the newest entry is from today, then lists at most five of the newest entries. When no
 * severe entries exist, it calls ErrorLogItem.getLastErrorLog to report when the log last recorded
 * anything. Any exception sets CHECK_FAILED and is also written to the database log.
 */
namespace Quaretix.InShop.ShopManager.AppChecks
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Data.SqlClient;
    using System.Data;
    using Quaretix.InShop.DataExchange;
    using Quaretix.InShop.Misc.General;
    using Quaretix.InShop.DatabaseLayer;
    
    /// <summary>
    /// Checks the error log for recent errors
    /// </summary>
    class ErrorLogChecker : IAppChecker
    {
       
        public string CheckName => "Error log";

        #region IAppChecker Members

        public AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options)
        {
            AppCheckResult checkResult = new AppCheckResult();
            checkResult.CheckName = CheckName;
            if (options == null) options = new AppCheckOptions();

            bool includeDuration = options.IncludeDuration;
            DateTime allStart = DateTime.Now;

            try
            {
                // Rows come back newest first (ordered by intIDRow descending), so index 0 and
                // Take(5) below refer to the most recent entries.
                List<ErrorLogItem> logItems = ErrorLogItem.readErrorLog(shopMan.DBEngine, 3, 1);
                var logItemsCount = logItems.Count;
                // Only severity 3 and above counts toward the error or warning status; severity 1
                // and 2 entries stay in logItems and are still listed below.
                var logItemsCountWarn = logItems.Count(item => item.Severity >= 3);
                var lastLogItems = logItems;
                // if more than 5, show only 5
                if (logItemsCount > 5) lastLogItems = logItems.Take(5).ToList();
                // if more than 5 with severity >= 3, show error
                if (logItemsCountWarn > 5)
                {
                    checkResult.AddError("There are {0} errors in log in last 3 days.", logItemsCountWarn);
                }
                else if (logItemsCountWarn > 0)
                {
                    // logItems cannot be empty here because at least one severe entry exists. Its
                    // first item is the newest entry of any severity, so a severity 1 entry logged
                    // today also makes this an error.
                    if (logItems[0].Time.Date == DateTime.Today)
                    {
                        checkResult.AddError("There are {0} errors in log in last 3 days.", logItemsCountWarn);
                    }
                    else
                    {
                        checkResult.AddWarning("There are {0} errors in log in last 3 days.", logItemsCountWarn);
                    }
                }
                else
                {
                    checkResult.Status = AppCheckStatus.OK;
                    // This lookup ignores severity and date, so it reports the newest row in the
                    // whole table; Severity stays 0 on the returned item.
                    ErrorLogItem lastLog = ErrorLogItem.getLastErrorLog(shopMan.DBEngine);
                    if (lastLog == null)
                        checkResult.AddInfo("Error log is empty");
                    else if (lastLog.Time > DateTime.Now.AddDays(-30))
                    {
                        string error = trimError(lastLog.Error);
                        TimeSpan duration = DateTime.Now - lastLog.Time;
                        // Placeholder {3} is the age in whole days: an entry 9.6 days old prints
                        // as 10.
                        checkResult.AddInfo("No errors in log in last {3:f0} days, last at {0:yyyy-MM-dd H:mm} - {1}: {2}", lastLog.Time, lastLog.Action, error, duration.TotalDays);
                    }
                    else
                        checkResult.Messages.Add("INFO: No errors in log in last month");
                }

                // Runs in every branch, so up to five of the newest entries are listed even after
                // Status was set to OK above.
                foreach (ErrorLogItem errItem in lastLogItems)
                {
                    string error = trimError(errItem.Error);

                    // Only an entry that is both from today and of severity 3 or more is listed as
                    // an error; all others, including severe ones from earlier days, are warnings.
                    if (errItem.Time.Date == DateTime.Today && errItem.Severity > 2)
                        checkResult.AddError("{0:yyyy-MM-dd HH:mm} – {1}: {2}", errItem.Time, errItem.Action, error);
                    else
                        checkResult.AddWarning("{0:yyyy-MM-dd HH:mm} – {1}: {2}", errItem.Time, errItem.Action, error);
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
                // The full exception text goes to the database log as detail, while the result
                // keeps only the short message.
                shopMan.LogToDB($"CHECK {CheckName} FAILED: " + exc.Message, exc.ToString());
            }
            return checkResult;
        }

        /// <summary>
        /// Shortens an error text for display by cutting at the first "  v " or, failing that, "
        /// at " (two leading spaces), then capping it at 250 characters. For "Timeout  at X.Y()" it
        /// returns "Timeout". A marker at position 0 leaves the text uncut.
        /// </summary>
        static string trimError(string value)
        {
            string error = value;
            // cut callstack
            int iPos = error.IndexOf("  v ");
            if (iPos == -1) iPos = error.IndexOf("  at ");
            if (iPos > 0) error = error.Substring(0, iPos).Trim();
            if (error.Length > 250) error = error.Substring(0, 250);
            return error;
        }

        #endregion

        public System.Threading.Tasks.Task<AppCheckResult> RunCheckAsync(ShopManager shopMan, AppCheckOptions options)
        {
            // Runs the check synchronously on the caller's thread and wraps the result in an
            // already completed task.
            return System.Threading.Tasks.Task.FromResult(RunCheck(shopMan, options));
        }
    }

    class ErrorLogItem
    {
        public DateTime Time;
        public int IDModule;
        public string Action;
        public string Error;
        public int Severity;

        /// <summary>
        /// The days value is negated inside DateAdd, so days 3 means entries newer than three days
        /// before the server's current time. At most 200 rows are read, and columns are read by
        /// ordinal in the SELECT order.
        /// </summary>
        public static List<ErrorLogItem> readErrorLog(DBEngine dbEngine, int days, int minSeverity)
        {
            List<ErrorLogItem> result = new List<ErrorLogItem>();
            const string cmdText = @"SELECT TOP 200 datDateTime, intIDModule, strAction, strError, intSeverity from Log_Errors WHERE datDateTime > DateAdd(day, -@days, GetDate()) and intSeverity >= @minSeverity order by intIDRow desc";
            using (SqlDataReader reader = dbEngine.ExecuteReader(CommandType.Text, cmdText,
                new SqlParameter("@days", days),
                new SqlParameter("@minSeverity", minSeverity)))
            {
                while (reader.Read())
                {
                    DateTime time = reader.GetDateTime(0);
                    int IDModule = reader.GetInt32(1);
                    string action = reader.GetString(2);
                    string error = reader.GetString(3);
                    int severity = reader.GetInt32(4);

                    ErrorLogItem item = new ErrorLogItem() { Time = time, IDModule = IDModule, Action = action, Error = error, Severity = severity };
                    result.Add(item);
                }
            }
            return result;
        }

        public static ErrorLogItem getLastErrorLog(DBEngine dbEngine)
        {
            const string cmdText = @"SELECT TOP 1 datDateTime, intIDModule, strAction, strError from Log_Errors order by intIDRow desc";
            using (SqlDataReader reader = dbEngine.ExecuteReader(CommandType.Text, cmdText))
            {
                if (reader.Read())
                {
                    DateTime time = reader.GetDateTime(0);
                    int IDModule = reader.GetInt32(1);
                    string action = reader.GetString(2);
                    string error = reader.GetString(3);

                    ErrorLogItem item = new ErrorLogItem() { Time = time, IDModule = IDModule, Action = action, Error = error };
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the newest entry for the module resolved from ModuleName within the last daysCount
        /// days; a null or empty action matches any action.
        /// </summary>
        public static ErrorLogItem getLastErrorLog(ShopManager shopMan, string ModuleName, string action, int daysCount)
        {
            const string cmdText = @"SELECT TOP 1 datDateTime, intIDModule, strAction, strError 
from Log_Errors 
WHERE intIDModule = @IDModule and (IsNull(@action, '') = '' or strAction = @action)
    and datDateTime > DateAdd(day, -@daysCount, GetDate())
order by intIDRow desc";
            int IDModule = shopMan.GetIDModule(ModuleName);
            // A null action is sent as DBNull.Value, because a parameter whose Value is null is
            // not passed to the server at all.
            using (SqlDataReader reader = shopMan.DBEngine.ExecuteReader(CommandType.Text, cmdText,
                new SqlParameter("@IDModule", IDModule),
                new SqlParameter("@action", (object)action ?? DBNull.Value),
                new SqlParameter("@daysCount", daysCount)))
            {
                if (reader.Read())
                {
                    DateTime time = reader.GetDateTime(0);
                    IDModule = reader.GetInt32(1);
                    string eAction = reader.GetString(2);
                    string error = reader.GetString(3);

                    ErrorLogItem item = new ErrorLogItem() { Time = time, IDModule = IDModule, Action = eAction, Error = error };
                    return item;
                }
            }
            return null;
        }
    }
}
