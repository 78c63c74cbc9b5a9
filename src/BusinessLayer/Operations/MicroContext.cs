using System;
using System.Web;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// The request context handed to a URL-rewriting micromodule: the URL it reads and may
    /// replace.
    /// </summary>
    public class MicroContext
    {
        public MicroContext(Uri url)
        {
            Url = url;
        }

        /// <summary>
        /// The URL being processed; a micromodule sets a new one to rewrite it.
        /// </summary>
        public Uri Url { get; set; }

        /// <summary>
        /// A context over a single URL, without the rest of the request. A relative URL is
        /// resolved against the current request (or http://localhost/ outside a request).
        /// </summary>
        public static MicroContext CreateSimpleMicroContext(string url)
        {
            if (url == null)
                url = string.Empty;

            Uri absolute;
            if (!Uri.TryCreate(url, UriKind.Absolute, out absolute) || absolute.IsFile)
            {
                Uri baseUri = null;
                try
                {
                    HttpContext context = HttpContext.Current;
                    if (context != null && context.Request != null)
                        baseUri = context.Request.Url;
                }
                catch (HttpException)
                {
                    // no request available (application start, background thread)
                }
                if (baseUri == null)
                    baseUri = new Uri("http://localhost/");
                absolute = new Uri(baseUri, url);
            }
            return new MicroContext(absolute);
        }
    }
}
