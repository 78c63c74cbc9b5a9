using System.Threading;
using Quaretix.InShop.DataExchange.SearchEngines;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Data exchange part of the business core: the XML-feed settings and the process-wide
    /// cancelling of the running XML-feed export (requested on application shutdown).
    /// </summary>
    public partial class BusinessCore
    {
        private static int _xmlExportCancelRequested;
        private static int _xmlExportCancelled;

        private XmlFeedSettings _xmlFeedSettings;

        /// <summary>
        /// The shop's settings of the XML feeds (read on first use).
        /// </summary>
        public XmlFeedSettings XmlFeedSettings
        {
            get
            {
                if (_xmlFeedSettings == null)
                    _xmlFeedSettings = new XmlFeedSettings(this);
                return _xmlFeedSettings;
            }
        }

        /// <summary>
        /// Asks the running XML-feed export to stop as soon as possible.
        /// </summary>
        public static void CancelXmlExport()
        {
            Interlocked.Exchange(ref _xmlExportCancelRequested, 1);
        }

        /// <summary>
        /// Marks the XML-feed export as ended (it no longer runs), so a waiting shutdown can go on.
        /// </summary>
        public static void SetXmlExportCancelled()
        {
            Interlocked.Exchange(ref _xmlExportCancelled, 1);
        }

        /// <summary>
        /// True when the XML-feed export has ended after it was started (or never runs).
        /// </summary>
        public static bool IsXmlExportCancelled()
        {
            return Volatile.Read(ref _xmlExportCancelled) != 0;
        }

        /// <summary>
        /// True when stopping the XML-feed export was asked for.
        /// </summary>
        internal static bool IsXmlExportCancelRequested()
        {
            return Volatile.Read(ref _xmlExportCancelRequested) != 0;
        }

        /// <summary>
        /// Marks an XML-feed export as running (a stop asked for before stays asked for).
        /// </summary>
        internal static void MarkXmlExportStarted()
        {
            Interlocked.Exchange(ref _xmlExportCancelled, 0);
        }

        /// <summary>
        /// Clears the stop request when an XML-feed export has ended.
        /// </summary>
        internal static void ClearXmlExportCancelRequest()
        {
            Interlocked.Exchange(ref _xmlExportCancelRequested, 0);
        }
    }
}
