using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Async actions queued through MiscWebService (job 10).</summary>
   [Collection("Site")]
   public class AsyncActionTests
   {
      /// <summary>
      /// A queued action runs to success and shows among the finished ones; a persistent type is
      /// stored in dbo.AsyncActions while it runs (it gets a row ID) and its row is deleted when
      /// it ends, while CLEARCACHE is never stored.
      /// </summary>
      [Theory]
      [InlineData("CLEARCACHE", false)]
      [InlineData("PRODUCTSAVERULES", true)]
      public void QueuedActionRunsAndLeavesNoStoredRow(string actionType, bool persistent)
      {
         string finished = Site.RunAsyncAction(actionType);
         Assert.True(finished.Contains("Result: True"), finished);
         Assert.Contains(Site.Lines("GetAsyncActionRegistrations"), l => l.StartsWith(actionType + " finished "));

         int id = Regex.Matches(Site.ReadLog("AsyncActions.log"), @"RunAsyncActionInternal\(ID=(\d+), actionType=" + actionType + ",")
            .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).Last();
         if (persistent)
         {
            Assert.True(id > 0, "not stored in dbo.AsyncActions");
            Assert.Equal(0, Convert.ToInt32(Site.Scalar("SELECT COUNT(*) FROM dbo.AsyncActions WHERE intID = @id", "@id", id)));
         }
         else
            Assert.Equal(0, id);
      }

      /// <summary>
      /// An action type's handler reaches the module action it names: the currency rates and the
      /// pickup points come from the outside service (its stand-in) into the database.
      /// </summary>
      [Theory]
      [InlineData("LOADCURRENCYRATES", "SELECT COUNT(*) FROM dbo.Currency WHERE strCode = 'EUR' AND numExchangeRate = 25.12")]
      [InlineData("RELOADPICKUPPOINTS", "SELECT COUNT(*) FROM dbo.PS_PickupPoint WHERE datLoadedOn > @started")]
      public void HandlerReachesItsModuleAction(string actionType, string check)
      {
         DateTime started = DateTime.Now.AddSeconds(-2);
         string finished = Site.RunAsyncAction(actionType);
         Assert.True(finished.Contains("Result: True"), finished);
         Assert.True(Convert.ToInt32(Site.Scalar(check, "@started", started)) > 0, check);
      }
   }

   /// <summary>The async-action names the scheduler and callers send (job 10).</summary>
   [Collection("InProcess")]
   public class AsyncActionNameTests
   {
      public AsyncActionNameTests()
      {
         InProcess.Start();
      }

      [Theory]
      [InlineData("clearCache", ShopManager.AsyncActionTypeEnum.CLEARCACHE)]
      [InlineData("PRECALCFINALPRICES", ShopManager.AsyncActionTypeEnum.PRICEPRECALCULATION)]
      [InlineData("AutoUpdateCurrencyRates", ShopManager.AsyncActionTypeEnum.LOADCURRENCYRATES)]
      [InlineData("DoGrouping", ShopManager.AsyncActionTypeEnum.AUTOGROUPING)]
      [InlineData("AsyncAction", ShopManager.AsyncActionTypeEnum.PROCESSASYNCACTION)]
      [InlineData("GENERATESMALLCHANGESXML", ShopManager.AsyncActionTypeEnum.GENERATESMALLCHANGESXML)]
      [InlineData("PROCESSASYNCACTION", null)]
      [InlineData("nosuchaction", null)]
      public void KnownAsyncActionNames(string name, ShopManager.AsyncActionTypeEnum? expected)
      {
         Assert.Equal(expected, ShopManager.GetKnownAsyncAction(name));
      }

      /// <summary>
      /// At start the actions left in dbo.AsyncActions by the last run are restored: run again
      /// (not sooner than 5 s) under their stored ID, and their row deleted when they end.
      /// </summary>
      [Fact]
      public void UnfinishedActionIsRestoredRunAndRemoved()
      {
         string caller = "RestoreTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
         Site.Exec("INSERT INTO dbo.AsyncActions (intActionType, intInitDelay, strParameters, strCaller, datStartTime) VALUES (@type, 0, NULL, @caller, DateAdd(day, -10, GetDate()))",
            "@type", (short)ShopManager.AsyncActionTypeEnum.CLEARCACHE, "@caller", caller);
         int id = Convert.ToInt32(Site.Scalar("SELECT intID FROM dbo.AsyncActions WHERE strCaller = @caller", "@caller", caller));

         ShopManager.LoadUnfinishedAsyncTasks(DateTime.Now.AddDays(-9));

         Assert.True(Site.WaitFor(() => Convert.ToInt32(Site.Scalar("SELECT COUNT(*) FROM dbo.AsyncActions WHERE intID = @id", "@id", id)) == 0, 30));
         string log = Path.Combine(InProcess.AppDir, "Logs", "AsyncActions.log");
         Assert.True(Site.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("RunAsyncActionInternal(ID=" + id + ", actionType=CLEARCACHE, initDelay=5,"), 10));
      }
   }
}
