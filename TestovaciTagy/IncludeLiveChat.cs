using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// The live chat script ShopBasePage puts into the page head when the section "LIVECHAT" has
    /// Enabled and Force on: the script file ScriptUrl and/or the inline script Code of the
    /// section.
    /// </summary>
    public class IncludeLiveChat : WebControl
    {
        /// <summary>Configuration section of the live chat.</summary>
        public const string ConfigSection = "LIVECHAT";

        public IncludeLiveChat()
            : base(HtmlTextWriterTag.Script)
        {
        }

        protected override void Render(HtmlTextWriter writer)
        {
            ShopPageAccess shop = ShopPageAccess.FromPage(Page);
            if (shop == null)
                return;
            if (!shop.GetConfigValue(ConfigSection, "Enabled", false))
                return;

            // ShopBasePage reads this key back through the page cache's indexer
            shop.SetPageCache("LiveChatIncluded", true);

            string scriptUrl = shop.GetConfigValue(ConfigSection, "ScriptUrl", string.Empty);
            string code = shop.GetConfigValue(ConfigSection, "Code", string.Empty);
            string nonce = shop.ScriptNonce;

            if (!string.IsNullOrEmpty(scriptUrl))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Src, scriptUrl);
                writer.AddAttribute("async", "async");
                if (!string.IsNullOrEmpty(nonce))
                    writer.AddAttribute("nonce", nonce);
                writer.RenderBeginTag(HtmlTextWriterTag.Script);
                writer.RenderEndTag();
                writer.WriteLine();
            }
            if (!string.IsNullOrEmpty(code))
            {
                if (!string.IsNullOrEmpty(nonce))
                    writer.AddAttribute("nonce", nonce);
                writer.RenderBeginTag(HtmlTextWriterTag.Script);
                // the code is the administrator's script and is written as it is
                writer.Write(code);
                writer.RenderEndTag();
                writer.WriteLine();
            }
        }
    }
}
