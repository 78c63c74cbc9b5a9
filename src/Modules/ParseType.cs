namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// How the parser evaluates a value (a tag parameter, an attribute).
    /// </summary>
    public enum ParseType
    {
        /// <summary>An expression with shop: tags (the default).</summary>
        LogExpression = 0,
        /// <summary>Plain text with embedded shop: expressions.</summary>
        Text,
        /// <summary>Text for regular expressions.</summary>
        RegText,
        /// <summary>A logical (boolean) expression.</summary>
        Logical,
        /// <summary>HTML with embedded shop: expressions.</summary>
        Html,
        /// <summary>HTML of the page head.</summary>
        HtmlHead,
        /// <summary>The value is standard text, evaluated where it has the shop: marker.</summary>
        Standard,
        /// <summary>The whole value goes to the parser even without the shop: marker.</summary>
        RawMode
    }

    /// <summary>
    /// Whether and how a tag's output can be computed when a template is compiled.
    /// </summary>
    public enum InShopModulePrecompilableType
    {
        NonPrecompilable = 0,
        /// <summary>The output is written into the compiled template.</summary>
        WriteOut = 1,
        /// <summary>The tag sets up a collection at compile time.</summary>
        CollectionSetting = 2,
        /// <summary>The tag is a skin control compiled into the template.</summary>
        SkinControl = 3,
        /// <summary>Precompilable only where it does not sit on a control.</summary>
        PrecompilableNotOnControl = 4
    }

    /// <summary>
    /// Arguments of ShopManager.OnActionDefined: a handler may name the action of the request.
    /// </summary>
    public class ActionDefinedArgs : System.EventArgs
    {
        private string _actionName;

        /// <summary>The action named by the handler.</summary>
        public string ActionName
        {
            get { return _actionName; }
            set
            {
                _actionName = value;
                IsDefined = !string.IsNullOrEmpty(value);
            }
        }

        /// <summary>True when a handler named the action.</summary>
        public bool IsDefined { get; set; }
    }

    /// <summary>
    /// Thrown when processing an action gave no result at all.
    /// </summary>
    public class EActionResultIsNull : System.Exception
    {
        public EActionResultIsNull()
            : base("The action returned no result.")
        {
        }
    }

    /// <summary>
    /// The expression parser as modules get it from IBaseShopManager / ShopManager.GetParser.
    /// </summary>
    public interface IInshopParser
    {
        object Parse(object expression);
    }

    /// <summary>
    /// Context of output caching of a tag: collects the templates the cached output depends on.
    /// </summary>
    public interface ITagCachingContext
    {
        /// <summary>True when cached output must be parsed again (it keeps shop: text).</summary>
        bool PostProcessingRequired { get; }

        void AddTemplatePath(string templatePath);
    }
}
