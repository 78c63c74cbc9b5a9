using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Modules.UrlRewriteMicropipeline.Configuration;
using Quaretix.InShop.Modules.UrlRewriteMicropipeline.Micromodules;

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
        private readonly List<IMicromodule> _micromodules = new List<IMicromodule>();

        public void Init(HttpApplication context)
        {
            string appPath = HttpRuntime.AppDomainAppVirtualPath;
            foreach (MicromoduleConfigurationElement elem in UrlRewriteMicropipelineSection.Section.Micromodules)
            {
                if (!elem.Enabled)
                    continue;
                IMicromodule mmod = createMicromodule(elem);
                if (mmod.Init(appPath))
                    _micromodules.Add(mmod);
                else
                    disposeMicromodule(mmod);
            }
            context.BeginRequest += onBeginRequest;
        }

        public void Dispose()
        {
            foreach (IMicromodule mmod in _micromodules)
                disposeMicromodule(mmod);
            _micromodules.Clear();
        }

        /// <summary>
        /// Creates the micromodule of the configuration: an assembly ending in ".dll" is a file
        /// in the application's search path, anything else an assembly name.
        /// </summary>
        private static IMicromodule createMicromodule(MicromoduleConfigurationElement elem)
        {
            string assembly = elem.Assembly;
            if (assembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                assembly = Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath, assembly);
                return (IMicromodule)Activator.CreateInstanceFrom(assembly, elem.Type).Unwrap();
            }
            return (IMicromodule)Activator.CreateInstance(assembly, elem.Type).Unwrap();
        }

        private static void disposeMicromodule(IMicromodule mmod)
        {
            IDisposable disposable = mmod as IDisposable;
            if (disposable != null)
                disposable.Dispose();
        }

        private void onBeginRequest(object sender, EventArgs e)
        {
            if (_micromodules.Count == 0)
                return;

            HttpContext context = ((HttpApplication)sender).Context;
            string physicalPath = context.Request.PhysicalPath;
            if (File.Exists(physicalPath) || Directory.Exists(physicalPath))
                return;

            Uri original = context.Request.Url;
            MicroContext microContext = new MicroContext(original);
            foreach (IMicromodule mmod in _micromodules)
                mmod.ProcessRequest(microContext);

            Uri rewritten = microContext.Url;
            if (rewritten != null && rewritten.PathAndQuery != original.PathAndQuery)
            {
                string query = rewritten.Query.Length > 0 ? rewritten.Query.Substring(1) : string.Empty;
                context.RewritePath(rewritten.AbsolutePath, string.Empty, query);
            }
        }
    }
}
