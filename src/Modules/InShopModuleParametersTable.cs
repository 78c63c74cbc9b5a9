using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// Parameters of an action, a tag or an event: a Hashtable with case-insensitive string keys
    /// (request parameters and template attributes differ in case), typed reads with defaults and
    /// the "called from code" flag.
    /// </summary>
    [Serializable]
    public class InShopModuleParametersTable : Hashtable
    {
        public InShopModuleParametersTable()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public InShopModuleParametersTable(IDictionary values)
            : base(StringComparer.OrdinalIgnoreCase)
        {
            if (values != null)
            {
                foreach (DictionaryEntry entry in values)
                    this[entry.Key] = entry.Value;
            }
        }

        /// <summary>
        /// A copy of the values with the given "called from code" flag.
        /// </summary>
        public InShopModuleParametersTable(IDictionary values, bool privateCall)
            : this(values)
        {
            PrivateCall = privateCall;
        }

        /// <summary>
        /// Restores a table from the text made by <see cref="ToString"/> (e.g. a queued async
        /// action); text not in that form is read as "key=value" pairs separated by '&amp;'
        /// (URL-encoded). Empty text gives an empty table.
        /// </summary>
        public InShopModuleParametersTable(string text)
            : this()
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            text = text.Trim();
            if (text.StartsWith("<", StringComparison.Ordinal))
                readXml(text);
            else
            {
                foreach (KeyValuePair<string, string> pair in UrlPath.ParseQueryString(text))
                    this[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// True when the action is called by the shop's own code rather than by a request
        /// (modules may allow more for private calls).
        /// </summary>
        public bool PrivateCall { get; set; }

        /// <summary>
        /// Adds the value, replacing a value already stored under the key.
        /// </summary>
        public override void Add(object key, object value)
        {
            this[key] = value;
        }

        /// <summary>
        /// Adds the value only when the key is not there yet (the first value of a key wins).
        /// </summary>
        public void AddDistinct(object key, object value)
        {
            if (!ContainsKey(key))
                base.Add(key, value);
        }

        /// <summary>
        /// Sets the value of the key (adds it when missing).
        /// </summary>
        public void Update(object key, object value)
        {
            this[key] = value;
        }

        /// <summary>
        /// The value of the key converted to the type; defaultValue when the key is missing, the
        /// value is null/DBNull, or it cannot be converted.
        /// </summary>
        public object GetValue(string key, Type type, object defaultValue)
        {
            object value;
            if (!tryGetRaw(key, out value))
                return defaultValue;
            object converted;
            if (TryConvert(value, type, out converted))
                return converted;
            return defaultValue;
        }

        /// <summary>
        /// The value of the key as the type of the default; the default when the key is missing
        /// or the value cannot be converted.
        /// </summary>
        public T GetValue<T>(string key, T defaultValue)
        {
            return (T)GetValue(key, typeof(T), defaultValue);
        }

        public bool GetBool(string key, bool defaultValue)
        {
            return (bool)GetValue(key, typeof(bool), defaultValue);
        }

        public int GetInt(string key, int defaultValue)
        {
            return (int)GetValue(key, typeof(int), defaultValue);
        }

        public long GetLong(string key, long defaultValue)
        {
            return (long)GetValue(key, typeof(long), defaultValue);
        }

        /// <summary>
        /// True when the key holds a value (not null/DBNull) that can be read as the type of
        /// <paramref name="typeSample"/>; an empty string counts as defined for a string sample.
        /// </summary>
        public bool IsDefined(string key, object typeSample)
        {
            object value;
            if (!tryGetRaw(key, out value))
                return false;
            if (typeSample == null)
                return true;
            object converted;
            return TryConvert(value, typeSample.GetType(), out converted);
        }

        /// <summary>
        /// Like <see cref="IsDefined"/>, and the value must also differ from
        /// <paramref name="emptyValue"/> (a string must not be empty or white space).
        /// </summary>
        public bool IsDefinedEx(string key, object emptyValue)
        {
            object value;
            if (!tryGetRaw(key, out value))
                return false;
            if (emptyValue == null)
                return true;
            object converted;
            if (!TryConvert(value, emptyValue.GetType(), out converted))
                return false;
            if (converted is string)
                return !string.IsNullOrWhiteSpace((string)converted) && !converted.Equals(emptyValue);
            return !converted.Equals(emptyValue);
        }

        /// <summary>
        /// A new table with the entries whose key starts with the prefix (case-insensitive);
        /// keys are kept whole.
        /// </summary>
        public Hashtable GetParamsWithKeyPrefix(string prefix)
        {
            Hashtable result = new Hashtable(StringComparer.OrdinalIgnoreCase);
            foreach (DictionaryEntry entry in this)
            {
                string key = entry.Key as string;
                if (key != null && key.StartsWith(prefix ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    result[key] = entry.Value;
            }
            return result;
        }

        /// <summary>
        /// The table as XML text (restored by the string constructor): string keys with values
        /// of simple types (text, numbers, booleans, dates, GUIDs, enums) and the PrivateCall
        /// flag; values of other types are kept as their text.
        /// </summary>
        public override string ToString()
        {
            XElement root = new XElement("params");
            if (PrivateCall)
                root.SetAttributeValue("private", "1");
            foreach (DictionaryEntry entry in this)
            {
                XElement item = new XElement("p", new XAttribute("k", Convert.ToString(entry.Key, CultureInfo.InvariantCulture)));
                object value = entry.Value;
                if (value == null || value == DBNull.Value)
                {
                    item.SetAttributeValue("null", "1");
                }
                else
                {
                    Type type = value.GetType();
                    if (type.IsEnum)
                    {
                        item.SetAttributeValue("t", type.AssemblyQualifiedName);
                        item.Value = value.ToString();
                    }
                    else if (value is DateTime)
                    {
                        item.SetAttributeValue("t", type.FullName);
                        item.Value = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
                    }
                    else if (isSimpleType(type))
                    {
                        item.SetAttributeValue("t", type.FullName);
                        item.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        item.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
                    }
                }
                root.Add(item);
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }

        private static bool isSimpleType(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long)
                || type == typeof(short) || type == typeof(byte) || type == typeof(decimal) || type == typeof(double)
                || type == typeof(float) || type == typeof(Guid) || type == typeof(char);
        }

        private void readXml(string text)
        {
            XElement root = XElement.Parse(text);
            PrivateCall = (string)root.Attribute("private") == "1";
            foreach (XElement item in root.Elements("p"))
            {
                string key = (string)item.Attribute("k");
                if (key == null)
                    continue;
                if ((string)item.Attribute("null") == "1")
                {
                    this[key] = null;
                    continue;
                }
                string typeName = (string)item.Attribute("t");
                string value = item.Value;
                Type type = string.IsNullOrEmpty(typeName) ? typeof(string) : Type.GetType(typeName, false);
                if (type == null || type == typeof(string))
                    this[key] = value;
                else if (type.IsEnum)
                    this[key] = Enum.Parse(type, value);
                else if (type == typeof(DateTime))
                    this[key] = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                else if (type == typeof(Guid))
                    this[key] = new Guid(value);
                else
                    this[key] = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
        }

        private bool tryGetRaw(string key, out object value)
        {
            value = null;
            if (key == null || !ContainsKey(key))
                return false;
            value = this[key];
            return value != null && value != DBNull.Value;
        }

        /// <summary>
        /// Converts a parameter value (often a request string) to the type. Booleans also accept
        /// 1/0, on/off, yes/no; numbers are read with the invariant culture, then the current one.
        /// </summary>
        public static bool TryConvert(object value, Type type, out object result)
        {
            result = null;
            if (value == null || value == DBNull.Value)
                return false;
            if (type == null || type == typeof(object) || type.IsInstanceOfType(value))
            {
                result = value;
                return true;
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (target == typeof(string))
                {
                    result = Convert.ToString(value, CultureInfo.InvariantCulture);
                    return true;
                }
                string text = value as string;
                if (target == typeof(bool))
                {
                    if (text != null)
                    {
                        switch (text.Trim().ToLowerInvariant())
                        {
                            case "1":
                            case "true":
                            case "on":
                            case "yes":
                                result = true;
                                return true;
                            case "0":
                            case "false":
                            case "off":
                            case "no":
                            case "":
                                result = false;
                                return true;
                            default:
                                return false;
                        }
                    }
                    result = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    return true;
                }
                if (target.IsEnum)
                {
                    if (text != null)
                        result = Enum.Parse(target, text.Trim(), true);
                    else
                        result = Enum.ToObject(target, value);
                    return true;
                }
                if (target == typeof(Guid))
                {
                    if (text == null)
                        return false;
                    result = new Guid(text.Trim());
                    return true;
                }
                if (text != null)
                {
                    text = text.Trim();
                    if (text.Length == 0)
                        return false;
                    try
                    {
                        result = Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                        result = Convert.ChangeType(text, target, CultureInfo.CurrentCulture);
                    }
                    return true;
                }
                if (value is IConvertible)
                {
                    result = Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
            {
                result = null;
            }
            return false;
        }
    }
}
