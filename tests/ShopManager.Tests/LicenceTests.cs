using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Licence and restrictions (job 19): no licence is shipped, so the shop is in demo mode.</summary>
   [Collection("Site")]
   public class LicenceTests
   {
      [Fact]
      public void WithoutLicenceShopIsDemoAndTheRestrictionLoggerRefuses()
      {
         int lastRow = Convert.ToInt32(Site.Scalar("SELECT IsNull(MAX(intIDRow), 0) FROM dbo.Log_Messages"));

         XElement licence = Site.Call("GetServerRestrictions", "all", "true").Descendants()
            .Where(e => e.Name.LocalName == "RestrictionValidityInfoProxy")
            .Single(e => e.Elements().Any(c => c.Name.LocalName == "Name" && c.Value == "licence"));
         Func<string, string> value = name => licence.Elements().Single(c => c.Name.LocalName == name).Value;

         Assert.Equal("demo", value("Limit"));
         Assert.Equal("false", value("IsValid"));
         Assert.Equal(1, Convert.ToInt32(Site.Scalar(
            "SELECT COUNT(*) FROM dbo.Log_Messages WHERE intIDRow > @row AND strMessage LIKE 'RestrictionLoggerService refused%'", "@row", lastRow)));
      }
   }
}
