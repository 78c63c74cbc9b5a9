using System;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Security.InputFilter;

namespace Quaretix.InShop.Modules.Modules.Frontend
{
    public partial class FrontendModule
    {
        /// <summary>Page identifier of the registration form.</summary>
        public const string PageRegister = "register";

        /// <summary>
        /// Configuration section (dbo.LAY_ConfigTag) of the registration form: its obliged
        /// entries (bool properties named like the form's fields) and "checkvalidity", which turns
        /// on the Shop.InputValidation patterns.
        /// </summary>
        public const string RegisterFormConfig = "ObligedRegistrationEntries";

        /// <summary>
        /// Registration of a customer; without RegType it shows the form. RegType is "person" or
        /// "firm"; the entries: Account.Email (also the login name), Account.Password,
        /// Subject.FirstName, Subject.LastName, Subject.Phone, Subject.Firm.CompanyName,
        /// Subject.Firm.CompanyID, Subject.Firm.TaxID and the invoice address
        /// Subject.InvoiceAddress.Street, StreetNo, City, ZipCode, CountryTextCode. The checks run
        /// in turn: obliged entries and patterns, the e-mail, the input quality and, for a firm,
        /// the VAT ID in the VAT register (a rejected one refuses the form). Then the account is
        /// saved and the visitor is logged in to it.
        /// </summary>
        private InShopModuleActionProcessorResult doCreateAccount(InShopModuleParametersTable p)
        {
            if (!p.ContainsKey("RegType"))
                return new InShopModuleActionProcessorResult(true, PageRegister);
            string regType = entry(p, "RegType").ToLowerInvariant();
            Error error = Shop.CheckEntriesValidity(RegisterFormConfig, regType, p);
            if (error == null)
                error = Shop.CheckEntriesEmailValidity(RegisterFormConfig, regType, p, false, null);
            if (error != null)
                return failed(PageRegister, messageCode(error.LastException), string.Join(", ", (string[])error.UserArray.ToArray(typeof(string))));
            if (Shop.CheckInputQuality(p) == InputQuality.HighlySuspect)
                return failed(PageRegister, "MsgFormValueNotAllowed");

            Address invoice = new Address(Core);
            invoice.Street = entry(p, "Subject.InvoiceAddress.Street");
            invoice.StreetNo = entry(p, "Subject.InvoiceAddress.StreetNo");
            invoice.City = entry(p, "Subject.InvoiceAddress.City");
            invoice.ZipCode = entry(p, "Subject.InvoiceAddress.ZipCode");
            invoice.CountryTextCode = entry(p, "Subject.InvoiceAddress.CountryTextCode");
            if (invoice.Country == null)
                return failed(PageRegister, "MsgENotValidEntry", "Subject.InvoiceAddress.CountryTextCode");

            // as the obliged entries: only a person registration leaves out the firm's entries
            Firm firm = regType.StartsWith("person", StringComparison.Ordinal) ? null : new Firm();
            Subject subject = firm ?? new Subject();
            subject.FirstName = invoice.FirstName = entry(p, "Subject.FirstName");
            subject.LastName = invoice.LastName = entry(p, "Subject.LastName");
            subject.Email = invoice.Email = entry(p, "Account.Email");
            subject.Phone = invoice.Phone = entry(p, "Subject.Phone");
            subject.InvoiceAddress = invoice;
            if (firm != null)
            {
                firm.CompanyName = invoice.FirmName = entry(p, "Subject.Firm.CompanyName");
                firm.CompanyID = entry(p, "Subject.Firm.CompanyID");
                firm.TaxID = invoice.TaxID = entry(p, "Subject.Firm.TaxID");
                Shop.CheckAndSetTaxIDValidation(firm, invoice, invoice.CountryTextCode, true);
                if (firm.TaxPayerVerification < 0)
                    return failed(PageRegister, "MsgVatIdNotInRegister");
                // a new verification is kept for the session
                if (firm.TaxPayerVerification > 0 && firm.TaxIDVerificationState != EnumTaxIDVerificationState.NONE)
                {
                    string country = invoice.CountryTextCode;
                    string taxID = firm.TaxID.StartsWith(country, StringComparison.Ordinal) ? firm.TaxID.Substring(country.Length).Trim() : firm.TaxID;
                    Shop.SetTaxPayerVerification(taxID, country, (EnumTaxPayerVerificationLevel)firm.TaxPayerVerification, firm.TaxIDVerificationState);
                }
            }

            Account account = Account.Create(Core, subject.Email, p.GetValue("Account.Password", typeof(string), string.Empty) as string, subject);
            if (account == null)
                return failed(PageRegister, "MsgAccountExists");
            Core.LogOut();
            openSession(Core.Login(account), false);
            InShopModuleActionProcessorResult result = new InShopModuleActionProcessorResult(true, PageRegister);
            result.SystemMessage = "MsgAccountCreated";
            return result;
        }

        private static string entry(InShopModuleParametersTable p, string name)
        {
            return (p.GetValue(name, typeof(string), string.Empty) as string ?? string.Empty).Trim();
        }
    }
}
