using System;
using System.IO;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>
   /// Runs the shop library's classes inside the test process. Before ShopManager's static start
   /// (which restores and saves the availability counters under the application path) an
   /// application folder is made, with the running site's configuration and a counters file saved 15 minutes ago: 1-hour and 24-hour
   /// windows must come back from it, 10-minute ones must not.
   /// </summary>
   internal static class InProcess
   {
      public const long Minute = 600000000L;
      public static readonly string AppDir = Path.Combine(Path.GetTempPath(), "shop-tests-" + Guid.NewGuid().ToString("N"));
      private static readonly object _sync = new object();
      private static bool _started;

      public static string CountersFile
      {
         get { return Path.Combine(AppDir, "Logs", "_AvailabilityCounters.xml"); }
      }

      /// <summary>Slot id of a counter slot of the given length that holds "now".</summary>
      public static long Slot(long slotTicks)
      {
         return DateTime.Now.Ticks / slotTicks;
      }

      public static void Start()
      {
         lock (_sync)
         {
            if (_started)
               return;
            Directory.CreateDirectory(Path.Combine(AppDir, "Logs"));
            // the site's configuration (its connection string points at the stand-in of this run)
            string config = Path.Combine(Site.WebDir, "bin", "config");
            if (Directory.Exists(config))
            {
               Directory.CreateDirectory(Path.Combine(AppDir, "bin", "config"));
               foreach (string file in Directory.GetFiles(config))
                  File.Copy(file, Path.Combine(AppDir, "bin", "config", Path.GetFileName(file)));
            }
            string xml = "<AvailabilityCounters>"
               + counter("Restarts1Hour", 5 * Minute, 1)
               + counter("Restarts24Hours", 60 * Minute, 2)
               + counter("Pages10Mins", Minute, 7)
               + counter("Pages1Hour", 5 * Minute, 50)
               + counter("Pages24Hours", 60 * Minute, 50)
               + counter("Long10sPages10Mins", Minute, 1)
               + "</AvailabilityCounters>";
            File.WriteAllText(CountersFile, xml);
            File.SetLastWriteTime(CountersFile, DateTime.Now.AddMinutes(-15));
            AppDomain.CurrentDomain.SetData(".appPath", AppDir + Path.DirectorySeparatorChar);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            _started = ShopManager.Restart24HoursCounter != null;
         }
      }

      private static string counter(string name, long slotTicks, int count)
      {
         return string.Format("<{0} slotTicks=\"{1}\"><slot id=\"{2}\" count=\"{3}\" /></{0}>", name, slotTicks, Slot(slotTicks), count);
      }
   }

   /// <summary>In-process tests share ShopManager's static counters: one after another.</summary>
   [CollectionDefinition("InProcess")]
   public class InProcessCollection
   {
   }
}
