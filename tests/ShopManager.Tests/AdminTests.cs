/*
 * Drives the running site through Visitor sessions and reads or cleans the database through Site
 * to check admin features. The ShowTimes and pricelog query switches turn per-session debug output
 * on and off. The AdminLogin form is posted first with a wrong and then with the right password.
 * An admin module action is refused on a visitor page but runs when queued as an async action.
 */
using System;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Admin work in the site: time debug and price log for the session, admin login.</summary>
   [Collection("Site")]
   public class AdminTests
   {
      [Fact]
      public void ShowTimesSwitchesTheTimeDebugForTheSession()
      {
         // The version is joined from three integer columns of the 'DB' row, so 3, 1 and 7 give
         // "3.1.7"; the timing output must show exactly this string.
         string version = Convert.ToString(Site.Scalar("SELECT CONVERT(NVARCHAR(10), intMajorVersion) + '.' + CONVERT(NVARCHAR(10), intMinorVersion) + '.' + CONVERT(NVARCHAR(10), intSubVersion) FROM dbo.App_Version WHERE strKey = 'DB'"));
         using (var visitor = new Visitor())
         {
            Assert.DoesNotContain("App version:", visitor.Page(""));
            // The output starts inside an HTML comment followed by CRLF, so it stays hidden in the
            // rendered page.
            Assert.Contains("<!-- \r\nApp version: " + version, visitor.Page("?ShowTimes=1"));
            // This request has no switch, so the output showing here proves the setting is kept in
            // the session.
            Assert.Contains("App version: " + version, visitor.Page("?action=ShowCart"));
            Assert.DoesNotContain("App version:", visitor.Page("?ShowTimes=0"));
         }
      }

      /// <summary>The posted login form reaches ShopManager.DoAdminLogin; a failure is recorded by the login protector.</summary>
      [Fact]
      public void AdminLoginFormLogsInAndRecordsFailures()
      {
         object admin = Site.Scalar("SELECT intIDAccount FROM dbo.Account WHERE strUsername = 'admin'");
         using (var visitor = new Visitor())
         {
            // The finally block removes the failure row even when an assertion fails, so the next
            // run again finds exactly one row.
            try
            {
               string failed = visitor.Post("", "action", "AdminLogin", "UserName", "admin-test-wrong", "Password", "x");
               // The page is HTML-decoded because it may send the accented letters as entities.
               Assert.Contains("Přihlášení se nezdařilo.", System.Net.WebUtility.HtmlDecode(failed));
               Assert.Equal(1, Convert.ToInt32(Site.Scalar("SELECT COUNT(*) FROM dbo.LoginFailure WHERE strLogin = 'admin-test-wrong' AND strKind = 'password'")));
            }
            finally
            {
               Site.Exec("DELETE FROM dbo.LoginFailure WHERE strLogin = 'admin-test-wrong'");
            }
            // Sessions of the admin account are counted before the good login, so the check below
            // needs no fixed number.
            int sessions = Convert.ToInt32(Site.Scalar("SELECT COUNT(*) FROM dbo.Session WHERE intIDAccount = @id", "@id", admin));
            // An empty message div means the login showed no error.
            Assert.Contains("<div class=\"message\"></div>", visitor.Post("", "action", "AdminLogin", "UserName", "admin", "Password", "admin-sample"));
            Assert.Equal(sessions + 1, Convert.ToInt32(Site.Scalar("SELECT COUNT(*) FROM dbo.Session WHERE intIDAccount = @id", "@id", admin)));
         }
      }

      /// <summary>
      /// From a visitor's address (ip=0) the page answers the admin module's action as an unknown
      /// one; RunAsyncAction still runs it.
      /// </summary>
      [Fact]
      public void AdminActionIsRefusedOnAVisitorsPageAndRunsAsAsyncAction()
      {
         using (var visitor = new Visitor())
            Assert.Contains("Action 'ReloadPickupPoints' does not exist or is disabled.", visitor.Page("?action=ReloadPickupPoints&jsonresult=1&ip=0"));
         Assert.Contains("Result: True", Site.RunAsyncAction("RELOADPICKUPPOINTS"));
      }

      /// <summary>?pricelog=1 shows the steps of the listed products' price calculation for the session.</summary>
      [Fact]
      public void PriceLogShowsThePriceCalculation()
      {
         using (var visitor = new Visitor())
         {
            string page = visitor.Page("?pricelog=1");
            // If the marker is missing, IndexOf returns -1 and Substring throws, which fails the
            // test as well.
            string log = page.Substring(page.IndexOf("PriceLog: IDProduct=", StringComparison.Ordinal));
            Assert.NotEmpty(Visitor.Products(page));
            // Each listed price is formatted the invariant way, so 12345.5 gives "12,345.50", and
            // "\n" requires it to end a log line.
            Assert.All(Visitor.Products(page), p => Assert.Contains(p.Value.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture) + "\n", log));
            Assert.DoesNotContain("PriceLog:", visitor.Page("?pricelog=0"));
         }
      }
   }
}
