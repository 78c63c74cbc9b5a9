/*
 * Requests Default.aspx over HTTP through Site and checks what it answers. The checks cover the
 * rendered layout, the redirect a request-validation error causes, JSON answers for jsonresult=1,
 * and the security headers together with the script nonce. The values helper reads a header from
 * either of HttpClient's two header collections, so a header is found wherever it is stored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>The shop page Default.aspx.</summary>
   [Collection("Site")]
   public class PageTests
   {
      [Fact]
      public void PageRendersLayoutTemplateWithShopTags()
      {
         using (HttpResponseMessage response = Site.Get(""))
         {
            string html = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Matches(@"<title>\s*Sample shop\s*</title>", html);
            Assert.Contains("Notebook Acme 14", html);
            // If no "shop:" or "runat=" text is left, every server tag of the template was
            // replaced when the page was rendered.
            Assert.DoesNotContain("shop:", html);
            Assert.DoesNotContain("runat=", html);
         }
      }

      /// <summary>
      /// A request-validation error redirects to ?action=showerror, which shows the error page
      /// with the error's message in the visitor's session.
      /// </summary>
      [Fact]
      public void RequestValidationErrorLeadsToTheErrorPage()
      {
         // A client of its own: AllowAutoRedirect is off, so the 302 itself can be asserted, and
         // the CookieContainer makes the second request carry the same session cookie that holds
         // the error message.
         using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new System.Uri(Site.Url) })
         using (HttpResponseMessage response = client.GetAsync("?q=%3Cscript%3E").GetAwaiter().GetResult())
         {
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            // The leading slash is trimmed so the Location path resolves under BaseAddress.
            // HtmlDecode turns entity-encoded characters back into text so the message compares as
            // written.
            string page = WebUtility.HtmlDecode(client.GetStringAsync(response.Headers.Location.PathAndQuery.TrimStart('/')).GetAwaiter().GetResult());
            Assert.Contains("<div class=\"message\">Požadavek obsahuje nepovolenou hodnotu.</div>", page);
            Assert.Contains("<h1>Chyba</h1>", page);
         }
      }

      /// <summary>jsonresult=1 answers the action's result as JSON instead of the page.</summary>
      [Theory]
      [InlineData("?jsonresult=1", "{\"result\": true}")]
      [InlineData("?action=NoSuchTestAction&jsonresult=1", "{\"result\": false, \"error\": \"Action 'NoSuchTestAction' does not exist or is disabled.\"")]
      public void JsonResultAnswersTheActionResult(string query, string expected)
      {
         using (HttpResponseMessage response = Site.Get(query))
         {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // StartsWith because the error case's expected text stops after the error field, so
            // any fields after it do not matter.
            Assert.StartsWith(expected, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
         }
      }

      /// <summary>
      /// The security headers of the configuration (web.config headers.x-frame-options, a header of
      /// its own, headers.Content-Security-Policy with 'nonce-{nonce}'): the policy carries a fresh nonce
      /// per request and every script of the page carries that nonce.
      /// </summary>
      [Fact]
      public void SecurityHeadersAndScriptNonce()
      {
         var nonces = new List<string>();
         // Two requests, so the nonces of the two responses can be compared at the end.
         for (int i = 0; i < 2; i++)
         {
            using (HttpResponseMessage response = Site.Get(""))
            {
               string html = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
               Assert.Equal("SAMEORIGIN", string.Join(",", values(response, "X-Frame-Options")));
               Assert.Equal("nosniff", string.Join(",", values(response, "X-Content-Type-Options")));
               string policy = string.Join(",", values(response, "Content-Security-Policy"));
               // Without a match, Groups[1].Value is empty, so the next assert fails and shows the
               // whole policy.
               string nonce = Regex.Match(policy, "'nonce-([^']+)'").Groups[1].Value;
               Assert.True(nonce.Length > 0, "Content-Security-Policy: " + policy);
               MatchCollection scripts = Regex.Matches(html, "<script[^>]*>");
               Assert.NotEmpty(scripts);
               // Each script start tag must carry the nonce from this same response's policy.
               Assert.All(scripts.Cast<Match>(), m => Assert.Contains("nonce=\"" + nonce + "\"", m.Value));
               nonces.Add(nonce);
            }
         }
         Assert.NotEqual(nonces[0], nonces[1]);
      }

      private static IEnumerable<string> values(HttpResponseMessage response, string name)
      {
         IEnumerable<string> found;
         // A name stored in neither collection gives an empty sequence, so the join is "" and the
         // equality assert fails with that value.
         return response.Headers.TryGetValues(name, out found) || response.Content.Headers.TryGetValues(name, out found) ? found : new string[0];
      }
   }
}
