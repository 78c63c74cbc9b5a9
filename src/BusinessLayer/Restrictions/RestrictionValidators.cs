using System;
using System.Collections;
using System.Globalization;
using System.Threading.Tasks;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Checks that adding objects of a type keeps the licence's maximal count.
    /// </summary>
    public interface IMaxCountValidator
    {
        /// <summary>Allowed count (int.MaxValue when unlimited).</summary>
        int MaxCount { get; }

        /// <summary>Count in the database when the validator was made or refreshed.</summary>
        int CurrentCount { get; }

        /// <summary>Counts again.</summary>
        void Refresh();

        /// <summary>True when count more objects still fit the limit.</summary>
        bool CanAdd(int count);

        /// <summary>The limit and the count, as a save past the limit is refused with.</summary>
        string Message { get; }
    }

    /// <summary>
    /// Checks the content of a collection against the licence.
    /// </summary>
    public interface ICollectionValidator
    {
        /// <summary>
        /// True when the items keep the restriction; otherwise message tells why.
        /// </summary>
        bool Validate(IEnumerable items, out string message);
    }

    /// <summary>
    /// Base of the validators of a count restriction: counts the objects in the database (of
    /// the core it was made with, through its own engine, so it serves the shop after that core
    /// is gone) and compares with the limit of <see cref="RestrictionManager"/>.
    /// </summary>
    public abstract class MaxCountRestrictionValidator : IMaxCountValidator
    {
        private readonly string _connectionString;
        private readonly string _restrictionName;
        private int? _currentCount;

        /// <summary>
        /// The objects are counted on the first use of <see cref="CurrentCount"/>, or by
        /// <see cref="CountAsync"/>.
        /// </summary>
        protected MaxCountRestrictionValidator(BusinessCore businessCore, string restrictionName)
        {
            _connectionString = businessCore.DBEngineMod.ConnectionString;
            _restrictionName = restrictionName;
        }

        public int MaxCount
        {
            get { return RestrictionManager.Instance.GetCountLimit(_restrictionName); }
        }

        public int CurrentCount
        {
            get
            {
                if (_currentCount == null)
                    Refresh();
                return _currentCount.Value;
            }
        }

        public void Refresh()
        {
            using (DBEngine db = new DBEngine(_connectionString))
                _currentCount = RestrictionCounter.Count(db, _restrictionName);
        }

        /// <summary>
        /// Counts asynchronously; the validator itself.
        /// </summary>
        protected async Task<MaxCountRestrictionValidator> CountAsync()
        {
            using (DBEngine db = new DBEngine(_connectionString))
                _currentCount = await RestrictionCounter.CountAsync(db, _restrictionName);
            return this;
        }

        public string Message
        {
            get { return RestrictionManager.Instance.CountMessage(_restrictionName, CurrentCount, MaxCount); }
        }

        public bool CanAdd(int count)
        {
            int max = MaxCount;
            if (max == int.MaxValue)
                return true;
            return (long)CurrentCount + count <= max;
        }
    }

    /// <summary>
    /// Maximal count of enabled products.
    /// </summary>
    public class MaxEnabledProductCountRestrictionValidator : MaxCountRestrictionValidator
    {
        public MaxEnabledProductCountRestrictionValidator(BusinessCore businessCore)
            : base(businessCore, RestrictionManager.MaxProducts)
        {
        }

        public static Task<MaxCountRestrictionValidator> CreateAsync(BusinessCore businessCore)
        {
            return new MaxEnabledProductCountRestrictionValidator(businessCore).CountAsync();
        }
    }

    /// <summary>
    /// Maximal count of price lists.
    /// </summary>
    public class MaxPriceListCountRestrictionValidator : MaxCountRestrictionValidator
    {
        public MaxPriceListCountRestrictionValidator(BusinessCore businessCore)
            : base(businessCore, RestrictionManager.MaxPriceLists)
        {
        }

        public static Task<MaxCountRestrictionValidator> CreateAsync(BusinessCore businessCore)
        {
            return new MaxPriceListCountRestrictionValidator(businessCore).CountAsync();
        }
    }

    /// <summary>
    /// Maximal count of account groups.
    /// </summary>
    public class MaxAccountGroupCountRestrictionValidator : MaxCountRestrictionValidator
    {
        public MaxAccountGroupCountRestrictionValidator(BusinessCore businessCore)
            : base(businessCore, RestrictionManager.MaxAccountGroups)
        {
        }

        public static Task<MaxCountRestrictionValidator> CreateAsync(BusinessCore businessCore)
        {
            return new MaxAccountGroupCountRestrictionValidator(businessCore).CountAsync();
        }
    }

    /// <summary>
    /// Prices may only be in the currencies the licence allows (restriction price_currencies).
    /// </summary>
    public class PricesCollectionValidator : ICollectionValidator
    {
        private readonly BusinessCore _core;

        public PricesCollectionValidator(BusinessCore businessCore)
        {
            _core = businessCore;
        }

        public bool Validate(IEnumerable items, out string message)
        {
            message = string.Empty;
            if (items == null)
                return true;
            foreach (object item in items)
            {
                ProductPrice price = item as ProductPrice;
                if (price == null)
                    continue;
                Currency currency = _core.GetCurrency(price.IDCurrency);
                string code = currency != null ? currency.Code : price.IDCurrency.ToString(CultureInfo.InvariantCulture);
                if (!RestrictionManager.Instance.IsValueAllowed(RestrictionManager.PriceCurrencies, code))
                {
                    message = "Prices in currency " + code + " are not allowed by the licence.";
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// A profile may use at most max_languages languages, and only those the licence allows
    /// (restriction profile_languages). Validates LayoutModule.ProfileLanguageCollection.
    /// </summary>
    public class ProfileLanguagesValidator : ICollectionValidator
    {
        private readonly BusinessCore _core;

        public ProfileLanguagesValidator(BusinessCore businessCore)
        {
            _core = businessCore;
        }

        public bool Validate(IEnumerable items, out string message)
        {
            message = string.Empty;
            if (items == null)
                return true;
            int count = 0;
            foreach (object item in items)
            {
                Quaretix.InShop.LayoutModule.ProfileLanguage profileLanguage = item as Quaretix.InShop.LayoutModule.ProfileLanguage;
                Language language = profileLanguage != null ? profileLanguage.Language : item as Language;
                if (language == null)
                    continue;
                count++;
                if (!RestrictionManager.Instance.IsValueAllowed(RestrictionManager.ProfileLanguages, language.Code))
                {
                    message = "Language " + language.Code + " is not allowed by the licence.";
                    return false;
                }
            }
            int max = RestrictionManager.Instance.GetCountLimit(RestrictionManager.MaxLanguages);
            if (count > max)
            {
                message = string.Format(CultureInfo.InvariantCulture, "A profile may use {0} languages, {1} are set.", max, count);
                return false;
            }
            return true;
        }
    }
}
