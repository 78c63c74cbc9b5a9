/*
 * Builds ShopManager.ShutdownHelper, the object the host stops, with a logger that keeps lines in
 * memory. It marks an XML export as running and calls Stop(true), as the host does for an
 * immediate stop. Then it checks the cancel request, the log line and the delay. The finally
 * resets BusinessCore's static export flags, which the other InProcess tests share.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Hosting;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Logging;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Shutdown: the host's stop call cancels the running XML export and logs it.</summary>
   [Collection("InProcess")]
   public class ShutdownTests
   {
      private class ListLogger : ILogger
      {
         /// <summary>
         /// Every Write and LogException call adds one line; a message and an exception's message
         /// are joined with ": ".
         /// </summary>
         public readonly List<string> Lines = new List<string>();
         public void Write(string message) { Lines.Add(message); }
         public void Write(string message, System.Exception ex) { Lines.Add(message + ": " + ex.Message); }
         public void Write(System.Exception ex) { Lines.Add(ex.Message); }
         public void LogException(System.Exception ex, string source) { Lines.Add(source + ": " + ex.Message); }
      }

      public ShutdownTests()
      {
         InProcess.Start();
      }

      [Fact]
      public void ImmediateStopCancelsXmlExportWaitsForItAndLogs()
      {
         var logger = new ListLogger();
         IRegisteredObject helper = new ShopManager.ShutdownHelper(logger);
         // Marks an export as running, so Stop has an export to cancel.
         BusinessCore.MarkXmlExportStarted();
         try
         {
            Stopwatch watch = Stopwatch.StartNew();
            helper.Stop(true);

            Assert.True(BusinessCore.IsXmlExportCancelRequested());
            Assert.Contains("Stopping XMLFeed export by system call", logger.Lines);
            // the export did not confirm, so the helper gave it about 100 ms
            Assert.True(watch.ElapsedMilliseconds >= 90, watch.ElapsedMilliseconds + " ms");
         }
         finally
         {
            // Clears the cancel request and marks the export cancelled, so later tests do not see
            // an export as running.
            BusinessCore.ClearXmlExportCancelRequest();
            BusinessCore.SetXmlExportCancelled();
         }
      }
   }
}
