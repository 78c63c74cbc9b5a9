using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Licence and restrictions: no licence is shipped, so the shop is in demo mode.</summary>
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

      /// <summary>
      /// The validators registered at the shop's start guard the saves: with enabled products up
      /// to the demo limit, the save rules may not enable one more, neither over ten rules (each
      /// product is saved) nor up to ten (one SQL update a rule); the save is refused with the
      /// validator's message.
      /// </summary>
      [Theory]
      [InlineData(10)]
      [InlineData(0)]
      public void InDemoModeEnablingAProductPastTheLimitIsRefused(int otherRules)
      {
         string code = "LIM" + Guid.NewGuid().ToString("N").Substring(0, 8);
         const string product = "INSERT INTO dbo.ISObject (intIDISObjectType, strUniqueID) VALUES (4, @code); "
            + "INSERT INTO dbo.Product (intIDISObject, intIDProductBase, strCode, strName, numAmountInStore, bitForbidden) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), 1, @code, @code, 5, @forbidden)";
         const string rule = "INSERT INTO dbo.ProductSaveRule (intIDISObject, strName, bitActive, intOrder, strConditionField, strConditionOperator, strConditionValue, strTargetField, strTargetValue) "
            + "VALUES (0, @code, 1, 9, 'Code', '=', @value, @target, @targetValue)";
         int finished = Site.Count(Site.ReadLog("AsyncActions.log"), "Finished action PRODUCTSAVERULES");
         try
         {
            // the sample rule forbids the products not in store before
            int enabled = Convert.ToInt32(Site.Scalar("SELECT COUNT(*) FROM dbo.Product INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject "
               + "WHERE ISObject.bitIsDeleted = 0 AND Product.bitForbidden = 0 AND Product.numAmountInStore > 0"));
            for (int i = enabled; i < 100; i++)
               Site.Exec(product, "@code", code + "-" + i, "@forbidden", false);
            Site.Exec(product, "@code", code, "@forbidden", true);
            for (int i = 0; i < otherRules; i++)
               Site.Exec(rule, "@code", code, "@value", code + "-none", "@target", "NewBie", "@targetValue", "1");
            Site.Exec(rule, "@code", code, "@value", code, "@target", "Forbidden", "@targetValue", "0");

            Assert.Contains("max_products: 100 used, 100 allowed in demo mode.", Site.RunAsyncAction("PRODUCTSAVERULES"));
            Assert.True(Convert.ToBoolean(Site.Scalar("SELECT bitForbidden FROM dbo.Product WHERE strCode = @code", "@code", code)));
         }
         finally
         {
            Site.Exec("DELETE FROM dbo.ProductSaveRule WHERE strName = @code", "@code", code);
            Site.Exec("DELETE FROM dbo.Product WHERE strCode LIKE @code", "@code", code + "%");
            Site.Exec("DELETE FROM dbo.ISObject WHERE strUniqueID LIKE @code", "@code", code + "%");
            // the refused action is tried again (without the test's data)
            Site.WaitFor(() => Site.Count(Site.ReadLog("AsyncActions.log"), "Finished action PRODUCTSAVERULES") > finished + 1);
         }
      }
   }
}
