using System.Linq;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Security.InputFilter;
using Quaretix.InShop.Modules;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Form checks (job 6) of a shop manager on the site's configuration and database.</summary>
   [Collection("InProcess")]
   public class FormCheckTests
   {
      public FormCheckTests()
      {
         InProcess.Start();
      }

      private static InShopModuleParametersTable form(params string[] nameValues)
      {
         var parameters = new InShopModuleParametersTable();
         for (int i = 0; i + 1 < nameValues.Length; i += 2)
            parameters.Add(nameValues[i], nameValues[i + 1]);
         return parameters;
      }

      /// <summary>Shop.InputValidation patterns apply to every field whose name ends with the pattern's key.</summary>
      [Theory]
      [InlineData("Customer.Email", "jan@example.cz", true)]
      [InlineData("Customer.Email", "jan@example", false)]
      [InlineData("SubjectEmail", "jan@", false)]
      [InlineData("Customer.Phone", "@@", true)]
      public void EntriesAreCheckedByTheConfiguredPatterns(string field, string value, bool valid)
      {
         using (var shop = new ShopManager("FormCheckTests"))
         {
            Error error = shop.CheckValidity(form(field, value));

            Assert.Equal(valid, error == null);
            if (!valid)
            {
               Assert.IsType<ENotValidEntry>(error.LastException);
               Assert.Equal(new object[] { field }, error.UserArray.ToArray());
            }
         }
      }

      [Fact]
      public void MissingObligedEntriesAreListed()
      {
         using (var shop = new ShopManager("FormCheckTests"))
         {
            Error error = shop.CheckObligedEntries(new[] { "Name", "Email", "City" }, form("Name", "Jan", "Email", ""));

            Assert.IsType<EMissingEntry>(error.LastException);
            Assert.Equal(new object[] { "Email", "City" }, error.UserArray.ToArray());
         }
      }

      /// <summary>The worst value of the form decides; plain text is OK, markup suspect, injection highly suspect.</summary>
      [Theory]
      [InlineData("Jan Novák", "Na Příkopě 12", InputQuality.OK)]
      [InlineData("Jan <b>Novák</b>", "Na Příkopě 12", InputQuality.Suspect)]
      [InlineData("Jan <b>Novák</b>", "x' OR 1=1 --", InputQuality.HighlySuspect)]
      public void InputQualityIsTheWorstOfTheForm(string name, string street, InputQuality expected)
      {
         using (var shop = new ShopManager("FormCheckTests"))
            Assert.Equal(expected, shop.CheckInputQuality(form("Name", name, "Street", street)));
      }
   }
}
