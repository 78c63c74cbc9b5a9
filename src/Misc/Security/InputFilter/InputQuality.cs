using System;
using System.Text.RegularExpressions;

namespace Quaretix.InShop.Misc.Security.InputFilter
{
    /// <summary>
    /// How trustworthy a form value looks.
    /// </summary>
    public enum InputQuality
    {
        /// <summary>Ordinary text.</summary>
        OK = 0,
        /// <summary>Unusual content (markup, control characters, path tricks); logged, still accepted.</summary>
        Suspect = 1,
        /// <summary>An attack pattern (script or SQL injection); the form should be refused.</summary>
        HighlySuspect = 2
    }

    /// <summary>
    /// Rates a single form value: script injection (script/iframe tags, event handler
    /// attributes, javascript: URLs) and SQL injection signatures (UNION SELECT, stacked
    /// DROP/DELETE/INSERT/UPDATE/EXEC, "' OR 1=1", comment-terminated quotes) are highly suspect;
    /// other HTML tags, template/expression syntax, path traversal, encoded markup and control
    /// characters are suspect.
    /// </summary>
    public static class InputQualityEvaluator
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled;

        private static readonly Regex[] _highlySuspect =
        {
            new Regex(@"<\s*/?\s*(script|iframe|frame|object|embed|applet|meta|base|svg|link)\b", Options),
            new Regex(@"<[^>]*\bon[a-z]{3,}\s*=", Options),
            new Regex(@"(javascript|vbscript|livescript)\s*:", Options),
            new Regex(@"data\s*:\s*text/html", Options),
            new Regex(@"\bunion\b[\s\S]{0,20}\bselect\b", Options),
            new Regex(@";\s*(drop|delete|insert|update|exec|execute|shutdown|truncate|alter|create)\b", Options),
            new Regex(@"'\s*(or|and)\s+'?\w+'?\s*=\s*'?\w+", Options),
            new Regex(@"'\s*;?\s*--", Options),
            new Regex(@"\b(xp_cmdshell|sp_executesql|waitfor\s+delay|benchmark\s*\(|sleep\s*\(\s*\d)", Options),
            new Regex(@"\b(select)\b[\s\S]{1,100}\bfrom\b[\s\S]{1,100}\b(where|information_schema|sysobjects)\b", Options)
        };

        private static readonly Regex[] _suspect =
        {
            new Regex(@"<\s*/?\s*[a-z][a-z0-9]*(\s[^>]*)?>", Options),
            new Regex(@"(\{\{|\}\}|\$\{|<%|%>)", Options),
            new Regex(@"(\.\./|\.\.\\)", Options),
            new Regex(@"(%3c|%3e|&lt;|&gt;|&#x?[0-9a-f]+;)", Options),
            new Regex(@"[\x00-\x08\x0B\x0C\x0E-\x1F]", Options)
        };

        public static InputQuality CheckInputQuality(string value)
        {
            if (string.IsNullOrEmpty(value))
                return InputQuality.OK;
            foreach (Regex rule in _highlySuspect)
            {
                if (rule.IsMatch(value))
                    return InputQuality.HighlySuspect;
            }
            foreach (Regex rule in _suspect)
            {
                if (rule.IsMatch(value))
                    return InputQuality.Suspect;
            }
            return InputQuality.OK;
        }
    }
}
