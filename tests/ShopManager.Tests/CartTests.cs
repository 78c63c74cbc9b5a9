/*
 * Checks the cart through separate Visitor sessions. A product added by one session is seen by
 * another that opens the shop with the owner's session ID as share_id, but not by an unrelated
 * session. An amount that is not a number is refused and leaves the cart empty.
 */
using System;
using System.Net;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Cart data and sharing.</summary>
   [Collection("Site")]
   public class CartTests
   {
      /// <summary>Another visitor opening the shop with ?share_id=&lt;session&gt; works on the same cart.</summary>
      [Fact]
      public void SharedCartIsSeenByAnotherVisitor()
      {
         // The product is looked up by its code, so the test does not depend on database IDs.
         int id = Convert.ToInt32(Site.Scalar("SELECT intIDProduct FROM dbo.Product WHERE strCode = 'GA-300'"));
         using (var owner = new Visitor())
         using (var guest = new Visitor())
         {
            Assert.Contains("Konev 10 l &times; 2", owner.Page("?action=DoAddToCart&Amount=2&IDProduct=" + id));
            Assert.Contains("Košík je prázdný.", WebUtility.HtmlDecode(guest.Page("?action=ShowCart")));

            using (var shared = new Visitor())
            {
               // The session ID is URL-encoded so that any character in it survives the query
               // string.
               shared.Page("?share_id=" + WebUtility.UrlEncode(owner.SessionID));
               Assert.Contains("Konev 10 l &times; 2", shared.Page("?action=ShowCart"));
            }
         }
      }

      [Fact]
      public void AmountThatIsNoNumberIsRefusedAsANegativeOne()
      {
         int id = Convert.ToInt32(Site.Scalar("SELECT intIDProduct FROM dbo.Product WHERE strCode = 'GA-300'"));
         using (var visitor = new Visitor())
         {
            // The page is HTML-decoded so the accented messages compare as plain text.
            string page = WebUtility.HtmlDecode(visitor.Page("?action=DoAddToCart&Amount=abc&IDProduct=" + id));
            Assert.Contains("Množství musí být kladné.", page);
            Assert.Contains("Košík je prázdný.", page);
         }
      }
   }
}
