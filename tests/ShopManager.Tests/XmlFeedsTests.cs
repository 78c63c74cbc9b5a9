using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>XML feeds: the export writes the feeds and its status, the check reads it.</summary>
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

      /// <summary>An empty feed name is handed to the feed, whose check refuses it; no feed is added.</summary>
      [Fact]
      public void AnEmptyFeedNameIsRefusedByTheFeed()
      {
         using (var admin = new Visitor())
         {
            Assert.Equal(new[] { new ArgumentNullException().Message }, admin.Lines("AddXmlFeed", "name", "", "itemType", "", "domain", "", "description", ""));
            Assert.DoesNotContain(admin.Lines("GetXmlFeeds"), l => l.StartsWith("feed Custom-"));
         }
      }

      /// <summary>The URL GetXmlFeeds reports for a feed serves the file the export wrote.</summary>
      [Fact]
      public void TheReportedFeedUrlServesTheFeed()
      {
         Assert.Contains("Result: True", Site.RunAsyncAction("GENERATEXML"));
         string domainLine = Site.Lines("GetXmlFeeds").SkipWhile(l => !l.StartsWith("feed HeurekaCZ ")).ElementAt(1);
         string url = Regex.Match(domainLine, @"url=(\S+),").Groups[1].Value;
         using (HttpResponseMessage response = Site.Get(new Uri(url).AbsolutePath.TrimStart('/')))
            Assert.Equal(File.ReadAllText(Path.Combine(Site.WebDir, "robots", "heureka.xml")), response.Content.ReadAsStringAsync().Result);
      }

      /// <summary>
      /// The export follows the shop: the main domain's links are the web's friendly addresses,
      /// prices are the product list's, and a product excluded from the feeds is not listed.
      /// </summary>
      [Fact]
      public void ExportFollowsTheShopAndTheFeedsListing()
      {
         const string product2 = "UPDATE dbo.Product SET bitXmlForbidden = @flag WHERE intIDProduct = 2; "
            + "UPDATE dbo.ISObject SET datChangedOn = GetDate() WHERE intIDISObject = (SELECT intIDISObject FROM dbo.Product WHERE intIDProduct = 2)";
         Site.Exec("INSERT INTO dbo.SVRGarbage (strKey, strValue) VALUES ('XmlFeedSettings.MainDomain', 'shop.test')");
         Site.Exec(product2, "@flag", true);
         try
         {
            decimal shown;
            using (var visitor = new Visitor())
               shown = Visitor.Products(visitor.Page("?action=DoChangeLevel&Level=3")).Single(p => p.Key == "Telefon Acme One").Value;
            Assert.Contains("Result: True", Site.RunAsyncAction("GENERATEXML"));

            var items = XDocument.Load(Path.Combine(Site.WebDir, "robots", "heureka.xml")).Root.Elements("SHOPITEM").ToList();
            Assert.DoesNotContain(items, i => (string)i.Element("ITEM_ID") == "PH-200");
            XElement one = items.Single(i => (string)i.Element("ITEM_ID") == "PH-100");
            Assert.Equal("http://shop.test/telefon-acme-one", (string)one.Element("URL"));
            Assert.Equal(shown, decimal.Parse((string)one.Element("PRICE_VAT"), System.Globalization.CultureInfo.InvariantCulture));
         }
         finally
         {
            Site.Exec(product2, "@flag", false);
            Site.Exec("DELETE FROM dbo.SVRGarbage WHERE strKey = 'XmlFeedSettings.MainDomain'");
         }
      }

      /// <summary>
      /// The settings screen's values through the provider: a feed's Enabled and filters (a filter
      /// switched on and off again is off), the Options (saved to the shop's feed settings) and the
      /// per-feed config and status values.
      /// </summary>
      [Fact]
      public void FeedSettingsOptionsAndValuesAreReachedThroughTheProvider()
      {
         string name = "TestFeed" + Guid.NewGuid().ToString("N").Substring(0, 8);
         using (var admin = new Visitor())
         {
            admin.Lines("AddXmlFeed", "name", name, "itemType", "", "domain", "", "description", "");
            admin.Lines("SetXmlFeed", "name", name, "property", "ShowHidden", "value", "true");
            admin.Lines("SetXmlFeed", "name", name, "property", "ShowForbidden", "value", "true");
            admin.Lines("SetXmlFeed", "name", name, "property", "ShowForbidden", "value", "false");
            Assert.Contains(admin.Lines("SetXmlFeed", "name", name, "property", "Enabled", "value", "false"), l => l.StartsWith("feed " + name + " (custom): type=heureka, enabled=False"));
            Assert.Contains(admin.Lines("SetXmlFeed", "name", "ZboziCZ", "property", "Options.PayClickValue", "value", "7"), l => l.StartsWith("feed ZboziCZ") && l.Contains("PayClickValue=7"));
            admin.Lines("SaveXmlFeeds");
            try
            {
               Assert.Equal("True", admin.Lines("GetXmlFeedValue", "name", name, "subSection", "config", "property", "DefShowHidden").Single());
               Assert.Equal("False", admin.Lines("GetXmlFeedValue", "name", name, "subSection", "config", "property", "DefShowForbidden").Single());
               Assert.Equal("/inshop/robots/" + name.ToLowerInvariant() + ".xml", admin.Lines("GetXmlFeedValue", "name", name, "subSection", "status", "property", "FeedUrl").Single());
               Assert.Equal("7", Site.Scalar("SELECT strValue FROM dbo.SVRGarbage WHERE strKey = 'XmlFeedSettings.Zbozicz.PayClickValue'"));
            }
            finally
            {
               admin.Lines("DeleteXmlFeed", "name", name);
               admin.Lines("SetXmlFeed", "name", "ZboziCZ", "property", "Options.PayClickValue", "value", "");
               admin.Lines("SaveXmlFeeds");
            }
         }
      }
   }
}
