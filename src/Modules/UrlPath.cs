using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// URL path helpers: joining segments, application-relative ("~/") paths, query strings.
    /// </summary>
    public static class UrlPath
    {
        /// <summary>
        /// Joins URL segments with single slashes; the first segment keeps its start ("~/",
        /// "/", "http://host"), empty segments are skipped and backslashes become slashes.
        /// Example: Combine("~/", "files", "12", "a.jpg") = "~/files/12/a.jpg".
        /// </summary>
        public static string Combine(params string[] parts)
        {
            if (parts == null || parts.Length == 0)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (string rawPart in parts)
            {
                if (string.IsNullOrEmpty(rawPart))
                    continue;
                string part = rawPart.Replace('\\', '/');
                if (sb.Length == 0)
                {
                    sb.Append(part);
                    continue;
                }
                bool endsWithSlash = sb[sb.Length - 1] == '/';
                string trimmed = part.TrimStart('/');
                if (trimmed.Length == 0)
                {
                    if (!endsWithSlash)
                        sb.Append('/');
                    continue;
                }
                if (!endsWithSlash)
                    sb.Append('/');
                sb.Append(trimmed);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Base and relative part joined by exactly one slash, with no other processing.
        /// </summary>
        public static string SimpleCombine(string basePath, string relativePath)
        {
            if (string.IsNullOrEmpty(basePath))
                return relativePath ?? string.Empty;
            if (string.IsNullOrEmpty(relativePath))
                return basePath;
            return basePath.TrimEnd('/') + "/" + relativePath.TrimStart('/');
        }

        /// <summary>The URL without its query string and fragment.</summary>
        public static string RemoveParameters(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;
            int pos = url.IndexOfAny(new[] { '?', '#' });
            return pos < 0 ? url : url.Substring(0, pos);
        }

        /// <summary>
        /// Decoded query parameters of a URL (a later duplicate key wins); empty when there is no query.
        /// </summary>
        public static Dictionary<string, string> GetQueryParameters(string url)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(url))
                return result;
            int start = url.IndexOf('?');
            if (start < 0)
                return result;
            string query = url.Substring(start + 1);
            int hash = query.IndexOf('#');
            if (hash >= 0)
                query = query.Substring(0, hash);
            return ParseQueryString(query);
        }

        /// <summary>
        /// Decoded pairs of a query string "name=value&amp;..." (no leading "?"; a later duplicate
        /// name wins); empty for null.
        /// </summary>
        public static Dictionary<string, string> ParseQueryString(string query)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (query ?? string.Empty).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = HttpUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq)).Trim();
                string value = eq < 0 ? string.Empty : HttpUtility.UrlDecode(pair.Substring(eq + 1));
                if (key.Length > 0)
                    result[key] = value;
            }
            return result;
        }

        /// <summary>"key1=value1&amp;key2=value2" with keys and values URL-encoded (no leading "?").</summary>
        public static string CreateQSFromDictionary(IDictionary<string, string> parameters)
        {
            if (parameters == null || parameters.Count == 0)
                return string.Empty;
            return string.Join("&", parameters.Select(p => UrlEncode(p.Key) + "=" + UrlEncode(p.Value ?? string.Empty)));
        }

        public static string UrlEncode(string value)
        {
            return HttpUtility.UrlEncode(value ?? string.Empty);
        }

        /// <summary>Lower-case extension (with the dot) of the URL's path; empty when none.</summary>
        public static string GetExtension(string url)
        {
            string path = RemoveParameters(url);
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            int slash = path.LastIndexOf('/');
            int dot = path.LastIndexOf('.');
            if (dot < 0 || dot < slash)
                return string.Empty;
            return path.Substring(dot).ToLowerInvariant();
        }

        /// <summary>
        /// The path up to and including the last slash: "/a/b/c.html" gives "/a/b/",
        /// "/a/b/" gives "/a/".
        /// </summary>
        public static string GetParentPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "/";
            string trimmed = path.EndsWith("/") ? path.Substring(0, path.Length - 1) : path;
            int slash = trimmed.LastIndexOf('/');
            return slash < 0 ? "/" : trimmed.Substring(0, slash + 1);
        }

        public static bool StartsHttpProtocol(string url)
        {
            return url != null && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        }

        public static bool StartsHttpsProtocol(string url)
        {
            return url != null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when the text is an absolute URL with a host ("https://cdn.example.com/x").</summary>
        public static bool HasHost(string url)
        {
            if (string.IsNullOrEmpty(url) || url.IndexOf("://", StringComparison.Ordinal) < 0)
                return false;
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && !string.IsNullOrEmpty(uri.Host);
        }

        private static string applicationVirtualPath()
        {
            string appPath = HttpRuntime.AppDomainAppVirtualPath;
            if (string.IsNullOrEmpty(appPath))
                appPath = "/";
            return appPath.EndsWith("/") ? appPath : appPath + "/";
        }

        /// <summary>
        /// "~/x" becomes "/&lt;application&gt;/x"; other paths are returned unchanged.
        /// </summary>
        public static string MakeVirtualPathAppAbsolute(string virtualPath)
        {
            if (string.IsNullOrEmpty(virtualPath) || virtualPath[0] != '~')
                return virtualPath;
            string rest = virtualPath.Substring(1).TrimStart('/');
            return applicationVirtualPath() + rest;
        }

        /// <summary>
        /// Absolute URL (scheme, host, port) of an application-relative or rooted path, from the
        /// current request; without a request the application-absolute path.
        /// ResolveAbsoluteUrl("~") = "http://host/app/".
        /// </summary>
        public static string ResolveAbsoluteUrl(string virtualPath)
        {
            string path = virtualPath == "~" ? applicationVirtualPath() : MakeVirtualPathAppAbsolute(virtualPath);
            if (HasHost(path))
                return path;
            HttpContext context = HttpContext.Current;
            if (context == null)
                return path;
            Uri requestUrl;
            try
            {
                requestUrl = context.Request.Url;
            }
            catch (HttpException)
            {
                return path;
            }
            return requestUrl.GetLeftPart(UriPartial.Authority) + (path.StartsWith("/") ? path : "/" + path);
        }

        /// <summary>
        /// Absolute URL of a path on the given domain ("shop.example.com" or with a scheme);
        /// the scheme of the current request is used when the domain has none (http otherwise).
        /// </summary>
        public static string GetAbsoluteUrl(string relativeUrl, string domain)
        {
            if (HasHost(relativeUrl))
                return relativeUrl;
            string path = MakeVirtualPathAppAbsolute(relativeUrl ?? string.Empty);
            if (string.IsNullOrEmpty(domain))
                return ResolveAbsoluteUrl(path);
            string host = domain.TrimEnd('/');
            if (!HasHost(host))
            {
                string scheme = "http";
                HttpContext context = HttpContext.Current;
                if (context != null)
                {
                    try
                    {
                        scheme = context.Request.Url.Scheme;
                    }
                    catch (HttpException)
                    {
                    }
                }
                host = scheme + "://" + host.TrimStart('/');
            }
            return SimpleCombine(host, path);
        }
    }
}
