using System;
using System.Globalization;
using System.Xml;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    /// <summary>
    /// The settings of one search-engine feed (a FEED element of searchengines\config\feeds.xml,
    /// or of the user config): its format, output file, domains and which products it lists.
    /// The Def* filter values are the ones set for the feed (null = not set, the default applies).
    /// </summary>
    public class SettingItem
    {
        private string _outputFile;

        /// <summary>
        /// Creates an empty (custom) feed setting.
        /// </summary>
        public SettingItem()
        {
            Name = string.Empty;
            Description = string.Empty;
            Type = FeedFormats.Heureka;
            Domain = "*";
            MinAmountInStore = int.MinValue;
        }

        /// <summary>
        /// Name of the feed (its key).
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Description of the feed.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Format of the feed: "heureka", "zbozi" or "google".
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// True for the feeds shipped with the shop (they cannot be removed).
        /// </summary>
        public bool BuiltIn { get; set; }

        /// <summary>
        /// True when the feed is not exported.
        /// </summary>
        public bool Disabled { get; set; }

        /// <summary>
        /// Domains the feed is exported for, separated by ';' ("*" or empty = all).
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Output file name of the feed (relative to the output directory); empty gives the
        /// default name (see <see cref="DefOutputFile"/>).
        /// </summary>
        public string OutputFile
        {
            get { return DefOutputFile; }
            set { _outputFile = value; }
        }

        /// <summary>
        /// The file the export writes: the output file set for the feed, else the feed name in
        /// lower case with ".xml".
        /// </summary>
        public string DefOutputFile
        {
            get
            {
                if (!string.IsNullOrEmpty(_outputFile))
                    return _outputFile;
                string name = string.IsNullOrEmpty(Name) ? "feed" : Name.ToLowerInvariant();
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                    name = name.Replace(c, '_');
                return name + ".xml";
            }
        }

        /// <summary>Products forbidden for sale are listed (set for the feed).</summary>
        public bool DefShowForbidden { get; set; }

        /// <summary>Products excluded from the XML feeds are listed (set for the feed).</summary>
        public bool DefShowXmlForbidden { get; set; }

        /// <summary>Hidden products are listed (null = no).</summary>
        public bool? DefShowHidden { get; set; }

        /// <summary>Products in preparation (draft objects) are listed (null = no).</summary>
        public bool? DefShowPreparing { get; set; }

        /// <summary>Only products in store are listed (null = no).</summary>
        public bool? DefShowOnlyInStore { get; set; }

        /// <summary>Products without a price are listed (null = no).</summary>
        public bool? DefShowWithNullPrice { get; set; }

        /// <summary>Products with the sale forbidden are listed (null = no).</summary>
        public bool? DefShowSaleForbidden { get; set; }

        /// <summary>Products forbidden for sale are listed.</summary>
        public bool ShowForbidden
        {
            get { return DefShowForbidden; }
        }

        /// <summary>Products excluded from the XML feeds are listed.</summary>
        public bool ShowXmlForbidden
        {
            get { return DefShowXmlForbidden; }
        }

        /// <summary>
        /// Minimal amount in store of a listed product (int.MinValue = no limit).
        /// </summary>
        public int MinAmountInStore { get; set; }

        /// <summary>
        /// True when the feed is exported for the domain.
        /// </summary>
        public bool IsForDomain(string domain)
        {
            if (string.IsNullOrEmpty(Domain) || Domain.Trim() == "*")
                return true;
            foreach (string d in Domain.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(d.Trim(), domain, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A copy of the setting.
        /// </summary>
        public SettingItem Clone()
        {
            return (SettingItem)MemberwiseClone();
        }

        internal static SettingItem FromXml(XmlElement element, bool builtIn)
        {
            SettingItem item = new SettingItem();
            item.Name = element.GetAttribute("name");
            item.Description = element.GetAttribute("description");
            if (element.HasAttribute("type"))
                item.Type = element.GetAttribute("type");
            if (element.HasAttribute("domain"))
                item.Domain = element.GetAttribute("domain");
            if (element.HasAttribute("outputfile"))
                item.OutputFile = element.GetAttribute("outputfile");
            item.BuiltIn = builtIn;
            item.Disabled = readBool(element, "disabled") ?? false;
            item.DefShowForbidden = readBool(element, "showforbidden") ?? false;
            item.DefShowXmlForbidden = readBool(element, "showxmlforbidden") ?? false;
            item.DefShowHidden = readBool(element, "showhidden");
            item.DefShowPreparing = readBool(element, "showpreparing");
            item.DefShowOnlyInStore = readBool(element, "showonlyinstore");
            item.DefShowWithNullPrice = readBool(element, "showwithnullprice");
            item.DefShowSaleForbidden = readBool(element, "showsaleforbidden");
            int min;
            string minText = element.GetAttribute("minamountinstore");
            item.MinAmountInStore = !string.IsNullOrEmpty(minText) && int.TryParse(minText, NumberStyles.Integer, CultureInfo.InvariantCulture, out min) ? min : int.MinValue;
            return item;
        }

        internal XmlElement ToXml(XmlDocument doc)
        {
            XmlElement element = doc.CreateElement("FEED");
            element.SetAttribute("name", Name ?? string.Empty);
            element.SetAttribute("description", Description ?? string.Empty);
            element.SetAttribute("type", Type ?? string.Empty);
            element.SetAttribute("domain", Domain ?? string.Empty);
            if (!string.IsNullOrEmpty(_outputFile))
                element.SetAttribute("outputfile", _outputFile);
            element.SetAttribute("builtin", BuiltIn ? "true" : "false");
            element.SetAttribute("disabled", Disabled ? "true" : "false");
            element.SetAttribute("showforbidden", DefShowForbidden ? "true" : "false");
            element.SetAttribute("showxmlforbidden", DefShowXmlForbidden ? "true" : "false");
            writeBool(element, "showhidden", DefShowHidden);
            writeBool(element, "showpreparing", DefShowPreparing);
            writeBool(element, "showonlyinstore", DefShowOnlyInStore);
            writeBool(element, "showwithnullprice", DefShowWithNullPrice);
            writeBool(element, "showsaleforbidden", DefShowSaleForbidden);
            if (MinAmountInStore != int.MinValue)
                element.SetAttribute("minamountinstore", MinAmountInStore.ToString(CultureInfo.InvariantCulture));
            return element;
        }

        private static bool? readBool(XmlElement element, string name)
        {
            string value = element.GetAttribute(name);
            if (string.IsNullOrEmpty(value))
                return null;
            value = value.Trim().ToLowerInvariant();
            return value == "true" || value == "1" || value == "yes";
        }

        private static void writeBool(XmlElement element, string name, bool? value)
        {
            if (value.HasValue)
                element.SetAttribute(name, value.Value ? "true" : "false");
        }
    }

    /// <summary>
    /// The feed formats the export writes.
    /// </summary>
    public static class FeedFormats
    {
        /// <summary>SHOP/SHOPITEM items (Heureka).</summary>
        public const string Heureka = "heureka";
        /// <summary>SHOP/SHOPITEM items in the Zbozi namespace.</summary>
        public const string Zbozi = "zbozi";
        /// <summary>RSS 2.0 items in the Google Merchant namespace.</summary>
        public const string Google = "google";
    }
}
