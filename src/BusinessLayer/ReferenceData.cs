/*
 * Reads the shop's currencies, languages and countries from the database into one snapshot that
 * Get takes from the core's cache under the key ReferenceData, building it on a miss, and that
 * Invalidate removes. The private constructor runs load, which reads the tables in a fixed order
 * because each step resolves references to rows read before it. Languages look up their currency
 * by code, language currency links need both lists, countries look up their currency and default
 * language, and country language links need countries and languages. The finders by code or
 * external ID trim the input and ignore case, return null for null or empty input, and return the
 * first match.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// The shop's languages, currencies and countries as read from the database. One read-only
    /// snapshot per database is kept in the shop's cache (so clearing the cache reads it again)
    /// for <see cref="MaxAge"/>.
    /// </summary>
    internal sealed class ReferenceData
    {
        /// <summary>
        /// Passed to GetCachedData as the snapshot's lifetime, together with the same key that
        /// Invalidate removes.
        /// </summary>
        internal static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Kept in intOrder, then intIDLanguage order, so the first language is the one with the
        /// lowest intOrder.
        /// </summary>
        private readonly List<Language> _languages = new List<Language>();
        private readonly CurrencyCollection _currencies = new CurrencyCollection();
        /// <summary>
        /// Kept in intOrder, then strName order, which decides the fallback in DefaultCountry.
        /// </summary>
        private readonly CountryCollection _countries = new CountryCollection();

        /// <summary>
        /// Snapshots are built only through the factory in Get, and all tables are read at once.
        /// </summary>
        private ReferenceData(DBEngine db)
        {
            load(db);
        }

        /// <summary>
        /// The current snapshot for the core's database.
        /// </summary>
        internal static ReferenceData Get(BusinessCore core)
        {
            // The key must stay equal to the one in Invalidate, or dropping the snapshot would
            // miss it.
            return core.GetCachedData("ReferenceData", MaxAge, db => new ReferenceData(db));
        }

        /// <summary>
        /// Drops the core's snapshot, so the next access reads the database again.
        /// </summary>
        internal static void Invalidate(BusinessCore core)
        {
            core.RemoveCachedData("ReferenceData");
        }

        internal CurrencyCollection Currencies
        {
            get { return _currencies; }
        }

        internal CountryCollection Countries
        {
            get { return _countries; }
        }

        /// <summary>
        /// The language flagged as default, else the first one.
        /// </summary>
        internal Language DefaultLanguage
        {
            get
            {
                foreach (Language l in _languages)
                    if (l.IsDefault)
                        return l;
                // Without a flagged language this falls back to the lowest intOrder; with no
                // languages it is null, and DefaultCurrency in PriceModule then moves on to the
                // first currency.
                return _languages.Count > 0 ? _languages[0] : null;
            }
        }

        /// <summary>
        /// The country flagged as default, else the first enabled one.
        /// </summary>
        internal Country DefaultCountry
        {
            get
            {
                // A country flagged default is returned even when it is not enabled; only the
                // fallback loop checks Enabled.
                foreach (Country c in _countries)
                    if (c.IsDefault)
                        return c;
                // Reached only when no country carries the default flag.
                foreach (Country c in _countries)
                    if (c.Enabled)
                        return c;
                return null;
            }
        }

        internal Language FindLanguage(int idLanguage)
        {
            return _languages.Find(l => l.IDLanguage == idLanguage);
        }

        internal Language FindLanguageByCode(string code)
        {
            if (string.IsNullOrEmpty(code))
                return null;
            // Trimmed so that " de " matches a stored "de"; the comparison also accepts "DE".
            code = code.Trim();
            return _languages.Find(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
        }

        internal Language FindLanguageByExternalID(string externalID)
        {
            if (string.IsNullOrEmpty(externalID))
                return null;
            externalID = externalID.Trim();
            return _languages.Find(l => string.Equals(l.ExternalID, externalID, StringComparison.OrdinalIgnoreCase));
        }

        internal Country FindCountry(int idCountry)
        {
            // With duplicate IDs the first country in load order wins.
            foreach (Country c in _countries)
                if (c.IDCountry == idCountry)
                    return c;
            return null;
        }

        internal Country FindCountryByTextCode(string textCode)
        {
            if (string.IsNullOrEmpty(textCode))
                return null;
            textCode = textCode.Trim();
            foreach (Country c in _countries)
                if (string.Equals(c.TextCode, textCode, StringComparison.OrdinalIgnoreCase))
                    return c;
            return null;
        }

        internal Country FindCountryByExternalID(string externalID)
        {
            if (string.IsNullOrEmpty(externalID))
                return null;
            externalID = externalID.Trim();
            foreach (Country c in _countries)
                if (string.Equals(c.ExternalID, externalID, StringComparison.OrdinalIgnoreCase))
                    return c;
            return null;
        }

        /// <summary>
        /// Each step depends on the lists filled by the steps before it, so moving a read earlier
        /// would leave its lookups finding nothing.
        /// </summary>
        private void load(DBEngine db)
        {
            // currencies (not deleted ISObjects)
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT Currency.intIDCurrency, Currency.strCode, Currency.strName, Currency.numExchangeRate " +
                "FROM dbo.Currency INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Currency.intIDISObject " +
                "WHERE ISObject.bitIsDeleted = 0 ORDER BY Currency.intIDCurrency"))
            {
                while (r.Read())
                    _currencies.Add(Currency.FromRecord(r));
            }

            // languages
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDLanguage, strCode, strUniqueID, strExternalID, strName, strCurrencyCode, bitDefault " +
                "FROM dbo.Language ORDER BY intOrder, intIDLanguage"))
            {
                while (r.Read())
                {
                    // Looked up among the currencies read above, so only a currency whose ISObject
                    // is not deleted can be linked here.
                    Currency currency = _currencies.FindByCode(BaseBusinessObject.ReadString(r, "strCurrencyCode"));
                    _languages.Add(new Language(
                        BaseBusinessObject.ReadInt(r, "intIDLanguage"),
                        BaseBusinessObject.ReadString(r, "strCode"),
                        BaseBusinessObject.ReadString(r, "strUniqueID"),
                        BaseBusinessObject.ReadString(r, "strExternalID"),
                        BaseBusinessObject.ReadString(r, "strName"),
                        currency,
                        BaseBusinessObject.ReadBool(r, "bitDefault")));
                }
            }

            // currencies enabled per language
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDLanguage, strCurrencyCode FROM dbo.LanguageCurrency ORDER BY intIDLanguage, intOrder"))
            {
                while (r.Read())
                {
                    Language language = FindLanguage(BaseBusinessObject.ReadInt(r, "intIDLanguage"));
                    Currency currency = _currencies.FindByCode(BaseBusinessObject.ReadString(r, "strCurrencyCode"));
                    // Rows with an unknown language or currency are skipped, and a currency
                    // already listed for the language is not added twice, so the list keeps the
                    // LanguageCurrency intOrder.
                    if (language != null && currency != null && language.EnabledCurrencies.FindByCurrency(currency) == -1)
                        language.EnabledCurrencies.Add(currency);
                }
            }
            // a language's own currency is always enabled for it
            foreach (Language language in _languages)
            {
                // Runs after the LanguageCurrency rows, so an own currency that is already listed
                // keeps its intOrder place. Otherwise it goes first: own currency EUR with the
                // list [USD, GBP] becomes [EUR, USD, GBP].
                if (language.Currency != null && language.EnabledCurrencies.FindByCurrency(language.Currency) == -1)
                    language.EnabledCurrencies.Insert(0, language.Currency);
            }

            // countries
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDCountry, strTextCode, strExternalID, strName, strCurrencyCode, intIDDefaultLanguage, bitEnabled, bitDefault " +
                "FROM dbo.Country ORDER BY intOrder, strName"))
            {
                while (r.Read())
                {
                    // A NULL column gives the country no default language, and so does an ID that
                    // FindLanguage cannot find.
                    int? idLanguage = BaseBusinessObject.ReadNullableInt(r, "intIDDefaultLanguage");
                    _countries.Add(new Country(
                        BaseBusinessObject.ReadInt(r, "intIDCountry"),
                        BaseBusinessObject.ReadString(r, "strTextCode"),
                        BaseBusinessObject.ReadString(r, "strExternalID"),
                        BaseBusinessObject.ReadString(r, "strName"),
                        _currencies.FindByCode(BaseBusinessObject.ReadString(r, "strCurrencyCode")),
                        idLanguage.HasValue ? FindLanguage(idLanguage.Value) : null,
                        BaseBusinessObject.ReadBool(r, "bitEnabled"),
                        BaseBusinessObject.ReadBool(r, "bitDefault")));
                }
            }

            // languages used in each country
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDCountry, intIDLanguage, intOrder FROM dbo.CountryLanguage ORDER BY intIDCountry, intOrder, intIDLanguage"))
            {
                while (r.Read())
                {
                    // Rows with an unknown country or language are skipped. The rows arrive sorted
                    // by intOrder within each country, so UsedLanguages is in that order and each
                    // link also keeps its intOrder.
                    Country country = FindCountry(BaseBusinessObject.ReadInt(r, "intIDCountry"));
                    Language language = FindLanguage(BaseBusinessObject.ReadInt(r, "intIDLanguage"));
                    if (country != null && language != null)
                        country.UsedLanguages.Add(new CountryLanguage(language, BaseBusinessObject.ReadInt(r, "intOrder")));
                }
            }
        }
    }
}
