using System;
using System.Collections;
using System.Collections.Generic;
using Quaretix.InShop.ShopManager.ExceptionProcessors;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// Result of a module action or event: success, the page to show (page identifier and
    /// templates), redirect data, messages and data for the page or a JSON answer.
    /// </summary>
    public class InShopModuleActionProcessorResult
    {
        /// <summary>Prefix of ResultData keys that go to the statistics (analytics) data.</summary>
        public const string GoogleDataPrefix = "google.";

        private Hashtable _resultData = new Hashtable(StringComparer.OrdinalIgnoreCase);
        private string _error;

        public InShopModuleActionProcessorResult()
        {
            LayoutIncluded = true;
        }

        public InShopModuleActionProcessorResult(bool result, string pageIdentifier)
            : this()
        {
            Result = result;
            PageIdentifier = pageIdentifier;
        }

        /// <summary>True when the action succeeded.</summary>
        public bool Result { get; set; }

        /// <summary>The page (layout) to show after the action.</summary>
        public string PageIdentifier { get; set; }

        /// <summary>Templates by position name ("mainbar", "MAINBAR_ORIG", …) overriding the layout's.</summary>
        public Hashtable TemplatesPath { get; set; }

        /// <summary>Data for the page or the JSON answer (keys compare case-insensitively).</summary>
        public Hashtable ResultData
        {
            get { return _resultData; }
            set { _resultData = value ?? new Hashtable(StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>The error of a failed action.</summary>
        public Error ActionError { get; set; }

        /// <summary>
        /// Error text of a failed action; when none is set, the text of <see cref="ActionError"/>
        /// (its exception's message, else its message for the visitor).
        /// </summary>
        public string Error
        {
            get
            {
                if (_error != null || ActionError == null)
                    return _error;
                return ActionError.LastException != null ? ActionError.LastException.Message : ActionError.UserMessage;
            }
            set { _error = value; }
        }

        /// <summary>Message for the visitor (text, or a value turned into text).</summary>
        public object SystemMessage { get; set; }

        /// <summary>Action to run next (kept in the session by the shop manager).</summary>
        public InShopNextAction NextAction { get; set; }

        public bool Redirected { get; set; }

        public string RedirectUrl { get; set; }

        public string RedirectReason { get; set; }

        /// <summary>True (default) when the page is rendered inside its layout.</summary>
        public bool LayoutIncluded { get; set; }

        /// <summary>True when the request's LayoutNotIncluded parameter switched the layout off.</summary>
        public bool LayoutDisabledByParameter { get; set; }

        public bool ReturnJSON { get; set; }

        /// <summary>True when the answer is "304 Not Modified".</summary>
        public bool ReturnNotChanged { get; set; }

        /// <summary>True when the pre-action result must give way to the main action's page.</summary>
        public bool ShowMainActionResult { get; set; }

        /// <summary>True when the action ran in the request (not queued).</summary>
        public bool ExecutedSynchronously { get; set; }

        /// <summary>
        /// True when the page identifier is the given one (case-insensitive).
        /// </summary>
        public bool HasPageIdentifier(string pageIdentifier)
        {
            return string.Equals(PageIdentifier, pageIdentifier, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the result shows a page of its own that may be remembered as the visitor's
        /// last page: not a redirect, not a JSON or "not modified" answer, with a page identifier.
        /// </summary>
        public bool canCache()
        {
            return !Redirected && !ReturnJSON && !ReturnNotChanged && !string.IsNullOrEmpty(PageIdentifier);
        }

        /// <summary>
        /// Statistics (analytics) data of the action: the ResultData entries whose key starts
        /// with "google.", without the prefix; null when there are none.
        /// </summary>
        public Dictionary<string, string> GetGoogleData()
        {
            Dictionary<string, string> data = null;
            foreach (DictionaryEntry entry in _resultData)
            {
                string key = entry.Key as string;
                if (key == null || !key.StartsWith(GoogleDataPrefix, StringComparison.OrdinalIgnoreCase) || key.Length == GoogleDataPrefix.Length)
                    continue;
                if (data == null)
                    data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                data[key.Substring(GoogleDataPrefix.Length)] = Convert.ToString(entry.Value);
            }
            return data;
        }
    }

    /// <summary>
    /// Result of an action run as an async (queued) action: may forbid repeating a failed run.
    /// </summary>
    public class InShopModuleAsyncActionProcessorResult : InShopModuleActionProcessorResult
    {
        public InShopModuleAsyncActionProcessorResult(bool result, string pageIdentifier)
            : base(result, pageIdentifier)
        {
        }

        /// <summary>True when a failed run must not be repeated.</summary>
        public bool RepeatDisabled { get; set; }
    }

    /// <summary>
    /// Result of an action run as a system check; ResultData["IsProblem"] (bool) tells whether
    /// the check found a problem.
    /// </summary>
    public class InShopModuleCheckActionProcessorResult : InShopModuleActionProcessorResult
    {
    }
}
