#region using

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Quaretix.InShop.Misc.General;

#endregion

namespace Quaretix.InShop.ShopManager.AppChecks
{
	/// <summary>
	/// Health check for database access: a query must answer within the limits of the web config
	/// keys AppStatus.DBResponse.Warning / .Error (milliseconds, defaults 1000 / 5000); the
	/// connection problems recorded since the start (ShopManager.LastConnectionProblems) are
	/// reported too, as a warning when the last one ended within 24 hours.
	/// </summary>
	internal class DBHealthChecker : IAppChecker
	{
		#region IAppChecker

		public string CheckName
		{
			get { return "DB Health"; }
		}

		public AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options)
		{
			AppCheckResult result = new AppCheckResult();
			if(options == null)
				options = new AppCheckOptions();
			// Taken before the configuration reads, so the reported duration covers the whole
			// check and not only the query.
			DateTime startTime = DateTime.Now;

			try
			{
				result.CheckName = CheckName;

				int warningMs = shopMan.GetWebConfigValue("AppStatus.DBResponse.Warning", 1000);
				int errorMs = shopMan.GetWebConfigValue("AppStatus.DBResponse.Error", 5000);

				// The stopwatch times only the query. A failed query is timed too, but that time
				// is never judged.
				Stopwatch watch = Stopwatch.StartNew();
				bool accessible = true;
				try
				{
					shopMan.DBEngine.ExecuteScalar(CommandType.Text, "SELECT COUNT(*) FROM dbo.SystemCheck");
				}
				catch(Exception ex)
				{
					accessible = false;
					result.AddError("Database is not accessible: {0}", ex.Message);
				}
				watch.Stop();
				long elapsedMs = watch.ElapsedMilliseconds;

				// The speed verdict is given only for a query that answered. A failure has already
				// added its own error.
				if(accessible)
				{
					// The error limit is tested first, so a slow answer gets one message, never
					// both. With the defaults, 3000 ms gives a warning and 6000 ms gives an error.
					if(elapsedMs > errorMs)
						result.AddError("Too slow database response: {0} ms", elapsedMs);
					else if(elapsedMs > warningMs)
						result.AddWarning("Slow database response: {0} ms", elapsedMs);
					else
						result.AddMainInfo("Database is accessible, response: {0} ms", elapsedMs);
				}

				List<ShopManager.DBConnectionLogItem> problems = shopMan.LastConnectionProblems;
				if(problems != null && problems.Count > 0)
				{
					// Only the last entry is judged. If it ended 23 hours ago the result is a
					// warning; 25 hours ago gives only info.
					ShopManager.DBConnectionLogItem last = problems[problems.Count - 1];
					if((DateTime.Now - last.EndTime).TotalHours < 24)
						result.AddWarning("Database connection problems: {0}, last: {1}", problems.Count, last);
					else
						result.AddInfo("Database connection problems: {0}, last: {1}", problems.Count, last);
				}

				if(options.IncludeDuration)
				{
					TimeSpan duration = DateTime.Now - startTime;
					result.Messages.Add(String.Format("DURATION: full {0}", StaticFunctions.FormatDuration(duration)));
				}
			}
			catch(Exception ex)
			{
				// Query failures are caught above. This catch handles failures of the rest of the
				// check, marking it CHECK_FAILED and logging it.
				result.Status = AppCheckStatus.CHECK_FAILED;
				result.Messages.Add("CHECK FAILED: " + ex.Message);
				shopMan.LogToDB(String.Format("CHECK {0} FAILED: ", CheckName) + ex.Message, ex.ToString());
			}
			return result;
		}

		public System.Threading.Tasks.Task<AppCheckResult> RunCheckAsync(ShopManager shopMan, AppCheckOptions options)
		{
			// Runs synchronously; the returned task is already complete.
			return System.Threading.Tasks.Task.FromResult(RunCheck(shopMan, options));
		}

		#endregion
	}
}
