using System;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// The cookie consent bar ShopBasePage puts at the end of the body of every page. Configured by
    /// the section "COOKIES2022": Enabled (bool), Text, AcceptText, PolicyUrl and ValidDays (how
    /// long the consent cookie "cookies2022" is kept). Nothing is shown when the bar is disabled or
    /// the visitor has already accepted.
    /// </summary>
    public class IncludeCookies2022 : WebControl
    {
        /// <summary>Configuration section of the bar.</summary>
        public const string ConfigSection = "COOKIES2022";
        /// <summary>Cookie that records the consent.</summary>
        public const string ConsentCookie = "cookies2022";

        public IncludeCookies2022()
            : base(HtmlTextWriterTag.Div)
        {
        }

        protected override void Render(HtmlTextWriter writer)
        {
            ShopPageAccess shop = ShopPageAccess.FromPage(Page);
            if (shop == null)
                return;

            // the bar is placed once per page
            shop.SetPageCache("cookies2022included", true);

            if (!shop.GetConfigValue(ConfigSection, "Enabled", true))
                return;
            HttpRequest request = Context != null ? Context.Request : null;
            if (request != null && request.Cookies[ConsentCookie] != null && request.Cookies[ConsentCookie].Value == "1")
                return;

            string text = shop.GetConfigValue(ConfigSection, "Text", "This site uses cookies.");
            string acceptText = shop.GetConfigValue(ConfigSection, "AcceptText", "OK");
            string policyUrl = shop.GetConfigValue(ConfigSection, "PolicyUrl", string.Empty);
            int validDays = shop.GetConfigValue(ConfigSection, "ValidDays", 365);
            string nonce = shop.ScriptNonce;

            writer.AddAttribute(HtmlTextWriterAttribute.Id, "cookies2022");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "cookies2022");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.WriteEncodedText(text);
            if (!string.IsNullOrEmpty(policyUrl))
            {
                writer.Write(" ");
                writer.AddAttribute(HtmlTextWriterAttribute.Href, policyUrl);
                writer.RenderBeginTag(HtmlTextWriterTag.A);
                writer.WriteEncodedText("More");
                writer.RenderEndTag();
            }
            writer.Write(" ");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "button");
            writer.AddAttribute(HtmlTextWriterAttribute.Id, "cookies2022-accept");
            writer.RenderBeginTag(HtmlTextWriterTag.Button);
            writer.WriteEncodedText(acceptText);
            writer.RenderEndTag();
            writer.RenderEndTag();

            if (!string.IsNullOrEmpty(nonce))
                writer.AddAttribute("nonce", nonce);
            writer.RenderBeginTag(HtmlTextWriterTag.Script);
            writer.Write("document.getElementById('cookies2022-accept').addEventListener('click',function(){" +
                "document.cookie='" + ConsentCookie + "=1; max-age=" + (Math.Max(1, validDays) * 86400L).ToString(CultureInfo.InvariantCulture) + "; path=/';" +
                "document.getElementById('cookies2022').style.display='none';});");
            writer.RenderEndTag();
        }
    }
}
