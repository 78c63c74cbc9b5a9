/*
 * ReservationTests drives visitors over HTTP and measures stock held back with reserved, which
 * sums the unexpired rows of dbo.TempProductReservation for one product. LoadedReservationTests
 * runs in-process instead. It inserts rows directly, runs the private static loader through
 * reflection, and then watches the in-memory amount drop when the timed row expires.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Quaretix.InShop.ShopManager.TempProductReservations;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Temporary product reservations.</summary>
   [Collection("Site")]
   public class ReservationTests
   {
      private static double reserved(int idProduct)
      {
         // A row with a NULL datValidTo fails the comparison with GetDate() and is not counted
         // here.
         return Convert.ToDouble(Site.Scalar("SELECT IsNull(SUM(numAmount), 0) FROM dbo.TempProductReservation WHERE intIDProduct = @id AND datValidTo > GetDate()", "@id", idProduct));
      }

      /// <summary>
      /// Adding to the cart reserves the amount while stock is free; a visitor asking for more
      /// than is free gets nothing; removing the cart line releases its reservation.
      /// </summary>
      [Fact]
      public void ReservationIsLimitedByFreeStockAndReleasedOnRemove()
      {
         int id = Convert.ToInt32(Site.Scalar("SELECT intIDProduct FROM dbo.Product WHERE strCode = 'NB-200'"));
         double before = reserved(id);
         // Free stock is stock minus current reservations, truncated to an int. For example, 10 in
         // store with 3 reserved gives free = 7.
         int free = (int)(Convert.ToDouble(Site.Scalar("SELECT numAmountInStore FROM dbo.Product WHERE intIDProduct = @id", "@id", id)) - before);
         // At least 2 are needed: the first visitor takes free - 1 (at least 1), and exactly one
         // unit is left for the second.
         Assert.True(free >= 2, "free stock " + free);

         using (var first = new Visitor())
         using (var second = new Visitor())
         {
            // With free = 7, the first visitor reserves 6, so the sum becomes before + 6.
            string cart = first.Page("?action=DoAddToCart&IDProduct=" + id + "&Amount=" + (free - 1));
            Assert.Equal(before + free - 1, reserved(id));

            // Asking for 2 when 1 is free reserves nothing; the second visitor's cart stays empty
            // and the sum does not change.
            Assert.Contains("Košík je prázdný.", System.Net.WebUtility.HtmlDecode(second.Page("?action=DoAddToCart&IDProduct=" + id + "&Amount=2")));
            Assert.Equal(before + free - 1, reserved(id));
            // One unit fits exactly, so now all free stock is reserved: before + free.
            second.Page("?action=DoAddToCart&IDProduct=" + id + "&Amount=1");
            Assert.Equal(before + free, reserved(id));

            // The cart item id is read from the remove link in the first visitor's cart page,
            // where & is encoded as &amp;.
            string idCartItem = Regex.Match(cart, @"DoRemoveFromCart&amp;IDCartItem=(\d+)").Groups[1].Value;
            first.Page("?action=DoRemoveFromCart&IDCartItem=" + idCartItem);
            // Removing the first visitor's line releases its free - 1 units, so only the second
            // visitor's 1 unit stays.
            Assert.Equal(before + 1, reserved(id));
         }
      }

      /// <summary>Adding more of a product in the cart stores the line's new amount in its reservation row.</summary>
      [Fact]
      public void ChangedAmountIsStoredInTheReservationRow()
      {
         int id = Convert.ToInt32(Site.Scalar("SELECT intIDProduct FROM dbo.Product WHERE strCode = 'GA-200'"));
         using (var visitor = new Visitor())
         {
            string cart = visitor.Page("?action=DoAddToCart&IDProduct=" + id + "&Amount=1");
            visitor.Page("?action=DoAddToCart&IDProduct=" + id + "&Amount=5");
            // The id comes from the first add; the second add of the same product changes that
            // line, so its row holds 1 + 5 = 6.
            int idCartItem = int.Parse(Regex.Match(cart, @"DoRemoveFromCart&amp;IDCartItem=(\d+)").Groups[1].Value);
            Assert.Equal(6.0, Convert.ToDouble(Site.Scalar("SELECT numAmount FROM dbo.TempProductReservation WHERE intIDProduct = @id AND intIDCartItem = @item",
               "@id", id, "@item", idCartItem)));
            // Removing the line releases the reservation the test made.
            visitor.Page("?action=DoRemoveFromCart&IDCartItem=" + idCartItem);
         }
      }
   }

   /// <summary>Temporary product reservations loaded from the database, in-process.</summary>
   [Collection("InProcess")]
   public class LoadedReservationTests
   {
      /// <summary>
      /// A reservation loaded as at the start is released at its validTo, as a new one is; one
      /// stored without a validTo is loaded too.
      /// </summary>
      [Fact]
      public void LoadedReservationIsReleasedAtItsValidTo()
      {
         // Must run before the ShopManager is built, because the static start reads from the
         // application folder.
         InProcess.Start();
         int id = Convert.ToInt32(Site.Scalar("SELECT intIDProduct FROM dbo.Product WHERE strCode = 'PH-100'"));
         using (var shop = new ShopManager("ReservationTests"))
         {
            // the process's own load first
            Assert.True(Site.WaitFor(() =>
            {
               // int.MaxValue is only a probe id. The call throws
               // EProductsTempReservationsTableLoading while the initial load is running, so the
               // wait ends once the table is loaded.
               try { shop.GetTempProductReservationsAmount(int.MaxValue); return true; }
               catch (EProductsTempReservationsTableLoading) { return false; }
            }));
            // The cart item ids int.MaxValue and int.MaxValue - 1 keep these rows apart from real
            // cart lines. This row expires 3 seconds from now and holds 11 units.
            Site.Exec("INSERT INTO dbo.TempProductReservation (intIDProduct, intIDCartItem, datValidTo, numAmount) VALUES (@id, @item, @validTo, 11)",
               "@id", id, "@item", int.MaxValue, "@validTo", DateTime.Now.AddSeconds(3));
            // This row has no validTo and holds 5 units.
            Site.Exec("INSERT INTO dbo.TempProductReservation (intIDProduct, intIDCartItem, datValidTo, numAmount) VALUES (@id, @item, NULL, 5)",
               "@id", id, "@item", int.MaxValue - 1);
            // The reflection call runs the private static loader on the shop's DBEngine and waits,
            // so both rows are loaded the same way as at start.
            try
            {
               ((Task)typeof(ShopManager).GetMethod("loadProductsTempReservationsTableAsync", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { shop.DBEngine })).Wait();

               double loaded = shop.GetTempProductReservationsAmount(id);
               // At least 16 = 11 + 5, plus any other reservations of PH-100.
               Assert.True(loaded >= 16, "reserved " + loaded);
               // Once the timed row's validTo passes, exactly its 11 units go, and the 5 units
               // without a validTo stay counted.
               Assert.True(Site.WaitFor(() => shop.GetTempProductReservationsAmount(id) == loaded - 11, 10));
            }
            finally
            {
               // Deletes the row stored without a validTo, found by its cart item id.
               Site.Exec("DELETE FROM dbo.TempProductReservation WHERE intIDCartItem = @item", "@item", int.MaxValue - 1);
            }
         }
      }
   }
}
