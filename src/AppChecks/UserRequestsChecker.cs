/*
 * Checks the customer requests module. It collects counts from Log_Errors, UserRequest,
 * UserRequestReaction and the scheduled task tables, then converts them into error, warning and
 * info messages. RunCheck first resolves the module id and returns at once if the module is not
 * registered. Every query runs before any message is produced, so the message order follows the
 * reporting section, not the query order. Each of the three scheduled tasks is looked up by its
 * identifier and, when found, has its run and failure counts loaded through shared SQL templates.
 * Exceptions make the result CHECK_FAILED and are logged through the ShopManager.
 */
#region using

using System;
using System.Data.SqlClient;
using Quaretix.InShop.Misc.General;

#endregion

namespace Quaretix.InShop.ShopManager.AppChecks
{
	internal class UserRequestsChecker : IAppChecker
	{
		#region IAppChecker

		public string CheckName
		{
			get { return "User requests"; }
		}

		public AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options)
		{
			AppCheckResult result = new AppCheckResult();
			if(options == null)
				options = new AppCheckOptions();
			bool includeDuration = options.IncludeDuration;
			DateTime startTime = DateTime.Now;
			
			try
			{
				result.CheckName = CheckName;

				// A result of zero or less ends the check with one error, no queries and no
				// duration line.
				int idModule = shopMan.GetIDModule("CustomerRequests");
				if(idModule <= 0)
				{
					result.AddError("Module CustomerRequests is not registered");
					return result;
				}

				// Errors logged by this module in 7 days, measured on the server clock by GetDate.
				string sql = "Select count(*) from Log_Errors where datDateTime > DateAdd(day, -7, GetDate()) and intIDModule = @IDModule";
				int errorsWeek = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@IDModule", idModule)));

				sql = "Select count(*) from Log_Errors where datDateTime > @StartTime and intIDModule = @IDModule";
				// The same count for 24 hours, but the window start comes from the application
				// clock through @StartTime. In practice errors24 is part of errorsWeek.
				int errors24 = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@IDModule", idModule), new SqlParameter("@StartTime", DateTime.Now.AddHours(-24))));

				sql = "Select count(*) from dbo.UserRequest where datCreatedOn > DateAdd(day, -7, GetDate())";
				int allRequests = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql));

				// Counts open requests whose datFinalTerm lies in the past. The join to ISObject
				// also drops requests that have no matching object row.
				sql = "Select count(*) from  dbo.UserRequest INNER JOIN ISObject ON UserRequest.intIDISObject = ISObject.intIDISObject where bitIsClosed=0 and datFinalTerm < GetDate() ";
				int afterFinalTerm = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql));

				// Requests from the last 7 days with no admin send date. The next query does the
				// same for the customer side.
				sql = "Select count(*) from dbo.UserRequest where datCreatedOn > DateAdd(day, -7, GetDate()) and (datLastSentToAdminOn is null )";
				int unsentToAdmin = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql));

				sql = "Select count(*) from dbo.UserRequest where datCreatedOn > DateAdd(day, -7, GetDate()) and (datLastSentToUserOn is null)";
				int unsentToUser = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql));

				// These two 24-hour variants repeat the previous pair with an application-side
				// window start, so each is normally no larger than its weekly value.
				sql = "Select count(*) from dbo.UserRequest where datCreatedOn > @StartTime and (datLastSentToAdminOn is null )";
				int unsentToAdmin24 = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@StartTime", DateTime.Now.AddHours(-24))));

				sql = "Select count(*) from dbo.UserRequest where datCreatedOn > @StartTime and (datLastSentToUserOn is null)";
				int unsentToUser24 = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@StartTime", DateTime.Now.AddHours(-24))));

				sql = "Select count(*) from dbo.UserRequest where bitIsClosed=1 and datClosedOn > DateAdd(day, -7, GetDate()) ";
				// closedWeek counts requests closed in 7 days. The following query keeps only
				// those whose last customer send is later than the close date.
				int closedWeek = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@StartTime", DateTime.Now.AddHours(-24))));

				sql = "Select count(*) from dbo.UserRequest where bitIsClosed=1 and datClosedOn > DateAdd(day, -7, GetDate()) and (datLastSentToUserOn > datClosedOn)";
				int closedSentToUser = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@StartTime", DateTime.Now.AddHours(-24))));

				sql = "Select count(*) from dbo.UserRequestReaction where datCreatedOn > DateAdd(day, -7, GetDate()) ";
				// Reactions created in 7 days, followed by those sent to the customer after they
				// were created.
				int reactions = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql));

				sql = "Select count(*) from dbo.UserRequestReaction where datCreatedOn > DateAdd(day, -7, GetDate()) and (datLastSentToUserOn > datCreatedOn)";
				int reactionsSent = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql));

				// One template resolves a scheduled task id from its task identifier, and it is
				// run once for each of the three tasks below.
				sql = "Select SchedTask.intIDScheduledTask from dbo.SCHED_TaskBase as TaskBase INNER JOIN dbo.SCHED_ScheduledTask as SchedTask ON TaskBase.intIDTaskBase = SchedTask.intIDTaskBase where TaskBase.strTaskIdent = @TaskIdent";
				// The fallback -1 is what the <= 0 tests below treat as "Missing planned task".
				int idSchedTask_Autoclose = StaticFunctions.ConvertToInt(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@TaskIdent", "AutoclosePreparedRequests")), -1);
				int idSchedTask_CheckPostponed = StaticFunctions.ConvertToInt(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@TaskIdent", "CheckPostponedRequests")), -1);
				int idSchedTask_SendWarnings = StaticFunctions.ConvertToInt(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@TaskIdent", "SendUserRequestsWarnings")), -1);

				// Each task's counters start at zero or false, so a missing task, or a week
				// without failures, leaves them neutral in the reporting section.
				int autocloseRunCount = 0;
				int autocloseRunWeek_Failed = 0;
				int autocloseFailed = 0;
				bool autocloseLastFailed = false;

				int ccRunCount = 0;
				int ccRunWeek_Failed = 0;
				int ccFailed = 0;
				bool ccLastFailed = false;

				int sendwarnRunCount = 0;
				int sendwarnRunWeek_Failed = 0;
				int sendwarnFailed = 0;
				bool sendwarnLastFailed = false;

				// These are shared templates: runs since @StartTime, failed runs (results 2, 3 and
				// 4) since @StartTime, whether the newest run since @StartTime other than result 5
				// failed, and failed runs in 7 days by server clock.
				string sqlRunCount = "Select count(*) from dbo.SCHED_ScheduledTaskRun where datRun > @StartTime and intIDScheduledTask=@IDSchedTask";
				string sqlFailed = "Select count(*) from dbo.SCHED_ScheduledTaskRun where datRun > @StartTime and intIDScheduledTask=@IDSchedTask and intTaskResult in (2,3,4)";
				// With no qualifying row the scalar is null, and Convert.ToBoolean turns that into
				// false, so "no recent run" is read as "last did not fail".
				string sqlLastFailed = "Select top 1 case when intTaskResult IN (2, 3, 4) then 1 else 0 end as bitFailed from dbo.SCHED_ScheduledTaskRun where datRun > @StartTime and intIDScheduledTask=@IDSchedTask and intTaskResult != 5 order by intIDScheduledTaskRun desc";
				string sqlFailedWeek = "Select count(*) from dbo.SCHED_ScheduledTaskRun where datRun > DateAdd(day, -7, GetDate()) and intIDScheduledTask=@IDSchedTask and intTaskResult in (2,3,4)";
				
				if(idSchedTask_Autoclose <= 0)
					result.AddError("Missing planned task AutoclosePreparedRequests");
				else
				{
					sql = sqlRunCount;
					autocloseRunCount = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@IDSchedTask", idSchedTask_Autoclose), new SqlParameter("@StartTime", DateTime.Today.AddHours(-24))));
					sql = sqlFailedWeek;
					autocloseRunWeek_Failed = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@IDSchedTask", idSchedTask_Autoclose)));
					// The 24-hour failure count and the last-failed flag are fetched only when the
					// week had failures; otherwise they stay 0 and false.
					if(autocloseRunWeek_Failed > 0)
					{
						sql = sqlFailed;
						autocloseFailed = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@IDSchedTask", idSchedTask_Autoclose), new SqlParameter("@StartTime", DateTime.Now.AddHours(-24))));
						// The last-failed lookup reaches back 7 days, the same span as the weekly
						// failure count.
						autocloseLastFailed = Convert.ToBoolean(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sqlLastFailed, new SqlParameter("@IDSchedTask", idSchedTask_Autoclose), new SqlParameter("@StartTime", DateTime.Now.AddDays(-7))));
					}
				}

				if(idSchedTask_CheckPostponed <= 0)
					result.AddError("Missing planned task CheckPostponedRequests");
				else
				{
					sql = sqlRunCount;
					ccRunCount = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@IDSchedTask", idSchedTask_CheckPostponed), new SqlParameter("@StartTime", DateTime.Now.AddHours(-24))));
					sql = sqlFailedWeek;
					ccRunWeek_Failed = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@IDSchedTask", idSchedTask_CheckPostponed)));
					// Same run, weekly-failure and conditional follow-up sequence as for
					// AutoclosePreparedRequests.
					if(ccRunWeek_Failed > 0)
					{
						sql = sqlFailed;
						ccFailed = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@IDSchedTask", idSchedTask_CheckPostponed), new SqlParameter("@StartTime", DateTime.Now.AddHours(-24))));
						ccLastFailed = Convert.ToBoolean(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sqlLastFailed, new SqlParameter("@IDSchedTask", idSchedTask_CheckPostponed), new SqlParameter("@StartTime", DateTime.Now.AddDays(-7))));
					}
				}
					
				if(idSchedTask_SendWarnings <= 0)
					result.AddError("Missing planned task SendUserRequestsWarnings");
				else
				{
					sql = sqlRunCount;
					sendwarnRunCount = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@IDSchedTask", idSchedTask_SendWarnings), new SqlParameter("@StartTime", DateTime.Now.AddHours(-24))));
					sql = sqlFailedWeek;
					sendwarnRunWeek_Failed = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@IDSchedTask", idSchedTask_SendWarnings)));
					// Same sequence again for SendUserRequestsWarnings.
					if(sendwarnRunWeek_Failed > 0)
					{
						sql = sqlFailed;
						sendwarnFailed = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql, new SqlParameter("@IDSchedTask", idSchedTask_SendWarnings), new SqlParameter("@StartTime", DateTime.Now.AddHours(-24))));
						sendwarnLastFailed = Convert.ToBoolean(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sqlLastFailed, new SqlParameter("@IDSchedTask", idSchedTask_SendWarnings), new SqlParameter("@StartTime", DateTime.Now.AddDays(-7))));
					}
				}

				// The 24-hour figure takes priority. For example, errors24 = 0 with errorsWeek = 3
				// reports "3 errors in last week", while errors24 = 2 reports only the 24-hour
				// line.
				if(errors24 > 0)
					result.AddError("{0} errors in last 24 hours", errors24);
				else if(errorsWeek > 0)
				{
					result.AddError("{0} errors in last week", errorsWeek);
				}

				// Unsent requests follow the same priority, so the weekly count is reported only
				// when the last 24 hours show none.
				if(unsentToAdmin24 > 0)
				{
					result.AddError("{0} new requests was not sent to admin in last 24 hours", unsentToAdmin24);
				}
				else if(unsentToAdmin > 0)
					result.AddError("{0} new requests was not sent to admin in last week", unsentToAdmin);

				if(unsentToUser24 > 0)
				{
					result.AddError("{0} new requests was not sent to customer in last 24 hours", unsentToUser24);
				}
				else if(unsentToUser > 0)
					result.AddError("{0} new requests was not sent to customer in last week", unsentToUser);

				// Status is set to OK here only when every request from the week was sent both to
				// admin and to customer. Messages added after this point are still appended.
				if(unsentToAdmin + unsentToUser == 0)
				{
					if(allRequests > 0)
					{
						result.AddInfo("{0} new requests this week, all sent to admin and customer", allRequests);
					}
					else
						result.AddInfo("No new requests this week");
					result.Status = AppCheckStatus.OK;
				}

				// For example, 5 closed with 3 sent gives the error "5 ... only 3", and 5 with 5
				// gives the info line. No closures add nothing.
				if(closedWeek > 0 && closedSentToUser < closedWeek)
					result.AddError("{0} requests was closed this week but only {1} was sent to customer", closedWeek, closedSentToUser);
				else if(closedWeek > 0)
					result.AddInfo("{0} requests was closed this week and all sent to customer", closedWeek);

				if(afterFinalTerm > 0)
				{
					result.AddWarning("{0} unclosed requests after final term", afterFinalTerm);
				}

				// Reactions get the same comparison, and nothing is reported when there were none
				// this week.
				if(reactions > 0)
				{
					if(reactionsSent < reactions)
					{
						result.AddError("{0} reactions was added this week but only {1} was sent to customer", reactions, reactionsSent);
					}
					else
						result.AddInfo("{0} reactions was added this week, all sent to customer", reactions);
				}

				// Each task is reported in priority order: no run in the window, then 24-hour
				// failures, then weekly failures. Severity depends on the last-failed flag. For
				// example, ccRunCount 4, ccFailed 0, ccRunWeek_Failed 2 and ccLastFailed false
				// give the warning "failed 2 times this week, last succeeded".
				if(ccRunCount == 0)
					result.AddWarning("Planned task CheckPostponedRequests was not run today");
				else if(ccFailed > 0)
				{
					if(ccLastFailed)
						result.AddError("Planned task CheckPostponedRequests failed {0} times in last 24 hours.", ccFailed);
					else
						result.AddWarning("Planned task CheckPostponedRequests failed {0} times in last 24 hours, last succeeded.", ccFailed);
				}
				else if(ccRunWeek_Failed > 0)
				{
					if(ccLastFailed)
						result.AddError("Planned task CheckPostponedRequests failed {0} times this week.", ccRunWeek_Failed);
					else
						result.AddWarning("Planned task CheckPostponedRequests failed {0} times this week, last succeeded.", ccRunWeek_Failed);
				}

				// AutoclosePreparedRequests is reported with the same priority; its run count
				// comes from a window starting at midnight at the start of yesterday.
				if(autocloseRunCount == 0)
					result.AddWarning("Planned task AutoclosePreparedRequests was not run in last 24 hours");
				else if(autocloseFailed > 0)
				{
					if(autocloseLastFailed)
						result.AddError("Planned task AutoclosePreparedRequests failed {0} times in last 24 hours", autocloseFailed);
					else
						result.AddWarning("Planned task AutoclosePreparedRequests failed {0} times in last 24 hours, last succeeded", autocloseFailed);
				}
				else if(autocloseRunWeek_Failed > 0)
				{
					if(autocloseLastFailed)
						result.AddError("Planned task AutoclosePreparedRequests failed {0} times this week", autocloseRunWeek_Failed);
					else
						result.AddWarning("Planned task AutoclosePreparedRequests failed {0} times this week, last succeeded", autocloseRunWeek_Failed);
				}

				// SendUserRequestsWarnings is reported with the same priority as the other two
				// tasks.
				if(sendwarnRunCount == 0)
					result.AddWarning("Planned task SendUserRequestsWarnings was not run in last 24 hours");
				else if(sendwarnFailed > 0)
				{
					if(sendwarnLastFailed)
						result.AddError("Planned task SendUserRequestsWarnings failed {0} times in last 24 hours", sendwarnFailed);
					else
						result.AddWarning("Planned task SendUserRequestsWarnings failed {0} times in last 24 hours, last succeeded", sendwarnFailed);
				}
				else if(sendwarnRunWeek_Failed > 0)
				{
					if(sendwarnLastFailed)
						result.AddError("Planned task SendUserRequestsWarnings failed {0} times this week", sendwarnRunWeek_Failed);
					else
						result.AddWarning("Planned task SendUserRequestsWarnings failed {0} times this week, last succeeded", sendwarnRunWeek_Failed);
				}

				// The duration is added only when every query and message step above completed
				// without throwing.
				if (includeDuration)
				{
					TimeSpan duration = DateTime.Now - startTime;
					result.Messages.Add(String.Format("DURATION: full {0}", StaticFunctions.FormatDuration(duration)));
				}
			}
			catch(Exception ex)
			{
				// An exception in any query discards nothing already added to Messages but
				// overrides the status.
				result.Status = AppCheckStatus.CHECK_FAILED;
				result.Messages.Add("CHECK FAILED: " + ex.Message);
				shopMan.LogToDB(String.Format("CHECK {0} FAILED: ", CheckName) + ex.Message, ex.ToString());
			}
			return result;
		}

		#endregion

		/// <summary>
		/// Runs synchronously and returns an already completed task holding the result.
		/// </summary>
		public System.Threading.Tasks.Task<AppCheckResult> RunCheckAsync(ShopManager shopMan, AppCheckOptions options)
		{
			return System.Threading.Tasks.Task.FromResult(RunCheck(shopMan, options));
		}
	}
}
