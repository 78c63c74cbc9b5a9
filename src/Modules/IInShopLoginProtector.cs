using System;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// Guards logins against guessing: tells whether a login from an address or to an account
    /// may be tried, and records failed logins.
    /// </summary>
    public interface IInShopLoginProtector
    {
        /// <summary>
        /// Prepares the protector for the shop manager that owns it.
        /// </summary>
        void Initialize(Quaretix.InShop.ShopManager.ShopManager shopManager, string physicalAppPath);

        /// <summary>
        /// False switches the protection off (every login may be tried).
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// True when a login from the IP address may be tried.
        /// </summary>
        bool CanLogin(string ipAddress);

        /// <summary>
        /// True when a login to the account may be tried.
        /// </summary>
        bool CanLogin(Account account);

        /// <summary>
        /// Records a failed login of the given kind (e.g. "password", "shareduserid").
        /// </summary>
        void WriteFailedLogin(string kind, string login, string ipAddress);
    }
}
