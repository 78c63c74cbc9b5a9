using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Xml;
using Microsoft.Win32;

namespace Quaretix.InShop.Misc.General
{
    /// <summary>
    /// Conversion, formatting, XML and control helpers used all over the shop.
    /// The Convert* helpers never throw: a null, DBNull or unparsable value gives the default.
    /// </summary>
    public static class StaticFunctions
    {
        /// <summary>Registry key under HKLM that holds the shop's machine-wide settings, one sub-key per section.</summary>
        public const string RegistryRoot = @"SOFTWARE\Quaretix\InShop";

        #region Conversions

        /// <summary>
        /// "1", "true", "yes", "on" (any case) are true; anything else is false.
        /// </summary>
        public static bool BoolFromString(string value)
        {
            return BoolFromString(value, false);
        }

        /// <summary>
        /// "1"/"true"/"yes"/"on" give true, "0"/"false"/"no"/"off" give false (any case, trimmed);
        /// null, empty or any other text gives the default.
        /// </summary>
        public static bool BoolFromString(string value, bool defaultValue)
        {
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            switch (value.Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                case "yes":
                case "on":
                    return true;
                case "0":
                case "false":
                case "no":
                case "off":
                    return false;
                default:
                    return defaultValue;
            }
        }

        public static bool ConvertToBool(object value, bool defaultValue)
        {
            if (isEmpty(value))
                return defaultValue;
            if (value is bool)
                return (bool)value;
            if (value is string)
                return BoolFromString((string)value, defaultValue);
            try
            {
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static int ConvertToInt(object value, int defaultValue)
        {
            if (isEmpty(value))
                return defaultValue;
            if (value is int)
                return (int)value;
            if (value is string)
            {
                int result;
                if (int.TryParse(((string)value).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                    return result;
                return defaultValue;
            }
            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static short ConvertToShort(object value, short defaultValue)
        {
            if (isEmpty(value))
                return defaultValue;
            if (value is short)
                return (short)value;
            if (value is string)
            {
                short result;
                if (short.TryParse(((string)value).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                    return result;
                return defaultValue;
            }
            try
            {
                return Convert.ToInt16(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Accepts both "1.5" and "1,5" (the current culture is tried before the invariant one).
        /// </summary>
        public static double ConvertToDouble(object value, double defaultValue)
        {
            if (isEmpty(value))
                return defaultValue;
            if (value is double)
                return (double)value;
            string text = value as string;
            if (text != null)
            {
                text = text.Trim();
                double result;
                if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out result))
                    return result;
                if (double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                    return result;
                return defaultValue;
            }
            try
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// DateTime values pass; strings are read as round-trip ("o") or current/invariant culture text.
        /// </summary>
        public static DateTime ConvertToDateTime(object value, DateTime defaultValue)
        {
            if (isEmpty(value))
                return defaultValue;
            if (value is DateTime)
                return (DateTime)value;
            string text = value as string;
            if (text != null)
            {
                text = text.Trim();
                DateTime result;
                if (DateTime.TryParseExact(text, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result))
                    return result;
                if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out result))
                    return result;
                if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                    return result;
                return defaultValue;
            }
            try
            {
                return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Converts to type T; throws when the value cannot be converted.
        /// Enums are read from their name (case-insensitive) or number.
        /// </summary>
        public static T ConvertTo<T>(object value)
        {
            return (T)ConvertToSystemType(value, typeof(T));
        }

        /// <summary>
        /// Converts to type T; gives the default when the value is empty or cannot be converted.
        /// </summary>
        public static T ConvertTo<T>(object value, T defaultValue)
        {
            if (isEmpty(value))
                return defaultValue;
            try
            {
                return (T)ConvertToSystemType(value, typeof(T));
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Converts a value to the given type (Nullable, enums, IConvertible types and types with
        /// a TypeConverter). Null or DBNull give null for reference/nullable types and the
        /// type's default for value types. Throws when the conversion is impossible.
        /// </summary>
        public static object ConvertToSystemType(object value, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type);
            if (isEmpty(value) && !(value is string && type == typeof(string)))
            {
                if (underlying != null || !type.IsValueType)
                    return null;
                return Activator.CreateInstance(type);
            }
            if (underlying != null)
                type = underlying;
            if (type.IsInstanceOfType(value))
                return value;

            if (type.IsEnum)
            {
                string text = value as string;
                if (text != null)
                {
                    text = text.Trim();
                    long number;
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                        return Enum.ToObject(type, number);
                    return Enum.Parse(type, text, true);
                }
                return Enum.ToObject(type, Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
            }
            if (type == typeof(bool) && value is string)
            {
                string text = ((string)value).Trim();
                if (text == "1") return true;
                if (text == "0") return false;
                return bool.Parse(text);
            }
            if (type == typeof(Guid))
                return value is string ? Guid.Parse((string)value) : new Guid(value.ToString());
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(value.ToString(), CultureInfo.InvariantCulture);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
            {
                IFormatProvider provider = CultureInfo.InvariantCulture;
                if (value is string && (type == typeof(double) || type == typeof(decimal) || type == typeof(float)))
                    value = ((string)value).Trim().Replace(',', '.');
                return Convert.ChangeType(value, type, provider);
            }

            TypeConverter converter = TypeDescriptor.GetConverter(type);
            if (converter != null && converter.CanConvertFrom(value.GetType()))
                return converter.ConvertFrom(null, CultureInfo.InvariantCulture, value);
            throw new InvalidCastException(string.Format("Cannot convert {0} to {1}.", value.GetType(), type));
        }

        private static bool isEmpty(object value)
        {
            if (value == null || value is DBNull)
                return true;
            string text = value as string;
            return text != null && text.Trim().Length == 0;
        }

        #endregion

        #region Formatting

        /// <summary>
        /// Human-readable duration: "850 ms", "12.3 s", "4 min 05 s", "2 h 07 min", "3 d 04 h".
        /// </summary>
        public static string FormatDuration(TimeSpan duration)
        {
            string sign = duration < TimeSpan.Zero ? "-" : string.Empty;
            if (duration < TimeSpan.Zero)
                duration = duration.Negate();
            if (duration.TotalSeconds < 1)
                return sign + ((int)duration.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + " ms";
            if (duration.TotalMinutes < 1)
                return sign + duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";
            if (duration.TotalHours < 1)
                return sign + string.Format(CultureInfo.InvariantCulture, "{0} min {1:00} s", duration.Minutes, duration.Seconds);
            if (duration.TotalDays < 1)
                return sign + string.Format(CultureInfo.InvariantCulture, "{0} h {1:00} min", duration.Hours, duration.Minutes);
            return sign + string.Format(CultureInfo.InvariantCulture, "{0} d {1:00} h", (int)duration.TotalDays, duration.Hours);
        }

        #endregion

        #region Registry

        /// <summary>
        /// Reads HKLM\SOFTWARE\Quaretix\InShop\&lt;section&gt;\&lt;name&gt; converted to the type of
        /// the default value; the default when the key or value is missing, unreadable or not convertible.
        /// (Mono keeps this registry in its own file store.)
        /// </summary>
        public static T GetRegistryValue<T>(string section, string name, T defaultValue)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryRoot + "\\" + section, false))
                {
                    if (key == null)
                        return defaultValue;
                    object value = key.GetValue(name);
                    if (value == null)
                        return defaultValue;
                    return ConvertTo<T>(value, defaultValue);
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        #endregion

        #region XML

        /// <summary>Value of the attribute; null when the node or the attribute is missing.</summary>
        public static string GetAttributeValue(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes == null)
                return null;
            XmlAttribute attribute = node.Attributes[attributeName];
            return attribute == null ? null : attribute.Value;
        }

        /// <summary>Sets (or adds) the attribute of an element.</summary>
        public static void SetAttributeValue(XmlNode node, string attributeName, string value)
        {
            XmlAttribute attribute = node.Attributes[attributeName];
            if (attribute == null)
            {
                XmlDocument doc = node as XmlDocument ?? node.OwnerDocument;
                attribute = doc.CreateAttribute(attributeName);
                node.Attributes.Append(attribute);
            }
            attribute.Value = value;
        }

        /// <summary>
        /// Inner text of the first child element of that name; null when the node or the child is missing.
        /// </summary>
        public static string GetNodeValue(XmlNode node, string childName)
        {
            if (node == null || string.IsNullOrEmpty(childName))
                return null;
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element && child.Name == childName)
                    return child.InnerText;
            }
            return null;
        }

        #endregion

        #region Controls

        /// <summary>
        /// Depth-first search for a control by ID under (and including) the root; null when none.
        /// </summary>
        public static Control FindControlRecursive(Control root, string id)
        {
            if (root == null)
                return null;
            if (root.ID == id)
                return root;
            foreach (Control child in root.Controls)
            {
                Control found = FindControlRecursive(child, id);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static readonly Regex _appRelativeUrl = new Regex(
            "(?<attr>\\b(?:href|src|action)\\s*=\\s*[\"'])~/", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Renders the content (child controls) of a control to HTML; "~/" in href/src/action
        /// attributes is replaced by the given base URL.
        /// </summary>
        public static string RenderControlContent(Control control, string urlBase)
        {
            if (control == null)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            using (StringWriter sw = new StringWriter(sb, CultureInfo.InvariantCulture))
            using (HtmlTextWriter writer = new HtmlTextWriter(sw))
            {
                foreach (Control child in control.Controls)
                    child.RenderControl(writer);
                writer.Flush();
            }
            string html = sb.ToString();
            if (urlBase != null)
            {
                string baseUrl = urlBase.EndsWith("/") ? urlBase : urlBase + "/";
                html = _appRelativeUrl.Replace(html, m => m.Groups["attr"].Value + baseUrl);
            }
            return html;
        }

        #endregion
    }
}
