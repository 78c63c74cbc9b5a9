using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Async actions queued through MiscWebService.</summary>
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

      /// <summary>An action queued by the name the shop uses gets its parameters (one product's final prices).</summary>
      [Fact]
      public void ActionByItsShopNameTakesItsParameters()
      {
         string finished = Site.Finished("PRICEPRECALCULATION", () => Site.Call("RunAsyncAction", "actionType", "PRECALCFINALPRICES", "parameters", "IDProduct=4"));
         Assert.True(finished.Contains("Result: True"), finished);
         string log = Site.ReadLog("AsyncActions.log");
         Assert.StartsWith("Final prices of 1 products", log.Substring(log.LastIndexOf("Final prices of")));
      }

      /// <summary>
      /// While a product file download hangs, a second download waits for the run-locker and is
      /// reported as waiting, not in progress.
      /// </summary>
      [Fact]
      public void RegistrationWaitingForTheRunLockerIsNotInProgress()
      {
         var listener = new TcpListener(IPAddress.Loopback, 0);
         listener.Start();
         string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/waiting.txt";
         int idObject = Convert.ToInt32(Site.Scalar("SELECT intIDISObject FROM dbo.Product WHERE intIDProduct = 4"));
         Site.Exec("INSERT INTO dbo.URLReference (intIDISObject, strURLAddress, intReferenceType) VALUES (@object, @url, 1)", "@object", idObject, "@url", url);
         try
         {
            Site.Call("RunAsyncAction", "actionType", "DOWNLOADPRODUCTFILES", "parameters", "IDProduct=4");
            Task<TcpClient> download = listener.AcceptTcpClientAsync();
            Assert.True(download.Wait(30000), "no download");
            Site.Call("RunAsyncAction", "actionType", "DOWNLOADPRODUCTFILES", "parameters", "IDProduct=4");
            Assert.True(Site.WaitFor(() => Site.Lines("GetAsyncActionRegistrations").Contains("DOWNLOADPRODUCTFILES waiting"), 10));
            Assert.Single(Site.Lines("GetAsyncActionRegistrations"), "DOWNLOADPRODUCTFILES in progress");
            using (NetworkStream stream = download.Result.GetStream())
            {
               stream.Read(new byte[8192], 0, 8192);
               byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
               stream.Write(answer, 0, answer.Length);
            }
            Assert.True(Site.WaitFor(() => !Site.Lines("GetAsyncActionRegistrations").Any(l => l.StartsWith("DOWNLOADPRODUCTFILES") && !l.Contains(" finished ")), 30));
         }
         finally
         {
            listener.Stop();
            string file = (string)Site.Scalar("SELECT strFileList FROM dbo.URLReference WHERE strURLAddress = @url", "@url", url);
            if (!string.IsNullOrEmpty(file))
               File.Delete(Path.Combine(Site.WebDir, "files", idObject.ToString(), file));
            Site.Exec("DELETE FROM dbo.URLReference WHERE strURLAddress = @url", "@url", url);
         }
      }
   }

   /// <summary>The async-action names the scheduler and callers send.</summary>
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
