/*
 * Health check of order submission. It counts orders created in the last 24 hours and the last 7
 * days, reads recent SubmitOrder entries from the error log table through readErrorsLog, and turns
 * that combination into an error, warning or info on an AppCheckResult. Each kept log entry is
 * appended as a message shortened by trimError. Any exception marks the result CHECK_FAILED and is
 * logged to the database. RunCheckAsync only wraps the synchronous run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Quaretix.InShop.ShopManager.AppChecks
{
    class SubmitOrderChecker : IAppChecker
    {
        private class ErrorLogItem
        {
            public DateTime Time;
            public string Message;
        }

        public string CheckName => "Submit Order";

        public AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options)
        {
            AppCheckResult result = new AppCheckResult();
            if (options == null)
                options = new AppCheckOptions();
            bool includeDuration = options.IncludeDuration;
            // Start time for the optional DURATION message, so the measured time covers the three
            // queries and the message building.
            DateTime start = DateTime.Now;
            try
            {
                result.CheckName = CheckName;
                string cmd;
                // "Today" here is a rolling 24 hours by the SQL server clock, not the calendar
                // day.
                cmd = "select count(*) from [Order] as O where datCreatedOn >= DateAdd(hour, -24, GetDate())";
                int todaysCount = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(CommandType.Text, cmd));
                cmd = "select count(*) from [Order] as O where datCreatedOn >= DateAdd(day, -7, GetDate())";
                int weekCount = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(CommandType.Text, cmd));
                // Fetches the newest 50 SubmitOrder errors of the last 7 days. readErrorsLog keeps
                // at most five of them for display but counts today's errors among all rows it
                // reads.
                cmd = "Select TOP 50 datDateTime, strAction, strError from Log_Errors where strAction='SubmitOrder' and datDateTime >= DateAdd(day, -7, GetDate()) order by intIDRow desc";
                int errTodaysCount;
                var errList = readErrorsLog(shopMan, cmd, out errTodaysCount);
                if (errList.Count > 0 )
                {
                    // Errors today, or errors this week with no order in the last 24 hours, give
                    // an error. Older errors while orders still arrive give only a warning.
                    // Example: 3 errors this week, none today and 12 orders gives the warning.
                    if (errTodaysCount > 0 || todaysCount == 0)
                    {
                        if (errTodaysCount > 0)
                            result.AddError("There are {0} errors in log, today!", errTodaysCount);
                        else
                            result.AddError("There are {0} errors in log in last 7 days and no Order was created today!", errList.Count);

                    } else
                        result.AddWarning("There are {0} errors in log in last 7 days, but {1} Orders was created, today", errList.Count, todaysCount);
                    foreach (var item in errList)
                        result.Messages.Add($"ERROR IN LOG: {item.Time:yyyy-MM-dd H:mm} - {trimError(item.Message)}");
                } else
                {
                    // Without logged errors, any order in the week gives OK, while a week with no
                    // orders at all gives UNKNOWN.
                    if (weekCount > 0)
                    {
                        result.Status = AppCheckStatus.OK;
                        if (todaysCount > 0)
                            result.AddInfo("There is {0} Orders created today, no error in log within 7 days", todaysCount);
                        else
                            result.AddInfo("There is {0} Orders created within last 7 days, no error in log within 7 days", weekCount);
                    }
                    else
                    {
                        result.Status = AppCheckStatus.UNKNOWN;
                        result.AddInfo("There is not any Order created within last 7 days, but no error in log recorded");
                    }
                }
                if (includeDuration)
                {
                    TimeSpan duration = (DateTime.Now - start);
                    result.Messages.Add($"DURATION: full {Misc.General.StaticFunctions.FormatDuration(duration)}");
                }
            }
            catch (Exception e)
            {
                result.Status = AppCheckStatus.CHECK_FAILED;
                result.Messages.Add("CHECK FAILED: " + e.Message);
                shopMan.LogToDB($"CHECK {CheckName} FAILED: "+ e.Message, e.ToString());
            }
            return result;
        }

        /// <summary>
        /// Keeps the text before the first stack-trace marker ("  v ", or else "  at ") and then
        /// caps it at 350 characters. A marker at index 0, or no marker, leaves the whole text.
        /// Example: "Timeout  at X.Y()" becomes "Timeout".
        /// </summary>
        private static string trimError(string value)
        {
            string res = value;
            int i = res.IndexOf("  v ");
            if (i == -1)
                i = res.IndexOf("  at ");
            if (i > -0)
                res = res.Substring(0, i).Trim();
            if (res.Length > 350)
                res = res.Substring(0, 350);
            return res;
        }

        /// <summary>
        /// Rows arrive newest first. Messages containing "+EDeliveryPointNotSelected" are skipped
        /// entirely, so they are neither counted nor listed. The today count compares each row's
        /// date with the local calendar day, while the list stops growing at five items.
        /// </summary>
        private static List<ErrorLogItem> readErrorsLog(ShopManager shopMan, string cmd, out int todaysErrorCount)
        {
            List<ErrorLogItem> result = new List<ErrorLogItem>();
            todaysErrorCount = 0;
            using (SqlDataReader rd = shopMan.DBEngine.ExecuteReader(CommandType.Text, cmd))
            {
                while (rd.Read())
                {
                    // Column 0 is datDateTime and column 2 is strError in the query's select list;
                    // strAction in column 1 is not read.
                    DateTime dateTime = rd.GetDateTime(0);
                    string message = rd.GetString(2);
                    if (!message.Contains("+EDeliveryPointNotSelected"))
                    {
                        ErrorLogItem item = new ErrorLogItem() { Time = dateTime, Message = message };
                        if (dateTime.Date == DateTime.Today)
                            todaysErrorCount++;
                        if (result.Count < 5)
                            result.Add(item);
                    }
                }
            }
            return result;
        }

        public Task<AppCheckResult> RunCheckAsync(ShopManager shopMan, AppCheckOptions options)
        {
            // Runs synchronously on the calling thread and returns an already completed task.
            return Task.FromResult(RunCheck(shopMan, options));
        }
    }
}
