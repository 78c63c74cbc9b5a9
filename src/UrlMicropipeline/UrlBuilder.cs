using System;
using System.Collections;
using System.Text;
using System.Web;

namespace Quaretix.InShop.UrlMicropipeline
{
    /// <summary>
    /// Builds the standard shop URL of an action: "Default.aspx?action=&lt;action&gt;&amp;name=value...".
    /// </summary>
    public class UrlBuilder
    {
        private readonly string _encodedUrl;

        /// <param name="action">Action name (first query parameter).</param>
        /// <param name="parameters">Further query parameters.</param>
        /// <param name="skipEmpty">Leave out parameters with a null or empty value.</param>
        public UrlBuilder(string action, IDictionary parameters, bool skipEmpty)
        {
            StringBuilder encoded = new StringBuilder("Default.aspx");
            char sep = '?';
            if (!string.IsNullOrEmpty(action))
            {
                encoded.Append(sep).Append("action=").Append(HttpUtility.UrlEncode(action));
                sep = '&';
            }

            if (parameters != null)
            {
                foreach (DictionaryEntry e in parameters)
                {
                    string name = Convert.ToString(e.Key);
                    string value = e.Value == null ? string.Empty : Convert.ToString(e.Value);
                    if (string.IsNullOrEmpty(name) || string.Equals(name, "action", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (skipEmpty && value.Length == 0)
                        continue;
                    encoded.Append(sep).Append(HttpUtility.UrlEncode(name)).Append('=').Append(HttpUtility.UrlEncode(value));
                    sep = '&';
                }
            }

            _encodedUrl = encoded.ToString();
        }

        /// <summary>
        /// The URL with names and values URL-encoded.
        /// </summary>
        public string EncodedUrl
        {
            get { return _encodedUrl; }
        }
    }
}
