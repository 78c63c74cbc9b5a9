using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    /// <summary>
    /// Phases of the export of one feed for one domain.
    /// </summary>
    public enum ExportPhase
    {
        /// <summary>Reading the products.</summary>
        LoadItems,
        /// <summary>Writing the items to the feed file.</summary>
        ExportItems,
        /// <summary>Replacing the published feed file.</summary>
        Publish
    }

    /// <summary>
    /// The state of a whole export run of the search-engine feeds, kept in the status files
    /// "_currentStatus.xml" (the running or just finished run) and "_lastStatus.xml" (the last
    /// finished run) in the output directory.
    /// </summary>
    public class SearchEnginesExportStatus
    {
        private readonly List<SearchEngineExportStatus> _items = new List<SearchEngineExportStatus>();

        /// <summary>
        /// The status stored in the file; with load false or a missing file an empty status
        /// bound to the file.
        /// </summary>
        public SearchEnginesExportStatus(string fileName, bool load)
        {
            FileName = fileName;
            if (load && !string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                Load(fileName);
        }

        /// <summary>
        /// File the status was read from or is saved to.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Start of the run.
        /// </summary>
        public DateTime DateStarted { get; set; }

        /// <summary>
        /// End of the run (DateTime.MinValue while running).
        /// </summary>
        public DateTime DateFinished { get; set; }

        /// <summary>
        /// True for a run started for small changes only.
        /// </summary>
        public bool DifExport { get; set; }

        /// <summary>
        /// True when the run has ended.
        /// </summary>
        public bool IsFinished { get; set; }

        /// <summary>
        /// Result of the run.
        /// </summary>
        public EnumFinishState Result { get; set; }

        /// <summary>
        /// Message of the run (the error of a failed run).
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The status of each exported feed.
        /// </summary>
        public List<SearchEngineExportStatus> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// The status of the feed with the given name (any case), or null.
        /// </summary>
        public SearchEngineExportStatus FindItemStatus(string name)
        {
            return _items.Find(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The message of the run, followed by the messages of the feeds that did not succeed.
        /// </summary>
        public string GetMessage()
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(Message))
                parts.Add(Message);
            foreach (SearchEngineExportStatus item in _items)
            {
                if (item.Result != EnumFinishState.Success && !string.IsNullOrEmpty(item.Message))
                    parts.Add(item.Name + ": " + item.Message);
            }
            return string.Join("; ", parts.ToArray());
        }

        /// <summary>
        /// Marks the run as ended with the result.
        /// </summary>
        public void Finish(EnumFinishState result, string message)
        {
            Result = result;
            if (message != null)
                Message = message;
            DateFinished = DateTime.Now;
            IsFinished = true;
        }

        /// <summary>
        /// Writes the status to its file (through a temporary file, so readers never see half a
        /// file).
        /// </summary>
        public void Save()
        {
            Save(FileName);
        }

        /// <summary>
        /// Writes the status to the file.
        /// </summary>
        public void Save(string fileName)
        {
            string directory = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("EXPORTSTATUS");
            doc.AppendChild(root);
            root.SetAttribute("started", StatusXml.FormatDate(DateStarted));
            root.SetAttribute("finished", StatusXml.FormatDate(DateFinished));
            root.SetAttribute("difexport", DifExport ? "1" : "0");
            root.SetAttribute("isfinished", IsFinished ? "1" : "0");
            root.SetAttribute("result", Result.ToString());
            if (!string.IsNullOrEmpty(Message))
                root.SetAttribute("message", Message);
            foreach (SearchEngineExportStatus item in _items)
                root.AppendChild(item.ToXml(doc));

            string temp = fileName + ".tmp";
            doc.Save(temp);
            if (File.Exists(fileName))
                File.Delete(fileName);
            File.Move(temp, fileName);
        }

        /// <summary>
        /// Reads the status from the file.
        /// </summary>
        public void Load(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(fileName);
            XmlElement root = doc.DocumentElement;
            if (root == null)
                return;
            DateStarted = StatusXml.ParseDate(root.GetAttribute("started"));
            DateFinished = StatusXml.ParseDate(root.GetAttribute("finished"));
            DifExport = root.GetAttribute("difexport") == "1";
            IsFinished = root.GetAttribute("isfinished") == "1";
            Result = StatusXml.ParseState(root.GetAttribute("result"));
            Message = root.GetAttribute("message");
            _items.Clear();
            foreach (XmlNode node in root.SelectNodes("FEED"))
                _items.Add(SearchEngineExportStatus.FromXml((XmlElement)node));
        }
    }

    /// <summary>
    /// The export status of one feed, with its status per domain.
    /// </summary>
    public class SearchEngineExportStatus
    {
        private readonly List<ExportStatusForDomain> _domains = new List<ExportStatusForDomain>();

        /// <summary>
        /// A new status of the feed.
        /// </summary>
        public SearchEngineExportStatus(string name)
        {
            Name = name ?? string.Empty;
        }

        /// <summary>
        /// Name of the feed.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Start of the feed's export.
        /// </summary>
        public DateTime DateStarted { get; set; }

        /// <summary>
        /// End of the feed's export (DateTime.MinValue while running).
        /// </summary>
        public DateTime DateFinished { get; set; }

        /// <summary>
        /// Result of the feed's export.
        /// </summary>
        public EnumFinishState Result { get; set; }

        /// <summary>
        /// Message of the feed's export (the error when it failed).
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The status per exported domain.
        /// </summary>
        public List<ExportStatusForDomain> DomainStatusList
        {
            get { return _domains; }
        }

        internal XmlElement ToXml(XmlDocument doc)
        {
            XmlElement element = doc.CreateElement("FEED");
            element.SetAttribute("name", Name);
            element.SetAttribute("started", StatusXml.FormatDate(DateStarted));
            element.SetAttribute("finished", StatusXml.FormatDate(DateFinished));
            element.SetAttribute("result", Result.ToString());
            if (!string.IsNullOrEmpty(Message))
                element.SetAttribute("message", Message);
            foreach (ExportStatusForDomain domain in _domains)
                element.AppendChild(domain.ToXml(doc));
            return element;
        }

        internal static SearchEngineExportStatus FromXml(XmlElement element)
        {
            SearchEngineExportStatus status = new SearchEngineExportStatus(element.GetAttribute("name"));
            status.DateStarted = StatusXml.ParseDate(element.GetAttribute("started"));
            status.DateFinished = StatusXml.ParseDate(element.GetAttribute("finished"));
            status.Result = StatusXml.ParseState(element.GetAttribute("result"));
            status.Message = element.GetAttribute("message");
            foreach (XmlNode node in element.SelectNodes("DOMAIN"))
                status._domains.Add(ExportStatusForDomain.FromXml((XmlElement)node));
            return status;
        }
    }

    /// <summary>
    /// The export status of one feed for one domain: named values recorded per phase (e.g. the
    /// number of exported items).
    /// </summary>
    public class ExportStatusForDomain
    {
        private readonly Dictionary<string, string> _data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A new status for the domain.
        /// </summary>
        public ExportStatusForDomain(string domain)
        {
            Domain = domain ?? string.Empty;
        }

        /// <summary>
        /// The domain.
        /// </summary>
        public string Domain { get; private set; }

        /// <summary>
        /// Records a value of the phase.
        /// </summary>
        public void SetDataForPhase(ExportPhase phase, string name, object value)
        {
            _data[phase.ToString() + "." + name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The recorded value of the phase, or the default when it was not recorded.
        /// </summary>
        public string GetDataForPhase(ExportPhase phase, string name, string defaultValue)
        {
            string value;
            return _data.TryGetValue(phase.ToString() + "." + name, out value) ? value : defaultValue;
        }

        /// <summary>
        /// The recorded number of the phase, or the default when it was not recorded.
        /// </summary>
        public int GetIntDataForPhase(ExportPhase phase, string name, int defaultValue)
        {
            int result;
            string value = GetDataForPhase(phase, name, null);
            return value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        internal XmlElement ToXml(XmlDocument doc)
        {
            XmlElement element = doc.CreateElement("DOMAIN");
            element.SetAttribute("name", Domain);
            foreach (KeyValuePair<string, string> entry in _data)
            {
                XmlElement data = doc.CreateElement("DATA");
                data.SetAttribute("key", entry.Key);
                data.SetAttribute("value", entry.Value);
                element.AppendChild(data);
            }
            return element;
        }

        internal static ExportStatusForDomain FromXml(XmlElement element)
        {
            ExportStatusForDomain status = new ExportStatusForDomain(element.GetAttribute("name"));
            foreach (XmlNode node in element.SelectNodes("DATA"))
            {
                XmlElement data = (XmlElement)node;
                status._data[data.GetAttribute("key")] = data.GetAttribute("value");
            }
            return status;
        }
    }

    /// <summary>
    /// Value formats of the status files.
    /// </summary>
    internal static class StatusXml
    {
        internal static string FormatDate(DateTime value)
        {
            return value == DateTime.MinValue ? string.Empty : value.ToString("s", CultureInfo.InvariantCulture);
        }

        internal static DateTime ParseDate(string value)
        {
            DateTime result;
            if (!string.IsNullOrEmpty(value) && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;
            return DateTime.MinValue;
        }

        internal static EnumFinishState ParseState(string value)
        {
            EnumFinishState result;
            if (!string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out result))
                return result;
            return EnumFinishState.Unknown;
        }
    }
}
