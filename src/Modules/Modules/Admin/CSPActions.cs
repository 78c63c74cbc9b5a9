/*
 * Two admin actions built on the same ExternalResource types. CreateAutoCSPHeader reads every row
 * of dbo.ExternalResource. It builds an active and a test Content-Security-Policy header plus
 * their style-attribute hash lists, writes them to a key=value file and hands them to the running
 * shop manager. CheckCSPInCustomPage reads one custom page file and uses regular expressions to
 * pull out its external tag URLs and the SHA-256 hashes of its inline style attributes. It passes
 * these to the shop manager to record for the page, then writes a processed copy where the options
 * allow nonce attributes on scripts and styles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Configuration;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Misc.Logging;
using ShopManagerClass = Quaretix.InShop.ShopManager.ShopManager;

namespace Quaretix.InShop.Modules.Modules.Admin
{
    /// <summary>
    /// "CreateAutoCSPHeader": builds the automatic Content-Security-Policy headers from the
    /// external resources of the templates (dbo.ExternalResource) and writes them to
    /// ~/App_Data/CSPHeader.txt, which the shop manager reads: ActiveCSPHeader (allowed
    /// resources), TestCSPHeader (allowed and not yet evaluated ones), and the hashes of the
    /// style attributes for each (ActiveStyleAttrHashes / TestStyleAttrHashes, ';'-separated).
    /// The headers hold the placeholders {nonce} and {style-attr-hashes} filled per request.
    /// The running shop gets the new headers and hashes through its setters at once.
    /// </summary>
    public class CreateAutoCSPHeaderAction : AdminActionProcessor
    {
        public CreateAutoCSPHeaderAction(InShopModuleInfrastructure infrastructure) : base(infrastructure)
        {
        }

        public override string ActionName
        {
            get { return "CreateAutoCSPHeader"; }
        }

        /// <summary>The header file, as the shop manager maps "~/App_Data/CSPHeader.txt".</summary>
        public static string HeaderFileName
        {
            get { return Path.Combine(ConfigManager.ApplicationPath, "App_Data", "CSPHeader.txt"); }
        }

        protected override async Task<InShopModuleActionProcessorResult> RunAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            // Each tuple holds URL, resource type, URL type and allowance. The rows are read in id
            // order, so sources appear in each directive in that order, and only the first copy of
            // a duplicate is kept.
            List<Tuple<string, ExternalResource.EnumResourceType, ExternalResource.EnumUrlType, ExternalResource.EnumAllowance>> resources =
                new List<Tuple<string, ExternalResource.EnumResourceType, ExternalResource.EnumUrlType, ExternalResource.EnumAllowance>>();
            using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text,
                "SELECT strUrl, intResourceType, intUrlType, intAllowance FROM dbo.ExternalResource ORDER BY intIDExternalResource"))
            {
                while (await r.ReadAsync())
                    resources.Add(Tuple.Create(Convert.ToString(r[0]), (ExternalResource.EnumResourceType)Convert.ToInt32(r[1]),
                        (ExternalResource.EnumUrlType)Convert.ToInt32(r[2]), (ExternalResource.EnumAllowance)Convert.ToInt32(r[3])));
            }

            List<string> activeHashes;
            List<string> testHashes;
            // The same rows are built twice. The active header admits only Allowed rows, while the
            // test header also admits NotEvaluated ones, so its sources and hashes include all of
            // the active ones.
            string active = buildHeader(resources, false, out activeHashes);
            string test = buildHeader(resources, true, out testHashes);

            string fileName = HeaderFileName;
            // This creates App_Data when it is missing and does nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            StringBuilder content = new StringBuilder();
            content.AppendLine("# Written by CreateAutoCSPHeader on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            content.AppendLine("ActiveCSPHeader=" + active);
            content.AppendLine("TestCSPHeader=" + test);
            content.AppendLine("ActiveStyleAttrHashes=" + string.Join(";", activeHashes));
            content.AppendLine("TestStyleAttrHashes=" + string.Join(";", testHashes));
            // The whole file is replaced on each run, and UTF8Encoding(false) writes it without a
            // byte-order mark, so the file begins with the '#' line.
            File.WriteAllText(fileName, content.ToString(), new UTF8Encoding(false));

            // the running shop uses the new headers from now on; its pages are analysed again
            ShopManagerClass shopManager = (ShopManagerClass)Infrastructure.BaseShopManager;
            shopManager.CSPHeader = active;
            shopManager.TestCSPHeader = test;
            shopManager.RegisteredActiveStyleAttrs = null;
            shopManager.RegisteredActiveStyleAttrs = activeHashes;
            shopManager.RegisteredTestStyleAttrs = null;
            shopManager.RegisteredTestStyleAttrs = testHashes;
            // CSPSettingUpdated is called only after both headers and both hash lists have been
            // assigned.
            shopManager.CSPSettingUpdated();

            string message = string.Format("CSP headers written to {0} from {1} external resources.", fileName, resources.Count);
            Write(logger, message);
            return Done(message);
        }

        private static string buildHeader(List<Tuple<string, ExternalResource.EnumResourceType, ExternalResource.EnumUrlType, ExternalResource.EnumAllowance>> resources, bool test, out List<string> styleAttrHashes)
        {
            Dictionary<ExternalResource.EnumResourceType, List<string>> sources = new Dictionary<ExternalResource.EnumResourceType, List<string>>();
            styleAttrHashes = new List<string>();
            foreach (var resource in resources)
            {
                bool allowed = resource.Item4 == ExternalResource.EnumAllowance.Allowed
                    || (test && resource.Item4 == ExternalResource.EnumAllowance.NotEvaluated);
                // Rows that are not admitted in this mode, and rows with an empty URL, add nothing
                // to either output.
                if (!allowed || string.IsNullOrEmpty(resource.Item1))
                    continue;
                if (resource.Item2 == ExternalResource.EnumResourceType.StyleAttributeDirective)
                {
                    if (!styleAttrHashes.Contains(resource.Item1))
                        styleAttrHashes.Add(resource.Item1);
                    continue;
                }
                List<string> list;
                if (!sources.TryGetValue(resource.Item2, out list))
                    sources[resource.Item2] = list = new List<string>();
                // A null source (a URL that does not parse) is dropped. Its type's list may still
                // be created empty, and directive then prints only the own sources.
                string source = sourceExpression(resource.Item1, resource.Item3);
                if (source != null && !list.Contains(source))
                    list.Add(source);
            }

            // The directive order is fixed. default-src, object-src and base-uri never depend on
            // the rows, and style-src-attr always carries the {style-attr-hashes} placeholder,
            // even when no hashes were found.
            List<string> directives = new List<string>();
            directives.Add("default-src 'self'");
            directives.Add(directive("script-src", "'self' 'nonce-{nonce}'", sources, ExternalResource.EnumResourceType.Script));
            directives.Add(directive("style-src", "'self' 'nonce-{nonce}'", sources, ExternalResource.EnumResourceType.Style));
            directives.Add("style-src-attr 'unsafe-hashes' {style-attr-hashes}");
            directives.Add(directive("font-src", "'self' data:", sources, ExternalResource.EnumResourceType.Font));
            directives.Add(directive("img-src", "'self' data:", sources, ExternalResource.EnumResourceType.Image));
            directives.Add(directive("media-src", "'self'", sources, ExternalResource.EnumResourceType.Video));
            directives.Add(directive("frame-src", "'self'", sources, ExternalResource.EnumResourceType.Frame));
            directives.Add("object-src 'none'");
            directives.Add("base-uri 'self'");
            return string.Join("; ", directives);
        }

        private static string directive(string name, string own, Dictionary<ExternalResource.EnumResourceType, List<string>> sources, ExternalResource.EnumResourceType type)
        {
            List<string> list;
            if (sources.TryGetValue(type, out list) && list.Count > 0)
                return name + " " + own + " " + string.Join(" ", list);
            return name + " " + own;
        }

        /// <summary>CSP source of a resource: the URL, the folder ("…/") or the host.</summary>
        private static string sourceExpression(string url, ExternalResource.EnumUrlType urlType)
        {
            Uri uri;
            if (url.IndexOf("://*.", StringComparison.Ordinal) >= 0)
                return url.TrimEnd('/');
            // Anything that is not an absolute http or https URL, for example a "data:" URL,
            // yields null and is left out of the header.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return null;
            switch (urlType)
            {
                case ExternalResource.EnumUrlType.Domain:
                    return uri.Scheme + "://" + uri.Authority;
                case ExternalResource.EnumUrlType.Path:
                    return uri.Scheme + "://" + uri.Authority + uri.AbsolutePath;
                default:
                    return uri.Scheme + "://" + uri.Authority + uri.AbsolutePath;
            }
        }
    }

    /// <summary>
    /// "CheckCSPInCustomPage": analyses a custom page (parameters VirtualPath, PhysicalPath):
    /// records the external scripts, styles, fonts, images, media, frames and style attributes
    /// it uses as external resources of the page (ShopManager.UpdateExternalResourcesForTemplateAsync),
    /// and writes its processed copy (ShopManager.GetProcessedPhysicalPath) in which the scripts
    /// and styles the custom-page credibility allows (CSPSETTING / CustomPages) carry the
    /// request's nonce. An empty processed file means the page needs no processing.
    /// </summary>
    public class CheckCSPInCustomPageAction : AdminActionProcessor
    {
        /// <summary>Expression that writes the request's nonce in a processed user control or page.</summary>
        public const string NonceExpression = "<%= Quaretix.InShop.ShopManager.ShopManager.GetShopManagerForControl(this).CSPNonce %>";

        /// <summary>
        /// This matches an opening tag of the listed elements, where attrs is everything up to the
        /// first '&gt;'. A '&gt;' inside an attribute value therefore ends the match early. The \b
        /// stops longer names such as "&lt;scripts" from matching.
        /// </summary>
        private static readonly Regex _tag = new Regex(@"<(?<name>script|link|img|iframe|frame|video|audio|source|embed|style)\b(?<attrs>[^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Only quoted name=value pairs match. Bare attributes such as async and unquoted values
        /// are not seen, and a hyphenated name like data-src is matched whole, so it never counts
        /// as src.
        /// </summary>
        private static readonly Regex _attr = new Regex(@"\b(?<name>[a-zA-Z\-:]+)\s*=\s*(?:""(?<value>[^""]*)""|'(?<value>[^']*)')", RegexOptions.Compiled);
        /// <summary>
        /// This runs over the whole page text, not just the tags found by _tag. It needs whitespace
        /// before "style" and a value without '&lt;'.
        /// </summary>
        private static readonly Regex _styleAttr = new Regex(@"\sstyle\s*=\s*(?:""(?<value>[^""<]*)""|'(?<value>[^'<]*)')", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public CheckCSPInCustomPageAction(InShopModuleInfrastructure infrastructure) : base(infrastructure)
        {
        }

        public override string ActionName
        {
            get { return "CheckCSPInCustomPage"; }
        }

        protected override async Task<InShopModuleActionProcessorResult> RunAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            // Missing parameters read as empty strings. An empty VirtualPath falls back to the
            // physical path as the page key.
            string virtualPath = parameters.GetValue("VirtualPath", string.Empty);
            string physicalPath = parameters.GetValue("PhysicalPath", string.Empty);
            // A missing file gives a failed result directly instead of an exception, so nothing is
            // written to the error log.
            if (string.IsNullOrEmpty(physicalPath) || !File.Exists(physicalPath))
            {
                InShopModuleActionProcessorResult missing = new InShopModuleActionProcessorResult(false, null);
                missing.Error = "The page " + physicalPath + " does not exist.";
                return missing;
            }
            ShopManagerClass shopManager = (ShopManagerClass)Infrastructure.BaseShopManager;

            string content = File.ReadAllText(physicalPath);
            List<LinkedResource> links = findResources(content);
            ExternalResourceUsagesUpdateResult update = await shopManager.UpdateExternalResourcesForTemplateAsync(
                string.IsNullOrEmpty(virtualPath) ? physicalPath : virtualPath, links, new ExternalResourceCollection(Core), null);
            // When recording fails, the method returns before the processed file is written, so
            // any earlier processed copy stays as it was.
            if (!update.Result)
            {
                InShopModuleActionProcessorResult failed = new InShopModuleActionProcessorResult(false, null);
                failed.Error = update.Error;
                return failed;
            }

            // only user controls and pages can write the nonce of each request
            string ext = Path.GetExtension(physicalPath).ToLowerInvariant();
            string processed = null;
            // Other extensions leave processed null, so the processed file is written empty.
            if (ext == ".ascx" || ext == ".aspx")
                processed = addNonces(content, shopManager.GetCSPContentCheckOptions("custompage"));
            string processedFile = shopManager.GetProcessedPhysicalPath(physicalPath);
            File.WriteAllText(processedFile, processed ?? string.Empty, new UTF8Encoding(false));

            InShopModuleActionProcessorResult result = Done(string.Format("{0}: {1} external resources ({2} added, {3} removed), {4}.",
                virtualPath, update.NewCount, update.AddedCount, update.RemovedCount, processed != null ? "processed copy written" : "no processing needed"));
            // The new external-resource count is also returned as data, not only inside the
            // message text.
            result.ResultData["ExternalResources"] = update.NewCount;
            return result;
        }

        /// <summary>
        /// Returns the value of the first attribute of that name, compared case-insensitively. The
        /// value is "" when the attribute is present but empty, and null when it is absent;
        /// addNonces relies on that difference.
        /// </summary>
        private static string attr(string attrs, string name)
        {
            foreach (Match m in _attr.Matches(attrs))
            {
                if (string.Equals(m.Groups["name"].Value, name, StringComparison.OrdinalIgnoreCase))
                    return m.Groups["value"].Value;
            }
            return null;
        }

        /// <summary>
        /// Protocol-relative URLs ("//cdn.a.com/x.js") count as external, but root-relative ones
        /// ("/js/x.js") do not.
        /// </summary>
        private static bool isExternal(string url)
        {
            return !string.IsNullOrEmpty(url) && (url.StartsWith("//", StringComparison.Ordinal)
                || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        private static List<LinkedResource> findResources(string content)
        {
            List<LinkedResource> links = new List<LinkedResource>();
            foreach (Match m in _tag.Matches(content))
            {
                string name = m.Groups["name"].Value.ToLowerInvariant();
                string attrs = m.Groups["attrs"].Value;
                string url = null;
                // Script is only the starting value. A style element matches no case, so its url
                // stays null and it is never added as a linked resource.
                ExternalResource.EnumResourceType type = ExternalResource.EnumResourceType.Script;
                switch (name)
                {
                    case "script":
                        url = attr(attrs, "src");
                        type = ExternalResource.EnumResourceType.Script;
                        break;
                    case "link":
                        string rel = (attr(attrs, "rel") ?? string.Empty).ToLowerInvariant();
                        url = attr(attrs, "href");
                        // Example: rel "shortcut icon" becomes Image, and preload with as="font"
                        // becomes Font. Preload with as="style", or any other rel, clears the URL
                        // so the tag is skipped.
                        if (rel.Contains("stylesheet"))
                            type = ExternalResource.EnumResourceType.Style;
                        else if (rel.Contains("icon"))
                            type = ExternalResource.EnumResourceType.Image;
                        else if (rel.Contains("preload") && string.Equals(attr(attrs, "as"), "font", StringComparison.OrdinalIgnoreCase))
                            type = ExternalResource.EnumResourceType.Font;
                        else
                            url = null;
                        break;
                    case "img":
                        url = attr(attrs, "src");
                        type = ExternalResource.EnumResourceType.Image;
                        break;
                    case "iframe":
                    case "frame":
                        url = attr(attrs, "src");
                        type = ExternalResource.EnumResourceType.Frame;
                        break;
                    case "video":
                    case "audio":
                    case "source":
                    case "embed":
                        url = attr(attrs, "src");
                        type = ExternalResource.EnumResourceType.Video;
                        break;
                }
                // Only external URLs are recorded, each with the full tag text it came from.
                if (isExternal(url))
                    links.Add(new LinkedResource(url, type, m.Value));
            }
            foreach (Match m in _styleAttr.Matches(content))
            {
                string value = m.Groups["value"].Value;
                if (value.Trim().Length == 0)
                    continue;
                // The hash is taken over the raw attribute value, in the 'sha256-…' form the
                // header builder puts under style-src-attr. The same value appearing twice adds
                // two equal entries here.
                links.Add(new LinkedResource("sha256-" + StringUtils.GetSHA256HashAsBase64(value), ExternalResource.EnumResourceType.StyleAttributeDirective, value));
            }
            return links;
        }

        /// <summary>
        /// The page with the nonce on its scripts and styles as the options allow; null when
        /// nothing had to change.
        /// </summary>
        private static string addNonces(string content, CSPContentCheckOptions options)
        {
            bool changed = false;
            string result = _tag.Replace(content, m =>
            {
                string name = m.Groups["name"].Value.ToLowerInvariant();
                string attrs = m.Groups["attrs"].Value;
                // The tag is left as it is when it already has a nonce, or when "runat" appears
                // anywhere in its attributes, including inside another attribute's value.
                if (attr(attrs, "nonce") != null || attrs.IndexOf("runat", StringComparison.OrdinalIgnoreCase) >= 0)
                    return m.Value;
                bool add = false;
                // A script with no src counts as inline, an external src as external, and any
                // other src as local. Each kind follows its own option.
                if (name == "script")
                {
                    string src = attr(attrs, "src");
                    if (string.IsNullOrEmpty(src))
                        add = options.AddNonceAttributeToInlineScripts;
                    else if (isExternal(src))
                        add = options.AddNonceAttributeToExternalScripts;
                    else
                        add = options.AddNonceAttributeToLocalScripts;
                }
                else if (name == "style")
                {
                    add = options.AddNonceAttributeToInlineStyles;
                }
                // Tags other than script and style, such as link or img, always fall through to
                // here unchanged.
                if (!add)
                    return m.Value;
                changed = true;
                // Example: attrs ' src="a.js" /' gives rest ' src="a.js" ', so the output is
                // '<script src="a.js"  nonce="…"/>' with the slash kept last. The element name
                // keeps its original case.
                string tail = attrs.EndsWith("/") ? "/" : string.Empty;
                string rest = tail.Length > 0 ? attrs.Substring(0, attrs.Length - 1) : attrs;
                return "<" + m.Groups["name"].Value + rest + " nonce=\"" + NonceExpression + "\"" + tail + ">";
            });
            // Returning null when no tag needed a nonce lets the caller write an empty processed
            // file and report that no processing was needed.
            return changed ? result : null;
        }
    }
}
