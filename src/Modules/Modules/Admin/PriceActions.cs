/*
 * Precomputes each product's final price for every price context, and refreshes currency exchange
 * rates from a downloaded rate list. The price action first loads all exchange rates, the default
 * currency and all price contexts. It then groups the VAT-inclusive prices of non-deleted products
 * by product and currency. For each product it deletes the stored final prices and inserts one row
 * for each context it can price. The rate action parses the downloaded text into per-unit rates
 * keyed by currency code, rebases them on the default currency and writes them to dbo.Currency,
 * which is where the price action reads its conversion rates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Logging;

namespace Quaretix.InShop.Modules.Modules.Admin
{
    /// <summary>
    /// "precalcfinalprices": fills dbo.FinalProductPrices, for every product (or the one of the
    /// IDProduct parameter) and every price context (dbo.PriceContextCountryCurrency), with the
    /// product's price in the context's currency: its own price there, else its price in the
    /// default currency converted by the exchange rates (dbo.Currency.numExchangeRate = value of
    /// one unit in the default currency). Prices (dbo.Price) include VAT; the price without VAT
    /// uses PRICESETTING "VATRate" (percent, 21 when not set).
    /// </summary>
    public class PrecalcFinalPricesAction : AdminActionProcessor
    {
        public PrecalcFinalPricesAction(InShopModuleInfrastructure infrastructure) : base(infrastructure)
        {
        }

        public override string ActionName
        {
            get { return "precalcfinalprices"; }
        }

        protected override async Task<InShopModuleActionProcessorResult> RunAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            // Taken before any reading or writing and passed to SetCatalogUpdatedAsync as the
            // moment the run began.
            DateTime started = DateTime.Now;
            // Zero or a negative value means all products; a positive ID adds the WHERE filter
            // below and limits the catalog update to that product.
            int onlyProduct = parameters.GetInt("IDProduct", 0);
            double vatRate = readVatRate();

            // Currency ID to numExchangeRate. When the source currency is missing here, the
            // conversion uses 1; a missing or non-positive target rate skips the conversion.
            Dictionary<int, double> rates = new Dictionary<int, double>();
            using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text, "SELECT intIDCurrency, numExchangeRate FROM dbo.Currency"))
            {
                while (await r.ReadAsync())
                    rates[Convert.ToInt32(r[0])] = Convert.ToDouble(r[1]);
            }
            // Checked before contexts and prices are read, so a shop without a default currency
            // fails before any FinalProductPrices row is deleted.
            Currency defaultCurrency = Core.PriceModule.DefaultCurrency;
            if (defaultCurrency == null)
                throw new InvalidOperationException("The shop has no currency.");

            // Key is the price context ID and Value is its currency ID; the list is held in memory
            // so the same contexts are walked for every product.
            List<KeyValuePair<int, int>> contexts = new List<KeyValuePair<int, int>>();
            using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text, "SELECT intIDPriceContextCC, intIDCurrency FROM dbo.PriceContextCountryCurrency"))
            {
                while (await r.ReadAsync())
                    contexts.Add(new KeyValuePair<int, int>(Convert.ToInt32(r[0]), Convert.ToInt32(r[1])));
            }

            // product -> currency -> price with VAT
            Dictionary<int, Dictionary<int, double>> prices = new Dictionary<int, Dictionary<int, double>>();
            // Only products with at least one price row on a non-deleted object land in prices;
            // any other product is never visited below, so its FinalProductPrices rows are neither
            // deleted nor rewritten.
            string sql = "SELECT Price.intIDProduct, Price.intIDCurrency, Price.numPrice FROM dbo.Price " +
                "INNER JOIN dbo.Product ON Product.intIDProduct = Price.intIDProduct " +
                "INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0" +
                (onlyProduct > 0 ? " WHERE Price.intIDProduct = @id" : string.Empty);
            // The @id parameter is passed in both cases; when the WHERE clause is left off, the
            // query does not use it.
            using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text, sql, new SqlParameter("@id", onlyProduct)))
            {
                while (await r.ReadAsync())
                {
                    int idProduct = Convert.ToInt32(r[0]);
                    Dictionary<int, double> byCurrency;
                    // If a product has two rows in the same currency, the row read later
                    // overwrites the earlier one.
                    if (!prices.TryGetValue(idProduct, out byCurrency))
                        prices[idProduct] = byCurrency = new Dictionary<int, double>();
                    byCurrency[Convert.ToInt32(r[1])] = Convert.ToDouble(r[2]);
                }
            }

            Phase(abortable, "Final prices");
            int done = 0;
            int rows = 0;
            foreach (KeyValuePair<int, Dictionary<int, double>> product in prices)
            {
                // Abort is checked once per product, before its delete, so each product already
                // handled is fully rewritten and the rest keep their old rows.
                if (IsAborted(abortable))
                    return new InShopModuleAsyncActionProcessorResult(false, null) { Error = "Aborted" };

                // The product's old rows are removed before inserting, so a rerun does not
                // duplicate rows; a context that cannot be priced ends up with no row at all.
                await Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                    "DELETE FROM dbo.FinalProductPrices WHERE intIDProduct = @id", new SqlParameter("@id", product.Key));
                foreach (KeyValuePair<int, int> context in contexts)
                {
                    int initCurrency;
                    double priceVat;
                    // A price in the context's own currency wins over any conversion and is stored
                    // with that currency as the initial currency.
                    if (product.Value.TryGetValue(context.Value, out priceVat))
                    {
                        initCurrency = context.Value;
                    }
                    else if (product.Value.TryGetValue(defaultCurrency.IDCurrency, out priceVat) && rates.ContainsKey(context.Value) && rates[context.Value] > 0)
                    {
                        initCurrency = defaultCurrency.IDCurrency;
                        // Example: a default-currency price of 100 with a default rate of 1 and a
                        // target rate of 25 gives 100 * 1 / 25 = 4.
                        double fromRate = rates.ContainsKey(initCurrency) ? rates[initCurrency] : 1;
                        priceVat = priceVat * fromRate / rates[context.Value];
                    }
                    else
                    {
                        // Neither an own price nor a convertible default price exists, so no row
                        // is written for this context.
                        continue;
                    }
                    // The gross price is rounded first, so the net price is derived from the same
                    // value that is stored.
                    priceVat = Math.Round(priceVat, 2);
                    // With a vatRate of 21, 121.00 / 1.21 = 100.00; with a vatRate of 0, both
                    // columns hold the same value.
                    double price = Math.Round(priceVat / (1 + vatRate / 100), 2);
                    await Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                        "INSERT INTO dbo.FinalProductPrices (intIDProduct, intIDPriceContextCC, intIDInitCurrency, numPrice, numPriceVAT, datCreatedOn) VALUES (@product, @context, @currency, @price, @priceVat, @now)",
                        new SqlParameter("@product", product.Key),
                        new SqlParameter("@context", context.Key),
                        new SqlParameter("@currency", initCurrency),
                        new SqlParameter("@price", price),
                        new SqlParameter("@priceVat", priceVat),
                        new SqlParameter("@now", DateTime.Now));
                    rows++;
                }
                done++;
                // Progress counts products, not inserted rows.
                Progress(abortable, done, prices.Count);
            }
            // The single product ID is passed for a filtered run and null for a full run.
            await SetCatalogUpdatedAsync(onlyProduct > 0 ? new int[] { onlyProduct } : null, started);
            string message = string.Format("Final prices of {0} products precalculated ({1} prices).", done, rows);
            Write(logger, message);
            return Done(message);
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Float, so "21.5" is read but "21,5"
        /// is not. A missing, unparsable or negative value falls back to 21.
        /// </summary>
        private double readVatRate()
        {
            GlobalSettSection settings = Core.GetGlobalSettSection(PriceModule.SettingSectionName);
            double rate;
            if (settings != null && settings.Contains("VATRate")
                && double.TryParse(settings["VATRate"], NumberStyles.Float, CultureInfo.InvariantCulture, out rate) && rate >= 0)
                return rate;
            return 21;
        }
    }

    /// <summary>
    /// "AutoUpdateCurrencyRates": downloads the exchange rates (web.config
    /// "Admin.CurrencyRates.Url"; lines "country|currency|amount|code|rate" after two heading
    /// lines, rate = value of the amount in the shop's default currency, ',' or '.' decimals)
    /// and stores each known currency's rate for one unit in dbo.Currency.numExchangeRate.
    /// </summary>
    public class AutoUpdateCurrencyRatesAction : AdminActionProcessor
    {
        public const string DefaultUrl = "http://127.0.0.1:8125/rates";

        public AutoUpdateCurrencyRatesAction(InShopModuleInfrastructure infrastructure) : base(infrastructure)
        {
        }

        public override string ActionName
        {
            get { return "AutoUpdateCurrencyRates"; }
        }

        protected override async Task<InShopModuleActionProcessorResult> RunAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            // Falls back to DefaultUrl when the setting is not configured.
            string url = Setting("Admin.CurrencyRates.Url", DefaultUrl);
            Phase(abortable, "Download rates");
            // A failed download throws out of RunAsync before any rate is stored.
            string text = await Http.GetStringAsync(url);

            // Keys are case-insensitive, so codes in the list match Currency.Code whatever their
            // case.
            Dictionary<string, double> rates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            using (StringReader reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // No fixed number of heading lines is skipped. Lines with fewer than five
                    // parts, or whose amount or rate does not parse, or whose amount is not
                    // positive, are passed over.
                    string[] parts = line.Split('|');
                    if (parts.Length < 5)
                        continue;
                    double amount, rate;
                    if (!tryParse(parts[2], out amount) || !tryParse(parts[4], out rate) || amount <= 0)
                        continue;
                    // Example: amount 100 and rate 16.5 store 0.165 for one unit. A code listed
                    // twice keeps its later line.
                    rates[parts[3].Trim()] = rate / amount;
                }
            }
            if (rates.Count == 0)
                throw new InvalidDataException("The rate list from " + url + " holds no rate.");

            Currency defaultCurrency = Core.PriceModule.DefaultCurrency;
            // rates of a list based on another currency are turned to the default currency
            double baseRate = 1;
            // Example: if the list values the default currency's unit at 0.04 and USD at 0.92, USD
            // is stored as 0.92 / 0.04 = 23. When the default code is absent, baseRate stays 1 and
            // the values are stored as parsed.
            if (defaultCurrency != null && rates.ContainsKey(defaultCurrency.Code))
                baseRate = rates[defaultCurrency.Code];

            Phase(abortable, "Store rates");
            int updated = 0;
            foreach (Currency currency in Core.PriceModule.Currencies)
            {
                double rate;
                // The default currency's own rate is never rewritten.
                if (defaultCurrency != null && currency.IDCurrency == defaultCurrency.IDCurrency)
                    continue;
                if (!rates.TryGetValue(currency.Code, out rate))
                    continue;
                // updated sums what ExecuteNonQueryAsync returns for each update; each stored
                // value is rounded to six decimals.
                updated += await Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                    "UPDATE dbo.Currency SET numExchangeRate = @rate WHERE intIDCurrency = @id",
                    new SqlParameter("@rate", Math.Round(rate / baseRate, 6)),
                    new SqlParameter("@id", currency.IDCurrency));
            }
            // Called once, after all updates, not once per currency.
            ReferenceData.Invalidate(Core);
            string message = string.Format("Exchange rates of {0} currencies updated from {1}.", updated, url);
            Write(logger, message);
            return Done(message);
        }

        /// <summary>
        /// Commas become dots before the invariant parse, so "1,5" and "1.5" both give 1.5; null
        /// becomes an empty string and fails.
        /// </summary>
        private static bool tryParse(string text, out double value)
        {
            return double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
