using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>CSP and external resources.</summary>
   [Collection("Site")]
   public class CspTests
   {
      /// <summary>
      /// CreateAutoCSPHeader builds the automatic policies from the external-resource inventory:
      /// the active one allows the allowed resources, the test one also those not yet evaluated,
      /// neither the denied ones.
      /// </summary>
      [Theory]
      [InlineData(1, true, true)]
      [InlineData(0, false, true)]
      [InlineData(2, false, false)]
      public void AutoCspHeaderListsResourcesByAllowance(int allowance, bool inActive, bool inTest)
      {
         string host = "https://t" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".example";
         Site.Exec("INSERT INTO dbo.ExternalResource (strUrl, intResourceType, intUrlType, intAllowance, bitAutoAdded, datCreatedOn) VALUES (@url, 0, 3, @allowance, 1, GetDate())",
            "@url", host, "@allowance", allowance);

         string finished = Site.Finished("CreateAutoCSPHeader(0)", () => Site.Call("InvokeAsyncAction", "actionName", "CreateAutoCSPHeader", "targetID", "0", "parameters", ""));
         Assert.True(finished.Contains("Result: True"), finished);

         string[] lines = File.ReadAllLines(Path.Combine(Site.WebDir, "App_Data", "CSPHeader.txt"));
         string active = lines.Single(l => l.StartsWith("ActiveCSPHeader="));
         string test = lines.Single(l => l.StartsWith("TestCSPHeader="));
         Assert.Contains("script-src 'self' 'nonce-{nonce}'", active);
         Assert.Equal(inActive, active.Contains(host));
         Assert.Equal(inTest, test.Contains(host));
      }

      /// <summary>InvokeAsyncAction hands the action its parameters: CheckCSPInCustomPage analyses the given page.</summary>
      [Fact]
      public void CheckCspInCustomPageGetsItsPage()
      {
         string parameters = "VirtualPath=~/layout/pages/info.ascx&PhysicalPath=" + Uri.EscapeDataString(Path.Combine(Site.WebDir, "layout", "pages", "info.ascx"));
         string finished = Site.Finished("CheckCSPInCustomPage(17)", () => Site.Call("InvokeAsyncAction", "actionName", "CheckCSPInCustomPage", "targetID", "17", "parameters", parameters));
         Assert.Contains("Result: True, Message: ~/layout/pages/info.ascx:", finished);
      }

      /// <summary>
      /// A custom page is loaded through ShopManager.GetPhysTemplatePath: once the shop has made its
      /// processed copy (sample CSPSETTING CustomPages), its inline script carries the page's nonce.
      /// </summary>
      [Fact]
      public void CustomPageInlineScriptGetsThePageNonce()
      {
         string nonce = null, script = null;
         Site.WaitFor(() =>
         {
            using (HttpResponseMessage response = Site.Get("?action=ShowPage&formtemplate=info.ascx"))
            {
               nonce = Regex.Match(Policy(response), "'nonce-([^']+)'").Groups[1].Value;
               script = Regex.Match(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), "<script[^>]*>document.documentElement").Value;
               return script.Contains("nonce=");
            }
         });
         Assert.Contains("nonce=\"" + nonce + "\"", script);
      }

      internal static string Policy(HttpResponseMessage response)
      {
         IEnumerable<string> values;
         return response.Headers.TryGetValues("Content-Security-Policy", out values) ? string.Join(",", values) : string.Empty;
      }
   }

   /// <summary>
   /// The site in the automatic CSP mode (web.config headers.csp.auto, active level HTTPONLY, no
   /// headers.Content-Security-Policy) and its first page; Dispose puts the configuration back.
   /// Each change restarts the site.
   /// </summary>
   public sealed class AutoCspSite : IDisposable
   {
      private static readonly string _config = Path.Combine(Site.WebDir, "web.config");
      private readonly string _original = File.ReadAllText(_config);
      public readonly HttpStatusCode FirstStatus;
      public readonly string FirstPolicy;

      public AutoCspSite()
      {
         restart(Regex.Replace(_original, "<add key=\"headers.Content-Security-Policy\"[^>]*/>",
            "<add key=\"headers.csp.auto\" value=\"true\"/><add key=\"headers.csp.auto.activelevel\" value=\"HTTPONLY\"/>"));
         using (HttpResponseMessage response = Site.Get(""))
         {
            FirstStatus = response.StatusCode;
            FirstPolicy = CspTests.Policy(response);
         }
      }

      /// <summary>
      /// Writes the configuration and waits for the site's new start (Global.asax); a request that
      /// reaches the unloading site gets no answer and is given up.
      /// </summary>
      private static void restart(string config)
      {
         const string started = "RunStartupAppChecksAsync started";
         int before = Site.Count(Site.ReadLog("AsyncActions.log"), started);
         File.WriteAllText(_config, config);
         using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
            Assert.True(Site.WaitFor(() =>
            {
               try
               {
                  http.GetAsync(Site.Url + "MiscWebService.asmx").GetAwaiter().GetResult().Dispose();
               }
               catch (System.Threading.Tasks.TaskCanceledException)
               {
               }
               return Site.Count(Site.ReadLog("AsyncActions.log"), started) > before;
            }, 120), "the site did not restart");
      }

      public void Dispose()
      {
         restart(_original);
      }
   }

   /// <summary>The automatic Content-Security-Policy (headers.csp.auto).</summary>
   [Collection("Site")]
   public class AutoCspTests : IClassFixture<AutoCspSite>
   {
      private readonly AutoCspSite _site;

      public AutoCspTests(AutoCspSite site)
      {
         _site = site;
      }

      /// <summary>The site ships App_Data/CSPHeader.txt: its first page carries the automatic policy.</summary>
      [Fact]
      public void FirstPageCarriesTheAutoPolicy()
      {
         Assert.Equal(HttpStatusCode.OK, _site.FirstStatus);
         Assert.Matches("script-src 'self' 'nonce-[^{']+'", _site.FirstPolicy);
      }

      /// <summary>A policy that CreateAutoCSPHeader makes is used from the next page on, without a restart.</summary>
      [Fact]
      public void NewAutoPolicyIsUsedAtOnce()
      {
         string host = "https://n" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".example";
         Site.Exec("INSERT INTO dbo.ExternalResource (strUrl, intResourceType, intUrlType, intAllowance, bitAutoAdded, datCreatedOn) VALUES (@url, 0, 3, 1, 1, GetDate())", "@url", host);
         Site.Finished("CreateAutoCSPHeader(0)", () => Site.Call("InvokeAsyncAction", "actionName", "CreateAutoCSPHeader", "targetID", "0", "parameters", ""));
         using (HttpResponseMessage response = Site.Get(""))
            Assert.Contains(host, CspTests.Policy(response));
      }
   }

   /// <summary>Names of the nonce-rewritten copies of custom pages.</summary>
   [Collection("InProcess")]
   public class ProcessedCopyTests
   {
      public ProcessedCopyTests()
      {
         InProcess.Start();
      }

      [Theory]
      [InlineData("/shop/layout/pages/info.ascx", "/shop/layout/pages/info.processed.ascx")]
      [InlineData("/shop/layout/pages/info.processed.ascx", "/shop/layout/pages/info.processed.ascx")]
      [InlineData("/shop/custom/page.aspx", "/shop/custom/page.processed.aspx")]
      public void ProcessedCopyLivesBesideTheOriginal(string original, string processed)
      {
         Assert.Equal(processed, ShopManager.GetProcessedFullFileName(original));
      }
   }
}
