using System;
using System.Data.SqlTypes;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Price context of a business core: the currencies, the active currency, the default and
    /// target country and the price settings (global setting section PRICESETTING).
    /// </summary>
    public class PriceModule
    {
        /// <summary>
        /// Name of the global settings section of the price settings.
        /// </summary>
        public const string SettingSectionName = "PRICESETTING";

        private readonly BusinessCore _core;
        private GlobalSettSection _settings;
        private bool _settingsLoaded;

        internal PriceModule(BusinessCore core)
        {
            _core = core;
        }

        /// <summary>
        /// All currencies of the shop.
        /// </summary>
        public CurrencyCollection Currencies
        {
            get { return _core.References.Currencies; }
        }

        /// <summary>
        /// Currency prices are shown in; null until set.
        /// </summary>
        public Currency ActiveCurrency { get; set; }

        /// <summary>
        /// The shop's default currency: PRICESETTING "DefaultCurrency" (a code), else the
        /// currency of the default language, else the first currency.
        /// </summary>
        public Currency DefaultCurrency
        {
            get
            {
                GlobalSettSection settings = getSettings();
                if (settings != null && !string.IsNullOrEmpty(settings["DefaultCurrency"]))
                {
                    Currency byCode = Currencies.FindByCode(settings["DefaultCurrency"]);
                    if (byCode != null)
                        return byCode;
                }
                Language language = _core.References.DefaultLanguage;
                if (language != null && language.Currency != null)
                    return language.Currency;
                return Currencies.Count > 0 ? Currencies[0] : null;
            }
        }

        /// <summary>
        /// The visitor's default country (BusinessCore.DefaultCountry), else the shop's default country.
        /// </summary>
        public Country DefaultCountry
        {
            get { return _core.DefaultCountry ?? _core.References.DefaultCountry; }
        }

        /// <summary>
        /// Country the prices are computed for (VAT); null when none was chosen.
        /// </summary>
        public Country TargetCountry { get; set; }

        /// <summary>
        /// Level up to which a tax payer must be verified to buy without VAT (PRICESETTING
        /// "TaxPayerVerificationLevel", a name or number of <see cref="EnumTaxPayerVerificationLevel"/>);
        /// TAXID when not set.
        /// </summary>
        public EnumTaxPayerVerificationLevel TaxPayerVerificationLevel
        {
            get
            {
                GlobalSettSection settings = getSettings();
                EnumTaxPayerVerificationLevel level;
                if (settings != null && Enum.TryParse(settings["TaxPayerVerificationLevel"], true, out level)
                    && Enum.IsDefined(typeof(EnumTaxPayerVerificationLevel), level))
                    return level;
                return EnumTaxPayerVerificationLevel.TAXID;
            }
        }

        /// <summary>
        /// Last change of the price settings; the earliest SQL date when they were never changed.
        /// </summary>
        public DateTime PriceSettingLastModification
        {
            get
            {
                GlobalSettSection settings = getSettings();
                if (settings != null && settings.LastModification > SqlDateTime.MinValue.Value)
                    return settings.LastModification;
                return SqlDateTime.MinValue.Value;
            }
        }

        private GlobalSettSection getSettings()
        {
            if (!_settingsLoaded)
            {
                _settings = _core.GetGlobalSettSection(SettingSectionName);
                _settingsLoaded = true;
            }
            return _settings;
        }
    }
}
