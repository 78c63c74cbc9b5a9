using System;
using System.Globalization;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>System checks from dbo.SystemCheck run through MiscWebService.</summary>
   [Collection("Site")]
   public class SystemCheckTests
   {
      /// <summary>
      /// A check runs its action (or class), and every run of an enabled check is written to
      /// dbo.SystemCheckLog with its result; a disabled or unknown check is not run nor logged.
      /// </summary>
      [Theory]
      [InlineData(1, "PerformSystemChecks", null, "Freq=77", "SUCCESS:", 1)]
      [InlineData(1, "NoSuchTestAction", null, null, "FAILED:  Quaretix.InShop.LayoutModule.EInShopModuleActionIsNotExists", -1)]
      [InlineData(1, null, "Quaretix.InShop.ShopManager.FilenameComparer, Quaretix.InShop.ShopManager", null, "FAILED:", -1)]
      [InlineData(0, "PerformSystemChecks", null, null, "CHECKDEACTIVATED:", null)]
      [InlineData(-1, null, null, null, "CHECKNOTFOUND:", null)]
      public void SystemCheckRunIsLogged(int enabled, string action, string className, string parameters, string expected, int? logged)
      {
         string ident = "TestCheck" + Guid.NewGuid().ToString("N").Substring(0, 8);
         if (enabled >= 0)
            Site.Exec("INSERT INTO dbo.SystemCheck (strCheckIdent, strDescription, bitEnabled, datInserted, intFreqType, intMinHours, strAction, strClassName, strParams) "
               + "VALUES (@ident, 'test', @enabled, GetDate(), 1, 1, @action, @class, @params)",
               "@ident", ident, "@enabled", enabled == 1, "@action", action, "@class", className, "@params", parameters);

         string result = Assert.Single(Site.Lines("PerformSystemChecks", "freq", "0", "checkIdent", ident));

         Assert.StartsWith(expected, result);
         if (className != null)
            Assert.Contains("doesnt implement interface ISystemChecker", result);
         object loggedResult = Site.Scalar("SELECT MAX(intResult) FROM dbo.SystemCheckLog WHERE strCheckIdent = @ident", "@ident", ident);
         Assert.Equal(logged, loggedResult == null ? (int?)null : Convert.ToInt32(loggedResult));
      }

      /// <summary>The site's start runs the database start-up check, which records its run.</summary>
      [Fact]
      public void StartupCheckRecordsItsRun()
      {
         Site.Get("").Dispose();
         Assert.True(Site.WaitFor(() => Site.Scalar("SELECT strValue FROM dbo.SVRGarbage WHERE strKey = 'CheckMaxTableIDs.Last'") != null));
      }

      /// <summary>
      /// The scheduler watchdog: tasks not called for more than 90 minutes are a system error in
      /// progress, which ends once they are called again.
      /// </summary>
      [Theory]
      [InlineData(120, true)]
      [InlineData(5, false)]
      public void WatchdogReportsSchedulerNotCallingTasks(int minutesAgo, bool error)
      {
         Site.Exec("DELETE FROM dbo.SVRGarbage WHERE strKey = 'SCHEDULER.RUNTASKS.LASTCALL'");
         Site.Exec("INSERT INTO dbo.SVRGarbage (strKey, strValue, datChangedOn) VALUES ('SCHEDULER.RUNTASKS.LASTCALL', @value, GetDate())",
            "@value", DateTime.Now.AddMinutes(-minutesAgo).ToString("o", CultureInfo.InvariantCulture));

         Assert.Equal(error, bool.Parse(Site.Call("CheckScheduledTasksCalling").Root.Value));
      }
   }
}
