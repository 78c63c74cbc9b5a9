using System;
using System.IO;
using System.Web;
using Quaretix.InShop.Modules.UrlRewriteMicropipeline.Configuration;
using SM = Quaretix.InShop.ShopManager.ShopManager;

namespace Quaretix.InShop.Modules.UrlRewriteMicropipeline
{
    /// <summary>
    /// HTTP module of the URL-rewrite micropipeline: at the beginning of each request that does
    /// not name an existing file or directory it runs the enabled micromodules of the web.config
    /// section urlRewriteMicropipeline in their configured order over the request URL and, when
    /// they changed it, rewrites the request to the new URL.
    /// </summary>
    public class UrlRewriteMicropipelineModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.BeginRequest += onBeginRequest;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Each enabled micromodule is created, run over the URL and disposed by the shop
        /// manager (RunMicromoduleProcessRequestSimpleContext); the next one gets its result.
        /// </summary>
        private void onBeginRequest(object sender, EventArgs e)
        {
            HttpContext context = ((HttpApplication)sender).Context;
            string physicalPath = context.Request.PhysicalPath;
            if (File.Exists(physicalPath) || Directory.Exists(physicalPath))
                return;
            MicromoduleConfigurationElementCollection micromodules = UrlRewriteMicropipelineSection.Section.Micromodules;
            if (micromodules.Count == 0)
                return;

            string original = context.Request.Url.PathAndQuery;
            string url = original;
            using (SM shopMan = new SM("UrlRewriteMicropipelineModule"))
            {
                foreach (MicromoduleConfigurationElement elem in micromodules)
                {
                    string urlOut;
                    if (shopMan.IsMicromoduleEnabled(elem) && shopMan.RunMicromoduleProcessRequestSimpleContext(elem, url, out urlOut) && urlOut.Length > 0)
                        url = urlOut;
                }
            }

            if (url != original)
            {
                int query = url.IndexOf('?');
                context.RewritePath(query < 0 ? url : url.Substring(0, query), string.Empty, query < 0 ? string.Empty : url.Substring(query + 1));
            }
        }
    }
}
