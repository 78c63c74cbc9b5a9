using System;
using System.Collections;
using System.Collections.Generic;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.GlobalConstants;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// The page to render for a request: templates by position (case-insensitive keys, e.g.
    /// "layout", "mainbar", "MAINBAR_ORIG"), the skin's style sheets, redirect / JSON / "not
    /// modified" answers and a brief copy of the action's result. Cached per skin and page.
    /// </summary>
    [Serializable]
    public class LayoutInfo
    {
        private const string OriginalMainbarKey = "MAINBAR_ORIG";

        private readonly Hashtable _templatesPath = new Hashtable(StringComparer.OrdinalIgnoreCase);
        // positions in the order they were first set
        private readonly List<string> _positions = new List<string>();

        public LayoutInfo()
        {
            LayoutIncluded = true;
        }

        /// <summary>Template paths by position name.</summary>
        public Hashtable TemplatesPath
        {
            get { return _templatesPath; }
        }

        /// <summary>Style sheet of the skin's schema.</summary>
        public string SchemaPath { get; set; }

        /// <summary>Style sheet of the schema the skin's schema derives from (if any).</summary>
        public string OriginalSchemaPath { get; set; }

        public bool LayoutIncluded { get; set; }

        public bool Redirected { get; set; }

        public string RedirectUrl { get; set; }

        /// <summary>HTTP status line of the redirect (e.g. "301 Moved Permanently"); empty for the default.</summary>
        public string RedirectStatus { get; set; }

        public string RedirectReason { get; set; }

        public bool ReturnJSON { get; set; }

        public bool ReturnNotChanged { get; set; }

        /// <summary>The action's result for this request (not part of the cached layout).</summary>
        public BriefActionResult ActionResult { get; set; }

        /// <summary>
        /// Sets the template of a position (usage type), replacing the one there.
        /// </summary>
        public void UpdateTemplateByUsageType(string usageType, string templatePath)
        {
            if (string.IsNullOrEmpty(usageType))
                return;
            if (!_templatesPath.ContainsKey(usageType))
                _positions.Add(usageType);
            _templatesPath[usageType] = templatePath;
        }

        /// <summary>True when the position has a (non-empty) template.</summary>
        public bool ContainsTemplate(string usageType)
        {
            return usageType != null && !string.IsNullOrEmpty(_templatesPath[usageType] as string);
        }

        /// <summary>The template of the position; null when none.</summary>
        public string GetTemplatePathByPosition(TemplatePosition position)
        {
            return _templatesPath[position.ToString()] as string;
        }

        /// <summary>
        /// The first non-empty template in the order the positions were set (the original
        /// mainbar name is skipped); null when there is none.
        /// </summary>
        public string GetFirstTemplatePath()
        {
            foreach (string position in _positions)
            {
                if (string.Equals(position, OriginalMainbarKey, StringComparison.OrdinalIgnoreCase))
                    continue;
                string path = _templatesPath[position] as string;
                if (!string.IsNullOrEmpty(path))
                    return path;
            }
            foreach (DictionaryEntry entry in _templatesPath)
            {
                string path = entry.Value as string;
                if (!string.IsNullOrEmpty(path) && !string.Equals(entry.Key as string, OriginalMainbarKey, StringComparison.OrdinalIgnoreCase))
                    return path;
            }
            return null;
        }
    }
}
