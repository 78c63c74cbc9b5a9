/*
 * Checks a VAT ID against an external register service and turns the answer into result data for
 * the shop manager. RunAsync normalizes the ID, trims and upper-cases the country code, strips a
 * country prefix from the ID, builds the query and calls the service once, or twice with Repeat,
 * each try with its own timeout. No usable answer gives UNAVAILABLE, and a missing or false
 * "valid" gives REJECTED. Otherwise it gives VERIFIED, with a level and state that depend on
 * whether the registered name and address match the given firm data. The helpers reduce text to
 * upper-case letters and digits, so matching ignores spacing, punctuation and accents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Logging;

namespace Quaretix.InShop.Modules.Modules.Admin
{
    /// <summary>
    /// "CheckTaxID": verifies a VAT ID (parameters TaxID, CountryCode, FirmName, Street, StreetNo,
    /// StreetNo2, City, ZipCode, CountryName; Timeout in ms, Repeat = one more try after a
    /// failed call) with the VAT register service (web.config "Admin.TaxIDCheck.Url"; GET
    /// ?country=CC&amp;number=N answering JSON {valid, name, address}). ResultData: STATUS
    /// (VERIFIED, REJECTED or UNAVAILABLE), VERIFICATION_LEVEL (EnumTaxPayerVerificationLevel:
    /// TAXID_AND_NAME when the registered name and address match the given ones, else TAXID),
    /// VERIFICATION_STATE (EnumTaxIDVerificationState) and VERIFIED_ON (sortable date string); the shop manager stores
    /// them on the firm and invoice address.
    /// </summary>
    public class CheckTaxIDAction : AdminActionProcessor
    {
        public const string DefaultUrl = "http://127.0.0.1:8125/vat";

        public CheckTaxIDAction(InShopModuleInfrastructure infrastructure) : base(infrastructure)
        {
        }

        public override string ActionName
        {
            get { return "CheckTaxID"; }
        }

        protected override async Task<InShopModuleActionProcessorResult> RunAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            // Only trimmed and upper-cased, not normalized: "cz " becomes "CZ".
            string countryCode = (parameters.GetValue("CountryCode", string.Empty) ?? string.Empty).Trim().ToUpperInvariant();
            // Example: "CZ 123-45" normalizes to "CZ12345", and with the country code CZ the
            // prefix is stripped to "12345".
            string taxID = normalize(parameters.GetValue("TaxID", string.Empty));
            if (countryCode.Length > 0 && taxID.StartsWith(countryCode, StringComparison.Ordinal))
                taxID = taxID.Substring(countryCode.Length);
            // Checked after stripping, so an ID that is only the prefix counts as missing; the
            // result fails without any call.
            if (taxID.Length == 0 || countryCode.Length == 0)
            {
                InShopModuleActionProcessorResult missing = new InShopModuleActionProcessorResult(false, null);
                missing.Error = "TaxID and CountryCode are required.";
                return missing;
            }

            // Zero or a negative value means no timeout (Timeout.Infinite).
            int timeout = parameters.GetInt("Timeout", 5000);
            int attempts = parameters.GetBool("Repeat", false) ? 2 : 1;
            string url = Setting("Admin.TaxIDCheck.Url", DefaultUrl);
            url += (url.IndexOf('?') >= 0 ? "&" : "?") + "country=" + Uri.EscapeDataString(countryCode) + "&number=" + Uri.EscapeDataString(taxID);

            InShopModuleActionProcessorResult result = new InShopModuleActionProcessorResult(true, null);
            IDictionary<string, object> answer = null;
            string lastError = null;
            // Stops after the first answer that parses as a JSON object; any other body counts as
            // a failed try and is retried when Repeat is set.
            for (int i = 0; i < attempts && answer == null; i++)
            {
                try
                {
                    // A new token per try, so each try gets the full timeout.
                    using (CancellationTokenSource cts = new CancellationTokenSource(timeout > 0 ? timeout : Timeout.Infinite))
                    using (HttpResponseMessage response = await Http.GetAsync(url, cts.Token))
                    {
                        response.EnsureSuccessStatusCode();
                        answer = new JavaScriptSerializer().DeserializeObject(await response.Content.ReadAsStringAsync()) as IDictionary<string, object>;
                        if (answer == null)
                            lastError = "The VAT register gave no answer.";
                    }
                }
                catch (Exception ex)
                {
                    lastError = ex is OperationCanceledException ? "The VAT register did not answer in time." : ex.Message;
                }
            }

            if (answer == null)
            {
                // the check could not be made: nothing changes, it is asked again later
                result.ResultData["STATUS"] = "UNAVAILABLE";
                // Result stays successful; the reason only goes to SystemMessage and the log.
                result.ResultData["VERIFICATION_STATE"] = EnumTaxIDVerificationState.NotVerifiedIn.ToString();
                result.SystemMessage = lastError;
                Write(logger, "CheckTaxID " + countryCode + taxID + ": " + lastError);
                return result;
            }

            object valid;
            // Convert.ToBoolean accepts a JSON true or the string "true"; a missing key rejects,
            // and no VERIFICATION_LEVEL is written then.
            if (!answer.TryGetValue("valid", out valid) || !Convert.ToBoolean(valid, CultureInfo.InvariantCulture))
            {
                result.ResultData["STATUS"] = "REJECTED";
                result.ResultData["VERIFICATION_STATE"] = EnumTaxIDVerificationState.DECLINED.ToString();
                return result;
            }

            string registeredName = text(answer, "name");
            string registeredAddress = text(answer, "address");
            // TAXID_AND_NAME needs both the name and the address to match; an empty FirmName or
            // empty registered name never matches.
            bool nameMatches = matches(registeredName, parameters.GetValue("FirmName", string.Empty))
                && addressMatches(registeredAddress, parameters);

            result.ResultData["STATUS"] = "VERIFIED";
            result.ResultData["VERIFICATION_LEVEL"] = (nameMatches ? EnumTaxPayerVerificationLevel.TAXID_AND_NAME : EnumTaxPayerVerificationLevel.TAXID).ToString();
            result.ResultData["VERIFICATION_STATE"] = (nameMatches ? EnumTaxIDVerificationState.VERIFIED : EnumTaxIDVerificationState.PART1).ToString();
            // a string, which the JSON result quotes; the shop manager reads it with Convert.ToDateTime
            result.ResultData["VERIFIED_ON"] = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            // The registered name and address are returned even when only the TAXID level was
            // reached.
            result.ResultData["REGISTERED_NAME"] = registeredName;
            result.ResultData["REGISTERED_ADDRESS"] = registeredAddress;
            return result;
        }

        private static string text(IDictionary<string, object> answer, string key)
        {
            object value;
            // A missing key or null value gives an empty string, which fails both matching
            // helpers.
            return answer.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>Upper-case letters and digits only.</summary>
        private static string normalize(string value)
        {
            StringBuilder sb = new StringBuilder();
            // FormD splits accented letters into base letter plus combining mark; the mark is not
            // a letter or digit and is dropped, so "é" becomes "E".
            foreach (char c in (value ?? string.Empty).Normalize(NormalizationForm.FormD))
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        private static bool matches(string registered, string given)
        {
            string a = normalize(registered);
            string b = normalize(given);
            // A prefix match in either direction counts: registered "ALFA s.r.o." becomes
            // "ALFASRO", which starts with the given "Alfa" → "ALFA".
            return a.Length > 0 && b.Length > 0 && (a == b || a.StartsWith(b, StringComparison.Ordinal) || b.StartsWith(a, StringComparison.Ordinal));
        }

        /// <summary>The registered address holds the given street, house number, ZIP code and city.</summary>
        private static bool addressMatches(string registered, InShopModuleParametersTable parameters)
        {
            string address = normalize(registered);
            // An empty registered address fails even when no address parts were given.
            if (address.Length == 0)
                return false;
            foreach (string key in new string[] { "Street", "StreetNo", "ZipCode", "City" })
            {
                // Empty given parts are ignored; every other part must occur somewhere in the
                // normalized address, in any order. StreetNo2 is not checked.
                string part = normalize(parameters.GetValue(key, string.Empty));
                if (part.Length > 0 && address.IndexOf(part, StringComparison.Ordinal) < 0)
                    return false;
            }
            return true;
        }
    }
}
