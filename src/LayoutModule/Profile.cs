using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DynSql;
using Quaretix.InShop.Misc.Exceptions;

namespace Quaretix.InShop.LayoutModule
{
    /// <summary>
    /// A profile of the shop (dbo.LAY_Profile): its default language and category, the languages
    /// and currencies it offers, the skins it may use and its full-time product filters.
    /// A profile that lists no languages (currencies) offers all of the shop.
    /// </summary>
    public class Profile : InShopItem
    {
        private readonly BusinessCore _businessCore;
        private Language _defaultLanguage;
        private bool _defaultLanguageRead;

        // the layout data keeps the keys of the profile's languages (with their order), currencies
        // and filters (with their condition group); the languages and filters are read per request
        internal readonly List<KeyValuePair<int, int>> LanguageOrders = new List<KeyValuePair<int, int>>();
        internal readonly HashSet<int> CurrencyIDs = new HashSet<int>();
        internal readonly List<KeyValuePair<int, int?>> FilterNodes = new List<KeyValuePair<int, int?>>();
        internal bool IsDefault;

        internal Profile()
        {
            AllSkinUsageConditions = new List<SkinUsageCondition>();
        }

        /// <summary>
        /// The profile of the layout data for the core of a request.
        /// </summary>
        internal Profile(BusinessCore businessCore, Profile stored)
        {
            _businessCore = businessCore;
            IDProfile = stored.IDProfile;
            UniqueID = stored.UniqueID;
            Name = stored.Name;
            IDDefaultLanguage = stored.IDDefaultLanguage;
            IDDefaultLevel = stored.IDDefaultLevel;
            CurrencyIDs = stored.CurrencyIDs;
            AllSkinUsageConditions = stored.AllSkinUsageConditions;

            ProfileLanguages = new ProfileLanguageCollection();
            foreach (KeyValuePair<int, int> item in stored.LanguageOrders)
            {
                try
                {
                    ProfileLanguages.Add(new ProfileLanguage(businessCore.GetLanguage(item.Key), item.Value));
                }
                catch (EdbItmNotExists)
                {
                    // a language removed from the shop is not offered
                }
            }

            Filters = new List<ProfileFilter>();
            foreach (KeyValuePair<int, int?> item in stored.FilterNodes)
                Filters.Add(new ProfileFilter(new ProfileFilterDefinition(businessCore, item.Key, item.Value)));
        }

        /// <summary>
        /// Key of the profile.
        /// </summary>
        public int IDProfile { get; internal set; }

        /// <summary>
        /// Key of the profile (as for the other stored objects).
        /// </summary>
        public int PrimaryKey
        {
            get { return IDProfile; }
        }

        /// <summary>
        /// Text key of the profile.
        /// </summary>
        public string UniqueID { get; internal set; }

        /// <summary>
        /// Name of the profile.
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// Configured default language (null = not set).
        /// </summary>
        public int? IDDefaultLanguage { get; internal set; }

        /// <summary>
        /// Configured default category (null = the root of the catalogue).
        /// </summary>
        public int? IDDefaultLevel { get; internal set; }

        /// <summary>
        /// The default language of the profile: the configured one, else the first language of
        /// the profile, else the shop's default language; null when there is none.
        /// </summary>
        public Language DefaultLanguage
        {
            get
            {
                if (!_defaultLanguageRead)
                {
                    _defaultLanguage = findDefaultLanguage();
                    _defaultLanguageRead = true;
                }
                return _defaultLanguage;
            }
        }

        private Language findDefaultLanguage()
        {
            if (IDDefaultLanguage.HasValue)
            {
                try
                {
                    return _businessCore.GetLanguage(IDDefaultLanguage.Value);
                }
                catch (EdbItmNotExists)
                {
                }
            }
            if (ProfileLanguages.Count > 0)
                return ProfileLanguages[0].Language;
            try
            {
                return _businessCore.GetDefaultLanguage();
            }
            catch (EdbItmNotExists)
            {
                return null;
            }
        }

        /// <summary>
        /// The languages the profile lists, in their order (empty = all of the shop).
        /// </summary>
        public ProfileLanguageCollection ProfileLanguages { get; private set; }

        /// <summary>
        /// The full-time product filters of the profile.
        /// </summary>
        public List<ProfileFilter> Filters { get; private set; }

        /// <summary>
        /// The skins the profile may use.
        /// </summary>
        public List<SkinUsageCondition> AllSkinUsageConditions { get; private set; }

        /// <summary>
        /// True when the profile offers the language.
        /// </summary>
        public bool IsLanguageEnabled(Language language)
        {
            if (language == null)
                return false;
            if (ProfileLanguages.Count == 0)
                return true;
            return ProfileLanguages.Find(pl => pl.Language.IDLanguage == language.IDLanguage) != null;
        }

        /// <summary>
        /// True when the profile offers the currency.
        /// </summary>
        public bool IsCurrencyEnabled(Currency currency)
        {
            if (currency == null)
                return false;
            if (CurrencyIDs.Count == 0)
                return true;
            return CurrencyIDs.Contains(currency.IDCurrency);
        }

        public override string ToString()
        {
            return UniqueID;
        }
    }

    /// <summary>
    /// A language of a profile.
    /// </summary>
    public class ProfileLanguage : InShopItem
    {
        /// <summary>
        /// Creates the entry.
        /// </summary>
        public ProfileLanguage(Language language, int order)
        {
            Language = language;
            Order = order;
        }

        /// <summary>
        /// The language.
        /// </summary>
        public Language Language { get; private set; }

        /// <summary>
        /// Position among the profile's languages.
        /// </summary>
        public int Order { get; private set; }
    }

    /// <summary>
    /// The languages of a profile, in their order.
    /// </summary>
    public class ProfileLanguageCollection : List<ProfileLanguage>
    {
    }

    /// <summary>
    /// A skin a profile may use (dbo.LAY_SkinUsageCondition).
    /// </summary>
    public class SkinUsageCondition : InShopItem
    {
        internal SkinUsageCondition(int idSkinUsageCondition, Skin skin, bool isDefault, int order)
        {
            IDSkinUsageCondition = idSkinUsageCondition;
            Skin = skin;
            IsDefault = isDefault;
            Order = order;
        }

        /// <summary>
        /// Key of the entry.
        /// </summary>
        public int IDSkinUsageCondition { get; private set; }

        /// <summary>
        /// The skin.
        /// </summary>
        public Skin Skin { get; private set; }

        /// <summary>
        /// True for the profile's default skin.
        /// </summary>
        public bool IsDefault { get; private set; }

        /// <summary>
        /// Position among the profile's skins.
        /// </summary>
        public int Order { get; private set; }
    }

    /// <summary>
    /// A full-time product filter of a profile.
    /// </summary>
    public class ProfileFilter : InShopItem
    {
        /// <summary>
        /// Wraps the filter.
        /// </summary>
        public ProfileFilter(ProfileFilterDefinition filter)
        {
            Filter = filter;
        }

        /// <summary>
        /// The filter.
        /// </summary>
        public ProfileFilterDefinition Filter { get; private set; }
    }

    /// <summary>
    /// A stored product filter: its condition group (dbo.DYN_SelectConditionNode) and its
    /// ordering requests (dbo.DYN_OrderCondition), both read on first use.
    /// </summary>
    public class ProfileFilterDefinition
    {
        private readonly BusinessCore _businessCore;
        private readonly int? _idSelectConditionNode;
        private SelectConditionNode _node;
        private bool _nodeRead;
        private OrderConditionForFilterCollection _orderConditions;

        internal ProfileFilterDefinition(BusinessCore businessCore, int idFilter, int? idSelectConditionNode)
        {
            _businessCore = businessCore;
            IDFilter = idFilter;
            _idSelectConditionNode = idSelectConditionNode;
        }

        /// <summary>
        /// Key of the filter.
        /// </summary>
        public int IDFilter { get; private set; }

        /// <summary>
        /// The condition group of the filter, or null when it has none.
        /// </summary>
        public SelectConditionNode SelectConditionNode
        {
            get
            {
                if (!_nodeRead)
                {
                    _node = readNode();
                    _nodeRead = true;
                }
                return _node;
            }
        }

        /// <summary>
        /// The ordering requests of the filter.
        /// </summary>
        public OrderConditionForFilterCollection OrderConditions
        {
            get
            {
                if (_orderConditions == null)
                    _orderConditions = new OrderConditionForFilterCollection(_businessCore, "OrderConditionForFilterCollection", IDFilter);
                return _orderConditions;
            }
        }

        private SelectConditionNode readNode()
        {
            if (!_idSelectConditionNode.HasValue)
                return null;
            object op = _businessCore.DBEngineMod.ExecuteScalar(CommandType.Text,
                "SELECT intOperator FROM dbo.DYN_SelectConditionNode WHERE intIDSelectConditionNode = @id",
                new SqlParameter("@id", _idSelectConditionNode.Value));
            if (op == null || op == DBNull.Value)
                return null;
            return new SelectConditionNode(_businessCore, _idSelectConditionNode.Value, (EnumBindOperator)Convert.ToInt32(op));
        }
    }

    /// <summary>
    /// No layout is defined for the page identifier of the request.
    /// </summary>
    public class ELayoutForPageIdentifierNotFound : Exception
    {
        /// <summary>
        /// Creates the exception.
        /// </summary>
        public ELayoutForPageIdentifierNotFound()
            : base("No layout was found for the page identifier.")
        {
        }
    }
}
