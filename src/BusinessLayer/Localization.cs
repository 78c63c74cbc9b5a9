using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A currency of the shop (dbo.Currency).
    /// </summary>
    public class Currency : InShopItem
    {
        internal Currency(int idCurrency, string code, string name, double exchangeRate)
        {
            IDCurrency = idCurrency;
            Code = code;
            Name = name;
            ExchangeRate = exchangeRate;
        }

        /// <summary>
        /// Loads the currency with the given ID from the database.
        /// </summary>
        /// <exception cref="Misc.Exceptions.EdbItmNotExists">No such currency.</exception>
        public Currency(BusinessCore businessCore, int idCurrency)
        {
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                "SELECT intIDCurrency, strCode, strName, numExchangeRate FROM dbo.Currency WHERE intIDCurrency = @intIDCurrency",
                new SqlParameter("@intIDCurrency", idCurrency)))
            {
                if (!r.Read())
                    throw new Misc.Exceptions.EdbItmNotExists("Currency " + idCurrency + " does not exist.");
                IDCurrency = BaseBusinessObject.ReadInt(r, "intIDCurrency");
                Code = BaseBusinessObject.ReadString(r, "strCode");
                Name = BaseBusinessObject.ReadString(r, "strName");
                ExchangeRate = BaseBusinessObject.ReadDouble(r, "numExchangeRate");
            }
        }

        internal static Currency FromRecord(IDataRecord r)
        {
            return new Currency(
                BaseBusinessObject.ReadInt(r, "intIDCurrency"),
                BaseBusinessObject.ReadString(r, "strCode"),
                BaseBusinessObject.ReadString(r, "strName"),
                BaseBusinessObject.ReadDouble(r, "numExchangeRate"));
        }

        public int IDCurrency { get; private set; }

        /// <summary>
        /// ISO code, e.g. "CZK".
        /// </summary>
        public string Code { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Rate against the shop's base currency (1 for the base currency).
        /// </summary>
        public double ExchangeRate { get; private set; }

        public override string ToString()
        {
            return Code;
        }
    }

    /// <summary>
    /// A list of currencies.
    /// </summary>
    public class CurrencyCollection : List<Currency>
    {
        /// <summary>
        /// The currency with the given ID, or null.
        /// </summary>
        public Currency FindByPrimaryKey(int idCurrency)
        {
            return Find(c => c.IDCurrency == idCurrency);
        }

        /// <summary>
        /// The currency with the given code (any case), or null.
        /// </summary>
        public Currency FindByCode(string code)
        {
            if (string.IsNullOrEmpty(code))
                return null;
            code = code.Trim();
            return Find(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Index of the currency (compared by ID) in the list, or -1.
        /// </summary>
        public int FindByCurrency(Currency currency)
        {
            if (currency == null)
                return -1;
            return FindIndex(c => c.IDCurrency == currency.IDCurrency);
        }

        /// <summary>
        /// The currency with the given ID when it is in the list, or null.
        /// </summary>
        public Currency FindByCurrency(int idCurrency)
        {
            return FindByPrimaryKey(idCurrency);
        }
    }

    /// <summary>
    /// A language of the shop (dbo.Language) with its currency and the currencies enabled for it.
    /// </summary>
    public class Language : InShopItem
    {
        private readonly CurrencyCollection _enabledCurrencies = new CurrencyCollection();

        internal Language(int idLanguage, string code, string uniqueID, string externalID, string name, Currency currency, bool isDefault)
        {
            IDLanguage = idLanguage;
            Code = code;
            UniqueID = string.IsNullOrEmpty(uniqueID) ? (code ?? string.Empty).ToUpperInvariant() : uniqueID;
            ExternalID = externalID;
            Name = name;
            Currency = currency;
            IsDefault = isDefault;
        }

        public int IDLanguage { get; private set; }

        /// <summary>
        /// Language code, e.g. "cs".
        /// </summary>
        public string Code { get; private set; }

        /// <summary>
        /// Unique text ID, e.g. "CS".
        /// </summary>
        public string UniqueID { get; private set; }

        /// <summary>
        /// ID of the language in outside systems and start conditions.
        /// </summary>
        public string ExternalID { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// The language's own currency, or null.
        /// </summary>
        public Currency Currency { get; private set; }

        /// <summary>
        /// ID of the language's own currency, 0 when it has none.
        /// </summary>
        public int IDCurrency
        {
            get { return Currency != null ? Currency.IDCurrency : 0; }
        }

        /// <summary>
        /// Currencies a visitor may use with this language (its own one first).
        /// </summary>
        public CurrencyCollection EnabledCurrencies
        {
            get { return _enabledCurrencies; }
        }

        /// <summary>
        /// True for the shop's default language.
        /// </summary>
        public bool IsDefault { get; private set; }

        public override string ToString()
        {
            return Code;
        }
    }

    /// <summary>
    /// A language used in a country, with its order.
    /// </summary>
    public class CountryLanguage
    {
        internal CountryLanguage(Language language, int order)
        {
            Language = language;
            Order = order;
        }

        public Language Language { get; private set; }

        public int Order { get; private set; }
    }

    /// <summary>
    /// A country of the shop (dbo.Country): its code, currency and languages.
    /// </summary>
    public class Country : InShopItem
    {
        private readonly List<CountryLanguage> _usedLanguages = new List<CountryLanguage>();

        internal Country(int idCountry, string textCode, string externalID, string name, Currency currency, Language defaultLanguage, bool enabled, bool isDefault)
        {
            IDCountry = idCountry;
            TextCode = textCode;
            ExternalID = externalID;
            Name = name;
            Currency = currency;
            DefaultLanguage = defaultLanguage;
            Enabled = enabled;
            IsDefault = isDefault;
        }

        public int IDCountry { get; private set; }

        /// <summary>
        /// ISO 3166 alpha-2 code, e.g. "CZ".
        /// </summary>
        public string TextCode { get; private set; }

        /// <summary>
        /// ID of the country in outside systems.
        /// </summary>
        public string ExternalID { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Currency of the country, or null.
        /// </summary>
        public Currency Currency { get; private set; }

        /// <summary>
        /// Main language of the country, or null.
        /// </summary>
        public Language DefaultLanguage { get; private set; }

        /// <summary>
        /// Languages spoken in the country, in order.
        /// </summary>
        public List<CountryLanguage> UsedLanguages
        {
            get { return _usedLanguages; }
        }

        /// <summary>
        /// True when customers may choose the country.
        /// </summary>
        public bool Enabled { get; private set; }

        /// <summary>
        /// True for the shop's default country.
        /// </summary>
        public bool IsDefault { get; private set; }

        public override string ToString()
        {
            return TextCode;
        }
    }

    /// <summary>
    /// A list of countries.
    /// </summary>
    public class CountryCollection : List<Country>
    {
    }
}
