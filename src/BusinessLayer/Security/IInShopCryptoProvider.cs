using System;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A crypto plug-in of the shop, created from the configuration section Shop.CryptoProvider
    /// (Type, Assembly) and kept in <see cref="BusinessCore.CryptoProvider"/>.
    /// </summary>
    public interface IInShopCryptoProvider
    {
        /// <summary>
        /// Prepares the provider for the business core and its owner (the shop manager).
        /// </summary>
        void Initialize(BusinessCore businessCore, object owner);
    }
}
