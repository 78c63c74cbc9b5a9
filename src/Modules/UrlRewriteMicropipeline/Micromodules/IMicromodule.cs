using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.Modules.UrlRewriteMicropipeline.Micromodules
{
    /// <summary>
    /// A URL-rewriting micromodule, configured in the web.config section
    /// urlRewriteMicropipeline (see UrlRewriteMicropipelineSection).
    /// </summary>
    public interface IMicromodule
    {
        /// <summary>Prepares the micromodule for the application; false when it cannot run.</summary>
        bool Init(string applicationVirtualPath);

        /// <summary>Processes the request; the micromodule may replace context.Url.</summary>
        void ProcessRequest(MicroContext context);
    }
}
