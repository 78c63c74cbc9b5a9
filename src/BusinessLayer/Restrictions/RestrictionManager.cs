using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Licence and edition restrictions of the shop. A licence (dbo.Licence) counts only when
    /// its signature verifies with the vendor's public key; that key is not part of this code
    /// base, so no licence verifies and the shop runs in demo mode: features are shown, value
    /// restrictions do not apply, and the object counts are held to the demo limits.
    /// </summary>
    public sealed class RestrictionManager
    {
        /// <summary>Restriction: maximal count of enabled products.</summary>
        public const string MaxProducts = "max_products";
        /// <summary>Restriction: maximal count of price lists.</summary>
        public const string MaxPriceLists = "max_pricelists";
        /// <summary>Restriction: maximal count of account groups.</summary>
        public const string MaxAccountGroups = "max_accountgroups";
        /// <summary>Restriction: maximal count of languages (of the shop and of one profile).</summary>
        public const string MaxLanguages = "max_languages";
        /// <summary>Restriction: currencies prices may be in (codes separated by ',' or ';', or "all").</summary>
        public const string PriceCurrencies = "price_currencies";
        /// <summary>Restriction: languages a profile may use (codes separated by ',' or ';', or "all").</summary>
        public const string ProfileLanguages = "profile_languages";

        /// <summary>
        /// Count limits of the demo mode.
        /// </summary>
        private static readonly Dictionary<string, int> DemoLimits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { MaxProducts, 100 },
            { MaxPriceLists, 1 },
            { MaxAccountGroups, 2 },
            { MaxLanguages, 2 }
        };

        /// <summary>
        /// The vendor's RSA public key (XML form) that signs licences. It is not part of this
        /// code base.
        /// </summary>
        private static readonly string VendorPublicKeyXml = null;

        private static readonly RestrictionManager _instance = new RestrictionManager();

        private readonly object _sync = new object();
        private string _licence;
        private Dictionary<string, string> _restrictions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string _demoReason = "No licence loaded.";

        private RestrictionManager()
        {
        }

        /// <summary>
        /// The one manager of the application.
        /// </summary>
        public static RestrictionManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// True while no valid licence is loaded.
        /// </summary>
        public bool IsDemo
        {
            get
            {
                lock (_sync)
                    return _licence == null;
            }
        }

        /// <summary>
        /// Number of the valid licence; empty in demo mode.
        /// </summary>
        public string Licence
        {
            get
            {
                lock (_sync)
                    return _licence ?? string.Empty;
            }
        }

        /// <summary>
        /// Why the shop is in demo mode (empty with a valid licence).
        /// </summary>
        public string DemoReason
        {
            get
            {
                lock (_sync)
                    return _licence == null ? _demoReason : string.Empty;
            }
        }

        /// <summary>
        /// Reads the licence from the database and verifies it; without a valid one the shop is
        /// in demo mode.
        /// </summary>
        public void LoadRestrictions(DBEngine dbEngine)
        {
            string number = null, restrictions = null, signature = null;
            using (SqlDataReader r = dbEngine.ExecuteReader(CommandType.Text,
                "SELECT TOP 1 strLicenceNumber, strRestrictions, strSignature FROM dbo.Licence ORDER BY datIssuedOn DESC"))
            {
                if (r.Read())
                {
                    number = BaseBusinessObject.ReadString(r, "strLicenceNumber");
                    restrictions = BaseBusinessObject.ReadString(r, "strRestrictions");
                    signature = BaseBusinessObject.ReadString(r, "strSignature");
                }
            }

            string reason;
            bool valid = number != null && verify(number, restrictions, signature, out reason);
            if (number == null)
                reason = "No licence is stored.";
            else if (valid)
                reason = string.Empty;
            else
                reason = "The licence " + number + " is not valid: " + reasonOf(number, restrictions, signature);

            lock (_sync)
            {
                if (valid)
                {
                    _licence = number;
                    _restrictions = parse(restrictions);
                }
                else
                {
                    _licence = null;
                    _restrictions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                _demoReason = reason;
            }
        }

        /// <summary>
        /// True when the feature restriction is granted. A restriction the licence does not name
        /// gives defaultValue; in demo mode every feature gives defaultValue.
        /// </summary>
        public bool IsEnabled(string restrictionName, bool defaultValue)
        {
            string value = GetRestriction(restrictionName) as string;
            if (value == null)
                return defaultValue;
            value = value.Trim();
            if (value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "all", StringComparison.OrdinalIgnoreCase))
                return true;
            if (value == "0" || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) || value.Length == 0)
                return false;
            int number;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return number > 0;
            return defaultValue;
        }

        /// <summary>
        /// Value of the restriction from the licence; null in demo mode or when the licence does
        /// not name it.
        /// </summary>
        public object GetRestriction(string restrictionName)
        {
            if (string.IsNullOrEmpty(restrictionName))
                return null;
            lock (_sync)
            {
                if (_licence == null)
                    return null;
                string value;
                return _restrictions.TryGetValue(restrictionName.Trim(), out value) ? value : null;
            }
        }

        /// <summary>
        /// Limit of a count restriction: the licence's value, the demo limit in demo mode,
        /// int.MaxValue when unlimited.
        /// </summary>
        public int GetCountLimit(string restrictionName)
        {
            lock (_sync)
            {
                if (_licence == null)
                {
                    int demo;
                    return DemoLimits.TryGetValue(restrictionName, out demo) ? demo : int.MaxValue;
                }
                string value;
                int limit;
                if (_restrictions.TryGetValue(restrictionName, out value)
                    && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out limit))
                    return limit;
                return int.MaxValue;
            }
        }

        /// <summary>
        /// True when the value is allowed by a value-list restriction ("all", or codes separated
        /// by ',' or ';', any case). Without the restriction (demo mode included) every value is allowed.
        /// </summary>
        public bool IsValueAllowed(string restrictionName, string value)
        {
            string list = GetRestriction(restrictionName) as string;
            if (list == null || string.Equals(list.Trim(), "all", StringComparison.OrdinalIgnoreCase))
                return true;
            if (value == null)
                return false;
            foreach (string item in list.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(item.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the licence and every count restriction against the database.
        /// </summary>
        public RestrictionsInfo CheckRestrictions(BusinessCore businessCore, DBEngine dbEngine)
        {
            RestrictionsInfo info = new RestrictionsInfo();
            bool demo = IsDemo;
            info.Add(new RestrictionValidityInfo("licence", demo ? "demo" : Licence, demo ? string.Empty : Licence, !demo,
                demo ? DemoReason : "Valid licence."));

            foreach (string name in new string[] { MaxProducts, MaxPriceLists, MaxAccountGroups, MaxLanguages })
            {
                int limit = GetCountLimit(name);
                int count = RestrictionCounter.Count(dbEngine, name);
                bool valid = count <= limit;
                info.Add(new RestrictionValidityInfo(name, limitText(limit), count.ToString(CultureInfo.InvariantCulture), valid,
                    valid ? string.Empty : CountMessage(name, count, limit)));
            }
            return info;
        }

        private static string limitText(int limit)
        {
            return limit == int.MaxValue ? "unlimited" : limit.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "name: count used, limit allowed" (with " in demo mode" in demo mode).
        /// </summary>
        public string CountMessage(string restrictionName, int count, int limit)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}: {1} used, {2} allowed{3}.", restrictionName, count, limitText(limit), IsDemo ? " in demo mode" : string.Empty);
        }

        /// <summary>
        /// Plain copies of the restriction states for the web service.
        /// </summary>
        public List<RestrictionValidityInfoProxy> ExportForWS(List<RestrictionValidityInfo> restrictions)
        {
            List<RestrictionValidityInfoProxy> result = new List<RestrictionValidityInfoProxy>();
            if (restrictions != null)
            {
                foreach (RestrictionValidityInfo item in restrictions)
                    result.Add(new RestrictionValidityInfoProxy(item));
            }
            return result;
        }

        private static bool verify(string number, string restrictions, string signature, out string reason)
        {
            reason = reasonOf(number, restrictions, signature);
            if (VendorPublicKeyXml == null || string.IsNullOrEmpty(signature))
                return false;
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(VendorPublicKeyXml);
                    byte[] data = Encoding.UTF8.GetBytes(number + "\n" + (restrictions ?? string.Empty));
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature));
                }
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        private static string reasonOf(string number, string restrictions, string signature)
        {
            if (string.IsNullOrEmpty(signature))
                return "it is not signed.";
            if (VendorPublicKeyXml == null)
                return "the vendor's key to verify it is not available.";
            return "its signature does not verify.";
        }

        /// <summary>
        /// "name=value" pairs separated by new lines or '|'.
        /// </summary>
        private static Dictionary<string, string> parse(string restrictions)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(restrictions))
                return result;
            foreach (string line in restrictions.Split(new char[] { '\r', '\n', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                result[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return result;
        }
    }

    /// <summary>
    /// Counts the objects a count restriction limits.
    /// </summary>
    internal static class RestrictionCounter
    {
        internal static string CountSql(string restrictionName)
        {
            switch (restrictionName)
            {
                case RestrictionManager.MaxProducts:
                    return "SELECT COUNT(*) FROM dbo.Product INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject " +
                           "WHERE ISObject.bitIsDeleted = 0 AND Product.bitForbidden = 0";
                case RestrictionManager.MaxPriceLists:
                    return "SELECT COUNT(*) FROM dbo.PriceList";
                case RestrictionManager.MaxAccountGroups:
                    return "SELECT COUNT(*) FROM dbo.AccountGroup";
                case RestrictionManager.MaxLanguages:
                    return "SELECT COUNT(*) FROM dbo.Language";
            }
            throw new ArgumentException("Not a count restriction: " + restrictionName, "restrictionName");
        }

        internal static int Count(DBEngine db, string restrictionName)
        {
            return Convert.ToInt32(db.ExecuteScalar(CommandType.Text, CountSql(restrictionName)));
        }

        internal static async System.Threading.Tasks.Task<int> CountAsync(DBEngine db, string restrictionName)
        {
            return Convert.ToInt32(await db.ExecuteScalarAsync(CommandType.Text, CountSql(restrictionName)));
        }
    }

    /// <summary>
    /// State of one restriction: its limit, the current value and whether it is kept.
    /// </summary>
    public class RestrictionValidityInfo
    {
        public RestrictionValidityInfo(string name, string limit, string current, bool isValid, string message)
        {
            Name = name;
            Limit = limit;
            Current = current;
            IsValid = isValid;
            Message = message;
        }

        public string Name { get; private set; }

        public string Limit { get; private set; }

        public string Current { get; private set; }

        public bool IsValid { get; private set; }

        public string Message { get; private set; }
    }

    /// <summary>
    /// Serializable copy of a <see cref="RestrictionValidityInfo"/> for web services.
    /// </summary>
    [Serializable]
    public class RestrictionValidityInfoProxy
    {
        public RestrictionValidityInfoProxy()
        {
        }

        public RestrictionValidityInfoProxy(RestrictionValidityInfo info)
        {
            Name = info.Name;
            Limit = info.Limit;
            Current = info.Current;
            IsValid = info.IsValid;
            Message = info.Message;
        }

        public string Name { get; set; }

        public string Limit { get; set; }

        public string Current { get; set; }

        public bool IsValid { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Result of <see cref="RestrictionManager.CheckRestrictions"/>.
    /// </summary>
    public class RestrictionsInfo
    {
        private readonly List<RestrictionValidityInfo> _all = new List<RestrictionValidityInfo>();

        internal void Add(RestrictionValidityInfo info)
        {
            _all.Add(info);
        }

        /// <summary>
        /// Every checked restriction.
        /// </summary>
        public List<RestrictionValidityInfo> AllRestrictions
        {
            get { return new List<RestrictionValidityInfo>(_all); }
        }

        /// <summary>
        /// The restrictions that are not kept.
        /// </summary>
        public List<RestrictionValidityInfo> InvalidRestrictions
        {
            get { return _all.FindAll(i => !i.IsValid); }
        }
    }
}
