using System;
using System.Globalization;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.Modules.UrlRewriteMicropipeline.Micromodules
{
    /// <summary>
    /// Micromodule that turns a friendly URL (dbo.FriendlyUrl, through the shop's
    /// IFriendlyURLManager) back into the shop page it stands for: a product into its detail
    /// (action DoViewProductDetail), a category into its level (action DoChangeLevel). The query
    /// string of the request is kept.
    /// </summary>
    public class FriendlyUrlMicromodule : IMicromodule
    {
        private string _applicationPath;

        public bool Init(string applicationVirtualPath)
        {
            _applicationPath = string.IsNullOrEmpty(applicationVirtualPath) ? "/" : applicationVirtualPath;
            if (!_applicationPath.EndsWith("/"))
                _applicationPath += "/";
            return true;
        }

        public void ProcessRequest(MicroContext context)
        {
            IFriendlyURLManager manager = FriendlyURLManagerAccessor.Current;
            if (manager == null || !manager.Enabled)
                return;

            string path = Uri.UnescapeDataString(context.Url.AbsolutePath);
            if (!path.StartsWith(_applicationPath, StringComparison.OrdinalIgnoreCase))
                return;
            string name = path.Substring(_applicationPath.Length).Trim('/');
            if (name.Length == 0)
                return;

            int idProduct, idLevel;
            if (!manager.FindObjectByFriendlyURL(name, out idProduct, out idLevel))
                return;

            string target = _applicationPath + "Default.aspx?action=";
            if (idProduct != 0)
                target += "DoViewProductDetail&IDProduct=" + idProduct.ToString(CultureInfo.InvariantCulture);
            else
                target += "DoChangeLevel&Level=" + idLevel.ToString(CultureInfo.InvariantCulture);

            string query = context.Url.Query;
            if (query.Length > 1)
                target += "&" + query.Substring(1);

            context.Url = new Uri(context.Url, target);
        }
    }
}
