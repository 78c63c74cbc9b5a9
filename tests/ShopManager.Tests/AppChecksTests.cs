using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>App health checks through MiscWebService.</summary>
   [Collection("Site")]
   public class AppChecksTests
   {
      private static readonly string[] CheckNames =
      {
         "Availability", "Memory", "DB Health", "Email", "Shopping Cart", "Submit Order", "Catalog Updates",
         "XML Feeds", "Statistics and visit log", "Scheduled Tasks", "Error log", "User requests", "Balikobot"
      };

      [Theory]
      [InlineData("RunAppChecks")]
      [InlineData("RunAppChecksAsync")]
      public void AllThirteenCheckersReportAStatus(string method)
      {
         string[] heads = Site.Lines(method).Where(l => !l.StartsWith(" ")).ToArray();

         Assert.Equal(CheckNames, heads.Select(h => h.Substring(0, h.LastIndexOf(": ", StringComparison.Ordinal))).ToArray());
         // CHECK_FAILED would mean the checker itself broke, UNKNOWN that it reached no verdict
         Assert.All(heads, h => Assert.Matches(": (OK|WITHPROBLEMS|FAILED)$", h));
      }

      /// <summary>
      /// The error log check lists the newest entries, the stack trace cut off: serious ones
      /// (severity above 2) of today as errors, the others as warnings.
      /// </summary>
      [Theory]
      [InlineData(5, "ERROR: ")]
      [InlineData(2, "WARNING: ")]
      public void ErrorLogCheckListsNewestEntryBySeverity(int severity, string kind)
      {
         string action = "TestAction" + Guid.NewGuid().ToString("N").Substring(0, 8);
         Site.Exec("EXEC dbo.sp_write_log_error @severity, 0, NULL, @action, @error",
            "@severity", severity, "@action", action, "@error", "Disk is full  at Shop.Save()\n  at Shop.Run()");

         string[] report = Site.AppCheck("Error log");

         // the sample log holds serious errors of today
         Assert.Equal("Error log: FAILED", report[0]);
         Assert.Contains(report, l => l.StartsWith("  " + kind + DateTime.Today.ToString("yyyy-MM-dd")) && l.EndsWith("– " + action + ": Disk is full"));
      }

      private static int submitOrderErrorsToday()
      {
         Match count = Regex.Match(string.Join("\n", Site.AppCheck("Submit Order")), @"There are (\d+) errors in log, today!");
         return count.Success ? int.Parse(count.Groups[1].Value) : 0;
      }

      /// <summary>The order check counts today's SubmitOrder errors, except a missing delivery point.</summary>
      [Theory]
      [InlineData("Card declined by the payment gateway", 1)]
      [InlineData("Order refused +EDeliveryPointNotSelected", 0)]
      public void SubmitOrderCheckCountsTodaysErrors(string error, int counted)
      {
         int before = submitOrderErrorsToday();
         Site.Exec("EXEC dbo.sp_write_log_error 6, 0, NULL, 'SubmitOrder', @error", "@error", error);

         Assert.Equal(before + counted, submitOrderErrorsToday());
      }

      /// <summary>The sample's failed run of the XML export is reported; the task's last run succeeded.</summary>
      [Fact]
      public void FailedTaskRunIsReported()
      {
         string[] report = Site.AppCheck("Scheduled Tasks");

         Assert.Equal("Scheduled Tasks: WITHPROBLEMS", report[0]);
         Assert.StartsWith("  WARNING: TASK 'Nightly XML export' Failed 1x, but last run at ", report[1]);
         Assert.EndsWith(": Export failed: the feed directory is not writable", report[2]);
      }
   }
}
