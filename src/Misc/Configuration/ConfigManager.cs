using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;

namespace Quaretix.InShop.Misc.Configuration
{
    /// <summary>
    /// Reads the shop's configuration file (bin/config/config.xml under the application path).
    /// The file holds sections, each element named after its section, with
    /// <c>&lt;add key="..." value="..."/&gt;</c> entries:
    /// <code>
    /// &lt;configuration&gt;
    ///   &lt;Shop.Cache&gt;
    ///     &lt;add key="CacheDirectory" value="cache" /&gt;
    ///   &lt;/Shop.Cache&gt;
    /// &lt;/configuration&gt;
    /// </code>
    /// Section and key names compare case-insensitively.
    /// </summary>
    public class ConfigManager
    {
        private static string _applicationPath;

        private readonly object _sync = new object();
        private Dictionary<string, Dictionary<string, string>> _sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private string _configPath;

        /// <summary>
        /// Application root: the hosted application's path, else the process base directory;
        /// can be set (e.g. by tests) to point at another tree.
        /// </summary>
        public static string ApplicationPath
        {
            get
            {
                if (!string.IsNullOrEmpty(_applicationPath))
                    return _applicationPath;
                string path = HttpRuntime.AppDomainAppPath;
                if (string.IsNullOrEmpty(path))
                    path = AppDomain.CurrentDomain.BaseDirectory;
                return path;
            }
            set { _applicationPath = value; }
        }

        /// <summary>
        /// Standard location of the configuration file under an application path.
        /// </summary>
        public static string GetDefaultConfigPath(string applicationPath)
        {
            return Path.Combine(applicationPath ?? ApplicationPath, "bin", "config", "config.xml");
        }

        /// <summary>
        /// Loads (or reloads) the configuration from the given file. Throws when the file is
        /// missing or is not well-formed XML.
        /// </summary>
        public void LoadConfig(string path)
        {
            path = Quaretix.Util.Environment.ToPlatformPath(path);
            if (!File.Exists(path))
                throw new FileNotFoundException("Configuration file not found: " + path, path);

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);

            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (doc.DocumentElement != null)
            {
                foreach (XmlNode sectionNode in doc.DocumentElement.ChildNodes)
                {
                    if (sectionNode.NodeType != XmlNodeType.Element)
                        continue;
                    string sectionName = sectionNode.Name;
                    Dictionary<string, string> values;
                    if (!sections.TryGetValue(sectionName, out values))
                    {
                        values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections.Add(sectionName, values);
                    }
                    foreach (XmlNode entry in sectionNode.ChildNodes)
                    {
                        if (entry.NodeType != XmlNodeType.Element || entry.Attributes == null)
                            continue;
                        XmlAttribute key = entry.Attributes["key"];
                        if (key == null)
                            continue;
                        XmlAttribute value = entry.Attributes["value"];
                        // A later entry with the same key wins.
                        values[key.Value] = value != null ? value.Value : entry.InnerText;
                    }
                }
            }

            lock (_sync)
            {
                _sections = sections;
                _configPath = path;
            }
        }

        /// <summary>
        /// Value of a key in a section; null when the section or the key is missing.
        /// </summary>
        public string ReadValue(string section, string key)
        {
            if (section == null || key == null)
                return null;
            Dictionary<string, string> values;
            lock (_sync)
            {
                if (!_sections.TryGetValue(section, out values))
                    return null;
                string value;
                return values.TryGetValue(key, out value) ? value : null;
            }
        }

        /// <summary>
        /// All key/value pairs of a section as a new (case-insensitive) Hashtable; null when the
        /// section is missing.
        /// </summary>
        public Hashtable ReadValues(string section)
        {
            if (section == null)
                return null;
            lock (_sync)
            {
                Dictionary<string, string> values;
                if (!_sections.TryGetValue(section, out values))
                    return null;
                Hashtable result = new Hashtable(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> pair in values)
                    result[pair.Key] = pair.Value;
                return result;
            }
        }
    }
}
