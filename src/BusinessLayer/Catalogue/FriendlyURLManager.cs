using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.Misc.Configuration;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Builds friendly (readable) URLs of shop objects and tells which domains require HTTPS.
    /// </summary>
    public interface IFriendlyURLManager
    {
        bool Enabled { get; }

        /// <summary>
        /// True between InitTranslationByID and DeinitTranslationByID.
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Reads all friendly names at once for a long run of URL building (e.g. an XML feed).
        /// </summary>
        void InitTranslationByID(InShopModuleInfrastructure infrastructure);

        void DeinitTranslationByID();

        bool IsRequiredHTTPS(string domain);

        /// <summary>
        /// Friendly URL of the object; false (and no URL) when the object has no friendly name.
        /// </summary>
        /// <param name="obj">The shop object (product, category, ...).</param>
        /// <param name="rooted">Start the URL with "/".</param>
        /// <param name="parameters">Request parameters; those other than the action and the
        /// object's own ID are appended as the query string when appendParameters is set.</param>
        /// <param name="language">Language of the name; null means the active language.</param>
        /// <param name="infrastructure">The module infrastructure of the request (may be null).</param>
        /// <param name="appendParameters">Append the remaining parameters.</param>
        /// <param name="url">The URL made.</param>
        bool CreateFriendlyURLForObject(ISObjectBase obj, bool rooted, Hashtable parameters, Language language, InShopModuleInfrastructure infrastructure, bool appendParameters, out string url);

        /// <summary>
        /// The product or category whose friendly name is the given path (without the leading
        /// and trailing "/"); false when no friendly name matches. Exactly one of idProduct and
        /// idLevel is set (non-zero) when true.
        /// </summary>
        bool FindObjectByFriendlyURL(string friendlyName, out int idProduct, out int idLevel);
    }

    /// <summary>
    /// Translates applied catalogue filters to friendly URL parts (provided by the
    /// GetFriendlyFilterTranslator tag).
    /// </summary>
    public interface IFriendlyFilterTranslator
    {
        /// <summary>
        /// The friendly address (rooted, "/name" with the remaining parameters) of the action with
        /// its parameters: a product detail (IDProduct) or a level (Level) with its filters; null
        /// when the object has no friendly name.
        /// </summary>
        string Translate(string action, Hashtable parameters);
    }

    /// <summary>
    /// Access to the shop-wide friendly-URL manager.
    /// </summary>
    public static class FriendlyURLManagerAccessor
    {
        private static readonly object _lock = new object();
        private static IFriendlyURLManager _current;

        /// <summary>
        /// The shop-wide manager (a FriendlyURLManager over the shop database unless another one
        /// was set); null while no database connection is configured.
        /// </summary>
        public static IFriendlyURLManager Current
        {
            get
            {
                if (_current == null)
                {
                    lock (_lock)
                    {
                        if (_current == null)
                            _current = FriendlyURLManager.CreateDefault();
                    }
                }
                return _current;
            }
            set { _current = value; }
        }
    }

    /// <summary>
    /// Friendly URLs from dbo.FriendlyUrl (one name per object and language; a row without a
    /// language serves all languages). HttpsDomains lists the domains that require HTTPS,
    /// separated by ',' or ';' ("*" for all, "*.example" for subdomains).
    /// </summary>
    public class FriendlyURLManager : IFriendlyURLManager
    {
        private readonly string _connectionString;
        private readonly bool _enabled;
        private readonly string[] _httpsDomains;
        private Dictionary<string, string> _translation;

        public FriendlyURLManager(string connectionString, bool enabled, string httpsDomains)
        {
            _connectionString = connectionString;
            _enabled = enabled;
            _httpsDomains = (httpsDomains ?? string.Empty).Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < _httpsDomains.Length; i++)
                _httpsDomains[i] = _httpsDomains[i].Trim();
        }

        /// <summary>
        /// The manager over the database of the shop's config.xml (section Shop.DatabaseLayer,
        /// SqlConnectionString), with the settings of section Shop.FriendlyUrl: Enabled (default
        /// 1) and HttpsDomains. Null when it names no database.
        /// </summary>
        internal static IFriendlyURLManager CreateDefault()
        {
            ConfigManager config = new ConfigManager();
            config.LoadConfig(ConfigManager.GetDefaultConfigPath(null));

            string cs = config.ReadValue("Shop.DatabaseLayer", "SqlConnectionString");
            if (string.IsNullOrEmpty(cs))
                return null;

            string enabled = config.ReadValue("Shop.FriendlyUrl", "Enabled");
            return new FriendlyURLManager(cs,
                string.IsNullOrEmpty(enabled) || enabled == "1" || string.Equals(enabled, "true", StringComparison.OrdinalIgnoreCase),
                config.ReadValue("Shop.FriendlyUrl", "HttpsDomains"));
        }

        public bool Enabled
        {
            get { return _enabled; }
        }

        public bool IsInitialized
        {
            get { return _translation != null; }
        }

        private static string key(int idISObject, int idLanguage)
        {
            return idISObject + "|" + idLanguage;
        }

        public void InitTranslationByID(InShopModuleInfrastructure infrastructure)
        {
            Dictionary<string, string> translation = new Dictionary<string, string>();
            using (SqlConnection con = new SqlConnection(_connectionString))
            {
                con.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT intIDISObject, intIDLanguage, strUrl FROM dbo.FriendlyUrl", con))
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        int idLang = r.IsDBNull(1) ? 0 : Convert.ToInt32(r[1]);
                        translation[key(Convert.ToInt32(r[0]), idLang)] = Convert.ToString(r[2]);
                    }
                }
            }
            _translation = translation;
        }

        public void DeinitTranslationByID()
        {
            _translation = null;
        }

        public bool IsRequiredHTTPS(string domain)
        {
            if (string.IsNullOrEmpty(domain))
                return false;
            string host = domain;
            int colon = host.IndexOf(':');
            if (colon >= 0)
                host = host.Substring(0, colon);
            foreach (string d in _httpsDomains)
            {
                if (d == "*" || string.Equals(d, host, StringComparison.OrdinalIgnoreCase)
                    || (d.StartsWith("*.") && host.EndsWith(d.Substring(1), StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }

        private string findName(int idISObject, int idLanguage)
        {
            string name;
            if (_translation != null)
            {
                if (_translation.TryGetValue(key(idISObject, idLanguage), out name) || _translation.TryGetValue(key(idISObject, 0), out name))
                    return name;
                return null;
            }

            using (SqlConnection con = new SqlConnection(_connectionString))
            {
                con.Open();
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT TOP 1 strUrl FROM dbo.FriendlyUrl WHERE intIDISObject = @iso AND (intIDLanguage = @lang OR intIDLanguage IS NULL) ORDER BY IsNull(intIDLanguage, 0) DESC", con))
                {
                    cmd.Parameters.Add(new SqlParameter("@iso", idISObject));
                    cmd.Parameters.Add(new SqlParameter("@lang", idLanguage));
                    object o = cmd.ExecuteScalar();
                    return o == null || o is DBNull ? null : Convert.ToString(o);
                }
            }
        }

        public bool CreateFriendlyURLForObject(ISObjectBase obj, bool rooted, Hashtable parameters, Language language, InShopModuleInfrastructure infrastructure, bool appendParameters, out string url)
        {
            url = null;
            if (!_enabled || obj == null)
                return false;

            int idISObject;
            if (!int.TryParse(obj.ReferID, out idISObject))
                return false;

            if (language == null)
                language = infrastructure.BusinessCore.ActiveLanguage;
            int idLanguage = language != null ? language.IDLanguage : 0;

            string name = findName(idISObject, idLanguage);
            if (string.IsNullOrEmpty(name))
                return false;

            StringBuilder sb = new StringBuilder();
            if (rooted && !name.StartsWith("/"))
                sb.Append('/');
            sb.Append(name);

            if (appendParameters && parameters != null)
            {
                bool first = name.IndexOf('?') < 0;
                foreach (DictionaryEntry e in parameters)
                {
                    string k = Convert.ToString(e.Key);
                    if (string.IsNullOrEmpty(k) || e.Value == null || isObjectParameter(k))
                        continue;
                    sb.Append(first ? '?' : '&');
                    first = false;
                    sb.Append(HttpUtility.UrlEncode(k)).Append('=').Append(HttpUtility.UrlEncode(Convert.ToString(e.Value)));
                }
            }

            url = sb.ToString();
            return true;
        }

        public bool FindObjectByFriendlyURL(string friendlyName, out int idProduct, out int idLevel)
        {
            idProduct = 0;
            idLevel = 0;
            if (string.IsNullOrEmpty(friendlyName))
                return false;

            using (DBEngine dbEngine = new DBEngine(_connectionString))
            using (SqlDataReader r = dbEngine.ExecuteReader("FriendlyURLManager.FindObjectByFriendlyURL", CommandType.Text,
                "SELECT p.intIDProduct, l.intIDLevel FROM dbo.FriendlyUrl f "
                + "LEFT JOIN dbo.Product p ON p.intIDISObject = f.intIDISObject "
                + "LEFT JOIN dbo.Level l ON l.intIDISObject = f.intIDISObject "
                + "WHERE f.strUrl = @url ORDER BY f.intIDFriendlyUrl",
                new SqlParameter("@url", friendlyName)))
            {
                while (r.Read())
                {
                    if (!r.IsDBNull(0))
                    {
                        idProduct = Convert.ToInt32(r[0]);
                        return true;
                    }
                    if (!r.IsDBNull(1))
                    {
                        idLevel = Convert.ToInt32(r[1]);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Parameters the friendly name already stands for.
        /// </summary>
        private static bool isObjectParameter(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "action":
                case "idproduct":
                case "productid":
                case "idlevel":
                case "levelid":
                case "level":
                    return true;
            }
            return false;
        }
    }
}
