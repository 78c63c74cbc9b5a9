using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Quaretix.InShop.Misc.General
{
    /// <summary>
    /// String helpers: named-placeholder formatting and SHA-256 hashes of UTF-8 text.
    /// </summary>
    public static class StringUtils
    {
        private static readonly Regex _placeholder = new Regex(@"\{(?<key>[A-Za-z0-9_.\-]+)\}", RegexOptions.Compiled);

        /// <summary>
        /// Replaces each "{key}" in the text by the value of that key (keys match
        /// case-insensitively); placeholders without a value stay as they are.
        /// Example: Format("script-src 'nonce-{nonce}'", {nonce: "abc"}) = "script-src 'nonce-abc'".
        /// </summary>
        public static string Format(string text, IDictionary<string, string> values)
        {
            if (string.IsNullOrEmpty(text) || values == null || values.Count == 0)
                return text;
            Dictionary<string, string> lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in values)
                lookup[pair.Key] = pair.Value;
            return _placeholder.Replace(text, m =>
            {
                string value;
                return lookup.TryGetValue(m.Groups["key"].Value, out value) ? (value ?? string.Empty) : m.Value;
            });
        }

        /// <summary>SHA-256 of the UTF-8 text as 64 lower-case hex digits (null gives the hash of "").</summary>
        public static string GetSHA256Hash(string text)
        {
            byte[] hash = computeSHA256(text);
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>SHA-256 of the UTF-8 text in Base64 (the form CSP hash sources use).</summary>
        public static string GetSHA256HashAsBase64(string text)
        {
            return Convert.ToBase64String(computeSHA256(text));
        }

        private static byte[] computeSHA256(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
            }
        }
    }
}
