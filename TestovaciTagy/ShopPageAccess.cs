using System;
using System.Web.UI;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// Access of the controls to the ShopManager of the page they are on: the page implements
    /// Quaretix.InShop.ShopManager.IInShopBasePage (ShopBasePage), whose ShopManager property is
    /// read at run time, so this assembly does not depend on the build of the shop library.
    /// </summary>
    internal sealed class ShopPageAccess
    {
        private const string BasePageInterface = "Quaretix.InShop.ShopManager.IInShopBasePage";

        private readonly dynamic _shopManager;

        private ShopPageAccess(object shopManager)
        {
            _shopManager = shopManager;
        }

        /// <summary>
        /// Access to the ShopManager of the page, or null when the page is not a shop page or has
        /// no ShopManager.
        /// </summary>
        internal static ShopPageAccess FromPage(Page page)
        {
            if (page == null || page.GetType().GetInterface(BasePageInterface) == null)
                return null;
            object shopManager = ((dynamic)page).ShopManager;
            return shopManager != null ? new ShopPageAccess(shopManager) : null;
        }

        /// <summary>
        /// A value of a configuration section (ShopManager.GetConfigValue), or the default.
        /// </summary>
        internal T GetConfigValue<T>(string section, string name, T defaultValue)
        {
            object value = _shopManager.GetConfigValue(section, name, typeof(T), (object)defaultValue);
            return value is T ? (T)value : defaultValue;
        }

        /// <summary>
        /// Stores a value in ShopManager.PageCache under the key as given.
        /// </summary>
        internal void SetPageCache(string key, object value)
        {
            _shopManager.PageCache[key] = value;
        }

        /// <summary>
        /// The CSP nonce for inline scripts, or null when the shop adds none.
        /// </summary>
        internal string ScriptNonce
        {
            get
            {
                bool required = _shopManager.IsNonceAttributeRequired;
                return required ? (string)_shopManager.CSPNonce : null;
            }
        }
    }
}
