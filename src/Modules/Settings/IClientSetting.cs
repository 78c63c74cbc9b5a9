using System;

namespace Quaretix.InShop.Modules.Settings
{
    /// <summary>
    /// Settings of the client (the admin user) a setting storage provider works for.
    /// </summary>
    public interface IClientSetting
    {
        /// <summary>
        /// Language code of the client's texts, e.g. "cs".
        /// </summary>
        string LangCode { get; }
    }

    /// <summary>
    /// Client settings given by value.
    /// </summary>
    public class ClientSetting : IClientSetting
    {
        public ClientSetting(string langCode)
        {
            LangCode = langCode ?? string.Empty;
        }

        public string LangCode { get; private set; }
    }
}
