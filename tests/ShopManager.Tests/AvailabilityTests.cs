using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.ShopManager.AppChecks;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Availability counters on the running site.</summary>
   [Collection("Site")]
   public class AvailabilitySiteTests
   {
      private static int pagesIn10Mins()
      {
         string[] report = Site.AppCheck("Availability");
         Assert.Equal("Availability: OK", report[0]);
         return int.Parse(Regex.Match(string.Join("\n", report), @"Pages count in last 10 mins: (\d+)").Groups[1].Value);
      }

      [Fact]
      public void PageRequestIsCountedAndCountersAreSavedAtStart()
      {
         int before = pagesIn10Mins();
         Site.Get("").Dispose();
         Assert.True(pagesIn10Mins() > before);

         XDocument saved = XDocument.Load(Path.Combine(Site.WebDir, "Logs", "_AvailabilityCounters.xml"));
         Assert.True(saved.Root.Element("Restarts24Hours").Elements("slot").Sum(s => (int)s.Attribute("count")) >= 1);
      }
   }

   /// <summary>A new start of the site keeps its counters; runs alone, after the other tests.</summary>
   [CollectionDefinition("Restart", DisableParallelization = true), Collection("Restart")]
   public class AvailabilityRestartTests
   {
      [Fact]
      public void StartKeepsTheCounters()
      {
         Assert.True(Environment.GetEnvironmentVariable("FCGI_PORT") != null, "run through ./start.sh test (the site's ports)");
         string startSh = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../start.sh");
         using (Process start = Process.Start(new ProcessStartInfo("bash", "-c \"" + startSh + " > $RUN_DIR/restart.log 2>&1\"") { UseShellExecute = false }))
         {
            start.WaitForExit();
            Assert.Equal(0, start.ExitCode);
         }
         // the first page starts the site, which saves the counters: this run's start and the new one
         using (var visitor = new Visitor())
            visitor.Page("");
         XDocument saved = XDocument.Load(Path.Combine(Site.WebDir, "Logs", "_AvailabilityCounters.xml"));
         Assert.True(saved.Root.Element("Restarts1Hour").Elements("slot").Sum(s => (int)s.Attribute("count")) >= 2);
      }
   }

   /// <summary>Availability counters and their check, in-process.</summary>
   [Collection("InProcess")]
   public class AvailabilityCountersTests
   {
      public AvailabilityCountersTests()
      {
         InProcess.Start();
      }

      /// <summary>
      /// At start the counters come back from a file saved 15 minutes ago: the 1-hour and 24-hour
      /// windows (and the long-page counters, whatever the age) but not the 10-minute ones; the
      /// start counts as a restart and is saved at once, the previous file kept as "~".
      /// </summary>
      [Fact]
      public void StartRestoresCountersByFileAgeAndSavesTheRestart()
      {
         Assert.Equal(50, ShopManager.Pages1HourCounter.GetCount());
         Assert.Equal(50, ShopManager.Pages24HoursCounter.GetCount());
         Assert.Equal(0, ShopManager.Pages10MinsCounter.GetCount());
         Assert.Equal(1, ShopManager.Long10sPages10MinsCounter.GetCount());
         Assert.Equal(3, ShopManager.Restart24HoursCounter.GetCount());

         Assert.True(File.Exists(InProcess.CountersFile + "~"));
         XDocument saved = XDocument.Load(InProcess.CountersFile);
         Assert.Equal("3", (string)saved.Root.Element("Restarts24Hours").Element("slot").Attribute("count"));
         Assert.Equal("50", (string)saved.Root.Element("Pages24Hours").Element("slot").Attribute("count"));
      }

      /// <summary>
      /// Over the 50 restored pages: more than 10 % failed pages in the last hour is an error,
      /// in 24 hours a warning, exactly 10 % only an info; more than 3 restarts in an hour warn.
      /// </summary>
      [Theory]
      [InlineData(6, 0, 0, "FAILED", "ERROR: Too high failed pages rate in last hour:")]
      [InlineData(5, 5, 0, "OK", "INFO: Failed pages rate in 24 hours: 10")]
      [InlineData(0, 6, 0, "WITHPROBLEMS", "WARNING: Too high failed pages rate in 24 hours:")]
      [InlineData(0, 0, 2, "WITHPROBLEMS", "WARNING: Too much application restarts, in last 24 hours: 3, in last hour: 4")]
      public void AvailabilityCheckThresholds(int errors1Hour, int errors24Hours, int restarts, string status, string message)
      {
         var added = new List<TimeSpanCounterToken>();
         try
         {
            for (int i = 0; i < errors1Hour; i++)
               added.Add(ShopManager.ErrorPages1HourCounter.IncCounter());
            for (int i = 0; i < errors24Hours; i++)
               added.Add(ShopManager.ErrorPages24HoursCounter.IncCounter());
            for (int i = 0; i < restarts; i++)
               added.Add(ShopManager.Restart1HourCounter.IncCounter());

            AppCheckResult result = new AvailabilityChecker().RunCheck(null, null);

            Assert.Equal(status, result.Status.ToString());
            Assert.Contains(result.Messages, m => m.StartsWith(message));
         }
         finally
         {
            foreach (TimeSpanCounterToken token in added)
               token.Counter.DecCounter(token);
         }
      }

      /// <summary>
      /// Logs/Availability.log gets a line of the counters; a log created 7 or more days ago
      /// (though written since) is first moved to Availability1.log, that one to
      /// Availability2.log, and the new log starts with the header.
      /// </summary>
      [Theory]
      [InlineData(8, true)]
      [InlineData(6, false)]
      public void AvailabilityLogIsRotatedWhenAWeekOld(int daysOld, bool rotated)
      {
         string logs = Path.Combine(InProcess.AppDir, "Logs");
         string log = Path.Combine(logs, "Availability.log");
         File.WriteAllText(Path.Combine(logs, "Availability2.log"), "oldest\n");
         File.WriteAllText(Path.Combine(logs, "Availability1.log"), "older\n");
         File.WriteAllText(log, "header\nold line\n");
         // Mono on Linux reports the older of the last write and the last status change as the
         // creation time, and cannot set it
         File.SetLastWriteTime(log, DateTime.Now.AddDays(-daysOld));

         typeof(ShopManager).GetMethod("SaveAvailabilityLog", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

         Assert.True(Site.WaitFor(() => File.ReadAllText(log).Contains(";\t"), 10));
         string[] lines = File.ReadAllLines(log);
         Assert.Equal(rotated ? "header\nold line\n" : "older\n", File.ReadAllText(Path.Combine(logs, "Availability1.log")));
         Assert.Equal(rotated ? "older\n" : "oldest\n", File.ReadAllText(Path.Combine(logs, "Availability2.log")));
         Assert.Equal(rotated ? 2 : 3, lines.Length);
         Assert.Equal(rotated, lines[0].StartsWith("Time;"));
      }
   }
}
