/*
 * Builds dynamic SQL filter trees and orderings for product collections out of select-condition
 * trees, and keeps per-visitor navigation state in the front-end session: levels, department,
 * categorization, profile, skin, template set, product, language and currency. Most state
 * properties share one pattern: a nullable private field caches the value, the first read loads it
 * from the session under a fixed key with a default, and the setter writes both the session and
 * the field. When no front-end session exists, saves do nothing and loads return their defaults,
 * so values then live only in the cached fields. SetActualLevelID keeps the actual level, its
 * categorization and department IDs and the cached level object in step. Each filter builder
 * handles one tree node and returns the bind operator that the node's children belong under.
 */
namespace Quaretix.InShop.ShopManager
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Quaretix.InShop.BusinessLayer;
    using Quaretix.InShop.BusinessLayer.BusinessConfig;
    using Quaretix.InShop.BusinessLayer.DynSql;
    using Quaretix.InShop.LayoutModule;
    using Quaretix.InShop.Modules;

    public partial class ShopManager : IDisposable, IBaseShopManager
    {
        /// <summary>
        /// Handles one node of a condition tree. A SelectCondition leaf becomes a WhereFilterValue
        /// under parentBind, and parentBind is returned unchanged. Any other node is read as a
        /// SelectConditionNode and becomes a new bind operator, placed under filterRoot when
        /// parentBind is null and under parentBind otherwise. That new operator is returned so the
        /// node's children nest beneath it. A leaf that reaches this method with a null parentBind
        /// fails at AddFilterValue.
        /// </summary>
        private Quaretix.InShop.BusinessLayer.DynSql.FilterBindOperator SetViewFilterValue(
            Quaretix.InShop.BusinessLayer.BasicCollection collection,
            Quaretix.InShop.BusinessLayer.DynSql.FilterRoot filterRoot,
            Quaretix.InShop.BusinessLayer.DynSql.FilterBindOperator parentBind,
            Quaretix.InShop.Modules.InshopTreeNode parentNode,
            Quaretix.InShop.BusinessLayer.Property exceptProperty,
            string[] onlyConstraints,
            string[] omitConstraints)
        {
            // A node with no Data adds nothing and passes parentBind through, so its children
            // attach at the same depth.
            if (parentNode.Data != null)
            {
                if (parentNode.Data is Quaretix.InShop.BusinessLayer.SelectCondition)
                {
                    Quaretix.InShop.BusinessLayer.BusinessConfig.ConstraintDef constraint;
                    Quaretix.InShop.BusinessLayer.DynSql.WhereFilterValue filterValue;
                    Quaretix.InShop.BusinessLayer.SelectCondition selectCondition = (Quaretix.InShop.BusinessLayer.SelectCondition)parentNode.Data;
                    bool filterValueAvail = true;
                    // Drops the "PropertyID" condition whose value equals the excepted property's
                    // ID, so a filter can be built over every other condition. For example,
                    // exceptProperty with IDProperty 15 skips a PropertyID condition whose
                    // PossibleValues is "15".
                    if (exceptProperty != null)
                    {
                        if (selectCondition.Constraint == "PropertyID" && selectCondition.PossibleValues == exceptProperty.IDProperty.ToString())
                            filterValueAvail = false;
                    }
                    // The whitelist is matched against the lowercased constraint name, so its
                    // entries must be lowercase. With onlyConstraints {"price"}, a constraint
                    // "Price" is kept; an entry written "Price" would never match.
                    if (filterValueAvail && onlyConstraints != null)
                    {
                        filterValueAvail = Array.IndexOf(onlyConstraints, selectCondition.Constraint.ToLower()) > -1;
                    }

                    // The blacklist runs only if the condition survived the earlier checks, so a
                    // condition is kept only when it passes all three tests.
                    if (filterValueAvail && omitConstraints != null)
                    {
                        filterValueAvail = Array.IndexOf(omitConstraints, selectCondition.Constraint.ToLower()) == -1;
                    }

                    if (filterValueAvail)
                    {
                        // The lookup goes by exact constraint name. The ProductParam branches
                        // below run only when this returns null.
                        constraint = (Quaretix.InShop.BusinessLayer.BusinessConfig.ConstraintDef)this.businessCore.Config.GetConstraint(selectCondition.Constraint);
                        // When delivery-time settings are configured, the configured constraint is
                        // wrapped in a ConstraintDefEx whose FieldSQL comes from those settings,
                        // so the WHERE clause uses that SQL in place of the configured field.
                        if (selectCondition.Constraint == "DeliveryTime")
                        {
                            if (this.businessCore.DeliveryTimeSettings.IsSetting)
                            {
                                constraint = new ConstraintDefEx(constraint, this.businessCore.Config);

                                ConstraintDefEx tmpConstraint = (ConstraintDefEx)constraint;
                                if (tmpConstraint != null)
                                {
                                    tmpConstraint.FieldSQL = this.businessCore.DeliveryTimeSettings.getFieldSQL();
                                }

                            }
                        }

                        // The prefix tests compare uppercased text, so they ignore case.
                        // "ProductParamAsCode-7" does not fall into this branch: its 13th
                        // character is 'A', not '-'.
                        if (constraint == null && selectCondition.Constraint.ToUpper().StartsWith("PRODUCTPARAM-"))
                        {
                            const string strGeneralConstraint = "ProductParam"; //ve WHERE klauzuli se nehada ProductParam-102, ale pouze ProductParam
                            // "ProductParam-" is 13 characters long, so "ProductParam-102" yields
                            // uid "102".
                            string uid = selectCondition.Constraint.Substring(13); //za nazev constraintu je pridano '-' a dale uid

                            constraint = this.businessCore.Config.GetConstraint(strGeneralConstraint);
                            filterValue = parentBind.AddFilterValue(constraint);
                            filterValue.ParamUID = uid; //priradi velicinu konstraintu ke konkretnimu filtru
                        }
                        //constraint do where klauzule pro filtrovani dle parametru type kompatibilni v ProductParam
                        else if (constraint == null && selectCondition.Constraint.ToUpper().StartsWith("PRODUCTPARAMASCODE-"))
                        {
                            //je/li konstraint dle pozadavku, pak je ve vstupu nazev konstraintu pozmenen: konstraint mode 'parametr jako kod': [ProductParamAsCode]+'-'+[uid]
                            const string strGeneralConstraint = "ProductParamAsCode";
                            // "ProductParamAsCode-" is 19 characters long, so
                            // "ProductParamAsCode-55" yields uid "55".
                            string uid = selectCondition.Constraint.Substring(19); //za jmeno konstraintu je pridano '-' a dale uid

                            constraint = this.businessCore.Config.GetConstraint(strGeneralConstraint);
                            filterValue = parentBind.AddFilterValue(constraint);
                            filterValue.ParamUID = uid; //priradi velicinu konstraintu ke konkretnimu filtru
                        }
                        else
                        {
                            // A name that is neither configured nor carries a ProductParam prefix
                            // stops the whole filter build with EConstraintMissing.
                            if (constraint == null)
                                throw new Quaretix.InShop.BusinessLayer.BusinessConfig.EConstraintMissing(string.Format("Constraint {0} not found", selectCondition.Constraint));
                            filterValue = parentBind.AddFilterValue(constraint);
                        }

                        // SearchOperator is converted by its numeric value, so its numbering must
                        // match EnumCompareOperator.
                        filterValue.CompareOperator = (Quaretix.InShop.BusinessLayer.DynSql.EnumCompareOperator)Enum.ToObject(typeof(Quaretix.InShop.BusinessLayer.DynSql.EnumCompareOperator), selectCondition.SearchOperator);

                        // With no PossibleValues, the filter value keeps whatever Value
                        // AddFilterValue gave it.
                        if (selectCondition.PossibleValues != null)
                        {
                            filterValue.Value = selectCondition.PossibleValues;
                            // The value is passed as a query parameter only when the constraint is
                            // a text constraint and the condition asks for it. Otherwise
                            // ValueAsParameter is left as AddFilterValue set it.
                            if ((constraint.IsTextConstraint()) && (selectCondition.ValueAsParameter))
                                filterValue.ValueAsParameter = selectCondition.ValueAsParameter;
                        }

                        // Each filter value records the language term of the active language,
                        // taken from GetLanguageTerm.
                        filterValue.CurrentLanguageTerm = GetLanguageTerm();
                    }
                }
                else
                {
                    Quaretix.InShop.BusinessLayer.SelectConditionNode selectCondition = (Quaretix.InShop.BusinessLayer.SelectConditionNode)parentNode.Data;
                    // The node's Operator is converted by its numeric value into EnumBindOperator.
                    Quaretix.InShop.BusinessLayer.DynSql.EnumBindOperator filterBindOperator = (Quaretix.InShop.BusinessLayer.DynSql.EnumBindOperator)Enum.ToObject(typeof(Quaretix.InShop.BusinessLayer.DynSql.EnumBindOperator), selectCondition.Operator);


                    if (parentBind == null)
                        parentBind = filterRoot.AddFilterOperator(filterBindOperator);
                    else
                        parentBind = parentBind.AddFilterOperator(filterBindOperator);
                }
            }
            return parentBind;
        }

        /// <summary>
        /// Same node handling and condition selection as the BasicCollection overload, for subquery
        /// collections. It has no ProductParam prefix handling and never sets ValueAsParameter.
        /// </summary>
        private Quaretix.InShop.BusinessLayer.DynSql.FilterBindOperator SetViewFilterValue(
            Quaretix.InShop.BusinessLayer.SubQueryCollection collection,
            Quaretix.InShop.BusinessLayer.DynSql.FilterRoot filterRoot,
            Quaretix.InShop.BusinessLayer.DynSql.FilterBindOperator parentBind,
            Quaretix.InShop.Modules.InshopTreeNode parentNode,
            Quaretix.InShop.BusinessLayer.Property exceptProperty,
            string[] onlyConstraints,
            string[] omitConstraints)
        {
            if (parentNode.Data != null)
            {
                if (parentNode.Data is Quaretix.InShop.BusinessLayer.SelectCondition)
                {
                    Quaretix.InShop.BusinessLayer.BusinessConfig.ConstraintDef constraint;
                    WhereFilterValue filterValue;
                    Quaretix.InShop.BusinessLayer.SelectCondition selectCondition = (Quaretix.InShop.BusinessLayer.SelectCondition)(parentNode.Data);
                    bool filterValueAvail = true;
                    // Condition selection matches the BasicCollection overload: the excepted
                    // PropertyID is dropped, the whitelist is kept, the blacklist is dropped, and
                    // both lists are matched in lowercase.
                    if (exceptProperty != null)
                    {
                        if (selectCondition.Constraint == "PropertyID" && selectCondition.PossibleValues == exceptProperty.IDProperty.ToString())
                            filterValueAvail = false;
                    }
                    if (filterValueAvail && onlyConstraints != null)
                    {
                        filterValueAvail = Array.IndexOf(onlyConstraints, selectCondition.Constraint.ToLower()) > -1;
                    }

                    if (filterValueAvail && omitConstraints != null)
                    {
                        filterValueAvail = Array.IndexOf(omitConstraints, selectCondition.Constraint.ToLower()) == -1;
                    }

                    if (filterValueAvail)
                    {
                        constraint = this.businessCore.Config.GetConstraint(selectCondition.Constraint);
                        // The DeliveryTime constraint is swapped for a ConstraintDefEx carrying
                        // the configured FieldSQL, as in the other overloads.
                        if (selectCondition.Constraint == "DeliveryTime")
                        {
                            if (this.businessCore.DeliveryTimeSettings.IsSetting)
                            {
                                constraint = new ConstraintDefEx(constraint, this.businessCore.Config);

                                ConstraintDefEx tmpConstraint = (ConstraintDefEx)constraint;
                                if (tmpConstraint != null)
                                {
                                    tmpConstraint.FieldSQL = this.businessCore.DeliveryTimeSettings.getFieldSQL();
                                }
                            }
                        }

                        // The constraint here comes straight from the configuration lookup, with
                        // no fallback by name prefix.
                        filterValue = parentBind.AddFilterValue(constraint);
                        filterValue.CompareOperator = (Quaretix.InShop.BusinessLayer.DynSql.EnumCompareOperator)Enum.ToObject(typeof(Quaretix.InShop.BusinessLayer.DynSql.EnumCompareOperator), selectCondition.SearchOperator);

                        if (selectCondition.PossibleValues != null)
                            filterValue.Value = selectCondition.PossibleValues;

                        filterValue.CurrentLanguageTerm = GetLanguageTerm();
                    }
                }
                else
                {
                    Quaretix.InShop.BusinessLayer.SelectConditionNode selectCondition = (Quaretix.InShop.BusinessLayer.SelectConditionNode)(parentNode.Data);
                    Quaretix.InShop.BusinessLayer.DynSql.EnumBindOperator filterBindOperator = (Quaretix.InShop.BusinessLayer.DynSql.EnumBindOperator)Enum.ToObject(typeof(Quaretix.InShop.BusinessLayer.DynSql.EnumBindOperator), selectCondition.Operator);


                    // A group node with no parent becomes a top-level operator of filterRoot.
                    // Otherwise it nests under parentBind.
                    if (parentBind == null)
                        parentBind = filterRoot.AddFilterOperator(filterBindOperator);
                    else
                        parentBind = parentBind.AddFilterOperator(filterBindOperator);
                }
            }
            return parentBind;
        }



        /// <summary>
        /// Maps the active language's UniqueID to a language term. The match is case-sensitive and
        /// exact, so "EN", "cs" or any unknown code all yield english. For example, "SK" returns
        /// slovak.
        /// </summary>
        public EnumLanguageTerm GetLanguageTerm()
        {
            string lang = string.Empty;
            // When an infrastructure object is present, its business core decides the language;
            // otherwise this manager's own BusinessCore does.
            if(infrastructure != null)
                lang = infrastructure.BusinessCore.ActiveLanguage.UniqueID;
            else
                lang = BusinessCore.ActiveLanguage.UniqueID;

            switch (lang)
            {
                case "CS":
                    return EnumLanguageTerm.czech;
                case "SK":
                    return EnumLanguageTerm.slovak;
                case "DE":
                    return EnumLanguageTerm.deuutsch;
                case "EN":
                default:
                    return EnumLanguageTerm.english;
            }
        }

        /// <summary>
        /// Simpler node handler that applies no except, only or omit selection and sets no language
        /// term. The root comes from collection.ViewFilter.FilterRoot, not from a passed
        /// FilterRoot.
        /// </summary>
        private Quaretix.InShop.BusinessLayer.DynSql.FilterBindOperator SetViewFilterValue(Quaretix.InShop.BusinessLayer.BasicCollection collection, Quaretix.InShop.BusinessLayer.DynSql.FilterBindOperator parentBind, Quaretix.InShop.Modules.InshopTreeNode parentNode)
        {
            if (parentNode.Data != null)
            {
                if (parentNode.Data is Quaretix.InShop.BusinessLayer.SelectCondition)
                {
                    Quaretix.InShop.BusinessLayer.BusinessConfig.ConstraintDef constraint;
                    Quaretix.InShop.BusinessLayer.DynSql.WhereFilterValue filterValue;
                    Quaretix.InShop.BusinessLayer.SelectCondition selectCondition = (Quaretix.InShop.BusinessLayer.SelectCondition)parentNode.Data;
                    constraint = this.businessCore.Config.GetConstraint(selectCondition.Constraint);
                    if (selectCondition.Constraint == "DeliveryTime")
                    {
                        if (this.businessCore.DeliveryTimeSettings.IsSetting)
                        {
                            constraint = new ConstraintDefEx(constraint, this.businessCore.Config);

                            ConstraintDefEx tmpConstraint = (ConstraintDefEx)constraint;
                            if (tmpConstraint != null)
                            {
                                tmpConstraint.FieldSQL = this.businessCore.DeliveryTimeSettings.getFieldSQL();
                            }
                        }
                    }


                    // A leaf arriving with no parent gets an And operator under the view filter's
                    // root, so top-level leaves are ANDed together there.
                    if (parentBind == null)
                        parentBind = collection.ViewFilter.FilterRoot.AddFilterOperator(Quaretix.InShop.BusinessLayer.DynSql.EnumBindOperator.And);

                    filterValue = parentBind.AddFilterValue(constraint);
                    filterValue.CompareOperator = (Quaretix.InShop.BusinessLayer.DynSql.EnumCompareOperator)Enum.ToObject(typeof(Quaretix.InShop.BusinessLayer.DynSql.EnumCompareOperator), selectCondition.SearchOperator);

                    // Value is only assigned when PossibleValues is non-null.
                    if (selectCondition.PossibleValues != null)
                        filterValue.Value = selectCondition.PossibleValues;
                }
                else
                {
                    Quaretix.InShop.BusinessLayer.SelectConditionNode selectCondition = (Quaretix.InShop.BusinessLayer.SelectConditionNode)(parentNode.Data);
                    Quaretix.InShop.BusinessLayer.DynSql.EnumBindOperator filterBindOperator = (Quaretix.InShop.BusinessLayer.DynSql.EnumBindOperator)Enum.ToObject(typeof(Quaretix.InShop.BusinessLayer.DynSql.EnumBindOperator), selectCondition.Operator);


                    if (parentBind == null)
                        parentBind = collection.ViewFilter.FilterRoot.AddFilterOperator(filterBindOperator);
                    else
                        parentBind = parentBind.AddFilterOperator(filterBindOperator);
                }
            }
            return parentBind;
        }


        /// <summary>
        /// Replaces the collection's view ordering with one Ordering per entry of orderingList, in
        /// list order. A null or empty list leaves the existing ordering untouched, because the
        /// method returns before clearing it.
        /// </summary>
        private void SetViewFilterOrdering(Quaretix.InShop.BusinessLayer.BasicCollection collection, ArrayList orderingList)
        {
            if (orderingList == null || orderingList.Count == 0) return;

            // remove all ordering
            collection.ViewFilter.Ordering.Clear();

            // The fallback constraint comes from configuration and defaults to "ProductName". The
            // IsDescOrdering value must be stored as a bool, or the cast throws.
            string implicitOrdering = (string)GetConfigValue("Basic1", "ImplicitOrdering");
            if (string.IsNullOrEmpty(implicitOrdering))
                implicitOrdering = "ProductName";
            bool isDescOrdering = (bool)GetConfigValue("Basic1", "IsDescOrdering");

            Quaretix.InShop.LayoutModule.OrderCondition orderCondition = null;
            string orderConstraint;
            bool useDesc;

            foreach (object ob in orderingList)
            {
                orderCondition = (Quaretix.InShop.LayoutModule.OrderCondition)ob;
                // An empty constraint means "use the implicit ordering".
                orderConstraint = (orderCondition.Constraint != string.Empty) ? orderCondition.Constraint : implicitOrdering;
                // Direction rules: an explicit OrderType always wins. A named constraint without
                // one gets its per-name default. An empty constraint without one gets the
                // configured IsDescOrdering. For example, Constraint "DateAdd" with no OrderType
                // sorts descending, while Constraint "" with no OrderType sorts by ProductName in
                // the configured direction.
                if (!orderCondition.OrderType.HasValue && orderCondition.Constraint != string.Empty)
                {                    
                   useDesc = this.getDefaultOrderingType(orderConstraint);
                }
                else
                    useDesc = (orderCondition.OrderType.HasValue) ? orderCondition.OrderType.Value : isDescOrdering;

                //pokud je nazev konstraintu chybny, je nahrazen implicitni konstraint = ProductName
                ConstraintDef constraint = this.businessCore.Config.GetConstraint(orderConstraint);
                // An unknown constraint name falls back to the implicit constraint. The direction
                // already chosen from the original name is kept.
                if (constraint == null)
                    constraint = this.businessCore.Config.GetConstraint(implicitOrdering);

                Ordering ordering = new Ordering(constraint);
                ordering.IsDesc = useDesc;
                collection.ViewFilter.Ordering.Add(ordering);
            }
        }

        /// <summary>
        /// Names listed here sort descending by default, and the match ignores case. Every other
        /// name sorts ascending.
        /// </summary>
        private bool getDefaultOrderingType(string constraint)
        {

            switch (constraint.ToLower())
            {
                case "isnew":
                case "dateadd":
                case "tip":
                case "productaction":
                    return true;
                default:
                    return false;
            }

        }

        /// <summary>
        /// On the two product-list pages (catalogue and price list), the level the visitor last
        /// selected is used. Every other previous page uses the root level.
        /// </summary>
        public int GetLevelID()
        {
            if (LastPageIdentifier.CompareTo("productlist_catalogue") == 0 || LastPageIdentifier.CompareTo("productlist_pricelist") == 0)
                return this.ActualLevelID;
            else
                return this.RootLevelID;

        }

        /// <summary>
        /// A null profile never counts as a change.
        /// </summary>
        private bool ProfileChanged(Quaretix.InShop.LayoutModule.Profile profile)
        {
            return profile != null && ActualProfileID != profile.IDProfile;
        }

        private bool SkinChanged()
        {
            // The session skin ID defaults to 0. The active skin must be a LayoutModule.Skin, or
            // the cast throws.
            return (int)LoadDataFromSession("Skin.IDSkin", 0) != ((Quaretix.InShop.LayoutModule.Skin)this.businessCore.ActiveSkin).IDSkin;
        }

        /// <summary>
        /// Defaults withLanguage to true, so the account's language is applied.
        /// </summary>
        public void UpdateSessionParams(Quaretix.InShop.BusinessLayer.Session session)
        {
            UpdateSessionParams(session, true);
        }

        /// <summary>
        /// Stores the business session and account IDs in the front-end session. For dealer
        /// accounts it extends the HTTP session timeout, and it can switch the active language to
        /// the account's language.
        /// </summary>
        public void UpdateSessionParams(Quaretix.InShop.BusinessLayer.Session session, bool withLanguage)
        {
            this.SaveDataToSession("BusinessCore.Session.IDSession", session.IDSession);
            this.SaveDataToSession("BusinessCore.Session.IDAccount", session.IDAccount);

            //kvuli prihlasovani dealeru - defaultni timeout je 30, tj. po 30 minutach je klient nucen se prihlasit znovu
            if (session.UserAccount.IsDealer)
            { if (HttpFrontEndSession != null) HttpFrontEndSession.Timeout = 180; }


            if (withLanguage)
            {
                // Any failure while loading the account or setting its language is swallowed, so
                // the session IDs stored above stay in place.
                try
                {
                    Quaretix.InShop.BusinessLayer.Account account = this.businessCore.GetAccount(session.IDAccount);
                    // Anonymous accounts and accounts whose IDLanguage is the int.MinValue
                    // sentinel keep the current language.
                    if (!account.IsAnonymous && account.IDLanguage != int.MinValue)
                        this.SetActiveLanguageToBusinessCore(account.Language);
                }
                catch { }
            }

        }

        /// <summary>
        /// Overwrites an existing entry or adds a new one. With no front-end session the call does
        /// nothing.
        /// </summary>
        public void SaveDataToSession(string name, object value)
        {
            if (this.FrontEndSession != null)
            {
                //necham povolene prepsat hodnotu, jinak potom jinak se nejspis zbytecne provadi SQL dotaz
                if (this.FrontEndSession.ContainsKey(name))
                    this.FrontEndSession[name] = value;
                else
                    this.FrontEndSession.Add(name, value);
            }
        }
      
        /// <summary>
        /// Returns the raw entry, or null when there is no front-end session.
        /// </summary>
        public object LoadDataFromSession(string name)
        {
            if (this.FrontEndSession != null)
                return this.FrontEndSession[name];
            else
                return null;
        }

        /// <summary>
        /// A null entry and a missing session both yield defaultvalue. Callers cast the result, so
        /// a stored value of another type makes the caller's cast throw.
        /// </summary>
        public object LoadDataFromSession(string name, object defaultvalue)
        {
            if (this.FrontEndSession != null)
            {
                object value = this.FrontEndSession[name];
                return (value ?? defaultvalue);
            }
            else
                return defaultvalue;
        }

        /// <summary>
        /// Collects into a new Hashtable every entry whose key starts with prefix, ignoring case.
        /// An empty prefix matches every key. The enumerator's items are cast to string and used as
        /// keys.
        /// </summary>
        public object LoadAllDataFromSessionWithKeyPrefix(string prefix)
        {
            Hashtable result = new Hashtable();
            IEnumerator keyEnumerator = this.FrontEndSession.GetEnumerator();
            while (keyEnumerator.MoveNext())
            {
                string key = (string)keyEnumerator.Current;
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(key, FrontEndSession[key]);
                }
            }
            return result;
        }

        public void PrepareTempSession()
        {
            this._sessionState.CopyToInternal();
        }

        /// <summary>
        /// Removes the entry only when it currently reads as non-null. With no front-end session
        /// the call does nothing.
        /// </summary>
        public void RemoveDataFromSession(string name)
        {
            if (this.FrontEndSession != null)
            {
                if (this.FrontEndSession[name] != null)
                    this.FrontEndSession.Remove(name);
            }
        }

        public void RemoveAllDataFromSessionWithKeyPrefix(string prefix)
        {
            // The keys are copied into an array before removing anything, so entries are removed
            // while looping over the snapshot, not over the session itself.
            string[] keys = new string[FrontEndSession.Count];
            FrontEndSession.CopyTo(keys, 0);
            foreach (string key in keys)
            { 
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    FrontEndSession.Remove(key);
            }
        }

        public Quaretix.InShop.BusinessLayer.Level GetParentForActualLevel(Quaretix.InShop.BusinessLayer.EnumLevelType levelType)
        {
            return null;
        }

        /// <summary>
        /// The level tree root, cached in the field and the session. Its default is the business
        /// core's root level.
        /// </summary>
        public int RootLevelID
        {
            get
            {
                // The default argument is evaluated before the call, so the root level is fetched
                // from the business core on every first read, even when the session already holds
                // an ID.
                if (this._RootLevelID == null)
                    this._RootLevelID = (int)LoadDataFromSession("BusinessLayer.RootLevel.IDLevel", this.businessCore.GetLevelRoot().IDLevel);

                return this._RootLevelID.Value;
            }
            set
            {
                this._RootLevelID = value;
                SaveDataToSession("BusinessLayer.RootLevel.IDLevel", value);
            }
        }

        /// <summary>
        /// The department the actual level belongs to. SetActualLevelID writes it; otherwise it is
        /// resolved lazily from the actual level.
        /// </summary>
        public int ActualDepartmentID
        {
            get
            {
                if (this._ActualDepartmentID == null)
                    this._ActualDepartmentID = getActualDepartmentID();

                return this._ActualDepartmentID.Value;
            }
            set
            {
                SaveDataToSession("BusinessLayer.Level.Department.IDLevel", value);
                this._ActualDepartmentID = value;
            }
        }

        /// <summary>
        /// The session value is parsed through ToString because it may be a boxed int written by
        /// the setter or a string written below. Without a stored value, it takes the actual
        /// level's Department, or the level itself when it has none, and stores that as a string. A
        /// failed level load or a missing session falls back to ActualLevelID without storing
        /// anything.
        /// </summary>
        private int getActualDepartmentID()
        {
            if (this.FrontEndSession != null)
            {
                if (this.FrontEndSession["BusinessLayer.Level.Department.IDLevel"] != null)
                    return Int32.Parse(this.FrontEndSession["BusinessLayer.Level.Department.IDLevel"].ToString());
                else
                {
                    try
                    {
                        Level level = this.businessCore.GetLevel(this.ActualLevelID, true);

                        int departmentID = level.Department != null ? level.Department.IDLevel : level.IDLevel;

                        this.FrontEndSession.Add("BusinessLayer.Level.Department.IDLevel", departmentID.ToString());

                        return departmentID;
                    }
                    catch
                    {
                        return ActualLevelID;
                    }
                }
            }
            else
                return ActualLevelID;
        }

        /// <summary>
        /// Categorization counterpart of ActualDepartmentID, resolved the same way.
        /// </summary>
        public int ActualCategorizationID
        {
            get
            {
                if (this._ActualCategorizationID == null)
                    this._ActualCategorizationID = getActualCategorizationID();


                return this._ActualCategorizationID.Value;
            }
            set
            {
                SaveDataToSession("BusinessLayer.Level.Categorization.IDLevel", value);
                this._ActualCategorizationID = value;
            }
        }

        /// <summary>
        /// Mirrors getActualDepartmentID, using the level's Categorization. For example, level 40
        /// with categorization 12 gives "12" in the session and returns 12; if level 40 has no
        /// categorization, it returns 40.
        /// </summary>
        private int getActualCategorizationID()
        {
            if (this.FrontEndSession != null)
            {
                if (this.FrontEndSession["BusinessLayer.Level.Categorization.IDLevel"] != null)
                    return Int32.Parse(this.FrontEndSession["BusinessLayer.Level.Categorization.IDLevel"].ToString());
                else
                {
                    try
                    {
                        Level level = this.businessCore.GetLevel(this.ActualLevelID, true);

                        int categorizationID = level.Categorization != null ? level.Categorization.IDLevel : level.IDLevel;

                        this.FrontEndSession.Add("BusinessLayer.Level.Categorization.IDLevel", categorizationID.ToString());

                        return categorizationID;
                    }
                    catch
                    {
                        return ActualLevelID;
                    }
                }
            }
            else
                return ActualLevelID;

        }

        /// <summary>
        /// Read-only here and written through SetDefaultLevel. Returns 0 when nothing is stored.
        /// </summary>
        public int DefaultLevelID
        {
            get
            {
                if (this._DefaultLevelID == null)
                    this._DefaultLevelID = (int)LoadDataFromSession("BusinessLayer.DefaultLevel.IDLevel", 0);

                return this._DefaultLevelID.Value;
            }
        }

        /// <summary>
        /// V pripade, ze nema domena navazanou default Level, je vracen default level z modulu eshopu
        /// </summary>
        public int DefaultLevelIDForDomain
        {
            get
            {
                // Read fresh from the session on every call. Zero and negative IDs both fall back.
                int id = (int)LoadDataFromSession("Domain.DefaultLevel.IDLevel", 0);
                if (id <= 0) id = this.DefaultLevelID;
                return id;
            }
        }


        /// <summary>
        /// The private setter means callers change the level through SetActualLevelID, which also
        /// updates the derived IDs.
        /// </summary>
        public int ActualLevelID
        {
            get
            {
                if (this._ActualLevelID == null)
                    this._ActualLevelID = (int)LoadDataFromSession("BusinessLayer.Level.IDLevel", 0);

                return this._ActualLevelID.Value;
            }
            private set
            {
                SaveDataToSession("BusinessLayer.Level.IDLevel", value);
                this._ActualLevelID = value;
            }
        }


        /// <summary>
        /// Not cached. A non-string session value reads as null.
        /// </summary>
        public string ActualCampaign
        {
            get
            {
                return LoadDataFromSession("ActualVisitCampaign", null) as string;
            }
            set
            {
                SaveDataToSession("ActualVisitCampaign", value);
            }
        }
        
        /// <summary>
        /// IDMailAddress evidky, ktera byla aktivni po nacteni stranky.
        /// </summary>
        public int IDMailAddress { get;set;}
        
        /// <summary>
        /// Keeps the cached DefaultLevelID and the session in step.
        /// </summary>
        private void SetDefaultLevel(int LevelID)
        {
            this._DefaultLevelID = LevelID;
            this.SaveDataToSession("BusinessLayer.DefaultLevel.IDLevel", LevelID);
        }
        /// <summary>
        /// Config 'Catalogue/UseDefaultLevelForDomainAsFilter':
        ///   false - parametr "DefaultLevelForDomain" v DOMAINS bude pouze nastavovat "vychozi level pro domenu", ktery se pouzije pouze
        ///           jako vychozi level pro domenu jakmile nezadame jine urceni levelu pro aktualni pozadavek
        ///           (tento parametr znamena neexistenci "fixniho filtrovani" produktu na urcitou oblast),
        ///   true - "DefaultLevelForDomain" v DOMAINS se nejen nastavuje
        ///           ale ma i svuj "dusledek a navaznost" = predstavuje predavani prave "vychozi levelu pro domenu",
        ///           ktera je tzv. "VychoziUrovni ForcedLevelRoot" - urcuje oblast, ze ktere se bude filtrovat zobrazovany obsah (napr.produkty)
        ///           (tento parametr znamena existenci "fixniho filtrovani" produktu na urcitou oblast).
        /// </summary>
        private bool UseDefaultLevelForDomainAsFilter
        {
            get
            {
                // Read from web configuration on every access, defaulting to false.
                return this.GetWebConfigValue("Catalogue.UseDefaultLevelForDomainAsFilter", false);
            }
        }
        /// <summary>
        /// Three-state cache. _ForcedLevelRootID holds a known value, and _IsForcedLevelRootID
        /// records that the session was already checked. A missing entry is remembered as "none",
        /// so the session is not read again.
        /// </summary>
        public int? ForcedLevelRootID
        {
            get
            {
                if (this._ForcedLevelRootID != null)
                    return this._ForcedLevelRootID.Value;
                else
                if (this._IsForcedLevelRootID != null)
                {
                    //bylo zjisteno, ze tato hodnota neni nastavena v Session
                    return null;
                }
                else
                {
                    //prvotni ziskani hodnoty ze session nebo pokud nebylo nalezeno, vrati null
                    object data = LoadDataFromSession("Domain.ForcedLevel.IDLevel");
                    // A session entry that is not an int returns null without marking the lookup
                    // done, so the session is read again on the next access.
                    if (data == null)
                    {
                        this._IsForcedLevelRootID = false;
                        return null;
                    }
                    else
                        if (data is int)
                        {
                            this._ForcedLevelRootID = (int)data;
                            this._IsForcedLevelRootID = true;
                            return this._ForcedLevelRootID;
                        }
                        else
                            return null;
                }
            }
            set
            {
                // Clearing the value stores null in the session, which later reads treat the same
                // as a missing entry.
                if (value != null)
                {
                    this.SaveDataToSession("Domain.ForcedLevel.IDLevel", value.Value);
                    this._IsForcedLevelRootID = true;
                }
                else
                {
                    this.SaveDataToSession("Domain.ForcedLevel.IDLevel", null);
                    this._IsForcedLevelRootID = false;
                }
                this._ForcedLevelRootID = value;
            }
        }

        /// <summary>
        /// A forced root, when set, replaces the business core's tree root. Anything built from
        /// GetLevelRoot then starts at that level.
        /// </summary>
        public Level GetLevelRoot()
        {
            if (this.ForcedLevelRootID != null)
                return this.BusinessCore.GetLevel(this.ForcedLevelRootID.Value, true);
            else
                return this.BusinessCore.GetLevelRoot();
        }

        /// <summary>
        /// Pri nacitani atributu Domain se ulozi vychozi level pro domenu, ktery nemusi byt automaticky i BaseLevelForGetLevelRoot
        /// </summary>
        private void SetDefaultLevelForDomain(int LevelID, bool setAsForcedLevelRoot)
        {
            // The domain default is always stored. The level also becomes the forced root when
            // either the configuration flag or setAsForcedLevelRoot is true. The non-short-circuit
            // | reads the configuration flag even when the argument is already true.
            this.SaveDataToSession("Domain.DefaultLevel.IDLevel", LevelID);
            if (this.UseDefaultLevelForDomainAsFilter | setAsForcedLevelRoot)
                this.ForcedLevelRootID = LevelID;
        }

        /// <summary>
        /// Defaults SetActiveSkin to true, so the skin is re-applied for the new level.
        /// </summary>
        public void SetActualLevelID(int LevelID)
        {
            SetActualLevelID(LevelID, true);
        }

        /// <summary>
        /// Order matters: the ID is stored first, then the level object is loaded, then the
        /// categorization and department are derived from it, and the skin is applied last.
        /// </summary>
        public void SetActualLevelID(int LevelID, bool SetActiveSkin)
        {
            TimeLogStart("SetActualLevelID");
            try
            {
                this.ActualLevelID = LevelID;
                // The cached level object is reused when it already matches, which saves a load
                // when the same level is set again.
                if (actualLevel == null || actualLevel.IDLevel != LevelID)
                    actualLevel = this.businessCore.GetLevel(LevelID, true);
                // A level without its own categorization or department uses its own ID for that
                // role.
                this.ActualCategorizationID = actualLevel.Categorization != null ? actualLevel.Categorization.IDLevel : actualLevel.IDLevel;
                this.ActualDepartmentID = actualLevel.Department != null ? actualLevel.Department.IDLevel : actualLevel.IDLevel;

                if (SetActiveSkin)
                    SetActiveSkinToBusinessCore();
            }
            finally
            {
                // Timing is stopped in finally, so the log entry closes even when loading the
                // level throws.
                TimeLogStop("SetActualLevelID");
            }
        }

        /// <summary>
        /// Defaults to int.MinValue when no product-list level is stored.
        /// </summary>
        public int ProductListLevelID
        {
            get
            {
                if (_ProductListLevelID == null)
                    _ProductListLevelID = (int)LoadDataFromSession("ProductList.Level.IDLevel", int.MinValue);

                return this._ProductListLevelID.Value;
            }
            set
            {
                SaveDataToSession("ProductList.Level.IDLevel", value);
                this._ProductListLevelID = value;
            }
        }

        public Level SelectedLevel
        {
            get
            {
                // Reloads the level object whenever it no longer matches ActualLevelID. A failed
                // load leaves null, so the next access tries again.
                if (actualLevel == null || actualLevel.IDLevel != ActualLevelID)
                {
                    try
                    {
                        //problem 10.7 zobrazit seznam produktu od viceurovnoveho stromu kategorii. 
                        //  nebyl nalezen level s aktualne zadanym ID - 23.7.09
                        actualLevel = this.BusinessCore.GetLevel(this.ActualLevelID, true);
                    }
                    catch (Exception)
                    {
                        actualLevel = null;
                    }
                }
                return actualLevel;
            }
        }

        /// <summary>
        /// Loaded anew on every access. Any failure yields null.
        /// </summary>
        public Level SelectedDepartment
        {
            get
            {
                try
                {
                    return this.businessCore.GetLevel(this.ActualDepartmentID, true);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Loaded anew on every access like SelectedDepartment, and null on failure.
        /// </summary>
        public Level SelectedCategorization
        {
            get
            {
                try
                {
                    return this.businessCore.GetLevel(this.ActualCategorizationID, true);
                }
                catch
                {
                    return null;
                }

            }
        }

        /// <summary>
        /// A session Hashtable that maps a level ID to the number of times UpdateVisitedLevels was
        /// called for it. It reads as null when there is no front-end session or table yet.
        /// </summary>
        private Hashtable VisitedLevels
        {
            get
            {
                if (this.FrontEndSession != null)
                    return (Hashtable)this.FrontEndSession["VisitedLevelsTable"];
                else
                    return null;
            }
            set
            {
                if (this.FrontEndSession["VisitedLevelsTable"] != null)
                    this.FrontEndSession["VisitedLevelsTable"] = value;
                else
                    this.FrontEndSession.Add("VisitedLevelsTable", value);
            }
        }

        /// <summary>
        /// True only when the level is the actual level and its visit count is above 1. For
        /// example, after two UpdateVisitedLevels(7) calls with ActualLevelID 7, the count is 2 and
        /// the result is true; after one call it is false.
        /// </summary>
        public bool LevelFirstTimeVisited(int IDLevel)
        {
            if (this.VisitedLevels != null && this.VisitedLevels.ContainsKey(IDLevel) && this.ActualLevelID == IDLevel && (int)this.VisitedLevels[IDLevel] > 1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Creates the table on first use. The first visit of a level stores 1, and each later call
        /// adds one.
        /// </summary>
        public void UpdateVisitedLevels(int IDLevel)
        {
            if (this.VisitedLevels == null)
                this.VisitedLevels = new Hashtable();

            if (this.VisitedLevels.ContainsKey(IDLevel))
                this.VisitedLevels[IDLevel] = (int)this.VisitedLevels[IDLevel] + 1;
            else
                this.VisitedLevels.Add(IDLevel, 1);
        }

        /// <summary>
        /// Cached from the session, defaulting to 0.
        /// </summary>
        public int ActualProfileID
        {
            get
            {
                if (_ActualProfileID == null)
                    _ActualProfileID = (int)LoadDataFromSession("LayoutModule.Profile.IDProfile", 0);

                return _ActualProfileID.Value;
            }
            set
            {
                SaveDataToSession("LayoutModule.Profile.IDProfile", value);
                _ActualProfileID = value;
            }
        }

        /// <summary>
        /// Not cached. Read from the session each time, with an empty string when missing.
        /// </summary>
        public string ActualPageIdentifier
        {
            get
            {
                return (string)LoadDataFromSession("ActualPageIdentifier", string.Empty);
            }
            set
            {
                SaveDataToSession("ActualPageIdentifier", value);
            }
        }

        public string LastPageIdentifier
        {
            get
            {
                return (string)LoadDataFromSession("LastPageIdentifier", string.Empty);
            }
            set
            {
                SaveDataToSession("LastPageIdentifier", value);
            }
        }

        private bool PageIdentChanged()
        {
            return LastPageIdentifier.Equals(ActualPageIdentifier, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The cache checks only for null, so an empty default is cached too and the session is not
        /// read again.
        /// </summary>
        public string ActualTemplateSetDirectory
        {
            get
            {
                if (this._ActualTemplateSetDirectory == null)
                    this._ActualTemplateSetDirectory = (string)LoadDataFromSession("TemplateSet.Directory", string.Empty);

                return this._ActualTemplateSetDirectory;
            }
            set
            {
                SaveDataToSession("TemplateSet.Directory", value);
                _ActualTemplateSetDirectory = value;
            }
        }

        /// <summary>
        /// Get or set the actually used TemplateSet variant. Should only be useful in Design mode
        /// </summary>
        public string ActualTemplateSetVariant
        {
            // Lookup order: the cached value, then a non-empty "ActiveTemplateSetVariant" entry,
            // then "TemplateSet.SelectedVariant" with an empty default. The setter writes only the
            // latter key.
            get
            {
                if (_actualTemplateSetVariant != null)
                    return _actualTemplateSetVariant;

                string variant = LoadDataFromSession("ActiveTemplateSetVariant") as string;
                if (!string.IsNullOrEmpty(variant))
                {
                    _actualTemplateSetVariant = variant;
                    return variant;
                }

                _actualTemplateSetVariant = (string)LoadDataFromSession("TemplateSet.SelectedVariant", string.Empty);
                return _actualTemplateSetVariant;
            }

            set
            {
                SaveDataToSession("TemplateSet.SelectedVariant", value);
                _actualTemplateSetVariant = value;
            }  
        }

        /// <summary>
        /// Get or set the actually used TemplateSet version. Should only be useful in Design mode
        /// </summary>
        public string ActualTemplateSetVersion
        {
            // The session keys carry the template set ID. For ID 4 they are
            // "ActiveTemplateSetVersion-4" and "TemplateSet.SelectedVersion-4". An unset ID gives
            // the suffix "-2147483648". An empty active version counts as found, since only null
            // is checked.
            get
            {
                if (_actualTemplateSetVersion != null)
                    return _actualTemplateSetVersion;

                string version = LoadDataFromSession("ActiveTemplateSetVersion-" + ActualTemplateSetID.ToString()) as string;
                if (version != null)
                {
                    _actualTemplateSetVersion = version;
                    return version;
                }

                _actualTemplateSetVersion = (string)LoadDataFromSession("TemplateSet.SelectedVersion-" + ActualTemplateSetID.ToString(), string.Empty);
                return _actualTemplateSetVersion;
            }

            set
            {
                // The cache itself is not keyed by template set, so after ActualTemplateSetID
                // changes, the old version stays cached until RefreshActualTemplateSetVersion is
                // called.
                SaveDataToSession("TemplateSet.SelectedVersion-" + ActualTemplateSetID.ToString(), value);
                _actualTemplateSetVersion = value;
            }  
        }

        /// <summary>
        /// Clears only the cached version, so the next read goes back to the session keys of the
        /// current template set.
        /// </summary>
        public void RefreshActualTemplateSetVersion()
        {
            _actualTemplateSetVersion = null;
        }

        /// <summary>
        /// Defaults to int.MinValue when no template set is stored.
        /// </summary>
        public int ActualTemplateSetID
        {
            get
            {
                if (this._ActualTemplateSetID == null)
                    this._ActualTemplateSetID = (int)LoadDataFromSession("TemplateSet.ID", int.MinValue);

                return this._ActualTemplateSetID.Value;
            }
            set
            {
                _ActualTemplateSetID = value;
                SaveDataToSession("TemplateSet.ID", value);
            }
        }

        /// <summary>
        /// Defaults to 0 when no skin is stored. GetSkin treats 0 as "no explicit skin".
        /// </summary>
        public int ActualSkinID
        {
            get
            {
                if (this._ActualSkinID == null)
                    this._ActualSkinID = (int)LoadDataFromSession("Skin.IDSkin", 0);

                return this._ActualSkinID.Value;
            }
            set
            {
                _ActualSkinID = value;
                SaveDataToSession("Skin.IDSkin", value);
            }
        }

        public Quaretix.InShop.LayoutModule.Skin GetSkin()
        {
            // A positive skin ID loads that skin. Otherwise the skin is chosen by the active
            // profile, which must be a LayoutModule.Profile.
            return ActualSkinID > 0 ? layoutModule.GetSkin(ActualSkinID) : layoutModule.GetSkin((Quaretix.InShop.LayoutModule.Profile)businessCore.ActiveProfile);
        }

        /// <summary>
        /// Not cached. Null when no table is stored or there is no session.
        /// </summary>
        public Hashtable SkinsTable
        {
            get
            {
                return (Hashtable)LoadDataFromSession("SkinsTable");
            }
            set
            {
                SaveDataToSession("SkinsTable", value);
            }
        }

        /// <summary>
        /// Defaults to 0 when no product is stored.
        /// </summary>
        public int ActualProductID
        {
            get
            {
                if (this._ActualProductID == null)
                    this._ActualProductID = (int)LoadDataFromSession("BusinessLayer.Product.IDProduct", 0);

                return this._ActualProductID.Value;
            }
            set
            {
                _ActualProductID = value;
                SaveDataToSession("BusinessLayer.Product.IDProduct", value);
            }
        }

        /// <summary>
        /// Defaults to the int.MinValue sentinel when no language is stored.
        /// </summary>
        public int ActualLanguageID
        {
            get
            {
                if (this._actualLanguageID == null)
                    this._actualLanguageID = (int)LoadDataFromSession("BusinessCore.ActiveLanguage.IDLanguage", int.MinValue);

                return this._actualLanguageID.Value;
            }
            set
            {
                SaveDataToSession("BusinessCore.ActiveLanguage.IDLanguage", value);
                this._actualLanguageID = value;
            }
        }

        /// <summary>
        /// Defaults to int.MinValue, which stands for "no currency chosen yet".
        /// </summary>
        public int ActualCurrencyID
        {
            get
            {
                if (this._ActualCurrencyID == null)
                    _ActualCurrencyID = (int)LoadDataFromSession("BusinessLayer.Currency.IDCurrency", int.MinValue);

                return this._ActualCurrencyID.Value;
            }
            set
            {
                SaveDataToSession("BusinessLayer.Currency.IDCurrency", value);
                // The session is always written, but the cached field changes only for a different
                // value. The cart refresh is skipped only when the cached value was int.MinValue.
                // A still-empty cache compares unequal to both, so it refreshes. For example, 1 to
                // 2 refreshes, and int.MinValue to 2 does not.
                if (this._ActualCurrencyID != value)
                {
                    if (this._ActualCurrencyID != int.MinValue)
                    {
                        RefreshCartContentTag();
                    }
                    this._ActualCurrencyID = value;
                }
            }
        }

        /// <summary>
        /// Runs the "RefreshCartContentTag" module action with an empty parameter table.
        /// </summary>
        private void RefreshCartContentTag()
        {
            this.ProcessAction("RefreshCartContentTag", new InShopModuleParametersTable());
        }
    }
}
