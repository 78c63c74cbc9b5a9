/*
 * Decides whether an IP address or an account may log in by counting its recent rows in
 * dbo.LoginFailure, and adds a row for each failed login. Initialize must run first: it keeps the
 * shop manager whose DBEngine every query uses and reads both limits from the configuration. While
 * IsEnabled is false, both CanLogin overloads return true without querying. Old rows are never
 * deleted here; only the datFailedOn filter limits the count to the window.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// The built-in login protector: failed logins are recorded in dbo.LoginFailure, and an IP
    /// address or an account with MaxFailures failures (config Shop.LoginProtector, default 10)
    /// within BlockMinutes (default 15) may not try again until the window has passed.
    /// </summary>
    public class BaseLoginProtector : IInShopLoginProtector
    {
        private Quaretix.InShop.ShopManager.ShopManager _shopManager;
        private int _maxFailures = 10;
        private int _blockMinutes = 15;

        public bool IsEnabled { get; set; }

        public void Initialize(Quaretix.InShop.ShopManager.ShopManager shopManager, string physicalAppPath)
        {
            _shopManager = shopManager;
            // A missing, non-numeric, zero or negative setting keeps the current default, through
            // readInt.
            _maxFailures = readInt(shopManager.ConfigManager.ReadValue("Shop.LoginProtector", "MaxFailures"), _maxFailures);
            _blockMinutes = readInt(shopManager.ConfigManager.ReadValue("Shop.LoginProtector", "BlockMinutes"), _blockMinutes);
        }

        public bool CanLogin(string ipAddress)
        {
            if (!IsEnabled || string.IsNullOrEmpty(ipAddress))
                return true;
            // With the default limit of 10, nine failures in the window still allow a login (9 <
            // 10), and the tenth failure blocks it.
            return countFailures("strIPAddress", ipAddress) < _maxFailures;
        }

        public bool CanLogin(Account account)
        {
            if (!IsEnabled || account == null)
                return true;
            // A disabled account is refused even when it has no failures.
            if (!account.Enabled)
                return false;
            return countFailures("strLogin", account.Username) < _maxFailures;
        }

        public void WriteFailedLogin(string kind, string login, string ipAddress)
        {
            // Null arguments are stored as empty text.
            _shopManager.DBEngine.ExecuteNonQuery(CommandType.Text,
                "INSERT INTO dbo.LoginFailure (strKind, strLogin, strIPAddress, datFailedOn) VALUES (@strKind, @strLogin, @strIPAddress, @datFailedOn)",
                new SqlParameter("@strKind", kind ?? string.Empty),
                new SqlParameter("@strLogin", login ?? string.Empty),
                new SqlParameter("@strIPAddress", ipAddress ?? string.Empty),
                new SqlParameter("@datFailedOn", DateTime.Now));
        }

        /// <summary>
        /// The window slides: with BlockMinutes 15, a check at 12:00 counts rows from 11:45 on, so
        /// a block ends once enough old failures fall out of the window.
        /// </summary>
        private int countFailures(string column, string value)
        {
            // column is one of two fixed names chosen above
            object count = _shopManager.DBEngine.ExecuteScalar(CommandType.Text,
                "SELECT COUNT(*) FROM dbo.LoginFailure WHERE " + column + " = @value AND datFailedOn >= @since",
                new SqlParameter("@value", value),
                new SqlParameter("@since", DateTime.Now.AddMinutes(-_blockMinutes)));
            return Convert.ToInt32(count);
        }

        private static int readInt(string text, int defValue)
        {
            int result;
            // The value must be a positive integer; a setting of "0" is treated like a missing
            // one.
            if (!string.IsNullOrEmpty(text) && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) && result > 0)
                return result;
            return defValue;
        }
    }
}
