using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Xml;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Reads HTML fragments (well-formed, as prepared by the parser) into hashtables without any
    /// active content, and removes title/meta elements from HTML text.
    /// <para>
    /// Result shape: a Hashtable keyed by upper-case element name; each value is an ArrayList of
    /// element Hashtables holding the element's attributes (lower-case names), "#TEXT" (its text)
    /// and "#HTML" (its inner markup), plus its child elements keyed the same way.
    /// SCRIPT, STYLE, OBJECT, EMBED, IFRAME elements, on* event attributes and
    /// javascript:/vbscript: URLs are left out.
    /// </para>
    /// </summary>
    public static class SafeHtml
    {
        public const string TextKey = "#TEXT";
        public const string HtmlKey = "#HTML";

        private static readonly string[] _unsafeElements = { "SCRIPT", "STYLE", "OBJECT", "EMBED", "IFRAME", "APPLET" };

        /// <summary>
        /// Parses an HTML fragment wrapped in an HTML element. Markup that is not well-formed
        /// gives an empty Hashtable.
        /// </summary>
        public static Hashtable ParseHtml(string html)
        {
            XmlElement root = load(html);
            return root == null ? new Hashtable() : readChildren(root);
        }

        /// <summary>
        /// Parses an HTML HEAD (wrapped in HTML/HEAD elements); besides the element lists the
        /// result holds "TITLE_TEXT" (text of the first title) when there is a title.
        /// </summary>
        public static Hashtable ParseHtmlHead(string html)
        {
            XmlElement root = load(html);
            if (root == null)
                return new Hashtable();
            Hashtable result = readChildren(root);
            XmlNode title = root.SelectSingleNode("//*[translate(local-name(),'title','TITLE')='TITLE']");
            if (title != null)
                result["TITLE_TEXT"] = title.InnerText.Trim();
            return result;
        }

        private static XmlElement load(string html)
        {
            if (string.IsNullOrEmpty(html))
                return null;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(html);
            }
            catch (XmlException)
            {
                return null;
            }
            return doc.DocumentElement;
        }

        private static Hashtable readChildren(XmlNode parent)
        {
            Hashtable result = new Hashtable(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element)
                    continue;
                string name = node.Name.ToUpperInvariant();
                if (Array.IndexOf(_unsafeElements, name) >= 0)
                    continue;
                ArrayList list = result[name] as ArrayList;
                if (list == null)
                {
                    list = new ArrayList();
                    result[name] = list;
                }
                list.Add(readElement(node));
            }
            return result;
        }

        private static Hashtable readElement(XmlNode element)
        {
            Hashtable item = readChildren(element);
            foreach (XmlAttribute attribute in element.Attributes)
            {
                string name = attribute.Name.ToLowerInvariant();
                if (name.StartsWith("on"))
                    continue;
                string value = attribute.Value;
                string compact = Regex.Replace(value ?? string.Empty, @"\s+", string.Empty);
                if (compact.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
                    compact.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase))
                    continue;
                item[name] = value;
            }
            item[TextKey] = element.InnerText;
            item[HtmlKey] = element.InnerXml;
            return item;
        }

        private static readonly Regex _title = new Regex(@"<title(\s[^>]*)?>.*?</title\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex _meta = new Regex(@"<meta\b[^>]*>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex _attribute = new Regex(@"\b(?<name>[\w:-]+)\s*=\s*(?:""(?<value>[^""]*)""|'(?<value>[^']*)'|(?<value>[^\s>]+))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>The HTML without its title element(s).</summary>
        public static string RemoveHtmlTitle(string html)
        {
            if (string.IsNullOrEmpty(html))
                return html;
            return _title.Replace(html, string.Empty);
        }

        /// <summary>
        /// The HTML without the meta elements that match the given name, http-equiv or property
        /// (case-insensitive; empty criteria are not used). With no criteria nothing is removed.
        /// </summary>
        public static string RemoveHtmlMeta(string html, string name, string httpEquiv, string property)
        {
            if (string.IsNullOrEmpty(html) ||
                (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(httpEquiv) && string.IsNullOrEmpty(property)))
                return html;
            return _meta.Replace(html, m =>
            {
                Hashtable attributes = new Hashtable(StringComparer.OrdinalIgnoreCase);
                foreach (Match a in _attribute.Matches(m.Value))
                    attributes[a.Groups["name"].Value] = a.Groups["value"].Value;
                if (matches(attributes, "name", name) || matches(attributes, "http-equiv", httpEquiv) ||
                    matches(attributes, "property", property))
                    return string.Empty;
                return m.Value;
            });
        }

        private static bool matches(Hashtable attributes, string attribute, string expected)
        {
            if (string.IsNullOrEmpty(expected))
                return false;
            string value = attributes[attribute] as string;
            return value != null && string.Equals(value.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
