using System.IO;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>XML feeds (job 17): the export writes the feeds and its status, the check reads it.</summary>
   [Collection("Site")]
   public class XmlFeedsTests
   {
      [Fact]
      public void GenerateXmlWritesFeedsAndStatusThatTheCheckReports()
      {
         string finished = Site.RunAsyncAction("GENERATEXML");
         Assert.True(finished.Contains("Result: True"), finished);

         string robots = Path.Combine(Site.WebDir, "robots");
         Assert.True(File.Exists(Path.Combine(robots, "_lastStatus.xml")));
         Assert.True(File.Exists(Path.Combine(robots, "heureka.xml")));
         string[] report = Site.AppCheck("XML Feeds");
         Assert.DoesNotContain(report, l => l.Contains("export was not started") || l.Contains("status file was not found"));
      }
   }
}
