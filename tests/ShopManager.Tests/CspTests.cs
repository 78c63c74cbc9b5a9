using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>CSP and external resources (job 15).</summary>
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

         string finished = Site.Finished("CreateAutoCSPHeader(0)", () => Site.Call("InvokeAsyncAction", "actionName", "CreateAutoCSPHeader", "targetID", "0"));
         Assert.True(finished.Contains("Result: True"), finished);

         string[] lines = File.ReadAllLines(Path.Combine(Site.WebDir, "App_Data", "CSPHeader.txt"));
         string active = lines.Single(l => l.StartsWith("ActiveCSPHeader="));
         string test = lines.Single(l => l.StartsWith("TestCSPHeader="));
         Assert.Contains("script-src 'self' 'nonce-{nonce}'", active);
         Assert.Equal(inActive, active.Contains(host));
         Assert.Equal(inTest, test.Contains(host));
      }
   }

   /// <summary>Names of the nonce-rewritten copies of custom pages (job 15).</summary>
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
