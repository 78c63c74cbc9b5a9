/*
 * Checks form and address input against the field lists held in layout configuration tags, and
 * holds the static, process-wide state the rest of the shop manager shares. GetObligedFieldNames
 * turns a tag's boolean properties into a list of lowercased required field names. The
 * CheckObligedEntries and CheckObligedEmailEntries overloads filter that list by omit lists,
 * prefixes and the registration type, and collect missing fields into one Error. The address
 * checks read values from an Address object and can add config-driven postcode checks. The
 * registration helpers compare the current account with the required registration fields, and the
 * rest of the file declares the shared counters, locks, registries and lookup tables.
 */
#pragma warning disable 1591 // do not insert documentation for non-documented public members
namespace Quaretix.InShop.ShopManager
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.IO;
    using System.Threading;
    using System.Xml.XPath;
    using System.Xml.Xsl;
    using System.Text.RegularExpressions;

    using System.Collections.Concurrent;

    using Quaretix.InShop.Modules;
    using Quaretix.InShop.BusinessLayer;
    using Quaretix.InShop.Misc;
    using Quaretix.InShop.Misc.Security;
    using Quaretix.InShop.Misc.Exceptions;
    using Quaretix.InShop.Misc.Configuration;
    using Quaretix.InShop.Misc.Logging;
    using Quaretix.InShop.Misc.General;
    using Quaretix.InShop.LayoutModule;


    using System.Security.Cryptography;
    using Quaretix.InShop.Misc.Cache;
    using System.Text.RegularExpressions;
    using Quaretix.InShop.Misc.Security.InputFilter;

    public partial class ShopManager : IDisposable, IBaseShopManager
    {
        #region check entries
        /// <summary>
        /// Checks, if the fields are filled correctly
        /// </summary>
        /// <param name="config">layout TAG</param>
        /// <param name="parameters">name values table</param>
        /// <returns>Error object</returns>
        private Error CheckObligedEntries(Tag config, InShopModuleParametersTable parameters)
        {
            // Delegates with onlyExisting false, so every required field from the tag is checked
            // whether or not the caller sent it.
            return CheckObligedEntries(config, parameters, false);
        }
        /// <summary>
        /// Checks, if the fields are filled correctly
        /// </summary>
        /// <param name="fields">list of system field names</param>
        /// <param name="parameters">name values table</param>
        /// <param name="onlyExisting">check only not empty fields aready existing in parameters</param>
        /// <returns>Error object</returns>
        private Error CheckObligedEntries(Tag config, InShopModuleParametersTable parameters, bool onlyExisting)
        {
            // Passes null for both prefix arrays, which turns off prefix filtering in the full
            // overload.
            return CheckObligedEntries(config, parameters, onlyExisting, null, null);
        }
        /// <summary>
        /// Checks, if the fields are filled correctly
        /// </summary>
        /// <param name="config">layout TAG</param>
        /// <param name="parameters">name values table</param>
        /// <param name="onlyExisting">check only not empty fields aready existing in parameters</param>
        /// <returns>Error object</returns>
        /// <param name="onlyToPrefix">check only field with prefix</param>
        /// <returns>Error object</returns>
        private Error CheckObligedEntries(Tag config, InShopModuleParametersTable parameters, bool onlyExisting, string[] onlyPrefixes, string[] omitPrefixes)
        {
            // The Error is created only when the first missing field is found, so a null result
            // means nothing is missing.
            Error err = null;
            string[] omiteEntries = null;
            // OmitFields can arrive either as a string array or as one semicolon-separated string;
            // for example "a.b;c.d" becomes the two entries "a.b" and "c.d". An empty string
            // leaves the omit list null.
            if (parameters.ContainsKey("OmitFields"))
            {
                object val = parameters["OmitFields"];

                if (val is string[])
                    omiteEntries = (string[])val;
                else if (val is string)
                {
                    string s = (string)val;
                    if (!string.IsNullOrEmpty(s))
                    {
                        omiteEntries = s.Split(';');
                    }
                }
            }
            // Field names come back lowercased from the tag, so omit entries and prefixes are
            // compared against lowercase names.
            List<string> fields = GetObligedFieldNames(config);

            //this method serves only for validation of Account and related objects
            foreach (String field in fields)
            {
                // With onlyExisting set, a required field the request did not send at all is
                // skipped, so a partial update is checked only for the fields it carries.
                if (onlyExisting)
                {
                    if (parameters.ContainsKey(field) == false)
                        continue;
                }
                if (omiteEntries != null)
                {
                    if (ArrayContains(omiteEntries, field))
                        continue;
                }
                // Only fields whose first dot segment is in onlyPrefixes are checked; a field with
                // no dot has an empty prefix and is always checked here.
                if (onlyPrefixes != null)
                {
                    string prefix = getPrefix(field);
                    if ((!string.IsNullOrEmpty(prefix)) && (!ArrayContains(onlyPrefixes, prefix)))
                        continue;
                }
                // Fields are skipped when either their first segment or their first two segments
                // match an omit prefix; for "subject.invoiceaddress.street" both "subject" and
                // "subject.invoiceaddress" are tried.
                if (omitPrefixes != null)
                {
                    string prefix = getPrefix(field);
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        if (ArrayContains(omitPrefixes, prefix))
                            continue;
                    }
                    prefix = getPrefix2(field);
                    if ((!string.IsNullOrEmpty(prefix)) &&  (ArrayContains(omitPrefixes, prefix)))
                            continue;
                }

                // A field counts as missing when IsDefinedEx, called with an empty-string
                // argument, returns false.
                if (parameters.IsDefinedEx(field, string.Empty) == false)
                {
                    if (err == null)
                        err = new Error();

                    if (err.UserArray == null)
                        err.UserArray = new ArrayList();

                    // LastException is set again for each missing field, but it is always
                    // EMissingEntry; UserArray collects every missing field name in the order of
                    // the tag's properties.
                    err.LastException = new EMissingEntry();

                    err.UserArray.Add(field);
                }
            }
            return err;
        }

        /// <summary>
        /// Builds the required field list in two passes. The first pass adds every property set to
        /// true except srv_ properties and checkvalidity. The second pass runs only if any srv_
        /// property exists, and lets each srv_ value override the first pass: true adds the name
        /// without the prefix and false removes it. For example Email=true with srv_Email=false
        /// ends without "email". Every property value is unboxed as bool, so each must hold a
        /// boolean.
        /// </summary>
        private static List<string> GetObligedFieldNames(Tag config)
        {
            List<string> obligedFieldNames = new List<string>();
            bool haveSrvFields = false;

            for (int i = 0; i < config.TagProperties.Count; i++)
            {
                string tgPropertiesName = config.TagProperties[i].Name.ToLower();
                bool toCheck = (bool)config.TagProperties[i].GetTagPropertyValue();

                bool srvField = tgPropertiesName.StartsWith("srv_");
                if (srvField)
                {
                    // Strips the four characters of "srv_" so the override lines up with the plain
                    // field name.
                    tgPropertiesName = tgPropertiesName.Substring(4);
                    haveSrvFields = true;
                }
                if ((!srvField) && (tgPropertiesName != "checkvalidity"))
                {
                    if (toCheck)
                    {
                        obligedFieldNames.Add(tgPropertiesName);
                    }
                }
            }
            // Runs after the first pass has finished, so a srv_ entry overrides the plain entry no
            // matter where either one appears in the tag.
            if (haveSrvFields)
            {
                for (int i = 0; i < config.TagProperties.Count; i++)
                {
                    string tgPropertiesName = config.TagProperties[i].Name.ToLower();
                    bool toCheck = (bool)config.TagProperties[i].GetTagPropertyValue();

                    bool srvField = tgPropertiesName.StartsWith("srv_");
                    if (srvField)
                        tgPropertiesName = tgPropertiesName.Substring(4);
                    // Duplicates are never added, and a false srv_ value removes only a name the
                    // first pass added.
                    if ((srvField) && (tgPropertiesName != "checkvalidity"))
                    {
                        if (toCheck)
                        {
                            //add it to list if it is not there yet
                            if (!obligedFieldNames.Contains(tgPropertiesName))
                                obligedFieldNames.Add(tgPropertiesName);
                        }
                        else
                        {
                            //remove it if already there
                            if (obligedFieldNames.Contains(tgPropertiesName))
                                obligedFieldNames.Remove(tgPropertiesName);
                        }
                    }
                }
            }
            // The list keeps tag order, with srv_-only additions appended at the end.
            return obligedFieldNames;
        }
        /// <summary>
        /// Checks, if some from the fields is filled correctly
        /// </summary>
        /// <param name="fields">list of system field names</param>
        /// <param name="parameters">name values table</param>
        /// <param name="onlyExisting">check only not empty fields aready existing in parameters</param>
        /// <returns>Error object</returns>
        /// <param name="onlyToPrefix">check only field with prefix</param>
        /// <returns>Error object</returns>
        private Error CheckObligedEmailEntries(Tag config, InShopModuleParametersTable parameters, bool onlyExisting, string[] onlyPrefixes, bool oneIsEnough, out string foundField)
        {
            // Works like CheckObligedEntries but only looks at fields ending in ".email". When
            // oneIsEnough is set, the first defined email field wins.
            Error err = null;
            string[] omiteEntries = null;
            // foundField stays null unless oneIsEnough finds a defined email field.
            foundField = null;

            List<string> fields = GetObligedFieldNames(config);

            //this method serves only for validation of Account and related objects
            foreach (String field in fields)
            {
                if (onlyExisting)
                {
                    if (parameters.ContainsKey(field) == false)
                        continue;
                }

                if (omiteEntries != null)
                {
                    if (ArrayContains(omiteEntries, field))
                        continue;
                }
                // Unlike CheckObligedEntries, a field with no dot has an empty prefix here and is
                // skipped unless onlyPrefixes contains an empty string.
                if (onlyPrefixes != null)
                {
                    string prefix = getPrefix(field);
                    if (!ArrayContains(onlyPrefixes, prefix))
                        continue;
                }
                if (!isEmailEntry(field))
                    continue;

                if (parameters.IsDefinedEx(field, string.Empty) == false)
                {
                    if (err == null)
                        err = new Error();

                    if (err.UserArray == null)
                        err.UserArray = new ArrayList();

                    err.LastException = new EMissingEntry();

                    err.UserArray.Add(field);
                }
                else
                {
                    // Returning null here discards any errors collected for earlier email fields:
                    // with "invoiceaddress.email" empty and "contactaddress.email" filled, the
                    // result is null and foundField is "contactaddress.email".
                    if (oneIsEnough)
                    {
                        foundField = field;
                        return null;
                    }
                }
            }
            return err;
        }
        /// <summary>
        /// Case-insensitive suffix test; "Subject.ContactAddress.Email" matches, a bare "email"
        /// does not because the dot is required.
        /// </summary>
        private bool isEmailEntry(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName))
                return false;

            if (fieldName.ToLower().EndsWith(".email"))
                return true;

            return false;
        }
        /// <summary>
        /// Checks a caller-supplied list of names instead of a tag, with no omit or prefix
        /// filtering, and returns null when all are defined.
        /// </summary>
        public Error CheckObligedEntries(string[] fields, InShopModuleParametersTable parameters)
        {
            Error err = null;

            foreach (String field in fields)
            {
                if (parameters.IsDefinedEx(field, string.Empty) == false)
                {
                    if (err == null)
                        err = new Error();

                    if (err.UserArray == null)
                        err.UserArray = new ArrayList();

                    err.LastException = new EMissingEntry();

                    err.UserArray.Add(field);
                }
            }
            return err;
        }
        /// <summary>
        /// Checks, whether the fields are filled
        /// </summary>
        public Error CheckValidityEntries(string[] fields, InShopModuleParametersTable parameters)
        {
            // Builds the same result shape as the string-array CheckObligedEntries: null when
            // every field is defined, otherwise EMissingEntry with the missing names in UserArray.
            Error err = null;

            foreach (String field in fields)
            {
                if (parameters.IsDefinedEx(field, string.Empty) == false)
                {
                    if (err == null)
                        err = new Error();

                    if (err.UserArray == null)
                        err.UserArray = new ArrayList();

                    err.LastException = new EMissingEntry();

                    err.UserArray.Add(field);
                }
            }
            return err;
        }

        /// <summary>
        /// Checks, if the fields are filled correctly, different rules for persons and firms.
        /// Has been added to different rules for person and firms in registering new users.
        /// </summary>
        /// <param name="config">layout TAG</param>
        /// <param name="regType">type of registration = person / firm</param>
        /// <param name="parameters">name values table</param>
        /// <param name="onlyExisting">check only not empty fields aready existing in parameters</param>
        /// <returns>Error object</returns>
        private Error CheckObligedEntries(Tag config, string regType, InShopModuleParametersTable parameters, bool onlyExisting)
        {
            // Delegates with no prefix filtering.
            return CheckObligedEntries(config, regType, parameters, onlyExisting, null, null);
        }

        /// <summary>
        /// Same filtering as the tag overload without regType, except that fields with an empty
        /// prefix are dropped when onlyPrefixes is given; it adds a registration-type rule for
        /// missing fields.
        /// </summary>
        private Error CheckObligedEntries(Tag config, string regType, InShopModuleParametersTable parameters, bool onlyExisting, string[] onlyPrefixes, string[] omitPrefixes)
        {
            Error err = null;
            string[] omiteEntries = null;
            if (parameters.ContainsKey("OmitFields"))
            {
                object val = parameters["OmitFields"];

                if (val is string[])
                    omiteEntries = (string[])val;
                else if (val is string)
                {
                    string s = (string)val;
                    if (!string.IsNullOrEmpty(s)) 
                    {
                        omiteEntries = s.Split(';');
                    }
                }
            }

            List<string> fields = GetObligedFieldNames(config);

            //this method serves only for validation of Account and related objects
            foreach (String field in fields)
            {
                if (onlyExisting)
                {
                    if (parameters.ContainsKey(field) == false)
                        continue;
                }
                if (omiteEntries != null)
                {
                    if (ArrayContains(omiteEntries, field))
                        continue;
                }
                if (onlyPrefixes != null)
                {
                    string prefix = getPrefix(field);
                    if (!ArrayContains(onlyPrefixes, prefix))
                        continue;
                }
                if (omitPrefixes != null)
                {
                    string prefix = getPrefix(field);
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        if (ArrayContains(omitPrefixes, prefix))
                            continue;
                    }
                    prefix = getPrefix2(field);
                    if ((!string.IsNullOrEmpty(prefix)) && (ArrayContains(omitPrefixes, prefix)))
                        continue;
                }
                // The firm exemption is tested only after a field is found missing, so a filled
                // firm field on a person registration is simply accepted.
                if (parameters.IsDefinedEx(field, string.Empty) == false)
                {
                    if (regType != string.Empty)
                    {
                        // The test is case-sensitive after trimming leading spaces, so "person"
                        // and " person" exempt firm fields but "Person" does not.
                        if (regType.TrimStart().StartsWith("person"))
                        {
                            if (IsFirmField(field))
                                continue;
                        }
                    }

                    if (err == null)
                        err = new Error();

                    if (err.UserArray == null)
                        err.UserArray = new ArrayList();

                    err.LastException = new EMissingEntry();

                    err.UserArray.Add(field);
                }
            }
            return err;
        }
        /// <summary>
        /// Checks, if some from the fields is filled correctly, different rules for persons and firms.
        /// </summary>
        /// <param name="config">layout TAG</param>
        /// <param name="regType">type of registration = person / firm</param>
        /// <param name="parameters">name values table</param>
        /// <param name="onlyExisting">check only not empty fields aready existing in parameters</param>
        /// <returns>Error object</returns>
        private Error CheckObligedEmailEntries(Tag config, string regType, InShopModuleParametersTable parameters, bool onlyExisting, string[] onlyPrefixes, bool oneIsEnough, out string foundField)
        {
            // Combines the email-only selection of CheckObligedEmailEntries with the person/firm
            // exemption of the regType overload.
            Error err = null;
            string[] omiteEntries = null;
            foundField = null;

            List<string> fields = GetObligedFieldNames(config);

            //this method serves only for validation of Account and related objects
            foreach (String field in fields)
            {
                if (onlyExisting)
                {
                    if (parameters.ContainsKey(field) == false)
                        continue;
                }
                if (omiteEntries != null)
                {
                    if (ArrayContains(omiteEntries, field))
                        continue;
                }

                if (onlyPrefixes != null)
                {
                    string prefix = getPrefix(field);
                    // Here a field with no dot is kept even when onlyPrefixes is given, matching
                    // the non-email CheckObligedEntries.
                    if ((!string.IsNullOrEmpty(prefix)) && (!ArrayContains(onlyPrefixes, prefix)))
                        continue;
                }

                if (!isEmailEntry(field))
                    continue;
                if (parameters.IsDefinedEx(field, string.Empty) == false)
                {
                    if (regType != string.Empty)
                    {
                        if (regType.TrimStart().StartsWith("person"))
                        {
                            if (IsFirmField(field))
                                continue;
                        }
                    }

                    if (err == null)
                        err = new Error();

                    if (err.UserArray == null)
                        err.UserArray = new ArrayList();

                    err.LastException = new EMissingEntry();

                    err.UserArray.Add(field);
                }
                else
                {
                    // As in the other email check, the first defined email field ends the scan
                    // with a null error and overrides earlier missing entries.
                    if (oneIsEnough)
                    {
                        foundField = field;
                        return null;
                    }
                }
            }
            return err;
        }
        /// <summary>
        /// Returns the text before the first dot when the name has at least one dot:
        /// "subject.firm.name" gives "subject", and "email" gives an empty string.
        /// </summary>
        private string getPrefix(string fieldName)
        {
            string[] parts = fieldName.Split('.');

            if (parts.Length > 1)
                return parts[0];
            else
                return string.Empty;
        }
        /// <summary>
        /// Returns the first two segments when the name has at least two dots:
        /// "subject.invoiceaddress.street" gives "subject.invoiceaddress", and "subject.email"
        /// gives an empty string.
        /// </summary>
        private string getPrefix2(string fieldName)
        {
            string[] parts = fieldName.Split('.');

            if (parts.Length > 2)
                return parts[0] + "." + parts[1];
            else
                return string.Empty;
        }

        /// <summary>
        /// Validates one Address against the tag named by config in three stages: required fields
        /// under the addressType prefix, an optional validity check, and a postcode pattern from
        /// the Shop.InputValidation settings. If the tag cannot be loaded, nothing is checked and
        /// null is returned.
        /// </summary>
        public Error CheckAddressValidity(string config, string regType, string addressType, Address address)
        {
            Error err = null;
            Tag mTag = null;

            // A missing tag is signalled by EdbItmNotExists and is treated as "no rules".
            try
            {
                mTag = (Tag)GetConfig(config);
            }
            catch (EdbItmNotExists)
            {
                //the tag does not have to exist
            }
            if (mTag != null)
            {
                List<string> fields = GetObligedFieldNames(mTag);

                //this method serves only for validation of Account and related objects
                foreach (string field in fields)
                {
                    // Only tag fields under this address type are checked; addressType
                    // "DeliveryAddress" matches "deliveryaddress.street", and the name is
                    // case-insensitive.
                    if (field.ToLower().StartsWith(addressType.ToLower() + "."))
                    {
                        // Cuts off the address type and its dot, so "deliveryaddress.street"
                        // becomes "street", which is the name Address.GetValue is asked for.
                        string fld = field.Substring(addressType.Length + 1);
                        bool toCheck = true;

                        if (toCheck)
                        {
                            // ignore firm properties for person account
                            if (IsFirmField(fld) && regType.TrimStart().ToLower().StartsWith("person"))
                                continue;

                            object val = null;
                            if (address != null)
                                val = address.GetValue(fld);
                            // A value is missing when it is null or an empty string; a non-string
                            // value such as a number always counts as present. A null address
                            // makes every selected field missing.
                            if (val == null || (val is string) && ((string)val == string.Empty))
                            {
                                if (err == null)
                                    err = new Error();

                                if (err.UserArray == null)
                                    err.UserArray = new ArrayList();

                                err.LastException = new EMissingEntry();

                                // The full prefixed name is reported, not the short one, so
                                // callers see "deliveryaddress.street".
                                err.UserArray.Add(field);
                            }
                        }
                    }
                }

                // The validity check runs only when no required field was missing, so its result
                // replaces a null error rather than an existing one.
                if (err == null)
                {
                    // only here we perform semantic validation of vat and ZIP... everything below should perform only syntactic validation.
                    // in the future it may be useful to check also the names and companyIds of the firms/addresses

                    bool checkValidity = false;

                    // The tag's checkvalidity property takes precedence; the session value is read
                    // only when that property is absent or false.
                    TagProperties tgProperty = mTag.GetTagProperty("checkvalidity", true);
                    if (tgProperty != null && (bool)tgProperty.GetTagPropertyValue())
                    {
                        checkValidity = true;
                    }
                    else
                    {
                        // validatezip is session variable set true/false after successful validation
                        object chckVal = LoadDataFromSession("validatezip");
                        // A session value that cannot be read as a boolean counts as false.
                        if (chckVal != null)
                            checkValidity = StaticFunctions.ConvertToBool(chckVal, false);
                    }

                    if (checkValidity && address != null)
                    {
                        // Only email and phone are passed, keyed as "<addressType>.email" and
                        // "<addressType>.phone", with addressType as the single field group to
                        // check.
                        InShopModuleParametersTable parameters = new InShopModuleParametersTable();
                        parameters.Add(string.Format("{0}.email", addressType), address.Email);
                        parameters.Add(string.Format("{0}.phone", addressType), address.Phone);

                        string[] fieldsToCheck = {addressType};
                        err = CheckValidity(parameters, true, fieldsToCheck);        // checkAttributes:true to avoid false positive field.company problems. It will not be checked if there is no attribute then
                    }
                }
                // The postcode check runs even when earlier stages found errors, so both kinds of
                // problem can end up in one Error.
                var conf = configManager.ReadValues("Shop.InputValidation");
                if (conf != null && address != null)
                {
                    // The pattern is looked up per country, for example under "ZipCode_Country_"
                    // followed by the address's CountryTextCode; countries without an entry have
                    // no postcode check.
                    if (conf.ContainsKey("ZipCode_Country_" + address.CountryTextCode))
                    {
                        string pattern = conf["ZipCode_Country_" + address.CountryTextCode].ToString();
                        // Regex.IsMatch succeeds on a match anywhere in the string, so a pattern
                        // must be anchored with ^ and $ to constrain the whole postcode. A null
                        // ZipCode is matched as an empty string.
                        if (!Regex.IsMatch(address.ZipCode ?? string.Empty, pattern))
                        {
                            if (err == null)
                                err = new Error();
                            if (err.UserArray == null)
                                err.UserArray = new ArrayList();

                            // Overwrites any EMissingEntry set earlier, so LastException then
                            // reflects the postcode error while UserArray still lists the missing
                            // fields before "ZipCode".
                            err.LastException = new ENotValidZipForCountry();
                            err.UserArray.Add("ZipCode");
                        }
                    }
                }
            }
            return err;
        }

        /// <summary>
        /// Same selection and emptiness rules as the first stage of CheckAddressValidity,
        /// restricted to email fields, with no validity or postcode stage.
        /// </summary>
        public Error CheckAddressEmailValidity(string config, string regType, string addressType, Address address)
        {
            Error err = null;
            Tag mTag = null;

            try
            {
                mTag = (Tag)GetConfig(config);
            }
            catch (EdbItmNotExists)
            {
                //the tag does not have to exist
            }
            if (mTag != null)
            {
                List<string> fields = GetObligedFieldNames(mTag);

                //this method serves only for validation of Account and related objects
                foreach (string field in fields)
                {
                    if (field.ToLower().StartsWith(addressType.ToLower() + "."))
                    {
                        string fld = field.Substring(addressType.Length + 1);
                        // The suffix test runs on the stripped name, so "contactaddress.email" is
                        // tested as "email" and fails the ".email" test; only deeper names that
                        // still end in ".email" pass.
                        if (!isEmailEntry(fld))
                            continue;

                        bool toCheck = true;

                        if (toCheck)
                        {
                            // ignore firm properties for person account
                            if (IsFirmField(fld) && regType.TrimStart().ToLower().StartsWith("person"))
                                continue;

                            object val = null;
                            if (address != null)
                                val = address.GetValue(fld);
                            if (val == null || (val is string) && ((string)val == string.Empty))
                            {
                                if (err == null)
                                    err = new Error();

                                if (err.UserArray == null)
                                    err.UserArray = new ArrayList();

                                err.LastException = new EMissingEntry();

                                err.UserArray.Add(field);
                            }
                        }
                    }
                }
            }
            return err;
        }

        private bool IsFirmField_DEPRECATED(TagProperties tgProperties)
        {
            bool isFirm = false;
            isFirm = IsFirmField(tgProperties.Name);
            return isFirm;
        }

        /// <summary>
        /// Decides, case-insensitively, whether a field belongs to firm data that a person account
        /// may leave empty. Any name starting with "subject.firm" matches, and so do the company
        /// ID, firm name and tax ID of both address types, given by prefix or as bare names.
        /// </summary>
        private bool IsFirmField(string fieldName)
        {
            bool isFirm = false;
            // ignoring firm fields for person account 
            isFirm = fieldName.ToLower().StartsWith("subject.firm");
            if (!isFirm)
            {
                isFirm = fieldName.ToLower().StartsWith("deliveryaddress.companyid");
                if (!isFirm)
                    isFirm = fieldName.ToLower().StartsWith("deliveryaddress.firmname");
                if (!isFirm)
                    isFirm = fieldName.ToLower().StartsWith("deliveryaddress.taxid");
                if (!isFirm)
                    isFirm = fieldName.ToLower().StartsWith("invoiceaddress.taxid");
                if (!isFirm)
                    isFirm = fieldName.ToLower().StartsWith("invoiceaddress.companyid");
                if (!isFirm)
                    isFirm = fieldName.ToLower().StartsWith("invoiceaddress.firmname");
                // Bare names must match exactly, so "taxid" matches but "taxid2" does not, while
                // the prefixed forms above also match longer names.
                if (!isFirm)
                    isFirm = fieldName.ToLower() == "companyid" || fieldName.ToLower() == "firmname" || fieldName.ToLower() == "taxid";
            }
            return isFirm;
        }

        /// <summary>
        /// Reads the ObligedRegistrationEntries tag and returns names with their original casing.
        /// Unlike GetObligedFieldNames, it applies no srv_ overrides and drops any name containing
        /// "firm.". Each property value must be a boolean.
        /// </summary>
        public IEnumerable<string> GetRequiredRegistrationFields()
        {
            List<string> result = new List<string>();
            var config = GetConfig("ObligedRegistrationEntries") as Tag;

            for (int i = 0; i < config.TagProperties.Count; i++)
            {
                if ((bool)config.TagProperties[i].GetTagPropertyValue())
                {
                    if (!config.TagProperties[i].Name.ToLower().Contains("firm."))
                        result.Add(config.TagProperties[i].Name);
                }
            }
            return result;
        }

        /// <summary>
        /// An anonymous user or an account without a Subject is never finished; otherwise
        /// registration is finished when not a single required field is missing.
        /// </summary>
        public bool IsRegistrationFinished()
        {
            if (IsAnonymousUser)
                return false;

            Account a = this.BusinessCore.UserSession.UserAccount;
            if (a.Subject == null)
            {
                return false;
            }
            else
            {
                // stopAtFirst makes the scan return after the first gap, since only the count
                // matters here.
                var missing = this.getMissingRegistrationFields(true);
                return missing.Count == 0;
            }
        }

        /// <summary>
        /// Returns every missing field, without stopping early, for callers that need the full
        /// list.
        /// </summary>
        public List<string> GetMissingRegistrationFields()
        {
            return this.getMissingRegistrationFields(false);
        }

        // used to check whether registration using autoreg is sufficient (does not contain any missing fields), and in explicit register method
        private List<string> getMissingRegistrationFields(bool stopAtFirst)
        {
            // Reads the current session's account, so this must run with a user session in place.
            Account a = this.BusinessCore.UserSession.UserAccount;
            EnumAccountType accType = a.GetAccountType();

            IEnumerable<string> fields = this.GetRequiredRegistrationFields();
            string[] allowedEmptyRegParameters = getUncheckedFieldsForFinishedRegistration();
            List<string> emptyFields = new List<string>();

            foreach (string f in fields)
            {
                // The checkvalidity switch is a setting, not a field, and is never reported.
                if (f.ToLower() == "checkvalidity")
                    continue;
                // Person accounts skip firm fields before any value is read.
                if (((accType == EnumAccountType.Person) && (IsFirmField(f))))
                    continue;

                string field = f;
                // Strips the eight characters of "account." so "Account.Email" is read from the
                // account as "Email".
                if (field.ToLower().StartsWith("account."))
                    field = field.Substring(8);
                // do not include password field
                if (field.ToLower() == "password")
                    continue;

                // Names like "Subject.InvoiceAddress.Street" are passed through whole, so GetValue
                // resolves the dotted path from the account.
                object value = a.GetValue(field);

                if (value == null || (value is string && ((string)value == "")))
                {
                    // An empty invoice address field is accepted when there is no invoice address
                    // at all and the same field of the contact address is filled.
                    if (f.ToLower().StartsWith("subject.invoiceaddress"))
                    {
                        // if we don't have invoice address, but we do have contact address, we'll use that
                        if ((a.Subject.InvoiceAddress == null) && (a.Subject.ContactAddress != null))
                        {
                            // The lookup uses the lowercased original name with ".invoiceaddress"
                            // replaced, for example "subject.contactaddress.street".
                            value = a.GetValue(f.ToLower().Replace(".invoiceaddress", ".contactaddress"));
                            if (value != null && value.ToString() != string.Empty)
                            {
                                continue;
                            }
                        }
                    }
                    // Names listed in the PartialRegistration.UncheckedFields app setting may stay
                    // empty; they are compared in lowercase, after any "account." prefix has been
                    // removed.
                    if (allowedEmptyRegParameters == null || Array.IndexOf(allowedEmptyRegParameters, field.ToLower()) == -1)
                    {
                        // The returned names keep the configured casing without the "account."
                        // prefix.
                        emptyFields.Add(field);
                        if (stopAtFirst)
                            break;
                    }
                }
            }

            return emptyFields;
        }

        /// <summary>
        /// Returns null when the setting is absent or empty, otherwise its lowercased
        /// semicolon-separated entries.
        /// </summary>
        private string[] getUncheckedFieldsForFinishedRegistration()
        {
            string s = System.Web.Configuration.WebConfigurationManager.AppSettings["PartialRegistration.UncheckedFields"];
            if (string.IsNullOrEmpty(s))
                return null;
            return s.ToLower().Split(';');
        }

        /// <summary>
        /// Rates every non-empty string value in the parameters and logs each value that is not OK.
        /// HighlySuspect returns at once; otherwise the last non-OK rating seen wins, and because
        /// Hashtable order is not defined, the result can depend on the order the keys come out in.
        /// </summary>
        public InputQuality CheckInputQuality(InShopModuleParametersTable parameters)
        {
            InputQuality result = InputQuality.OK;
            foreach (var key in (parameters as Hashtable).Keys)
            {
                // Non-string values become null through the as cast and are not rated.
                string value = (parameters as Hashtable)[key] as string;
                if (!string.IsNullOrEmpty(value))
                {
                    InputQuality q = InputQualityEvaluator.CheckInputQuality(value);
                    if (q != InputQuality.OK)
                    {
                        // The offending value is logged next to the key, so the log shows which
                        // field carried it.
                        this.BusinessCore.LogToDB(string.Format("BAD_INPUT {0} detected, field: {1}", q, key.ToString()), value);
                        // suspect entries must not be overwritten by unsuspect entries later, bad input is the ultimate villain
                        if (q == InputQuality.HighlySuspect)
                            return q;
                        result = q;
                    }
                }
            }

            return result;
        }
        #endregion
        #region Statistic Availability
        /// <summary>
        /// The counters below are static, so one set is shared by every ShopManager in the
        /// application domain. The 1-hour and 10-minute unfinished-page counters use spans of 1
        /// hour 2 minutes and 11 minutes, and a third constructor argument, unlike the plain
        /// counters.
        /// </summary>
        private static TimeSpanCounter _UnfinishedPages24HoursCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0, 0), 48, 2);
        private static TimeSpanCounter _UnfinishedPages1HourCounter = new TimeSpanCounter(new TimeSpan(1, 2, 0), 62, 2);
        private static TimeSpanCounter _UnfinishedPages10MinsCounter = new TimeSpanCounter(new TimeSpan(0, 11, 0), 30, 4);

        private static TimeSpanCounter _UserPages1HourCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0), 12);

        private static TimeSpanCounter _ErrorPages24HoursCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0, 0), 24);
        private static TimeSpanCounter _ErrorPages1HourCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0), 12);
        private static TimeSpanCounter _ErrorPages10MinsCounter = new TimeSpanCounter(new TimeSpan(0, 10, 0), 10);

        private static TimeSpanCounter _Pages10MinsCounter = new TimeSpanCounter(new TimeSpan(0, 10, 0), 10);
        private static TimeSpanCounter _Pages1HourCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0), 12);
        private static TimeSpanCounter _Pages24HoursCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0, 0), 24);

        private static TimeSpanCounter _Long10sPages10MinsCounter = new TimeSpanCounter(new TimeSpan(0, 10, 0), 10);
        private static TimeSpanCounter _Long10sPages1HourCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0), 12);
        private static TimeSpanCounter _Long10sPages24HoursCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0, 0), 24);

        private static TimeSpanCounter _Long30sPages10MinsCounter = new TimeSpanCounter(new TimeSpan(0, 10, 0), 10);
        private static TimeSpanCounter _Long30sPages1HourCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0), 12);
        private static TimeSpanCounter _Long30sPages24HoursCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0, 0), 24);

        private static TimeSpanCounter _StartingWaitPages24HoursCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0, 0), 24);
        private static TimeSpanCounter _StartingWaitPages1HourCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0), 12);
        private static TimeSpanCounter _StartingWaitPages10MinsCounter = new TimeSpanCounter(new TimeSpan(0, 10, 0), 10);

        private static TimeSpanCounter _Restart24HoursCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0, 0), 24);
        private static TimeSpanCounter _Restart1HourCounter = new TimeSpanCounter(new TimeSpan(1, 0, 0), 12);

        /// <summary>
        /// Together with the locker below, this guards the shared counters when they are saved.
        /// </summary>
        private static Quaretix.InShop.Misc.Cache.LockDateTime _lastAvailabilityCountersSave = new Quaretix.InShop.Misc.Cache.LockDateTime(0);
        private static object _availCountersLocker = new object();
        /// <summary>
        /// Static initializers within one part of a partial class run in source order, so the
        /// counters declared above in this file already exist when this load runs during type
        /// initialization.
        /// </summary>
        private static bool _availCountersLoaded = FirstLoadAvailabilityCounters();
        #endregion
        #region Async Action Registrations
        /// <summary>
        /// Shared across instances; the dictionary maps each registered action to a long value, and
        /// the queue holds finished registrations.
        /// </summary>
        private static long _asyncRegIndex = 0;
        private static ConcurrentDictionary<AsyncActionRegistration, long> _registeredAsyncActions = new ConcurrentDictionary<AsyncActionRegistration, long>();
        private static ConcurrentQueue<AsyncActionRegistration> _lastFinishedActions = new ConcurrentQueue<AsyncActionRegistration>();
        #endregion
        #region Locks and Locker classes
        /// <summary>
        /// One named RunLocker per background job type, shared by all instances so each job is
        /// guarded in one place for the whole process.
        /// </summary>
        private static RunLocker _initCombinedPropertiesLock = new RunLocker("initCombinedPropertiesLock");
        private static RunLocker _precalcCombinedPropertiesLock = new RunLocker("precalcCombinedPropertiesLock");
        private static RunLocker _productSaveRulesLock = new RunLocker("productSaveRulesLock");
        private static RunLocker _generateXmlLock = new RunLocker("generateXmlLock");
        private static RunLocker _pricePrecalculationLock = new RunLocker("pricePrecalculationLock");
        private static RunLocker _reloadPickupPointsLock = new RunLocker("reloadPickupPointsLock");
        private static RunLocker _clearCacheLock = new RunLocker("clearCacheLock");
        private static RunLocker _loadCurrencyRatesLock = new RunLocker("loadCurrencyRatesLock");
        private static RunLocker _autogroupingLock = new RunLocker("autogroupingLock");
        private static RunLocker _remindCartsLock = new RunLocker("remindCartsLock");
        private static RunLocker _processAsyncActionLock = new RunLocker("processAsyncActionLock");
        private static RunLocker _deleteRemovedFilesLock = new RunLocker("deleteRemovedFilesLock");
        private static RunLocker _downloadProductFilesLock = new RunLocker("downloadProductFilesLock");

        /// <summary>
        /// The case-insensitive comparer makes event or action names that differ only in case share
        /// one locker.
        /// </summary>
        private static ConcurrentDictionary<string, RunLocker> _eventsLocks = new ConcurrentDictionary<string, RunLocker>(StringComparer.CurrentCultureIgnoreCase);
        private static ConcurrentDictionary<string, RunLocker> _asyncActionsLocks = new ConcurrentDictionary<string, RunLocker>(StringComparer.CurrentCultureIgnoreCase);

        private partial class RunLocker : LockLong
        {
            /// <summary>
            /// Nullable, so a locker can exist with no timeout set.
            /// </summary>
            private TimeSpan? _timeout;
            private string _name;
        }
        #endregion
        #region System Errors
        /// <summary>
        /// One registration per known system error, shared process-wide; ConcurrentDictionary
        /// allows updates from parallel requests.
        /// </summary>
        private static ConcurrentDictionary<KnownSystemError, SystemErrorRegistration> _sysErrors = new ConcurrentDictionary<KnownSystemError, SystemErrorRegistration>();
        #endregion
        #region Login Sharing
        private static LoginSharingTable _loginSharingTable = new LoginSharingTable();
        #endregion
        #region Private (inner) methods
        #region (Static) StopServer Methods

        /// <summary>
        /// Carries one queued asynchronous action: its type, an initial delay, the parameters, the
        /// caller and the logger, all stored as given.
        /// </summary>
        internal class WorkLoad
        {
            public int ID = 0;
            public AsyncActionTypeEnum ActionType;
            public int InitialDelay;
            public InShopModuleParametersTable Parameters;
            public string Caller;
            public ILogger Logger;

            public WorkLoad(int id, AsyncActionTypeEnum actionType, int initialDelaySeconds, InShopModuleParametersTable parameters, string caller, ILogger logger)
            {
                ID = id;
                ActionType = actionType;
                InitialDelay = initialDelaySeconds;
                Parameters = parameters;
                Caller = caller;
                Logger = logger;
            }
        }

        #region Application Shutdown Handler
        //shutdown handler setup
        internal class ShutdownHelper : System.Web.Hosting.IRegisteredObject
        {
            /// <summary>
            /// May be null; Stop then cancels the export without logging.
            /// </summary>
            private ILogger _logger;
            public ShutdownHelper(ILogger logger)
            {
                _logger = logger;
            }
            /// <summary>
            /// Registering with HostingEnvironment makes ASP.NET call Stop when the application
            /// shuts down.
            /// </summary>
            public void Start()
            {
                System.Web.Hosting.HostingEnvironment.RegisterObject(this);
            }
            /// <summary>
            /// On the first, non-immediate call only the XML export is cancelled and the object
            /// stays registered, so the host calls Stop again with immediate true. On that call it
            /// polls every 20 milliseconds, for at most about 100 milliseconds, for the export to
            /// report it was cancelled, then unregisters.
            /// </summary>
            void System.Web.Hosting.IRegisteredObject.Stop(bool immediate)
            {
                //cancel the long-running tasks
                BusinessCore.CancelXmlExport();
                if (_logger != null)
                    _logger.Write("Stopping XMLFeed export by system call");

                if (immediate)
                {
                    //we want imediate shutdown, let's wait some 100 miliseconds
                    DateTime start = DateTime.Now;
                    TimeSpan waited = new TimeSpan(0);
                    while (!BusinessCore.IsXmlExportCancelled() && waited.TotalMilliseconds < 100)
                    {
                        System.Threading.Thread.Sleep(20);
                        waited = DateTime.Now - start;
                    }
                    // Unregistering tells the host this object is done so shutdown can continue.
                    System.Web.Hosting.HostingEnvironment.UnregisterObject(this);
                }
                else
                {
                    //we will wait some external period.
                }
            }
            /// <summary>
            /// Unregisters as well, for code that ends the helper before shutdown.
            /// </summary>
            public void Dispose()
            {
                System.Web.Hosting.HostingEnvironment.UnregisterObject(this);
            }
        }

        #endregion
        #endregion
        #region Login Sharing
        /// <summary>
        /// Static lock object, one per process, for the login-sharing domain data.
        /// </summary>
        private static object _usedDomainsLock = new object();
        #endregion

        #region Helper functions
        #region Is Admin IP address
        /// <summary>
        /// Entries are either a single address or a "first-last" range separated by a hyphen.
        /// </summary>
        private static string[] AdminAllowedIPRanges = new string[] { 
            "203.0.113.101"
            , "127.0.0.1"     // localhost
            , "203.0.113.0-203.0.113.255"
        };
        #endregion 
        #region Log File
        /// <summary>
        /// One lock object for the whole process, so writers from different requests serialize on
        /// the same file.
        /// </summary>
        private static object LogFileLock = new object();
        #endregion
        #region Limit logging
        private static LogLimiter _LogLimiter = new LogLimiter(10, 60);
        #endregion
        #endregion
        #region Inner Modules
        /// <summary>
        /// Built once during type initialization by fillInnerModules and shared by all instances.
        /// </summary>
        private static Dictionary<string, int> _InnerModules = fillInnerModules();
        #endregion
        #region Time of building
        /// <summary>
        /// Set when the type's static fields are initialized, which happens on first use of the
        /// class in the application domain.
        /// </summary>
        private static DateTime _appStartTime = DateTime.Now;
        #endregion
        #region Static Time Log
        /// <summary>
        /// Starts empty; it is null until code elsewhere assigns it.
        /// </summary>
        private static TimeLogTree _staticTimeLog = null;
        #endregion
        #region DB connection management
        private static object _reservationLoadLock = new object();
        private static LockDateTime _lastDBConnectionReport = new LockDateTime(0);

        /// <summary>
        /// Holds database connection status in one object shared by all instances, next to the time
        /// of the last connection report.
        /// </summary>
        private static DBConnectionStatus _dbConnectionStatus = new DBConnectionStatus();
        #endregion
        #region Cache Clearing auto - removed, obsolete
        private static bool _cacheClearCheckingActivated = false;
        #endregion
        #region Product Text Constraints
        /// <summary>
        /// Lowercase names of the product text fields, compared against lowercase keys.
        /// </summary>
        private static string[] ProductTextConstraints = new string[] {
            "productcataloguenumber",
            "productname",
            "productdescription",
            "enhanceddescription",
            "productenhanceddescription",
            "productkeywords",
            "usertext1",
            "usertext2",
            "usertext3",
            "usertext4",
            "usertext5",
            "usertext6",
            "usertext7",
            "usertext8",
            "usertext9",
            "usertext10" };
        #endregion
        #region Parse types of various webconfig lists
        /// <summary>
        /// The nullable value type lets an entry store null as well as a ParseType.
        /// </summary>
        private static ConcurrentDictionary<string, ParseType?> _parseTypeForTagProperties = new ConcurrentDictionary<string, ParseType?>();
        #endregion
        #region Product temporary reservations
        /// <summary>
        /// One table of temporary product reservations for the whole application domain, shared by
        /// every request.
        /// </summary>
        private static ProductsTempReservationsTable _ProductsTempReservationsTable = new ProductsTempReservationsTable();
        #endregion

        #endregion // private methods
    }
}
