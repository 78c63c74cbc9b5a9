using System;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Admin work in the site (job 7): the time debug switched by ?ShowTimes for the session.</summary>
   [Collection("Site")]
   public class AdminTests
   {
      [Fact]
      public void ShowTimesSwitchesTheTimeDebugForTheSession()
      {
         string version = Convert.ToString(Site.Scalar("SELECT CONVERT(NVARCHAR(10), intMajorVersion) + '.' + CONVERT(NVARCHAR(10), intMinorVersion) + '.' + CONVERT(NVARCHAR(10), intSubVersion) FROM dbo.App_Version WHERE strKey = 'DB'"));
         using (var visitor = new Visitor())
         {
            Assert.DoesNotContain("App version:", visitor.Page(""));
            Assert.Contains("<!-- \r\nApp version: " + version, visitor.Page("?ShowTimes=1"));
            Assert.Contains("App version: " + version, visitor.Page("?action=ShowCart"));
            Assert.DoesNotContain("App version:", visitor.Page("?ShowTimes=0"));
         }
      }
   }
}
