using System;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>
   /// Client caching: a catalogue page the visitor got within the caching
   /// interval (ClientCaching.Catalogue.Interval, 3 minutes) is answered 304 Not Modified; an
   /// older copy, or one from before a change of the visitor's cart or language, gets the page
   /// again.
   /// </summary>
   [Collection("Site")]
   public class ClientCachingTests
   {
      [Theory]
      [InlineData(0, HttpStatusCode.NotModified)]
      [InlineData(-10, HttpStatusCode.OK)]
      public void ProductDetailAnswersNotModifiedWithinTheInterval(int minutes, HttpStatusCode expected)
      {
         int id = Convert.ToInt32(Site.Scalar("SELECT intIDProduct FROM dbo.Product WHERE strCode = 'GA-100'"));
         using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
         {
            client.GetAsync(Site.Url).GetAwaiter().GetResult().Dispose();
            // If-Modified-Since holds whole seconds: the visitor's copy is younger than the
            // session's first changes only a second later
            System.Threading.Thread.Sleep(1100);
            var request = new HttpRequestMessage(HttpMethod.Get, Site.Url + "?action=DoViewProductDetail&IDProduct=" + id);
            request.Headers.IfModifiedSince = DateTimeOffset.UtcNow.AddMinutes(minutes);
            using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult())
               Assert.Equal(expected, response.StatusCode);
         }
      }

      /// <summary>A copy from before a change of the visitor's cart gets the page again.</summary>
      [Fact]
      public void CopyFromBeforeACartChangeGetsThePage()
      {
         int id = Convert.ToInt32(Site.Scalar("SELECT intIDProduct FROM dbo.Product WHERE strCode = 'GA-300'"));
         using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
         {
            string cart;
            Assert.Equal(HttpStatusCode.OK, detailWithCopyFromBefore(client, "?action=DoAddToCart&IDProduct=" + id, id, out cart));
            string idCartItem = System.Text.RegularExpressions.Regex.Match(cart, @"IDCartItem=(\d+)").Groups[1].Value;
            client.GetStringAsync(Site.Url + "?action=DoRemoveFromCart&IDCartItem=" + idCartItem).GetAwaiter().GetResult();
         }
      }

      /// <summary>A copy from before a change of the visitor's language gets the page again.</summary>
      [Fact]
      public void CopyFromBeforeALanguageChangeGetsThePage()
      {
         int id = Convert.ToInt32(Site.Scalar("SELECT intIDProduct FROM dbo.Product WHERE strCode = 'GA-100'"));
         string change = "?action=DoChangeLanguage&LangID=" + Site.Scalar("SELECT intIDLanguage FROM dbo.Language WHERE strCode = 'en'");
         string page;
         using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            Assert.Equal(HttpStatusCode.OK, detailWithCopyFromBefore(client, change, id, out page));
      }

      /// <summary>
      /// The status of the product detail asked with a copy from before the change (the page the
      /// change answered is handed out).
      /// </summary>
      private static HttpStatusCode detailWithCopyFromBefore(HttpClient client, string change, int id, out string changed)
      {
         client.GetAsync(Site.Url).GetAwaiter().GetResult().Dispose();
         System.Threading.Thread.Sleep(1100);
         DateTimeOffset copy = DateTimeOffset.UtcNow;
         System.Threading.Thread.Sleep(1100);
         changed = client.GetStringAsync(Site.Url + change).GetAwaiter().GetResult();
         var request = new HttpRequestMessage(HttpMethod.Get, Site.Url + "?action=DoViewProductDetail&IDProduct=" + id);
         request.Headers.IfModifiedSince = copy;
         using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult())
            return response.StatusCode;
      }
   }
}
