/*
 * Stores and reads text values by key in dbo.SVRGarbage through a DBEngine the caller supplies,
 * and converts values to and from that text. WriteAsync formats the value with Format, tries an
 * UPDATE first and inserts a row only when no row was changed, so a key gets its row on the first
 * write. Read and ReadAsync give null when the key has no row or holds NULL. ToBool, ToDate and
 * ToTime turn the text back and fall back to the caller's default on empty or unparsable text.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading.Tasks;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// The server's stored-value table dbo.SVRGarbage: one text value per key, with the time of
    /// its last change. Dates are stored in the round-trip format, time spans in the constant
    /// format, numbers and bools invariantly.
    /// </summary>
    internal static class SVRGarbageStore
    {
        private const string SelectSql = "SELECT strValue FROM dbo.SVRGarbage WHERE strKey = @strKey";
        private const string UpdateSql = "UPDATE dbo.SVRGarbage SET strValue = @strValue, datChangedOn = @datChangedOn WHERE strKey = @strKey";
        private const string InsertSql = "INSERT INTO dbo.SVRGarbage (strKey, strValue, datChangedOn) VALUES (@strKey, @strValue, @datChangedOn)";

        internal static string Read(DBEngine db, string key)
        {
            // The scalar is the first column of the first row, so a missing key and a NULL value
            // both come back as null through toText.
            return toText(db.ExecuteScalar(CommandType.Text, SelectSql, new SqlParameter("@strKey", key)));
        }

        internal static async Task<string> ReadAsync(DBEngine db, string key)
        {
            return toText(await db.ExecuteScalarAsync(CommandType.Text, SelectSql, new SqlParameter("@strKey", key)));
        }

        internal static async Task WriteAsync(DBEngine db, string key, object value)
        {
            string text = Format(value);
            // One timestamp serves both the update and the fallback insert, so either statement
            // writes the same local change time.
            DateTime now = DateTime.Now;
            int updated = await db.ExecuteNonQueryAsync(CommandType.Text, UpdateSql,
                new SqlParameter("@strValue", (object)text ?? DBNull.Value),
                new SqlParameter("@datChangedOn", now),
                new SqlParameter("@strKey", key));
            // No affected row means no row has this key yet, so the value is inserted instead.
            if (updated <= 0)
            {
                await db.ExecuteNonQueryAsync(CommandType.Text, InsertSql,
                    new SqlParameter("@strKey", key),
                    new SqlParameter("@strValue", (object)text ?? DBNull.Value),
                    new SqlParameter("@datChangedOn", now));
            }
        }

        /// <summary>
        /// Text form of a value as it is stored.
        /// </summary>
        internal static string Format(object value)
        {
            // Both kinds of null are stored as SQL NULL, because WriteAsync passes DBNull.Value
            // for a null text.
            if (value == null || value is DBNull)
                return null;
            if (value is DateTime)
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            if (value is TimeSpan)
                return ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture);
            // Bools become "1" or "0"; ToBool also reads "true" or "false" in any letter case.
            if (value is bool)
                return (bool)value ? "1" : "0";
            // Numbers go through the invariant culture, so a decimal 1.5 is stored as "1.5"
            // whatever the thread culture is.
            IFormattable formattable = value as IFormattable;
            if (formattable != null)
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static bool ToBool(string text, bool defValue)
        {
            if (string.IsNullOrEmpty(text))
                return defValue;
            text = text.Trim();
            if (text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (text == "0" || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
                return false;
            return defValue;
        }

        internal static DateTime ToDate(string text, DateTime defValue)
        {
            if (string.IsNullOrEmpty(text))
                return defValue;
            DateTime result;
            // The exact "o" parse with RoundtripKind keeps the stored Kind, so text ending in Z
            // reads back as UTC; the general invariant parse is the fallback for other date text.
            if (DateTime.TryParseExact(text.Trim(), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result))
                return result;
            if (DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;
            return defValue;
        }

        internal static TimeSpan ToTime(string text, TimeSpan defValue)
        {
            if (string.IsNullOrEmpty(text))
                return defValue;
            TimeSpan result;
            // The constant format from Format, such as "1.02:03:04" (1 day, 2 hours, 3 minutes, 4
            // seconds), is read back by this invariant parse.
            if (TimeSpan.TryParse(text.Trim(), CultureInfo.InvariantCulture, out result))
                return result;
            return defValue;
        }

        private static string toText(object value)
        {
            if (value == null || value is DBNull)
                return null;
            // Non-string values from the column, such as numbers, are converted with the invariant
            // culture.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
