/*
 * Checks the health of visit logging and of the statistics counting job. RunCheck first confirms
 * that both live visit tables exist and stops early if either is missing. It then compares the
 * newest visit timestamp against the in-memory 24-hour page counter. Finally it loads a
 * CountingStatus snapshot from the STAT tables to judge how recent and how successful the last
 * counting run was. The step variable is updated before each stage, so a caught exception reports
 * which stage failed. Status becomes OK at the end only if it is still UNKNOWN after all stages.
 */
#region using

using System;
using System.Data;
using System.Data.SqlClient;

using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.Misc.General;

#endregion

namespace Quaretix.InShop.ShopManager.AppChecks
{
	internal class StatsChecker : IAppChecker
	{
		#region IAppChecker

		public string CheckName
		{
			get { return "Statistics and visit log"; }
		}

		/// <summary>
		/// These are the tables checkLiveTables requires before any other query in this check runs.
		/// </summary>
		private static string[] _liveTables = new string[] { "VLOG_VisitsLive", "VLOG_VisitActionsLive" };

		public AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options)
		{
			AppCheckResult result = new AppCheckResult();
			result.CheckName = CheckName;
			if(options == null)
				options = new AppCheckOptions();
			bool includeDuration = options.IncludeDuration;
			DateTime startTime = DateTime.Now;
			// step names the stage in progress and is copied into the CHECK FAILED message if an
			// exception escapes.
			string step = "checking live tables";
			
			try
			{
				checkLiveTables(result, shopMan.DBEngine);
				// A missing table ends the check here. The result is FAILED with one message per
				// missing table and no duration line.
				if(result.Status == AppCheckStatus.FAILED)
				{
					return result;
				}

				step = "checking last visit date";
				DateTime lastDate = getLastVisitDate(shopMan.DBEngine);
			
				// MinValue is the value getLastVisitDate returns when neither visit table yields a
				// row.
				if(lastDate == DateTime.MinValue)
				{
					result.AddError("No records in VisitLog!");
				}
				else
				{
					TimeSpan diff = DateTime.Now - lastDate;
					// The page counter separates idle periods from stale logging: a stale log with
					// at most one counted page is reported as info rather than as an error.
					int cnt = ShopManager.Pages24HoursCounter.GetCount();
					// For example, a last record 30 hours old gives TotalDays 1.25, which is an
					// error if more than one page was counted in 24 hours. A record 8 hours old
					// falls to the next branch, where a warning also needs at least one page in
					// the last 6 hours.
					if(diff.TotalDays > 1)
					{
						if(cnt > 1)
							result.AddError("Last visit in log was recorded more than {0:f0} days ago!", diff.TotalDays);
						else
							result.AddInfo("No visits in last 24 hours at all.", diff.TotalDays);
					}
					else if(diff.TotalHours > 6)
					{
						if(cnt > 1)
						{
							int cnt2 = ShopManager.Pages24HoursCounter.GetLastCount(6);
							if(cnt2 > 0)
								result.AddWarning("Last visit in log was recorded more than {0:f0} hours ago", diff.TotalHours);
							else
								result.AddInfo("No visits in last 6 hours, last record in visit log is {0:f0} hours old.", diff.TotalHours);
						}
						else
							result.AddInfo("No visits in last 24 hours at all.", diff.TotalDays);
					}
					else
					{
						result.AddInfo("There are fresh records in VisitLog");
						step = "counting yesterday visits";
						// This count is only taken when the newest record is at most 6 hours old.
						// Zero then means the permanent table holds nothing since the start of
						// yesterday.
						int yesterdayCount = getYesterdayVisitsCount(shopMan.DBEngine);
						if(yesterdayCount == 0)
						{
							result.AddWarning("There are not any records for yesterday in permanent VisitLog");
						}
					}
				}
				
				step = "reading stats counting status";
				CountingStatus statsCounting = new CountingStatus(shopMan.DBEngine);
				// If STAT_CountedDays is empty, lastRun stays DateTime.MinValue, so this
				// difference is huge and produces the "days" error.
				TimeSpan diff2 = DateTime.Now - statsCounting.lastRun;
				// For example, a run 30 hours ago gives a warning, a run 50 hours ago gives an
				// error, and a run under 24 hours ago adds nothing.
				if(diff2.TotalHours > 24)
				{
					if(diff2.TotalHours > 48)
					{
						result.AddError("Stats counting was launched before more than {0:f0} days", diff2.TotalDays);
					}
					else
					{
						result.AddWarning("Stats counting was launched before more than {0:f0} hours", diff2.TotalHours);
					}
				}
				
				if(statsCounting.lastSucceeded == false)
				{
					result.AddError("Stats counting FAILED with error: " + statsCounting.lastError);
				}
				else
					result.AddInfo("Last Stats counting SUCCEEDED at {0:yyyy-MM-dd H:mm} for day: {1:yyyy-MM-dd}", statsCounting.lastSuccessRun, statsCounting.lastCountedDay);
				
				// This is measured from the last successfully counted day, not from a run time.
				// For example, a last success day three days back gives TotalDays of about 3 and
				// the error.
				diff2 = DateTime.Now - statsCounting.lastSuccessDay;
				if(diff2.TotalDays > 2)
				{
					result.AddError("Stats counting is for more than 2 days behind. Last successfull day: {0:yyyy-MM-dd}", statsCounting.lastSuccessDay);
				}

				// Messages added above may already have moved the status away from UNKNOWN. In
				// that case it is left as it is.
				if(result.Status == AppCheckStatus.UNKNOWN)
					result.Status = AppCheckStatus.OK;
				
				if(includeDuration)
				{
					TimeSpan duration = DateTime.Now - startTime;
					result.Messages.Add(String.Format("DURATION: full {0}", StaticFunctions.FormatDuration(duration)));
				}
			}
			catch(Exception ex)
			{
				result.Status = AppCheckStatus.CHECK_FAILED;
				result.Messages.Add("CHECK FAILED: error while " + step + ": " + ex.Message);
				shopMan.LogToDB(String.Format("CHECK {0} FAILED: ", CheckName) + ex.Message, ex.ToString());
			}
			return result;
		}

		/// <summary>
		/// Tests every table in _liveTables without stopping at the first missing one, so all
		/// missing names are reported.
		/// </summary>
		private static void checkLiveTables(AppCheckResult result, DBEngine dbEngine)
		{
			foreach(string table in _liveTables)
			{
				if(!existsTable(dbEngine, table))
				{
					result.Status = AppCheckStatus.FAILED;
					result.Messages.Add(String.Format("Table {0} is missing", table));
				}
			}
		}

		private static bool existsTable(DBEngine dbEngine, string tableName)
		{
			// OBJECT_ID yields NULL for an unknown name, and the CASE maps that to 0. The name is
			// passed as a parameter rather than concatenated into the SQL.
			string sql = "select case when OBJECT_ID(@tableName) IS NOT NULL THEN 1 ELSE 0 END";
			object data = dbEngine.ExecuteScalar(CommandType.Text, sql, new SqlParameter("@tableName", tableName));
			// Any scalar that does not convert to exactly 1 is treated as a missing table.
			int i = StaticFunctions.ConvertToInt(data, 0);
			return (i == 1);
		}
		
		/// <summary>
		/// Takes the row with the highest visit id from both the live and the permanent table,
		/// preferring the end or last date over the start date. It returns the later of the two
		/// dates, or DateTime.MinValue when both tables are empty.
		/// </summary>
		private DateTime getLastVisitDate(DBEngine dbEngine)
		{
			string sql = "select top 1 IsNull(datEndDate, datStartDate) from VLOG_VisitsLive WITH (NOLOCK) ORDER BY intIDVisit desc";
			object data = dbEngine.ExecuteScalar(CommandType.Text, sql);
			DateTime date1 = DateTime.MinValue;
			// ExecuteScalar gives null when the query returns no row, which leaves the MinValue
			// default in place.
			if(data != null)
				date1 = Convert.ToDateTime(data);
			sql = "select TOP 1 IsNull(datLastDate, datStartDate) from VLOG_Visits WITH (NOLOCK) ORDER BY intIDVisit desc";
			data = dbEngine.ExecuteScalar(CommandType.Text, sql);
			DateTime date2 = DateTime.MinValue;
			if(data != null)
				date2 = Convert.ToDateTime(data);

			if(date2 > date1)
				return date2;
			return date1;
		}

		/// <summary>
		/// Counts permanent visits started after midnight at the start of yesterday. For example,
		/// at 15:00 the window covers the last 39 hours, so today's visits are included as well.
		/// </summary>
		private int getYesterdayVisitsCount(DBEngine dbEngine)
		{
			string sql = "select Count(*) from VLOG_Visits WITH (NOLOCK) where datStartDate > @since";
			object data = dbEngine.ExecuteScalar(CommandType.Text, sql, new SqlParameter("@since", DateTime.Today.AddHours(-24)));
			int cnt = 0;
			if(data != null)
				cnt = Convert.ToInt32(data);
			return cnt;
		}
		
		/// <summary>
		/// A snapshot of the newest STAT_CountedDays row, filled entirely in the constructor. When
		/// that row finished, lastSuccessDay and lastSuccessRun are copied from it; otherwise they
		/// come from the newest finished row.
		/// </summary>
		internal class CountingStatus
		{
			public DateTime lastCountedDay;
			public DateTime lastRun;
			public int lastAttempts;
			public bool lastSucceeded;
			
			public DateTime lastSuccessDay;
			public DateTime lastSuccessRun;
			
			public string lastError;
			
			#region Konstruktor

			public CountingStatus(DBEngine engine)
			{
				string sql = "Select TOP 1 * from STAT_CountedDays order by ForDay Desc";
				SqlDataReader reader = engine.ExecuteReader(System.Data.CommandType.Text, sql);
				// Column ordinals are read before HasRows is tested, and the same ordinals are
				// used again for the later SELECT * on the same table.
				int ordFor = reader.GetOrdinal("ForDay");
				int ordStart = reader.GetOrdinal("StartTime");
				int ordLastStart = reader.GetOrdinal("LastStartTime");
				int ordFinished = reader.GetOrdinal("Finished");
				int ordAttempts = reader.GetOrdinal("AttemptCount");
				
				// Starts as not succeeded, so an empty table takes the failure branch below.
				lastSucceeded = false;
				if(reader.HasRows)
				{
					reader.Read();
					lastCountedDay = reader.GetDateTime(ordFor);
					lastRun = reader.GetDateTime(ordLastStart);
					lastSucceeded = reader.GetBoolean(ordFinished);
					// GetInt16 requires AttemptCount to be a smallint column; any other column
					// type throws on this read.
					lastAttempts = reader.GetInt16(ordAttempts);
				}
				reader.Close();

				// Only on failure are the error message and the last finished day looked up.
				// lastError stays null when STAT_Errors has no row for that day.
				if(lastSucceeded == false)
				{
					sql = "Select TOP 1 * from STAT_Errors WHERE ForDay=@ForDay";
					SqlParameter[] parameters = new SqlParameter[1];
					parameters[0] = new SqlParameter("@ForDay", (object)System.Data.DbType.DateTime);
					parameters[0].Value = lastCountedDay;
					reader = engine.ExecuteReader(System.Data.CommandType.Text, sql, parameters);
					if(reader.HasRows)
					{
						reader.Read();
						lastError = reader["Msg"].ToString();
					}
					reader.Close();

					sql = "Select TOP 1 * from STAT_CountedDays WHERE Finished = 1 order by ForDay Desc";
					reader = engine.ExecuteReader(System.Data.CommandType.Text, sql);
					if(reader.HasRows)
					{
						reader.Read();
						lastSuccessDay = reader.GetDateTime(ordFor);
						lastSuccessRun = reader.GetDateTime(ordLastStart);
					}
					reader.Close();
				}
				else
				{
					// When the newest day finished, it is also the last success, so no further
					// queries are needed.
					lastSuccessDay = lastCountedDay;
					lastSuccessRun = lastRun;
				}
			}
			#endregion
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
