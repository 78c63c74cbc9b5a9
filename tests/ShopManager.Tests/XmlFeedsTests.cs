using System;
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

      /// <summary>
      /// The feed settings ("XMLFeedsStatus" provider): a custom feed is added, kept unsaved in the
      /// admin's session, saved to the user feed config and deleted again; built-in feeds stay.
      /// </summary>
      [Fact]
      public void CustomFeedIsAddedSavedAndDeletedWhileBuiltInFeedsStay()
      {
         string name = "TestFeed" + Guid.NewGuid().ToString("N").Substring(0, 8);
         using (var admin = new Visitor())
         {
            string[] added = admin.Lines("AddXmlFeed", "name", name, "itemType", "zbozi", "domain", "*", "description", "Test feed");
            Assert.Contains("unsaved changes: yes", added);
            Assert.Contains(added, l => l.StartsWith("feed " + name + " (custom): type=zbozi"));

            string[] saved = admin.Lines("SaveXmlFeeds");
            Assert.Contains("unsaved changes: no", saved);
            Assert.Contains(saved, l => l.StartsWith("feed " + name + " (custom)"));
            Assert.Contains(name, File.ReadAllText(Path.Combine(Site.WebDir, "searchengines", "config", "feeds.user.xml")));

            Assert.Equal(new[] { "The feed HeurekaCZ is built in and cannot be deleted." }, admin.Lines("DeleteXmlFeed", "name", "HeurekaCZ"));
            admin.Lines("DeleteXmlFeed", "name", name);
            saved = admin.Lines("SaveXmlFeeds");
            Assert.DoesNotContain(saved, l => l.Contains(name));
            Assert.Contains(saved, l => l.StartsWith("feed HeurekaCZ (built-in)"));
         }
      }
   }
}
