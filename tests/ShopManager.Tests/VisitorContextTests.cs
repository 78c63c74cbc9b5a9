/*
 * Drives one Visitor session through the page actions that change currency and language, and
 * compares what is rendered. The currency test reads EUR's exchange rate and checks that each
 * product's crown price divided by that rate, rounded to 2 decimals, equals its euro price. The
 * language test checks layout texts and action messages, both as HTML and as JSON with the message
 * code.
 */
using System;
using System.Linq;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>The visitor's context: the chosen currency prices the catalogue.</summary>
   [Collection("Site")]
   public class VisitorContextTests
   {
      [Fact]
      public void CurrencyChangeConvertsPricesByTheExchangeRate()
      {
         int idEuro = Convert.ToInt32(Site.Scalar("SELECT intIDCurrency FROM dbo.Currency WHERE strCode = 'EUR'"));
         int idCrown = Convert.ToInt32(Site.Scalar("SELECT intIDCurrency FROM dbo.Currency WHERE strCode = 'CZK'"));
         // Example: a crown price of 2500 with a rate of 25 should be shown as 100.00 in euros.
         decimal rate = Convert.ToDecimal(Site.Scalar("SELECT numExchangeRate FROM dbo.Currency WHERE intIDCurrency = @id", "@id", idEuro));

         using (var visitor = new Visitor())
         {
            // Switching to crowns first gives a crown page whatever currency the visitor starts
            // in.
            string crowns = visitor.Page("?action=DoChangeCurrency&CurrID=" + idCrown);
            string euros = visitor.Page("?action=DoChangeCurrency&CurrID=" + idEuro);

            Assert.Contains(" EUR", euros);
            Assert.DoesNotContain(" CZK", euros);
            var inCrowns = Visitor.Products(crowns);
            // Keyed by product name; ToDictionary throws if two products share a name.
            var inEuros = Visitor.Products(euros).ToDictionary(p => p.Key, p => p.Value);
            Assert.NotEmpty(inCrowns);
            // Math.Round on decimal with no mode rounds a midpoint to the even digit.
            Assert.All(inCrowns, p => Assert.Equal(Math.Round(p.Value / rate, 2), inEuros[p.Key]));
         }
      }

      /// <summary>The layout's texts and the actions' messages (by message code) follow the language.</summary>
      [Fact]
      public void LanguageChangeShowsTextsAndMessagesOfTheLanguage()
      {
         using (var visitor = new Visitor())
         {
            Assert.Contains(">Buy</a>", visitor.Page("?action=DoChangeLanguage&LangID=" + Site.Scalar("SELECT intIDLanguage FROM dbo.Language WHERE strCode = 'en'")));
            // IDProduct=0 matches no product, so the action's message is shown, here in English.
            Assert.Contains("<div class=\"message\">The product does not exist.</div>", visitor.Page("?action=DoViewProductDetail&IDProduct=0"));
            Assert.Contains(">Košík</a>", System.Net.WebUtility.HtmlDecode(visitor.Page("?action=DoChangeLanguage&LangID=" + Site.Scalar("SELECT intIDLanguage FROM dbo.Language WHERE strCode = 'cs'"))));
            // The JSON answer carries the message code next to the translated error, now in Czech
            // after the switch back.
            Assert.Contains("\"error\": \"Produkt neexistuje.\", \"msgcode\": \"MsgProductNotFound\"", visitor.Page("?action=DoViewProductDetail&IDProduct=0&jsonresult=1"));
         }
      }
   }
}
