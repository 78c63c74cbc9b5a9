/*
 * Refreshes the stored pickup points of each carrier from an HTTP service that answers in JSON.
 * RunAsync lists the carriers with a code that belong to active parcel services. For each carrier
 * it fetches and parses the list, and only after a successful parse does it delete the carrier's
 * rows and insert the new ones. The text and number helpers read single fields of a parsed point
 * and turn missing or unusable values into null or DBNull. Failures are collected per carrier and
 * returned with the final message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Logging;

namespace Quaretix.InShop.Modules.Modules.Admin
{
    /// <summary>
    /// "reloadpickuppoints": loads the pickup points of every carrier of the active parcel
    /// services (dbo.PS_Carrier) from the pickup point service (web.config
    /// "Admin.PickupPoints.Url", "{carrier}" replaced by the carrier's code; a JSON array of
    /// objects with code, name, street, city, zip, country, lat, lng) and replaces the carrier's
    /// rows in dbo.PS_PickupPoint. A carrier whose list cannot be loaded keeps its old points.
    /// </summary>
    public class ReloadPickupPointsAction : AdminActionProcessor
    {
        /// <summary>
        /// Pattern used when Admin.PickupPoints.Url is not set; RunAsync replaces {carrier} in it.
        /// </summary>
        public const string DefaultUrl = "http://127.0.0.1:8125/pickuppoints/{carrier}";

        public ReloadPickupPointsAction(InShopModuleInfrastructure infrastructure) : base(infrastructure)
        {
        }

        public override string ActionName
        {
            get { return "reloadpickuppoints"; }
        }

        protected override async Task<InShopModuleActionProcessorResult> RunAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            string urlPattern = Setting("Admin.PickupPoints.Url", DefaultUrl);
            List<Tuple<int, string>> carriers = new List<Tuple<int, string>>();
            using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text,
                "SELECT PS_Carrier.intIDCarrier, PS_Carrier.strCode FROM dbo.PS_Carrier " +
                "INNER JOIN dbo.PS_ParcelService ON PS_ParcelService.intIDParcelService = PS_Carrier.intIDParcelService " +
                "WHERE PS_ParcelService.bitActive = @active AND PS_Carrier.strCode IS NOT NULL",
                new SqlParameter("@active", true)))
            {
                while (await r.ReadAsync())
                    carriers.Add(Tuple.Create(Convert.ToInt32(r[0]), Convert.ToString(r[1])));
            }

            Phase(abortable, "Pickup points");
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The serializer's default length limit throws on long answers; int.MaxValue lets
            // large lists through.
            serializer.MaxJsonLength = int.MaxValue;
            int points = 0;
            List<string> errors = new List<string>();
            int done = 0;
            foreach (Tuple<int, string> carrier in carriers)
            {
                if (IsAborted(abortable))
                    return new InShopModuleAsyncActionProcessorResult(false, null) { Error = "Aborted" };
                done++;
                // Progress is reported before the carrier is loaded, so it counts carriers
                // started, including failed ones.
                Progress(abortable, done, carriers.Count);

                // Every {carrier} in the pattern is replaced by the escaped code, so a code with
                // spaces or slashes stays a single URL component.
                string url = urlPattern.Replace("{carrier}", Uri.EscapeDataString(carrier.Item2));
                ArrayList list;
                try
                {
                    // DeserializeObject returns a JSON array as object[], which is wrapped into an
                    // ArrayList. Any other answer, such as a single object, counts as a failure
                    // for this carrier.
                    object answer = serializer.DeserializeObject(await Http.GetStringAsync(url));
                    list = answer as ArrayList;
                    if (list == null && answer is object[])
                        list = new ArrayList((object[])answer);
                    if (list == null)
                        throw new FormatException("the answer is not a list");
                }
                catch (Exception ex)
                {
                    errors.Add(carrier.Item2 + ": " + ex.Message);
                    Write(logger, "reloadpickuppoints: " + carrier.Item2 + " failed: " + ex.Message);
                    // Skipping before the DELETE below is what keeps the old points of a failed
                    // carrier.
                    continue;
                }

                // Old rows are removed only after a list was parsed, so an empty list leaves the
                // carrier with no points.
                await Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                    "DELETE FROM dbo.PS_PickupPoint WHERE intIDCarrier = @carrier", new SqlParameter("@carrier", carrier.Item1));
                foreach (object entry in list)
                {
                    IDictionary<string, object> point = entry as IDictionary<string, object>;
                    // Entries that are not objects, or that have no code, are skipped and not
                    // counted.
                    if (point == null || string.IsNullOrEmpty(text(point, "code")))
                        continue;
                    // Missing text fields are stored as NULL; lat and lng are NULL when missing or
                    // not numeric.
                    await Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                        "INSERT INTO dbo.PS_PickupPoint (intIDCarrier, strCode, strName, strStreet, strCity, strZipCode, strCountry, numLatitude, numLongitude, datLoadedOn) " +
                        "VALUES (@carrier, @code, @name, @street, @city, @zip, @country, @lat, @lng, @now)",
                        new SqlParameter("@carrier", carrier.Item1),
                        new SqlParameter("@code", text(point, "code")),
                        new SqlParameter("@name", (object)text(point, "name") ?? DBNull.Value),
                        new SqlParameter("@street", (object)text(point, "street") ?? DBNull.Value),
                        new SqlParameter("@city", (object)text(point, "city") ?? DBNull.Value),
                        new SqlParameter("@zip", (object)text(point, "zip") ?? DBNull.Value),
                        new SqlParameter("@country", (object)text(point, "country") ?? DBNull.Value),
                        new SqlParameter("@lat", number(point, "lat")),
                        new SqlParameter("@lng", number(point, "lng")),
                        new SqlParameter("@now", DateTime.Now));
                    points++;
                }
            }

            // Each failed carrier adds exactly one error, so carriers.Count - errors.Count is the
            // number of carriers whose list was loaded.
            return Done(logger, string.Format("Pickup points reloaded: {0} carriers, {1} points", carriers.Count - errors.Count, points), errors);
        }

        /// <summary>
        /// With invariant culture a numeric code such as 1234 becomes "1234". A missing key or a
        /// JSON null gives null.
        /// </summary>
        private static string text(IDictionary<string, object> point, string key)
        {
            object value;
            return point.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Accepts a JSON number or a numeric string such as "50.08". A string that does not parse
        /// gives DBNull instead of failing the carrier.
        /// </summary>
        private static object number(IDictionary<string, object> point, string key)
        {
            object value;
            if (point.TryGetValue(key, out value) && value != null)
            {
                try
                {
                    return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }
            return DBNull.Value;
        }
    }
}
