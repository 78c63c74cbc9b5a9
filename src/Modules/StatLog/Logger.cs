using System;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Web;

namespace Quaretix.InShop.Modules.StatLog
{
    /// <summary>
    /// Details of a logged visitor action (the item it concerns).
    /// </summary>
    [Serializable]
    public class LogActionInfo
    {
        /// <summary>The item (product, level, …) the action concerns; 0 for none.</summary>
        public int IDItem { get; set; }
    }

    /// <summary>
    /// Statistics logger: writes visitor actions to dbo.StatActionLog (with session, account,
    /// address and URL of the request) and finds a visitor's country by IPv4 address in
    /// dbo.StatIPCountry.
    /// </summary>
    public class Logger
    {
        // User-agent fragments of known robots (lower case); the generic words come last.
        private static readonly string[] _robotSignatures = new string[]
        {
            "googlebot", "bingbot", "seznambot", "yandex", "baiduspider", "duckduckbot", "slurp",
            "applebot", "facebookexternalhit", "ahrefsbot", "semrushbot", "mj12bot", "petalbot",
            "bot", "crawler", "spider"
        };

        private readonly InShopModuleInfrastructure _infrastructure;

        public Logger(InShopModuleInfrastructure infrastructure)
        {
            _infrastructure = infrastructure;
        }

        /// <summary>
        /// Logs the action of the current visitor.
        /// </summary>
        public void LogAction(string actionName, LogActionInfo info)
        {
            string sessionID = null;
            string ipAddress = null;
            string url = null;
            string referrer = null;
            HttpContext context = HttpContext.Current;
            if (context != null)
            {
                if (context.Session != null)
                    sessionID = context.Session.SessionID;
                try
                {
                    ipAddress = context.Request.UserHostAddress;
                    url = context.Request.RawUrl;
                    if (context.Request.UrlReferrer != null)
                        referrer = context.Request.UrlReferrer.ToString();
                }
                catch (HttpException)
                {
                    // no request (e.g. while the application starts)
                }
            }

            int idAccount = 0;
            if (_infrastructure.BusinessCore.UserSession != null
                && _infrastructure.BusinessCore.UserSession.UserAccount != null)
                idAccount = _infrastructure.BusinessCore.UserSession.UserAccount.IDAccount;

            _infrastructure.DBEngine.ExecuteNonQuery(CommandType.Text,
                "INSERT INTO dbo.StatActionLog (datLogged, strAction, intIDItem, intIDAccount, strSessionID, strIPAddress, strUrl, strReferrer) " +
                "VALUES (GetDate(), @strAction, @intIDItem, @intIDAccount, @strSessionID, @strIPAddress, @strUrl, @strReferrer)",
                new SqlParameter("@strAction", actionName ?? string.Empty),
                new SqlParameter("@intIDItem", info != null ? info.IDItem : 0),
                new SqlParameter("@intIDAccount", idAccount),
                new SqlParameter("@strSessionID", (object)sessionID ?? DBNull.Value),
                new SqlParameter("@strIPAddress", (object)cut(ipAddress, 50) ?? DBNull.Value),
                new SqlParameter("@strUrl", (object)cut(url, 1000) ?? DBNull.Value),
                new SqlParameter("@strReferrer", (object)cut(referrer, 1000) ?? DBNull.Value));
        }

        /// <summary>
        /// The ISO country code of an IPv4 address (dbo.StatIPCountry ranges); null when the
        /// address is not IPv4 or lies in no range.
        /// </summary>
        public string GetCountryCodeByIP(string ipAddress)
        {
            long number;
            if (!TryGetIPv4Number(ipAddress, out number))
                return null;

            object code = _infrastructure.DBEngine.ExecuteScalar(CommandType.Text,
                "SELECT TOP 1 strCountryCode FROM dbo.StatIPCountry WHERE numIPFrom <= @numIP AND numIPTo >= @numIP ORDER BY numIPFrom DESC",
                new SqlParameter("@numIP", number));
            if (code == null || code == DBNull.Value)
                return null;
            return code.ToString().Trim().ToUpperInvariant();
        }

        /// <summary>
        /// 1-based index of the robot signature the current request's user agent matches;
        /// 0 for a visitor (or outside a request).
        /// </summary>
        public static int getRobotIndex()
        {
            HttpContext context = HttpContext.Current;
            if (context == null)
                return 0;
            string userAgent;
            try
            {
                userAgent = context.Request.UserAgent;
            }
            catch (HttpException)
            {
                return 0;
            }
            if (string.IsNullOrEmpty(userAgent))
                return 0;
            userAgent = userAgent.ToLowerInvariant();
            for (int i = 0; i < _robotSignatures.Length; i++)
            {
                if (userAgent.Contains(_robotSignatures[i]))
                    return i + 1;
            }
            return 0;
        }

        /// <summary>
        /// The IPv4 address as a number (a.b.c.d = a*2^24 + b*2^16 + c*2^8 + d); IPv4-mapped IPv6
        /// addresses are accepted.
        /// </summary>
        public static bool TryGetIPv4Number(string ipAddress, out long number)
        {
            number = 0;
            IPAddress address;
            if (string.IsNullOrEmpty(ipAddress) || !IPAddress.TryParse(ipAddress.Trim(), out address))
                return false;
            if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();
            if (address.AddressFamily != AddressFamily.InterNetwork)
                return false;
            byte[] bytes = address.GetAddressBytes();
            number = ((long)bytes[0] << 24) | ((long)bytes[1] << 16) | ((long)bytes[2] << 8) | bytes[3];
            return true;
        }

        private static string cut(string value, int maxLength)
        {
            if (value != null && value.Length > maxLength)
                return value.Substring(0, maxLength);
            return value;
        }
    }
}
