using System;
using System.Collections.Generic;
using System.ComponentModel;
using Container = Quaretix.InShop.BusinessLayer.Container;
using System.Globalization;
using System.Text;
using System.Web;
using System.Web.UI;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.GlobalConstants;
using SM = Quaretix.InShop.ShopManager.ShopManager;

namespace Quaretix.InShop.Modules.Tags
{
    /// <summary>
    /// Base of the shop's server controls in the layout templates (prefix "shop"): the control
    /// finds the request's shop manager, turns its attributes into tag parameters
    /// (ShopManager.GetTagParams, which evaluates the parsed ones) and renders what the tag
    /// gives.
    /// </summary>
    public abstract class ShopTagControl : Control
    {
        /// <summary>The shop manager of the current request.</summary>
        protected SM ShopManager
        {
            get { return SM.GetFromCurrentHttpHandler(); }
        }

        private string _output;

        /// <summary>
        /// The tag does its work before the page's PreRenderComplete, so that the page's time-debug
        /// log (?ShowTimes=1) counts it; Render writes the result.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            System.IO.StringWriter output = new System.IO.StringWriter(CultureInfo.InvariantCulture);
            using (HtmlTextWriter writer = new HtmlTextWriter(output))
                renderTag(writer);
            _output = output.ToString();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (_output != null)
                writer.Write(_output);
            else
                renderTag(writer);
        }

        private void renderTag(HtmlTextWriter writer)
        {
            SM shopManager = ShopManager;
            if (shopManager == null)
                return;
            RenderTag(shopManager, shopManager.GetTagParams(this), writer);
        }

        protected abstract void RenderTag(SM shopManager, InShopModuleParametersTable parameters, HtmlTextWriter writer);

        protected static string ToText(object value)
        {
            if (value == null)
                return string.Empty;
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        /// <summary>Renders an instance of the template in a container.</summary>
        protected void RenderTemplate(ITemplate template, HtmlTextWriter writer)
        {
            if (template == null)
                return;
            Container container = new Container(Page);
            template.InstantiateIn(container);
            Controls.Add(container);
            container.RenderControl(writer);
            Controls.Remove(container);
        }
    }

    /// <summary>
    /// Writes the value of Expression (HTML-encoded) through the GetValue tag.
    /// </summary>
    public class GetValue : ShopTagControl
    {
        public string Expression { get; set; }

        protected override void RenderTag(SM shopManager, InShopModuleParametersTable parameters, HtmlTextWriter writer)
        {
            writer.Write(HttpUtility.HtmlEncode(ToText(shopManager.ProcessTag("GetValue", parameters))));
        }
    }

    /// <summary>
    /// A link: href is Url, or the shop page with "action=Action" and Params ("Name=value&amp;…",
    /// each value may be a shop: expression); the text is Text or the content.
    /// </summary>
    [ParseChildren(false)]
    [PersistChildren(true)]
    public class Link : ShopTagControl
    {
        public string Action { get; set; }

        /// <summary>Parsed as text: each embedded shop: expression is replaced by its value.</summary>
        [ParsingType(ParseType.Text)]
        public string Params { get; set; }

        public string Text { get; set; }

        public string Url { get; set; }

        public string CssClass { get; set; }

        protected override void RenderTag(SM shopManager, InShopModuleParametersTable parameters, HtmlTextWriter writer)
        {
            string href = ToText(parameters["Url"]);
            if (string.IsNullOrEmpty(href))
                href = friendlyUrl(shopManager, ToText(parameters["Action"]), ToText(parameters["Params"]))
                    ?? BuildUrl(ToText(parameters["Action"]), ToText(parameters["Params"]));

            writer.AddAttribute(HtmlTextWriterAttribute.Href, href);
            string cssClass = ToText(parameters["CssClass"]);
            if (!string.IsNullOrEmpty(cssClass))
                writer.AddAttribute(HtmlTextWriterAttribute.Class, cssClass);
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            if (parameters.ContainsKey("Text"))
                writer.Write(HttpUtility.HtmlEncode(ToText(parameters["Text"])));
            else
                RenderChildren(writer);
            writer.RenderEndTag();
        }

        /// <summary>
        /// The friendly address (FriendlyFilterTranslator) of a product detail or a level; null
        /// when the object has no friendly name.
        /// </summary>
        private static string friendlyUrl(SM shopManager, string action, string parameters)
        {
            System.Collections.Hashtable table = new System.Collections.Hashtable(UrlPath.ParseQueryString(parameters), StringComparer.OrdinalIgnoreCase);
            string url = new Quaretix.InShop.Modules.Modules.Frontend.FriendlyFilterTranslator(shopManager).Translate(action, table);
            return url != null ? UrlPath.MakeVirtualPathAppAbsolute("~" + url) : null;
        }

        /// <summary>
        /// The shop page's address with the action and the parameters (already evaluated).
        /// </summary>
        public static string BuildUrl(string action, string parameters)
        {
            StringBuilder url = new StringBuilder(UrlPath.MakeVirtualPathAppAbsolute("~/"));
            char separator = '?';
            if (!string.IsNullOrEmpty(action))
            {
                url.Append("?action=").Append(HttpUtility.UrlEncode(action));
                separator = '&';
            }
            if (!string.IsNullOrEmpty(parameters))
            {
                foreach (string pair in parameters.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    string name = (eq < 0 ? pair : pair.Substring(0, eq)).Trim();
                    string value = eq < 0 ? string.Empty : pair.Substring(eq + 1).Trim();
                    url.Append(separator).Append(HttpUtility.UrlEncode(name)).Append('=').Append(HttpUtility.UrlEncode(value));
                    separator = '&';
                }
            }
            return url.ToString();
        }
    }

    /// <summary>
    /// A collection of the collection tag Tag, opened through ShopManager.ProcessCollectionTag
    /// with its paging (PageSize, 0 = all; PageIdx, 1-based): ItemTemplate is rendered for each
    /// item of the page (inside it $var.X reads the current item), EmptyTemplate when there is
    /// none.
    /// </summary>
    [ParseChildren(true)]
    [PersistChildren(false)]
    public class Collection : ShopTagControl
    {
        public string Tag { get; set; }

        public string PageSize { get; set; }

        public string PageIdx { get; set; }

        [Browsable(false)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateContainer(typeof(Container))]
        public ITemplate ItemTemplate { get; set; }

        [Browsable(false)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateContainer(typeof(Container))]
        public ITemplate EmptyTemplate { get; set; }

        /// <summary>Paging of the last rendering (for a Pager); null before it.</summary>
        internal InshopCollectionItem RenderedPage { get; private set; }

        protected override void RenderTag(SM shopManager, InShopModuleParametersTable parameters, HtmlTextWriter writer)
        {
            parameters["PageSize"] = toInt(parameters["PageSize"], 0);
            parameters["PageIdx"] = toInt(parameters["PageIdx"], 1);

            DateTime start = DateTime.Now;
            InshopCollectionItem page;
            string key = shopManager.ProcessCollectionTag(Tag, ID ?? Tag, string.Empty, parameters, out page);
            TimeSpan opening = DateTime.Now - start;
            try
            {
                RenderedPage = page;
                IInShopCollection collection = page != null ? page.Collection : null;
                if (collection == null || collection.Count == 0)
                {
                    RenderTemplate(EmptyTemplate, writer);
                    return;
                }
                for (int i = 0; i < page.PageSize && !collection.Eof(); i++)
                {
                    RenderTemplate(ItemTemplate, writer);
                    collection.Next();
                }
            }
            finally
            {
                shopManager.RemoveCollectionFromTable(key);
                // the time-debug log (?ShowTimes=1) counts each collection call
                shopManager.IncCollectionCounter(GetType(), new CollectionTagCounterArgs()
                {
                    Name = Tag + "/" + (ID ?? Tag),
                    DBOpeningDuration = opening,
                    RenderingDuration = DateTime.Now - start - opening,
                    FullDuration = DateTime.Now - start
                });
            }
        }

        private static int toInt(object value, int defaultValue)
        {
            int result;
            if (value is int)
                return (int)value;
            return int.TryParse(ToText(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }
    }

    /// <summary>
    /// Page links of the product list rendered by the Collection control whose ID is
    /// Collection (addresses from the GetProductListProperty tag, property "pageurl").
    /// </summary>
    public class Pager : ShopTagControl
    {
        public string Collection { get; set; }

        protected override void RenderTag(SM shopManager, InShopModuleParametersTable parameters, HtmlTextWriter writer)
        {
            Collection collection = NamingContainer != null ? NamingContainer.FindControl(ToText(parameters["Collection"])) as Collection : null;
            InshopCollectionItem page = collection != null ? collection.RenderedPage : null;
            if (page == null || page.PageCount <= 1)
                return;

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "pager");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            for (int i = 1; i <= page.PageCount; i++)
            {
                if (i == page.PageIndex)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "current");
                    writer.RenderBeginTag(HtmlTextWriterTag.Span);
                }
                else
                {
                    InShopModuleParametersTable pars = new InShopModuleParametersTable();
                    pars.Add("Property", "pageurl");
                    pars.Add("pageindex", i);
                    writer.AddAttribute(HtmlTextWriterAttribute.Href, ToText(shopManager.ProcessTag("GetProductListProperty", pars)));
                    writer.RenderBeginTag(HtmlTextWriterTag.A);
                }
                writer.Write(i.ToString(CultureInfo.InvariantCulture));
                writer.RenderEndTag();
                writer.Write(" ");
            }
            writer.RenderEndTag();
        }
    }

    /// <summary>
    /// Writes a value of the visitor's cart through the GetCart tag (Property: ItemsCount,
    /// TotalPrice, Currency, Data-&lt;name&gt;).
    /// </summary>
    public class GetCart : ShopTagControl
    {
        public string Property { get; set; }

        protected override void RenderTag(SM shopManager, InShopModuleParametersTable parameters, HtmlTextWriter writer)
        {
            writer.Write(HttpUtility.HtmlEncode(ToText(shopManager.ProcessTag("GetCart", parameters))));
        }
    }

    /// <summary>
    /// Renders the template of the layout position Position (mainbar, part1, …) of the page.
    /// </summary>
    public class IncludeTemplate : ShopTagControl
    {
        public string Position { get; set; }

        protected override void RenderTag(SM shopManager, InShopModuleParametersTable parameters, HtmlTextWriter writer)
        {
            string position = ToText(parameters["Position"]);
            Quaretix.InShop.ShopManager.ShopBasePage page = Page as Quaretix.InShop.ShopManager.ShopBasePage;
            if (string.IsNullOrEmpty(position) || page == null || page.LayInfo == null)
                return;
            string path = page.LayInfo.TemplatesPath[position] as string;
            if (string.IsNullOrEmpty(path))
                return;
            if (path.IndexOfAny(new char[] { '/', '\\' }) < 0)
                path = shopManager.GetTemplatePath(path, TemplatePosition.MAINBAR, shopManager.ActualTemplateSetDirectory);
            DateTime start = DateTime.Now;
            writer.Write(shopManager.RenderFromTemplate(path));
            shopManager.IncTemplateCounter(path, new TemplateTagCounterArgs(DateTime.Now - start));
        }
    }
}
