/*
 * Drives catalogue pages through Visitor and checks them against the database. It covers list
 * ordering across pages, detail fields, search by name and by parameter, drafts shown only in
 * preview, and the preview script marker. It also checks friendly URLs for a product and for a
 * level with its query. Products are read from the HTML by Visitor.Products, whose Key is the
 * product name.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>The catalogue through the page: product list ordering and paging, product detail.</summary>
   [Collection("Site")]
   public class CatalogueTests
   {
      /// <summary>
      /// Loads level 1 sorted by name and reads the highest PageIdx linked on the first page. It
      /// then fetches pages 2 up to that number and joins the names in page order. For example,
      /// links up to PageIdx=3 make it fetch pages 2 and 3 after the first.
      /// </summary>
      private static string[] listByName(Visitor visitor, bool descending)
      {
         string query = "?action=DoChangeLevel&Level=1&ordering=ProductName&ordertype=" + (descending ? "true" : "false");
         string first = visitor.Page(query);
         // DefaultIfEmpty(1) covers a list with no paging links: the count is 1 and the loop below
         // does not run.
         int pages = Regex.Matches(first, @"PageIdx=(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(1).Max();
         var names = Visitor.Products(first).Select(p => p.Key).ToList();
         for (int page = 2; page <= pages; page++)
         {
            var onPage = Visitor.Products(visitor.Page(query + "&PageIdx=" + page)).Select(p => p.Key).ToList();
            // Every later page must hold 1 to 4 products; an empty page would mean the page count
            // read from the links is too high.
            Assert.InRange(onPage.Count, 1, 4);
            names.AddRange(onPage);
         }
         return names.ToArray();
      }

      /// <summary>The pages of 4 together list every product once, in the chosen order.</summary>
      [Fact]
      public void ProductListPagesFollowTheOrdering()
      {
         using (var visitor = new Visitor())
         {
            string[] ascending = listByName(visitor, false);
            string[] descending = listByName(visitor, true);

            // More than 4 names means at least two pages were read, so paging is really exercised;
            // the message lists the names found.
            Assert.True(ascending.Length > 4, string.Join(", ", ascending));
            // Ordinal comparison makes the expected order independent of the test machine's
            // culture.
            Assert.Equal(ascending.OrderBy(n => n, StringComparer.Ordinal), ascending);
            Assert.Equal(ascending.Length, ascending.Distinct().Count());
            // Descending must be exactly the ascending list reversed, page boundaries included.
            Assert.Equal(ascending.Reverse(), descending);
         }
      }

      [Fact]
      public void ProductDetailShowsTheProductFromTheDatabase()
      {
         // Name and stock amount are read from the database, so the page is compared with current
         // data, not fixed values.
         int id = Convert.ToInt32(Site.Scalar("SELECT intIDProduct FROM dbo.Product WHERE strCode = 'NB-100'"));
         string name = (string)Site.Scalar("SELECT strName FROM dbo.Product WHERE intIDProduct = @id", "@id", id);
         double amount = Convert.ToDouble(Site.Scalar("SELECT numAmountInStore FROM dbo.Product WHERE intIDProduct = @id", "@id", id));

         using (var visitor = new Visitor())
         {
            string html = WebUtility.HtmlDecode(visitor.Page("?action=DoViewProductDetail&IDProduct=" + id));

            // Regex.Escape keeps characters in the name from acting as pattern syntax, and \s*
            // allows whitespace inside the heading.
            Assert.Matches(@"<h1>\s*" + Regex.Escape(name) + @"\s*</h1>", html);
            Assert.Contains("Kód: NB-100", html);
            // The amount uses double's default formatting, and \b stops 5 from matching a shown
            // 50.
            Assert.Matches(@"Skladem: " + amount + @"\b", html);
         }
      }

      /// <summary>
      /// Names are sorted ordinally so results compare regardless of the order the page lists them
      /// in.
      /// </summary>
      private static string[] names(string html)
      {
         return Visitor.Products(html).Select(p => p.Key).OrderBy(n => n, StringComparer.Ordinal).ToArray();
      }

      /// <summary>
      /// The layout's search field sends DoSearch to scripts/shop.aspx: it finds products by name
      /// and by a parameter value; an empty phrase and a search that finds nothing get the shop's
      /// message.
      /// </summary>
      [Fact]
      public void SearchFindsProductsByNameAndParameterValue()
      {
         using (var visitor = new Visitor())
         {
            Assert.Contains("<form class=\"search\" method=\"get\" action=\"scripts/shop.aspx\">", visitor.Page(""));
            Assert.Equal(new[] { "Notebook Nordic 15", "Telefon Nordic Basic" }, names(visitor.Page("scripts/shop.aspx?action=dosearch&SEARCHPHRASE=nordic")));
            // ParamID_1 carries a percent-encoded UTF-8 value for parameter 1; two phones match
            // it.
            Assert.Equal(new[] { "Telefon Acme One", "Telefon Nordic Basic" }, names(visitor.Page("scripts/shop.aspx?action=dosearch&ParamID_1=%C4%8Dern%C3%A1")));
            // A "+" in the query is a space, so the phrase is blank and gets the shop's
            // empty-phrase message.
            Assert.Contains("Zadejte, co hledáte.", System.Net.WebUtility.HtmlDecode(visitor.Page("scripts/shop.aspx?action=dosearch&SEARCHPHRASE=+")));
            string none = visitor.Page("scripts/shop.aspx?action=dosearch&SEARCHPHRASE=xyzzy");
            Assert.Empty(names(none));
            Assert.Contains("Hledání nenašlo žádné produkty.", System.Net.WebUtility.HtmlDecode(none));
         }
      }

      /// <summary>The draft NB-300 is listed only in preview mode and is not put into the cart.</summary>
      [Fact]
      public void DraftIsListedOnlyInPreviewAndNotAddedToTheCart()
      {
         int id = Convert.ToInt32(Site.Scalar("SELECT intIDProduct FROM dbo.Product WHERE strCode = 'NB-300'"));
         string name = (string)Site.Scalar("SELECT strName FROM dbo.Product WHERE intIDProduct = @id", "@id", id);
         // The list URL uses the level the draft belongs to, taken from dbo.Inlevels.
         string list = "?action=DoChangeLevel&Level=" + Site.Scalar("SELECT intIDLevel FROM dbo.Inlevels WHERE intIDProduct = @id", "@id", id);
         using (var visitor = new Visitor())
         using (var preview = new Visitor())
         {
            Assert.DoesNotContain(name, names(visitor.Page(list)));
            Assert.Contains(name, names(preview.Page(list + "&Preview=1")));
            // Adding the draft outside preview leaves the cart empty.
            Assert.Contains("Košík je prázdný.", System.Net.WebUtility.HtmlDecode(visitor.Page("?action=DoAddToCart&Amount=1&IDProduct=" + id)));
         }
      }

      /// <summary>
      /// A page in preview mode links preview.js, which is served; the list with the draft NB-300
      /// also sets _previewShowingUnpublishedData, the detail of a published product does not.
      /// </summary>
      [Fact]
      public void PreviewPageWithADraftIsMarkedAsShowingUnpublishedData()
      {
         object id = Site.Scalar("SELECT intIDProduct FROM dbo.Product WHERE strCode = 'NB-300'");
         string list = "?action=DoChangeLevel&Preview=1&Level=" + Site.Scalar("SELECT intIDLevel FROM dbo.Inlevels WHERE intIDProduct = @id", "@id", id);
         string published = "?action=DoViewProductDetail&Preview=1&IDProduct=" + Site.Scalar("SELECT intIDProduct FROM dbo.Product WHERE strCode = 'NB-100'");
         using (var preview = new Visitor())
         {
            string listed = preview.Page(list);
            // The script is linked by an absolute path; the check below fetches that same path.
            Assert.Contains("src=\"/inshop/layout/Libs/JsScripts/preview.js\"", listed);
            Assert.Contains("_previewShowingUnpublishedData=true;", listed);
            string detail = preview.Page(published);
            Assert.Contains("preview.js", detail);
            Assert.DoesNotContain("_previewShowingUnpublishedData", detail);
         }
         // The response is disposed by the using block; only its status code is checked.
         using (HttpResponseMessage script = Site.Get("inshop/layout/Libs/JsScripts/preview.js"))
            Assert.Equal(HttpStatusCode.OK, script.StatusCode);
      }

      /// <summary>A product's friendly URL (dbo.FriendlyUrl, Shop.FriendlyUrl enabled) shows its detail.</summary>
      [Fact]
      public void FriendlyUrlShowsTheProduct()
      {
         // The friendly URL is joined to NB-100 through intIDISObject; TOP 1 takes one URL if
         // there are several.
         string url = (string)Site.Scalar("SELECT TOP 1 F.strUrl FROM dbo.FriendlyUrl F INNER JOIN dbo.Product P ON P.intIDISObject = F.intIDISObject WHERE P.strCode = 'NB-100'");
         using (var visitor = new Visitor())
            Assert.Matches(@"<h1>\s*Notebook Acme 14\s*</h1>", visitor.Page(url));
      }

      /// <summary>The request's query goes with a level's friendly URL through the micromodules.</summary>
      [Fact]
      public void FriendlyUrlKeepsTheQuery()
      {
         using (var visitor = new Visitor())
         {
            var ascending = Visitor.Products(visitor.Page("elektronika/notebooky?ordering=ProductName&ordertype=false"));
            var descending = Visitor.Products(visitor.Page("elektronika/notebooky?ordering=ProductName&ordertype=true"));
            // At least two products are required, otherwise comparing the reversed order proves
            // nothing.
            Assert.True(ascending.Count > 1);
            Assert.Equal(ascending.Select(p => p.Key).Reverse(), descending.Select(p => p.Key));
         }
      }
   }
}
