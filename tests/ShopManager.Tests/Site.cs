/*
 * Helpers for tests that drive the running shop over HTTP, query its database and read its log
 * files. The static Site class keeps one shared HttpClient with no cookies. Call posts name/value
 * pairs to the web service and parses the XML reply, and Lines pulls the string elements out of
 * it. Visitor reuses these with its own cookie-keeping client, so its calls share one server
 * session. Scalar and Exec open a new connection for each statement, and Finished pairs WaitFor
 * with counting log markers to find the line a background action writes after it is started.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>
   /// The running site started by start.sh (SHOP_URL, SQL_PORT, RUN_DIR): its page, the admin web
   /// service MiscWebService.asmx, the SQL Server stand-in's database and the site's files.
   /// </summary>
   internal static class Site
   {
      public static readonly string Url = env("SHOP_URL", "http://127.0.0.1:8080/").TrimEnd('/') + "/";
      public static readonly string WebDir = Path.Combine(env("RUN_DIR", "/tmp/inshop-run"), "web");
      private static readonly string _connection = "Data Source=127.0.0.1," + env("SQL_PORT", "14330")
         + ";Initial Catalog=shop;User ID=sa;Password=x;Encrypt=false";
      /// <summary>
      /// Shared by every Site call: without cookies these requests carry no session, and a redirect
      /// is returned rather than followed, so a 302 fails the success assertion in Call.
      /// </summary>
      private static readonly HttpClient _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
      {
         Timeout = TimeSpan.FromSeconds(60)
      };

      /// <summary>
      /// An unset variable and an empty one both fall back to the default.
      /// </summary>
      private static string env(string name, string defValue)
      {
         string value = Environment.GetEnvironmentVariable(name);
         return string.IsNullOrEmpty(value) ? defValue : value;
      }

      public static HttpResponseMessage Get(string relativeUrl)
      {
         // Blocks on the async request; the caller owns the response and must dispose it.
         return _http.GetAsync(Url + relativeUrl).GetAwaiter().GetResult();
      }

      /// <summary>Calls a MiscWebService method with HTTP POST form data; the response document.</summary>
      public static XDocument Call(string method, params string[] nameValues)
      {
         return Call(_http, method, nameValues);
      }

      public static XDocument Call(HttpClient http, string method, params string[] nameValues)
      {
         var form = new List<KeyValuePair<string, string>>();
         // Arguments alternate name, value; the loop needs i + 1 in range, so a trailing unpaired
         // name is dropped.
         for (int i = 0; i + 1 < nameValues.Length; i += 2)
            form.Add(new KeyValuePair<string, string>(nameValues[i], nameValues[i + 1]));
         using (HttpResponseMessage response = http.PostAsync(Url + "MiscWebService.asmx/" + method, new FormUrlEncodedContent(form)).GetAwaiter().GetResult())
         {
            string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // The message carries the status code and body, so a failed service call shows the
            // server's error text.
            Assert.True(response.IsSuccessStatusCode, method + " answered " + (int)response.StatusCode + ": " + body);
            // An empty body yields an empty XDocument whose Root is null, instead of a parse
            // exception.
            return body.Length == 0 ? new XDocument() : XDocument.Parse(body);
         }
      }

      /// <summary>The string array a MiscWebService method returns.</summary>
      public static string[] Lines(string method, params string[] nameValues)
      {
         return Lines(_http, method, nameValues);
      }

      public static string[] Lines(HttpClient http, string method, params string[] nameValues)
      {
         // Matching on the local name ignores whatever namespace the service puts on its string
         // elements; values come back in document order.
         return Call(http, method, nameValues).Descendants().Where(e => e.Name.LocalName == "string").Select(e => e.Value).ToArray();
      }

      public static object Scalar(string sql, params object[] nameValues)
      {
         using (var connection = new SqlConnection(_connection))
         using (SqlCommand command = command_(connection, sql, nameValues))
         {
            connection.Open();
            object value = command.ExecuteScalar();
            // A SQL NULL comes back as DBNull and is mapped to null, as is the null ExecuteScalar
            // gives for no rows, so callers can test for null in both cases.
            return value == DBNull.Value ? null : value;
         }
      }

      public static int Exec(string sql, params object[] nameValues)
      {
         using (var connection = new SqlConnection(_connection))
         using (SqlCommand command = command_(connection, sql, nameValues))
         {
            connection.Open();
            return command.ExecuteNonQuery();
         }
      }

      private static SqlCommand command_(SqlConnection connection, string sql, object[] nameValues)
      {
         var command = new SqlCommand(sql, connection);
         for (int i = 0; i + 1 < nameValues.Length; i += 2)
            command.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value);
         return command;
      }

      public static string ReadLog(string name)
      {
         string path = Path.Combine(WebDir, "Logs", name);
         // A log that does not exist yet reads as empty, so a count taken before the site's first
         // write is zero.
         if (!File.Exists(path))
            return string.Empty;
         // Sharing ReadWrite and Delete lets the file be read while the site still holds it open
         // for writing.
         using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
         using (var reader = new StreamReader(stream))
            return reader.ReadToEnd();
      }

      public static int Count(string text, string part)
      {
         int count = 0;
         // Counts non-overlapping ordinal matches, resuming after each hit: "aaaa" with "aa"
         // counts 2.
         for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + part.Length, StringComparison.Ordinal))
            count++;
         return count;
      }

      /// <summary>Polls until the probe holds (background work of the site); false after the timeout.</summary>
      public static bool WaitFor(Func<bool> probe, int seconds = 60)
      {
         // The probe is tried first, then every 250 ms; a probe that holds returns at once, and
         // after the deadline the call gives false.
         DateTime end = DateTime.Now.AddSeconds(seconds);
         while (!probe())
         {
            if (DateTime.Now > end)
               return false;
            Thread.Sleep(250);
         }
         return true;
      }

      /// <summary>
      /// Queues an async action through the web service and waits for the site's async-actions
      /// log to tell how it ended: the new ">>> Finished action TYPE, returns Result: ..." line.
      /// </summary>
      public static string RunAsyncAction(string actionType)
      {
         return Finished(actionType, () => Call("RunAsyncAction", "actionType", actionType, "parameters", ""));
      }

      /// <summary>Starts the action and returns its new "Finished action NAME, returns ..." log line.</summary>
      public static string Finished(string actionName, Action start)
      {
         string marker = "Finished action " + actionName + ", returns ";
         // Markers already in the log are counted first, so a line left by an earlier run of the
         // same action is not taken for this one.
         int before = Count(ReadLog("AsyncActions.log"), marker);
         start();
         Assert.True(WaitFor(() => Count(ReadLog("AsyncActions.log"), marker) > before), actionName + " did not finish in 60 s");
         string log = ReadLog("AsyncActions.log");
         int at = -1;
         // Steps to occurrence number before + 1: with before = 2 the loop runs three times and
         // stops on the third marker, the first new one.
         for (int i = 0; i <= before; i++)
            at = log.IndexOf(marker, at + 1, StringComparison.Ordinal);
         // The returned line ends at the next newline, or at the end of the log if none follows.
         int end = log.IndexOf('\n', at);
         return log.Substring(at, (end < 0 ? log.Length : end) - at);
      }

      /// <summary>The report of one app checker from RunAppChecks: "Name: STATUS" and its lines.</summary>
      public static string[] AppCheck(string checkName, string method = "RunAppChecks")
      {
         string[] lines = Lines(method);
         // FirstOrDefault gives null when no line matches, and IndexOf of null gives -1, which the
         // assertion reports with every line received.
         int start = Array.IndexOf(lines, lines.FirstOrDefault(l => l.StartsWith(checkName + ": ")));
         Assert.True(start >= 0, checkName + " missing in " + string.Join("\n", lines));
         int end = start + 1;
         // A check's detail lines are those indented by two spaces; the block ends at the first
         // unindented line or the end of the list.
         while (end < lines.Length && lines[end].StartsWith("  "))
            end++;
         return lines.Skip(start).Take(end - start).ToArray();
      }
   }

   /// <summary>A visitor of the shop: keeps its session cookie, follows no redirects.</summary>
   internal sealed class Visitor : IDisposable
   {
      /// <summary>
      /// Holds the ASP.NET session cookie, so Page, Post and Lines of one visitor run in the same
      /// server session.
      /// </summary>
      private readonly System.Net.CookieContainer _cookies = new System.Net.CookieContainer();
      private readonly HttpClient _http;

      public Visitor()
      {
         _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = _cookies })
         {
            // BaseAddress resolves the relative addresses of Page and Post; Site.Lines passes a
            // full URL, which this client sends with its cookies.
            BaseAddress = new Uri(Site.Url),
            Timeout = TimeSpan.FromSeconds(60)
         };
      }

      /// <summary>The page's HTML for the request (which must succeed).</summary>
      public string Page(string relativeUrl)
      {
         using (HttpResponseMessage response = _http.GetAsync(relativeUrl).GetAwaiter().GetResult())
         {
            string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            Assert.True(response.IsSuccessStatusCode, relativeUrl + " answered " + (int)response.StatusCode + ": " + body);
            return body;
         }
      }

      /// <summary>The page's HTML for a form posted to the address (which must succeed).</summary>
      public string Post(string relativeUrl, params string[] nameValues)
      {
         var form = new List<KeyValuePair<string, string>>();
         for (int i = 0; i + 1 < nameValues.Length; i += 2)
            form.Add(new KeyValuePair<string, string>(nameValues[i], nameValues[i + 1]));
         using (HttpResponseMessage response = _http.PostAsync(relativeUrl, new FormUrlEncodedContent(form)).GetAwaiter().GetResult())
         {
            string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            Assert.True(response.IsSuccessStatusCode, relativeUrl + " answered " + (int)response.StatusCode + ": " + body);
            return body;
         }
      }

      /// <summary>A MiscWebService method called in the visitor's session.</summary>
      public string[] Lines(string method, params string[] nameValues)
      {
         return Site.Lines(_http, method, nameValues);
      }

      public string SessionID
      {
         // Before a response has set the session cookie, the indexer yields null and reading Value
         // throws.
         get { return _cookies.GetCookies(new Uri(Site.Url))["ASP.NET_SessionId"].Value; }
      }

      /// <summary>Name and shown price of the products listed on the page.</summary>
      public static List<KeyValuePair<string, decimal>> Products(string html)
      {
         // Expects the product's link text followed by its price span; the name is HTML-decoded
         // and trimmed, and the price is parsed with invariant culture, where a comma is a group
         // separator, so "1,299.00" reads as 1299.00.
         return System.Text.RegularExpressions.Regex.Matches(html, "class=\"product\">\\s*<a[^>]*>([^<]*)</a>\\s*<span class=\"price\">\\s*([0-9.,]+)")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(m => new KeyValuePair<string, decimal>(System.Net.WebUtility.HtmlDecode(m.Groups[1].Value).Trim(),
               decimal.Parse(m.Groups[2].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture)))
            .ToList();
      }

      public void Dispose()
      {
         // Disposing the client also disposes the handler it created, cookie container use
         // included.
         _http.Dispose();
      }
   }

   /// <summary>Tests through the running site run one after another (they share its state).</summary>
   [CollectionDefinition("Site")]
   public class SiteCollection
   {
   }
}
