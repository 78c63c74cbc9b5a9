/*
 * Reports whether add-to-cart actions and new carts or orders are still occurring. It runs five
 * count queries against the visit action, cart and order tables and turns the numbers into error,
 * warning or info messages on an AppCheckResult. RunCheck does all the work synchronously, and
 * RunCheckAsync only wraps its finished result. Any exception from the queries makes the result
 * CHECK_FAILED and is logged through the ShopManager.
 */
#region using

using System;
using Quaretix.InShop.Misc.General;

#endregion

namespace Quaretix.InShop.ShopManager.AppChecks
{
	internal class ShoppingCartChecker : IAppChecker
	{
		#region IAppChecker

		public string CheckName
		{
			get { return "Shopping Cart"; }
		}

		public AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options)
		{
			AppCheckResult result = new AppCheckResult();
			// A null options argument falls back to defaults, so IncludeDuration can be read
			// without a further null test.
			if(options == null)
				options = new AppCheckOptions();
			bool includeDuration = options.IncludeDuration;
			// The start time is taken before the first query, so the DURATION line covers every
			// database round trip.
			DateTime startTime = DateTime.Now;
			
			try
			{
				result.CheckName = CheckName;

				// Counts action 5 rows in the live table with no date limit, plus rows in the
				// permanent table from the last 7 days by server clock.
				string sql = "Select count(*)\r\n    from \r\n(Select intIDVisit, datActionDate from VLOG_VisitActionsLive WITH (NOLOCK) WHERE Action=5 \r\nUNION ALL \r\n    Select intIDVisit, datActionDate from VLOG_VisitActions  WITH (NOLOCK) WHERE Action=5 and datActionDate> DateAdd(day, -7, GetDate())\r\n) as T\r\n";
				int count = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql));

				// A failure is an action 5 row whose result bit is 0 and that carries a positive
				// product id. Rows without a product are not counted as failures.
				sql = "Select count(*) from  VLOG_VisitActionsLive WITH (NOLOCK)  WHERE Action=5 and bitActionResult=0 and intIDProduct>0";
				int failed = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql));

				// last24 counts every action 5 row in the live table without a date filter, so the
				// "today" messages below describe whatever the live table currently holds.
				sql = "Select count(*) from  VLOG_VisitActionsLive WITH (NOLOCK)  WHERE Action=5 ";
				int last24 = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql));
			
				// Counts distinct cart ids that join to at least one item, so carts created this
				// week without items are left out.
				sql = "Select count(Distinct cart.intIDCart) FROM CART_Cart as Cart WITH (NOLOCK)  inner join CART_CartItem as CartItem  WITH (NOLOCK) ON Cart.intIDCart = CartItem.intIDCart\r\nWHERE Cart.datCreatedOn > DateAdd(day, -7, GetDate())";
				int cartWeek = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql));

				sql = "Select count(intIDOrder) from [Order]  WITH (NOLOCK)  where datCreatedOn >= DateAdd(day, -7, GetDate())";
				int orderWeek = Convert.ToInt32(shopMan.DBEngine.ExecuteScalar(System.Data.CommandType.Text, sql));

				// Failure reporting comes first. For example, last24 = 10 with failed = 10 gives
				// the error, and failed = 3 gives "Only 7/10". The seven-day count is consulted
				// only when nothing failed.
				if(failed > 0)
				{
					if(last24 == failed)
					{
						result.AddError("All {0} add-to-cart actions failed today", failed, last24);
					}
					else
					{
						result.AddWarning("Only {0}/{1} add-to-cart actions succeded today", last24 - failed, last24);
					}
				}
				else if(count == 0)
				{
					result.AddWarning("No add-to-cart action in last 7 days!");
				}
				else
				{
					// Status is set to OK explicitly only on this branch.
					result.Status = AppCheckStatus.OK;
					// When the live table holds no action 5 rows, the message falls back to the
					// seven-day total.
					if(last24 > 0)
					{
						result.AddInfo("{0} success add-to-cart actions today", last24);
					}
					else
						result.AddInfo("{0} add-to-cart actions in last 7 days", count);
				}
				
				// Warns only when both counts are zero, so carts alone or orders alone are enough
				// to add nothing.
				if(cartWeek == 0 && orderWeek == 0)
				{
					result.AddWarning("No Cart with items or Order created within last 7 days!");
				}

				// The duration line is appended only on the success path. A thrown exception skips
				// it.
				if(includeDuration)
				{
					TimeSpan duration = DateTime.Now - startTime;
					result.Messages.Add(String.Format("DURATION: full {0}", StaticFunctions.FormatDuration(duration)));
				}
			}
			catch(Exception ex)
			{
				result.Status = AppCheckStatus.CHECK_FAILED;
				result.Messages.Add("CHECK FAILED: " + ex.Message);
				// The short message goes into the result, while the log entry also receives the
				// full exception text.
				shopMan.LogToDB(String.Format("CHECK {0} FAILED: ", CheckName) + ex.Message, ex.ToString());
			}
			return result;
		}

		#endregion

		/// <summary>
		/// The check still runs synchronously on the calling thread, and the returned task is
		/// already completed.
		/// </summary>
		public System.Threading.Tasks.Task<AppCheckResult> RunCheckAsync(ShopManager shopMan, AppCheckOptions options)
		{
			return System.Threading.Tasks.Task.FromResult(RunCheck(shopMan, options));
		}
	}
}
