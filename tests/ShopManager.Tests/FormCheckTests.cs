using System;
using System.Linq;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Security.InputFilter;
using Quaretix.InShop.Modules;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Form checks of a shop manager on the site's configuration and database.</summary>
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

   /// <summary>Registration through the site: the form of the layout posted to DoCreateAccount.</summary>
   [Collection("Site")]
   public class RegistrationTests
   {
      private static string register(Visitor visitor, string regType, string email, params string[] more)
      {
         return System.Net.WebUtility.HtmlDecode(visitor.Post("?action=DoCreateAccount", new[] { "RegType", regType, "Account.Email", email, "Account.Password", "secret-1",
            "Subject.FirstName", "Jan", "Subject.LastName", "Novak", "Subject.InvoiceAddress.Street", "Dlouha", "Subject.InvoiceAddress.StreetNo", "12",
            "Subject.InvoiceAddress.City", "Praha 1", "Subject.InvoiceAddress.ZipCode", "110 00", "Subject.InvoiceAddress.CountryTextCode", "CZ" }.Concat(more).ToArray()));
      }

      /// <summary>
      /// The checks run in turn (obliged entries, e-mail, input quality); the first failing one
      /// refuses the form with its message in the visitor's language, naming the entries.
      /// </summary>
      [Theory]
      [InlineData("", "", "Chybí povinný údaj: account.email")]
      [InlineData("jan@example", "", "Údaj není platný: Account.Email")]
      [InlineData("jan@example.cz", "1'; DROP TABLE dbo.Account --", "Formulář obsahuje nepovolenou hodnotu.")]
      public void RefusedFormShowsTheCheckMessage(string email, string phone, string message)
      {
         using (var visitor = new Visitor())
         {
            string page = register(visitor, "person", email, "Subject.Phone", phone);
            Assert.Contains("<div class=\"message\">" + message + "</div>", page);
            Assert.Contains("Přihlášen jako Guest", page);
         }
      }

      /// <summary>A valid form saves the account with its subject and invoice address and logs the visitor in; a firm's VAT ID is verified in the VAT register stand-in.</summary>
      [Theory]
      [InlineData("person", "0 0 0 Praha 1")]
      [InlineData("firm", "1 2 2 Praha 1")]
      public void ValidFormCreatesTheAccountAndLogsIn(string regType, string saved)
      {
         string email = Guid.NewGuid().ToString("N") + "@example.cz";
         using (var visitor = new Visitor())
         {
            string page = register(visitor, regType, email, "Subject.Firm.CompanyName", "Sample Firm s.r.o.", "Subject.Firm.TaxID", "CZ12345678");
            Assert.Contains("Váš účet byl vytvořen.", page);
            Assert.Contains("Přihlášen jako " + email, page);
         }
         Assert.Equal(saved, (string)Site.Scalar("SELECT CONVERT(NVARCHAR(10), s.intSubjectType) + ' ' + CONVERT(NVARCHAR(10), s.intTaxPayerVerification) + ' ' + CONVERT(NVARCHAR(10), ad.intTaxPayerVerification) + ' ' + ad.strCity "
            + "FROM dbo.Account a INNER JOIN dbo.Subject s ON s.intIDSubject = a.intIDSubject INNER JOIN dbo.Address ad ON ad.intIDAddress = s.intIDInvoiceAddress WHERE a.strUsername = @u", "@u", email));
      }

      /// <summary>The VAT ID check's JSON result gives its date as a JSON string.</summary>
      [Fact]
      public void CheckTaxIDJsonQuotesTheDate()
      {
         using (var visitor = new Visitor())
            Assert.Matches("\"VERIFIED_ON\": \"\\d{4}-\\d\\d-\\d\\dT", visitor.Page("?action=CheckTaxID&TaxID=CZ12345678&CountryCode=CZ&jsonresult=1"));
      }
   }
}
