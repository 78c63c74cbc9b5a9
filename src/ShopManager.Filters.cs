/*
 * Builds and applies product filters for the shop catalogue. Account rights are gathered as
 * disabling filters (from the role, from per-group masks in web.config and from the groups) and
 * enabling filters (from the role and groups). Each disabling filter is paired with its enabling
 * filters and turned into an InshopSearchTable tree of NOT, AND and OR operators, which
 * SetAdHocFilters loads into a LayoutFilters object. ApplyAllFilters then pushes full-time,
 * applied and search constraints plus ordering into a BasicCollection's ViewFilter, in a fixed
 * order. Further methods find or remove constraints in the search filters, including parameter
 * constraints stored as consecutive node pairs in ParamsConstraints. The CfgFullTimeFilters and
 * ActualOrdering values are cached in fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Quaretix.InShop.Modules;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DynSql;
using Quaretix.InShop.LayoutModule;


namespace Quaretix.InShop.ShopManager
{
    /// <summary>
    /// Shop Managment class.
    /// </summary>
    public partial class ShopManager : System.IDisposable, Quaretix.InShop.Modules.IBaseShopManager
    {
        /// <summary>
        /// Produces exactly one FilterForAccount per disabling filter, in input order, each
        /// carrying the allowing filters that SelectAllowingFiltersForFilter picks for it. An empty
        /// disabling list gives an empty result. An allowing filter that is picked for no disabling
        /// filter has no effect, and one allowing filter may be attached to several entries.
        /// </summary>
        private ShopManager.FiltersForAccountList createFiltersForAccount(
            ShopManager.FilterForRightsHolderList disablingFilters,
            ShopManager.FilterForRightsHolderList allowingFilters)
        {
            ShopManager.FiltersForAccountList filters = new ShopManager.FiltersForAccountList();

            foreach (FilterForRightsHolder disablingFilter in disablingFilters)
            {
                ShopManager.FilterForAccount filterForAccount =
                    new ShopManager.FilterForAccount(disablingFilter);

                // vybere vsechny filtry, ktere jsou nadrazeny danemu "vypinajicimu" filtru a ty prida do seznamu zapinajicich filtru pro nej
                ShopManager.FilterForRightsHolderList enablingFilters = allowingFilters.SelectAllowingFiltersForFilter(disablingFilter);

                // These enabling filters later become OR siblings of the negated disabling filter
                // in createSearchTableItemByFilter. A product excluded by the disabling filter
                // therefore passes again if it matches any one of them.
                filterForAccount.EnablingFilters.AddRange(enablingFilters);
                filters.Add(filterForAccount);
            }

            return filters;
        }

        /// <summary>
        /// Collects disabling filters in this order: the role's filters, then for each group its
        /// web.config masks followed by its own ProductFilters. AccountRole is dereferenced without
        /// a null check, so every account passed here must have a role.
        /// </summary>
        private ShopManager.FilterForRightsHolderList createDisablingFiltersList(Account account)
        {
            ShopManager.FilterForRightsHolderList list = new ShopManager.FilterForRightsHolderList();

            if (account.AccountRole.ProductFilters != null)
                addProductFilters(list, account.AccountRole.ProductFilters, EnumFilterType.Disabling);

            if (account.AccountGroupCollection.Count > 0)
            {
                for (int i = 0; i < account.AccountGroupCollection.Count; i++)
                {
                    AccountGroup accountGroup = account.AccountGroupCollection[i];

                    // dodatecne filtry, ktere nejsou pridany v seznamu filtru u skupiny a konci v souboru web.config
                    string masks = getWebConfigValue("Catalogue.AccountFilters.Group-" + accountGroup.UniqueID, string.Empty);
                    if (!string.IsNullOrEmpty(masks))
                    {
                        // Each '|'-separated piece becomes its own filter, parsed by
                        // LoadFromString after trimming. Empty pieces, for example between two
                        // adjacent separators, are still passed to LoadFromString.
                        string[] mask = masks.Split(new char[] { '|' });
                        foreach (string item in mask)
                        {
                            FilterForRightsHolder masksFilter = new FilterForRightsHolder(this.BusinessCore);
                            masksFilter.LoadFromString(item.Trim());
                            // Config filters are added directly, without going through
                            // addProductFilters. The Enabled flag, the filter type test and
                            // list.getCanAddFilter are therefore not applied to them.
                            list.Add(masksFilter);
                        }
                    }

                    if (accountGroup.ProductFilters != null)
                        addProductFilters(list, accountGroup.ProductFilters, EnumFilterType.Disabling);
                }
            }

            return list;

        }

        /// <summary>
        /// Follows the same role-then-groups walk as createDisablingFiltersList, but keeps only
        /// Enabling filters and reads no web.config masks.
        /// </summary>
        private ShopManager.FilterForRightsHolderList createEnablingFiltersList(Account account)
        {
            ShopManager.FilterForRightsHolderList list = new ShopManager.FilterForRightsHolderList();

            if (account.AccountRole.ProductFilters != null)
                addProductFilters(list, account.AccountRole.ProductFilters, EnumFilterType.Enabling);

            if (account.AccountGroupCollection.Count > 0)
            {
                for (int i = 0; i < account.AccountGroupCollection.Count; i++)
                {
                    AccountGroup accountGroup = account.AccountGroupCollection[i];

                    if (accountGroup.ProductFilters != null)
                        addProductFilters(list, accountGroup.ProductFilters, EnumFilterType.Enabling);
                }
            }

            return list;
        }

        /// <summary>
        /// Copies into list each item of filters that is Enabled and whose FilterType equals
        /// filterType; a null filterType accepts any type. An Enabling filter in Override mode is
        /// kept only when the same source collection also holds a Disabling filter. Candidates that
        /// pass these tests are added only if list.getCanAddFilter agrees.
        /// </summary>
        private void addProductFilters(ShopManager.FilterForRightsHolderList list,
            FilterForRightsHolderCollection filters, EnumFilterType? filterType)
        {
            for (int i = 0; i < filters.Count; i++)
            {
                FilterForRightsHolder item = filters[i];

                if (item.Enabled)
                {
                    if (filterType == null || filterType.Value == item.FilterType)
                    {
                        bool canAdd = true;

                        // "hotove" zapinajici filtry
                        if (filterType != null && filterType.Value == EnumFilterType.Enabling &&
                            item.Mode2 == FilterForRightsHolder.EnumFilterOverrideMode.Override)
                        {
                            // This rule applies only when collecting Enabling filters. For
                            // example, a group with one Override enabling filter and no disabling
                            // filter contributes nothing.
                            canAdd = filters.HasFilterType(EnumFilterType.Disabling);
                        }

                        // The list's own getCanAddFilter has the final say, and it is called only
                        // for candidates that survived the Override rule.
                        if (canAdd) canAdd = list.getCanAddFilter(item);

                        if (canAdd) list.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Turns the per-account list into LayoutFilters through a search table.
        /// createSearchTableItemByFilter never yields null for an entry, so the table is empty only
        /// when the list is empty. In that case the method returns null rather than an empty
        /// LayoutFilters, and callers must handle null.
        /// </summary>
        private LayoutFilters createLayoutFilters(FiltersForAccountList list)
        {
            LayoutFilters filters = new LayoutFilters();
            InshopSearchTable searchTable = createSearchTableByFilters(list);
            if ((searchTable != null) && !searchTable.IsEmpty)
            {
                SetAdHocFilters(filters, searchTable);
                return filters;
            }

            return null;
        }

        /// <summary>
        /// Adds one top-level search item per FilterForAccount, in list order.
        /// </summary>
        private InshopSearchTable createSearchTableByFilters(
            ShopManager.FiltersForAccountList filters)
        {
            InshopSearchTable searchTable = new InshopSearchTable();

            foreach (ShopManager.FilterForAccount item in filters)
            {
                InshopSearchTableItem searchItem = createSearchTableItemByFilter(item);
                if (searchItem != null) searchTable.Add(searchItem);
            }

            return searchTable;
        }

        /// <summary>
        /// The disabling filter always becomes NOT(AND(...)). With enabling filters present the
        /// result is OR(NOT(AND(disabling)), item1, item2, ...). For example, disabling
        /// manufacturer 5 with enabling level 12 gives OR(NOT(AND(ManufacturerID 5)), AND(InLevelID
        /// 12)), so manufacturer 5 is hidden except inside level 12.
        /// </summary>
        private InshopSearchTableItem createSearchTableItemByFilter(ShopManager.FilterForAccount filterForAccount)
        {

            InshopSearchTableItem disablingItem = createSearchTableItemByFilter(
                filterForAccount.DisablingFilter);

            if (filterForAccount.EnablingFilters.Count > 0)
            {
                InshopSearchTableOperator orOperator = new InshopSearchTableOperator("OR");
                orOperator.Items.Add(disablingItem);

                foreach (FilterForRightsHolder allowingFilter in filterForAccount.EnablingFilters)
                {
                    InshopSearchTableItem item = createSearchTableItemByFilter(allowingFilter);
                    orOperator.Items.Add(item);
                }

                return orOperator;
            }

            return disablingItem;
        }

        /// <summary>
        /// Collects level, manufacturer and condition criteria under a single AND operator, and
        /// wraps it in NOT when the filter is Disabling. A filter with none of the three criteria
        /// still returns an empty AND, or NOT of an empty AND, never null.
        /// </summary>
        private InshopSearchTableItem createSearchTableItemByFilter(FilterForRightsHolder filter)
        {
            InshopSearchTableOperator parentOperator = null;
            InshopSearchTableOperator andOperator = new InshopSearchTableOperator("AND");

            if (filter.FilterType == EnumFilterType.Disabling)
            {
                parentOperator = new InshopSearchTableOperator("NOT");
                parentOperator.Items.Add(andOperator);
            }
            else
            {
                parentOperator = andOperator;
            }

            //==========================
            // Level
            //==========================
            if ((filter.Levels != null) && (filter.Levels.Count > 0))
            {
                ArrayList lstConstraints = new ArrayList();
                // One level uses "InLevelID" with a single int value; several levels use
                // "InLevelIDs" with an int[] of all IDs. For example, levels 3 and 7 give
                // InLevelIDs with the values "AND" and int[]{3,7}, using the OnSearchNode
                // operator.
                if (filter.Levels.Count > 1) lstConstraints.Add("InLevelIDs");
                else lstConstraints.Add("InLevelID");
                ArrayList lstValues = new ArrayList();
                // The first entry of a value list is the keyword that combines the values after
                // it: levels use "AND" and manufacturers use "OR".
                lstValues.Add("AND");
                if (filter.Levels.Count == 1) lstValues.Add(filter.Levels[0].IDLevel);
                else
                {
                    int[] arr = new int[filter.Levels.Count];
                    for (int i = 0; i < filter.Levels.Count; i++)
                    {
                        arr[i] = filter.Levels[i].IDLevel;
                    }
                    lstValues.Add(arr);
                }

                InshopSearchTableItem searchItemLevel = new InshopSearchTableItem(
                    lstConstraints, lstValues, (int)Quaretix.InShop.BusinessLayer.EnumSearchOperator.OnSearchNode);

                andOperator.Items.Add(searchItemLevel);
            }

            //==========================
            // Manufacturer
            //==========================
            if ((filter.Manufacturers != null) && (filter.Manufacturers.Count > 0))
            {
                ArrayList lstConstraints = new ArrayList();
                lstConstraints.Add("ManufacturerID");
                ArrayList lstValues = new ArrayList();
                // For example, manufacturers 4 and 9 give ManufacturerID with the values "OR", 4,
                // 9 and the Equal operator, which matches a product of either manufacturer.
                lstValues.Add("OR");
                for (int i = 0; i < filter.Manufacturers.Count; i++)
                {
                    lstValues.Add(filter.Manufacturers[i].IDManufacturer);
                }

                InshopSearchTableItem searchItemOrManufacturer = new InshopSearchTableItem(
                    lstConstraints, lstValues, (int)Quaretix.InShop.BusinessLayer.EnumSearchOperator.Equal);

                andOperator.Items.Add(searchItemOrManufacturer);
            }

            //==========================
            // Conditions
            //==========================
            if ((filter.Conditions != null) && !filter.Conditions.IsEmpty)
            {

                // The condition tree is converted recursively and joined with the level and
                // manufacturer items under the same AND.
                InshopSearchTableItem searchItem = createSearchTableItem(filter.Conditions);
                if (searchItem != null) andOperator.Items.Add(searchItem);
            }

            return parentOperator;
        }

        /// <summary>
        /// Produces an operator named by the node's Operator enum text, adding its leaf conditions
        /// first and then its child nodes, each converted recursively. It never returns null; a
        /// node with no conditions and no children gives an operator with no items.
        /// </summary>
        private InshopSearchTableItem createSearchTableItem(SelectConditionNode rootNode)
        {
            string strOperator = rootNode.Operator.ToString();

            InshopSearchTableOperator andOperator = new InshopSearchTableOperator(strOperator);

            if ((rootNode.SelectConditions != null) && (rootNode.SelectConditions.Count > 0))
            {
                foreach (SelectCondition condition in rootNode.SelectConditions)
                {
                    InshopSearchTableItem searchTableItem = createSearchTableItem(condition);
                    if (searchTableItem != null) andOperator.Items.Add(searchTableItem);
                }
            }

            if ((rootNode.SelectConditionNodes != null) && (rootNode.SelectConditionNodes.Count > 0))
            {
                foreach (SelectConditionNode nodeItem in rootNode.SelectConditionNodes)
                {
                    InshopSearchTableItem searchTableItem = createSearchTableItem(nodeItem);
                    if (searchTableItem != null) andOperator.Items.Add(searchTableItem);
                }
            }

            return andOperator;
        }

        /// <summary>
        /// A leaf maps to a single constraint name and a single value, PossibleValues passed as-is,
        /// together with the condition's own SearchOperator. Unlike the level and manufacturer
        /// items, no combining keyword precedes the value.
        /// </summary>
        private InshopSearchTableItem createSearchTableItem(SelectCondition condition)
        {
            ArrayList lstConstraints = new ArrayList();
            string constraint = getProductConstraintName(condition);
            lstConstraints.Add(constraint);
            ArrayList lstValues = new ArrayList();
            lstValues.Add(condition.PossibleValues);
            InshopSearchTableItem searchTableItem = new InshopSearchTableItem(
                lstConstraints, lstValues, condition.SearchOperator);

            return searchTableItem;
        }

        /// <summary>
        /// Maps condition constraint names to catalogue constraint names. The prefix tests ignore
        /// case and run before the exact-name switch. For example, "Sign12" becomes "ParLog12" (the
        /// first four characters are replaced), "Text3" becomes "UserText3" (the original text and
        /// casing are kept), and "NAME" becomes "ProductName". Names that match nothing are
        /// returned unchanged.
        /// </summary>
        private static string getProductConstraintName(Quaretix.InShop.BusinessLayer.SelectCondition condition)
        {
            string constraint = condition.Constraint;

            if (constraint.ToUpper().StartsWith("SIGN")) constraint = "ParLog" + constraint.Substring(4);
            else
                if (constraint.ToUpper().StartsWith("TEXT")) constraint = "User" + constraint;
                else
                    if (constraint.ToUpper().StartsWith("NUMBER")) constraint = "User" + constraint;
                    else
                        if (constraint.ToUpper().StartsWith("DATE")) constraint = "User" + constraint;
                        else
                            switch (constraint.ToLower())
                            {
                                case "name": constraint = "ProductName"; break;
                                case "description": constraint = "ProductDescription"; break;
                                case "cataloguenumber": constraint = "ProductCatalogueNumber"; break;
                                // The switch compares the lowercased name, so this case can only
                                // match when the constant's value is itself lowercase.
                                case URL_ACTION_PARAM_NAME: constraint = "ProductAction"; break;
                                case "saleforbidden": constraint = "SaleForbidden"; break;
                                case "keywords": constraint = "ProductKeywords"; break;
                                case "picture": constraint = "ProductPicture"; break;
                                case "thumbnail": constraint = "ProductThumbnail"; break;
                            }
            return constraint;
        }

        /// <summary>
        /// Applies full time filter, applied and search filter to the given collection (normaly ProductCatalog).
        /// </summary>
        /// <param name="collection">Collection to apply filters to. Normaly ProductCatalog.</param>
        /// <param name="SetDefaultOrdering">If there is no ordering, applies default ordering.</param>
        public void ApplyAllFilters(BasicCollection collection, bool SetDefaultOrdering)
        {
            // Runs all four stages: full-time, applied and search filters, then ordering.
            this.ApplyAllFilters(collection, SetDefaultOrdering, true, true, true, true);
        }

        /// <summary>
        /// Applies full time filter, applied and search filter to the given collection (normaly ProductCatalog).
        /// </summary>
        /// <param name="collection">Collection to apply filters to. Normaly ProductCatalog.</param>
        /// <param name="SetDefaultOrdering">If there is no ordering, applies default ordering.</param>
        public void ApplyAllFilters(BasicCollection collection, bool SetDefaultOrdering,
            bool applyFullTime, bool applyApplied, bool applySearch, bool applyOrdering)
        {
            // Stages run in this order: full-time, applied, search, then ordering. Ordering runs
            // last so that its default-ordering branch sees the ViewFilter's ordering state after
            // the filter stages.
            if (applyFullTime)
                ApplyFullTimeFilters(collection);
            if (applyApplied)
                ApplyAppliedFilters(collection);
            if (applySearch)
                ApplySearchFilters(collection);
            if (applyOrdering)
                ApplyAllOrdering(collection, SetDefaultOrdering);
        }

        /// <summary>
        /// Search ordering takes priority over applied ordering. Default ordering is used only when
        /// neither has ordering, the collection's ViewFilter has no ordering yet and
        /// SetDefaultOrdering is true. The single &amp; evaluates both sides, but both are plain
        /// booleans, so the outcome is the same as with &amp;&amp;.
        /// </summary>
        private void ApplyAllOrdering(BasicCollection collection, bool SetDefaultOrdering)
        {
            if (SearchFilters.HasOrdering)
                SetViewFilterOrdering(collection, SearchFilters.Ordering);
            else
                if (AppliedFilters.HasOrdering)
                    SetViewFilterOrdering(collection, AppliedFilters.Ordering);
                else
                    if ((collection.ViewFilter.Ordering.Count == 0) & SetDefaultOrdering)
                        ApplyDefaultOrdering(collection);
        }

        /// <summary>
        /// Funkce zjisti, zda-li existuje v nastaveni ViewFilter v collection ordering jako zadany constraint.
        /// </summary>
        /// <param name="collection">Collection, presne by mel byt BasicCollection nebo ProductCatalog.</param>
        /// <param name="constraintName">Nazev constraintu dle konfigurace v Web.configu.</param>
        /// <returns>True pokud existuje, false pokud neexistuje.</returns>
        public static bool IsViewFilterOrdering(BasicCollection collection, string constraintName)
        {
            // Compares constraint names without regard to case and returns true at the first
            // match.
            for (int i = 0; i < collection.ViewFilter.Ordering.Count; i++)
            {
                Ordering order = collection.ViewFilter.Ordering[i];
                if (string.Compare(order.Constraint.Name, constraintName, true) == 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Funkce prida do Ordering radeni v zavislosti na constraintu.
        /// </summary>
        /// <param name="collection">Collection to set ordering.</param>
        /// <param name="constraintName">Constraint name by which to do ordering.</param>
        /// <param name="desc">Descending if true, else ascending.</param>
        public static void AddViewFilterOrdering(BasicCollection collection, string constraintName, bool desc)
        {
            // If any ordering on the same constraint already exists, nothing changes, even when
            // its direction differs from desc. Otherwise the constraint is looked up in the
            // business config; an unknown name throws EConstraintMissing. The new ordering is
            // appended at the end of the list.
            if (IsViewFilterOrdering(collection, constraintName)) return;
            Quaretix.InShop.BusinessLayer.BusinessConfig.ConstraintDef constraint = collection.BusinessCore.Config.GetConstraint(constraintName);
            if (constraint == null) throw new Quaretix.InShop.BusinessLayer.BusinessConfig.EConstraintMissing();

            Ordering order = new Ordering(constraint);
            order.IsDesc = desc;

            collection.ViewFilter.Ordering.Add(order);

        }

        /// <summary>
        /// Reads "ImplicitOrdering" from the Basic1 section, falling back to "ProductName" when the
        /// value is null. The direction comes from "IsDescOrdering" and is false when that value is
        /// absent. Both values are cast directly, so a value of another type throws
        /// InvalidCastException.
        /// </summary>
        private void ApplyDefaultOrdering(BasicCollection collection)
        {
            ArrayList orderingList = new ArrayList();
            string ordering = (string)GetConfigValue("Basic1", "ImplicitOrdering");
            if (ordering == null)
                ordering = "ProductName";

            OrderCondition order = new OrderCondition(ordering, 1);

            object oIsDesc = GetConfigValue("Basic1", "IsDescOrdering");
            if (oIsDesc != null) order.OrderType = (bool)oIsDesc;
            else order.OrderType = false;

            orderingList.Add(order);

            SetViewFilterOrdering(collection, orderingList);
        }

        /// <summary>
        /// Searches depth-first. A node whose Data is a SelectCondition is treated as a leaf and
        /// compared by constraint name, lowercasing both sides; any other node is recursed into.
        /// With valueCheck, PossibleValues must also equal Convert.ToString(Value) exactly, so a
        /// Value of 5 matches "5". A leaf whose name matches but whose value differs does not stop
        /// the search. The tree is only read, never changed.
        /// </summary>
        bool FindConstraint(InshopTreeNode root, string constraint, object Value, bool valueCheck)
        {
            SelectCondition sc = null;
            for (int i = 0; i < root.Nodes.Count; i++)
            {
                if (root.Nodes[i].Data is SelectCondition)
                {
                    sc = (root.Nodes[i].Data as SelectCondition);
                    if (sc.Constraint.ToLower() == constraint.ToLower())
                    {
                        if (valueCheck)
                        {
                            if (sc.PossibleValues == Convert.ToString(Value))
                                return true;
                        }
                        else { return true; }
                    }
                }
                else
                {
                    if (FindConstraint(root.Nodes[i], constraint, Value, valueCheck)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Vyhleda v root a podřízených uzlech constraint. pokud je zadana hodnota, a valueCheck=true,vyhleda i shodnou hodnotu, pokud je
        /// nalezen, odstrani tento constraint ze stromu a vrati true.
        /// </summary>
        /// <param name="root">InshopTreeNode, ze ktereho bude startovat hledani</param>
        /// <param name="constraint">string constraintu</param>
        /// <param name="Value">Hodnota</param>
        /// <param name="valueCheck">true- jestli bude testovat i hodnotu, false - testuje pouze shodu constraintu</param>
        /// <returns>Boolean podle toho, zda byl constraint odstranen</returns>
        public bool RemoveConstraint(InshopTreeNode root, string constraint, object Value, bool valueCheck)
        {
            // Uses the same traversal and matching as FindConstraint, but removes the first
            // matching leaf from its parent's Nodes and stops there. Each call removes at most one
            // node, so removing every occurrence needs repeated calls until false is returned. A
            // parent left without children stays in the tree.
            SelectCondition sc = null;
            for (int i = 0; i < root.Nodes.Count; i++)
            {
                if (root.Nodes[i].Data is SelectCondition)
                {
                    sc = (root.Nodes[i].Data as SelectCondition);
                    if (sc.Constraint.ToLower() == constraint.ToLower())
                    {
                        if (valueCheck)
                        {
                            if (sc.PossibleValues == Convert.ToString(Value))
                            {
                                root.Nodes.RemoveAt(i);
                                return true;
                            }
                        }
                        else
                        {
                            root.Nodes.RemoveAt(i);
                            return true;
                        }
                    }
                }
                else
                {
                    if (RemoveConstraint(root.Nodes[i], constraint, Value, valueCheck)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Within dynamic and search filters finds constraint in parametrised properties and remove them.
        /// </summary>
        /// <param name="idproperty">IDProperty for constraints to remove</param>
        /// <param name="Value">First argument of search criteria, if valueCheck flag is true, specifies also which constrains will be removed</param>
        /// <param name="valueCheck">If all constraints with given property will be removed or only constraints which IDProperty and Value will matched</param>
        /// <returns>true if at lead one constraint was removed, else false</returns>

        public bool RemoveParamConstraint(int idproperty, object Value, bool valueCheck)
        {
            // ParamsConstraints.Nodes holds pairs. The node at even index i has the property ID in
            // its first child's PossibleValues. The node at i+1 holds the value, either as a
            // SelectCondition leaf or as a group of value leaves. Matching values in multi-child
            // groups are removed one by one; single-value pairs are removed as a whole.
            KeyValuePair<int, string> kvp;
            // Работа с пользовательскими параметрами
            bool haschanged = false;
            // The bound Count-2 with step 2 visits complete pairs only; a trailing odd node is
            // never read. For example, with 5 nodes i takes the values 0 and 2.
            for (int i = 0; i <= SearchFilters.ParamsConstraints.Nodes.Count - 2; i += 2)
            {
                InshopTreeNode node1 = SearchFilters.ParamsConstraints.Nodes[i];
                InshopTreeNode node2 = SearchFilters.ParamsConstraints.Nodes[i + 1];

                // A group with exactly one child goes to the else branch, where GetParamItem reads
                // that child's value and a match removes the whole pair.
                if (node2.Nodes.Count > 1)
                {
                    // Iterating backwards keeps the indices of children not yet visited valid
                    // after RemoveAt.
                    for (int j = node2.Nodes.Count - 1; j >= 0; j--)
                    {
                        InshopTreeNode node3 = node2.Nodes[j];

                        // Here node3 is passed as the value node, so a leaf child is read through
                        // its own Data.
                        kvp = GetParamItem(node1, node3);

                        if (kvp.Key == idproperty)
                        {
                            if (valueCheck)
                            {
                                // kvp.Value has its '%' characters removed.
                                // string.CompareTo(object) accepts only a string or null and
                                // throws ArgumentException for other types, and the comparison
                                // uses the current culture.
                                if (kvp.Value.CompareTo(Value) == 0)
                                {
                                    node2.Nodes.RemoveAt(j);
                                    haschanged = true;
                                }
                            }
                            else
                            {
                                node2.Nodes.RemoveAt(j);
                                haschanged = true;
                            }
                        }



                    }
                    // When a group becomes empty, the whole pair is removed. The loop then stops
                    // because later pairs have shifted down by two. A group that still has
                    // children lets the loop move on to the next pair.
                    if (node2.Nodes.Count == 0)
                    {
                        SearchFilters.ParamsConstraints.Nodes.RemoveAt(i + 1);
                        SearchFilters.ParamsConstraints.Nodes.RemoveAt(i);
                        break;
                    }
                }
                else
                {
                    kvp = GetParamItem(node1, node2);
                    if (kvp.Key == idproperty)
                    {
                        if (valueCheck)
                        {
                            if (kvp.Value.CompareTo(Value) == 0)
                            {
                                SearchFilters.ParamsConstraints.Nodes.RemoveAt(i + 1);
                                SearchFilters.ParamsConstraints.Nodes.RemoveAt(i);
                                haschanged = true;
                                break;
                            }
                        }
                        else
                        {
                            SearchFilters.ParamsConstraints.Nodes.RemoveAt(i + 1);
                            SearchFilters.ParamsConstraints.Nodes.RemoveAt(i);
                            haschanged = true;
                            break;
                        }
                    }
                }
            }
            // True if at least one value node or pair was removed.
            return haschanged;
        }

        /// <summary>
        /// Verifies if given selekction criterion appears as parameter of search query
        /// </summary>
        /// <param name="constraint">Tested constraint</param>
        /// <param name="Value">First argument of search criteria, if valueCheck flag is true, specifies also which constrains will be removed</param>
        /// <param name="valueCheck">If constraint's value has to be also verified</param>
        /// <returns>True if given selection criterion (including value if valueCheck) appears as parameter of seach query</returns>
        public bool IsAppledConstraint(string constraint, object Value, bool valueCheck)
        {
            // Looks only at SearchFilters.Constraints, not at ParamsConstraints or the applied and
            // full-time filters. Returns false when SearchFilters is null or has no constraints.
            bool result = false;
            if (SearchFilters != null && SearchFilters.HasConstraints)
            {
                result = FindConstraint(SearchFilters.Constraints.Root, constraint, Value, valueCheck);
            }
            return result;
        }

        /// <summary>
        /// Vraci hodnotu prvniho z nalezenych parametrickych vyhledavacich kriterii, pokud neni nalezeno,
        /// vraci null. Atribut idproperty musi odpovidat atributu IDProperty v db
        /// (v cfg se to sklada 
        /// z [prefix]+[idproperty]). 
        /// Podmínkou je obalení ostatních omezujících podmínek závorkami.
        /// </summary>
        /// <param name="idproperty">Id požadované hodnoty</param>
        public string GetParamSearchValue(int idproperty)
        {
            // Applies no operator restriction, so the first pair whose property ID matches wins.
            return GetParamSearchValue(idproperty, null);
        }
        /// <summary>
        /// At least one complete pair (two nodes) is required. Returns null when there are no
        /// search filters, no pairs or no match. ParamsConstraints itself is dereferenced without a
        /// null check.
        /// </summary>
        public string GetParamSearchValue(int idproperty, EnumSearchOperator? searchOperator)
        {
            if ((SearchFilters != null) && (SearchFilters.ParamsConstraints.Nodes.Count >= 2))
            {
                return GetParamSearchValue(SearchFilters, idproperty, searchOperator);
            }
            return null;
        }

        /// <summary>
        /// Returns null when there are no search filters or fewer than two parameter nodes, but the
        /// private overload returns an empty list when nothing matches. Callers must therefore
        /// handle both null and an empty list.
        /// </summary>
        public List<string> GetAllParamSearchValues(int idproperty, EnumSearchOperator? searchOperator)
        {
            if ((SearchFilters != null) && (SearchFilters.ParamsConstraints.Nodes.Count >= 2))
            {
                return GetAllParamSearchValues(SearchFilters, idproperty, searchOperator);
            }
            return null;
        }


        /// <summary>
        /// The property ID is parsed with int.Parse from node1's first child, so non-numeric text
        /// throws FormatException. The value comes from node2 itself when it is a SelectCondition
        /// leaf, otherwise from its first child. Every '%' is removed, so "%red%" becomes "red",
        /// and only the first value of a group is returned.
        /// </summary>
        private KeyValuePair<int, string> GetParamItem(InshopTreeNode node1, InshopTreeNode node2)
        {

            int tmpPropId = int.Parse(((SelectCondition)node1.Nodes[0].Data).PossibleValues);
            string tmpPropValue = string.Empty;
            if (node2.Nodes.Count == 0 && node2.Data is SelectCondition)
            {
                tmpPropValue = ((SelectCondition)node2.Data).PossibleValues;
            }
            else
                tmpPropValue = ((SelectCondition)node2.Nodes[0].Data).PossibleValues;

            tmpPropValue = tmpPropValue.Replace("%", string.Empty);



            return new KeyValuePair<int, string>(tmpPropId, tmpPropValue);
        }

        /// <summary>
        /// Works like GetParamItem but collects every child value of a group, each with '%'
        /// stripped. For example, children "%a%" and "b" give [a, b]. Every child's Data is cast to
        /// SelectCondition.
        /// </summary>
        private KeyValuePair<int, List<string>> GetParamItems(InshopTreeNode node1, InshopTreeNode node2)
        {
            int tmpPropId;
            string tmpPropValue = string.Empty;

            List<string> valueList = new List<string>();
            tmpPropId = int.Parse(((SelectCondition)node1.Nodes[0].Data).PossibleValues);
            if (node2.Nodes.Count == 0 && node2.Data is SelectCondition)
            {
                tmpPropValue = ((SelectCondition)node2.Data).PossibleValues;
                tmpPropValue = tmpPropValue.Replace("%", string.Empty);
                valueList.Add(tmpPropValue);
            }
            else
            {
                foreach (InshopTreeNode item in node2.Nodes)
                {
                    tmpPropValue = ((SelectCondition)item.Data).PossibleValues;
                    tmpPropValue = tmpPropValue.Replace("%", string.Empty);
                    valueList.Add(tmpPropValue);
                }
            }
            return new KeyValuePair<int, List<string>>(tmpPropId, valueList);
        }

        /// <summary>
        /// Calls the overload below without an operator restriction.
        /// </summary>
        string GetParamSearchValue(LayoutFilters SearchFilters, int idproperty)
        {
            return GetParamSearchValue(SearchFilters, idproperty, null);
        }
        /// <summary>
        /// Walks the pairs in order and returns the first value whose property ID matches and, when
        /// an operator is given, whose operator matches too. For example, asking for GreaterEqual
        /// on pairs (7,"10",Equal) and (7,"20",GreaterEqual) returns "20". GetParamItem runs on
        /// every pair before the ID test, so every pair must parse.
        /// </summary>
        string GetParamSearchValue(LayoutFilters SearchFilters, int idproperty, EnumSearchOperator? searchOperator)
        {
            if (SearchFilters.ParamsConstraints.Nodes.Count >= 2)
            {

                for (int i = 0; i <= SearchFilters.ParamsConstraints.Nodes.Count - 2; i += 2)
                {
                    InshopTreeNode node1 = SearchFilters.ParamsConstraints.Nodes[i];
                    InshopTreeNode node2 = SearchFilters.ParamsConstraints.Nodes[i + 1];

                    KeyValuePair<int, string> kvp = GetParamItem(node1, node2);

                    if (kvp.Key == idproperty)
                    {
                        bool ok = true;
                        if (searchOperator != null)
                        {
                            // This initial value is overwritten in both branches below. The
                            // operator is read from the leaf itself or from the group's first
                            // child.
                            EnumSearchOperator currOperator = EnumSearchOperator.Equal;
                            if (node2.Nodes.Count == 0 && node2.Data is SelectCondition)
                            {
                                currOperator = (EnumSearchOperator)((SelectCondition)node2.Data).SearchOperator;
                            }
                            else
                                currOperator = (EnumSearchOperator)((SelectCondition)node2.Nodes[0].Data).SearchOperator;

                            ok = searchOperator.Value == currOperator;
                        }
                        if (ok)
                            return kvp.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike GetParamSearchValue, this collects the values of every matching pair, including
        /// all values of a group, in pair order. It returns an empty list, not null, when nothing
        /// matches.
        /// </summary>
        List<string> GetAllParamSearchValues(LayoutFilters SearchFilters, int idproperty, EnumSearchOperator? searchOperator)
        {
            List<string> valueList = new List<string>();
            if (SearchFilters.ParamsConstraints.Nodes.Count >= 2)
            {
                for (int i = 0; i <= SearchFilters.ParamsConstraints.Nodes.Count - 2; i += 2)
                {
                    InshopTreeNode node1 = SearchFilters.ParamsConstraints.Nodes[i];
                    InshopTreeNode node2 = SearchFilters.ParamsConstraints.Nodes[i + 1];

                    KeyValuePair<int, List<string>> kvp = GetParamItems(node1, node2);

                    if (kvp.Key == idproperty)
                    {
                        bool ok = true;
                        if (searchOperator != null)
                        {
                            EnumSearchOperator currOperator = EnumSearchOperator.Equal;
                            if (node2.Nodes.Count == 0 && node2.Data is SelectCondition)
                            {
                                currOperator = (EnumSearchOperator)((SelectCondition)node2.Data).SearchOperator;
                            }
                            else
                                currOperator = (EnumSearchOperator)((SelectCondition)node2.Nodes[0].Data).SearchOperator;

                            ok = searchOperator.Value == currOperator;
                        }
                        if (ok) valueList.AddRange(kvp.Value);
                    }
                }

            }
            return valueList;
        }

        /// <summary>
        /// Jesli je aktivni profil, metoda nastavi plny cas filtry podle profilu.
        /// </summary>
        public void SetFullTimeFilters(object objProfile)
        {
            // The try/finally makes sure TimeLogStop runs even when the cast or a profile filter
            // throws.
            TimeLogStart("SetFullTimeFilters");
            try
            {
                // objProfile must be a Profile, or the cast throws. A null profile passes the cast
                // and then fails on profile.Filters, but only when FullTimeFilters is not null.
                Profile profile = (Profile)objProfile;
                ProfileFilter profileFilter = null;
                if (FullTimeFilters != null)
                {
                    InshopTreeNode root = FullTimeFilters.Constraints.Root;

                    // The conditions and orderings of each profile filter are merged, in profile
                    // order, into the same FullTimeFilters root and ordering list. Nothing here
                    // clears them first.
                    for (int i = 0; i < profile.Filters.Count; i++)
                    {
                        profileFilter = (ProfileFilter)profile.Filters[i];
                        SetDbConstraints(profileFilter.Filter.SelectConditionNode, root);
                        SetDbOrdering(profileFilter.Filter.OrderConditions, FullTimeFilters.Ordering);
                    }
                }
            }
            finally
            {
                TimeLogStop("SetFullTimeFilters");
            }
        }

        /// <summary>
        /// Maps operator names without regard to case; null or empty text gives Equal. For example,
        /// "FROM" and "ge" give GreaterEqual, and "to" gives LessEqual. Any unknown text, such as
        /// "xyz", gives OnSearchNode rather than an error.
        /// </summary>
        EnumSearchOperator strToSearchOperator(string value)
        {
            if (String.IsNullOrEmpty(value)) return EnumSearchOperator.Equal;

            switch (value.ToLower())
            {
                case "eq":
                case "equal":
                case "isequal":
                    return EnumSearchOperator.Equal;
                case "empty":
                    return EnumSearchOperator.Empty;
                case "gt":
                    return EnumSearchOperator.GreaterThan;
                case "from":
                case "ge":
                    return EnumSearchOperator.GreaterEqual;
                case "lt":
                    return EnumSearchOperator.LessThan;
                case "to":
                case "le":
                    return EnumSearchOperator.LessEqual;
                case "contains":
                    return EnumSearchOperator.Contains;
                case "like":
                    return EnumSearchOperator.Like;
            }

            return EnumSearchOperator.OnSearchNode;

        }

        /// <summary>
        /// Applies full time filter to given collection.
        /// </summary>
        /// <param name="collection"></param>
        public void ApplyFullTimeFilters(BasicCollection collection)
        {
            // Applies three sources in this order: the FullTimeFilters tree, the config condition
            // string parsed by ConditionParser and joined with "and", and the AccountFilter tree.
            // The trees attach under the Parent of the ViewFilter's FilterRoot, which must be a
            // FilterBindOperator or the cast throws.
            if ((FullTimeFilters != null) && FullTimeFilters.HasConstraints)
                SetViewFilter(collection, ((FilterBindOperator)collection.ViewFilter.FilterRoot).Parent, FullTimeFilters.Constraints.Root);
            if (!string.IsNullOrEmpty(CfgFullTimeFilters))
            {
                Quaretix.InShop.Modules.ConditionParser.ApplyRestrictions(businessCore, collection, CfgFullTimeFilters, "and");
            }
            if ((AccountFilter != null) && AccountFilter.HasConstraints)
            {
                SetViewFilter(collection, ((FilterBindOperator)collection.ViewFilter.FilterRoot).Parent, AccountFilter.Constraints.Root);
            }
        }

        /// <summary>
        /// Loaded on first read. A missing key yields the empty default, which is also stored, so
        /// the config is read at most once per ShopManager instance.
        /// </summary>
        public string CfgFullTimeFilters
        {
            get
            {
                if (_cfgFullTimeFilters == null)
                    _cfgFullTimeFilters = GetWebConfigValue("Catalogue.FullTimeFilters", string.Empty);
                return _cfgFullTimeFilters;
            }
        }

        /// <summary>
        /// Setts applied filters into AppliedFilters AdHoc property
        /// </summary>
        /// <param name="searchTable">Conditions, null ignores</param>
        /// <param name="orderingList">List of OrderCondition</param>
        public void SetAppliedFilters(InshopSearchTable searchTable, ArrayList orderingList)
        {
            // Passes both the conditions and the ordering list to SetAdHocFilters for the
            // AppliedFilters object.
            SetAdHocFilters(AppliedFilters, searchTable, orderingList);
        }

        /// <summary>
        /// Setts applied filters into AppliedFilters AdHoc property
        /// </summary>
        /// <param name="searchTable">Conditions, null ignores</param>
        public void SetAppliedFilters(InshopSearchTable searchTable)
        {
            SetAdHocFilters(AppliedFilters, searchTable);
        }

        /// <summary>
        /// Setts applied filters into AppliedFilters AdHoc property
        /// </summary>
        /// <param name="orderingList">List of OrderCondition</param>
        public void SetAppliedFilters(ArrayList orderingList)
        {
            SetAdHocFilters(AppliedFilters, orderingList);
        }

        /// <summary>
        /// Once a non-empty value is found, it is cached in _ActualOrdering and later changes to
        /// the filters are not seen. Lookup order: the first search ordering that has a constraint
        /// and is not pre-ordering; then the first non-empty applied ordering constraint; then the
        /// current display type's "Ordering" config value.
        /// </summary>
        public string ActualOrdering
        {
            get
            {
                if (!string.IsNullOrEmpty(_ActualOrdering)) return _ActualOrdering;

                string strOrdering = string.Empty;
                if ((SearchFilters != null) && SearchFilters.HasOrdering)
                {
                    for (int i = 0; i < SearchFilters.Ordering.Count; i++)
                    {
                        // Each entry must be an OrderCondition, because the as-cast yields null
                        // otherwise and the next line would then fail.
                        OrderCondition order = SearchFilters.Ordering[i] as OrderCondition;
                        strOrdering = order.Constraint;
                        if (!string.IsNullOrEmpty(strOrdering) && !order.IsPreOrdering)
                        {
                            _ActualOrdering = strOrdering;
                            return strOrdering;
                        }
                    }
                }
                if ((AppliedFilters != null) && AppliedFilters.HasOrdering)
                {
                    for (int i = 0; i < AppliedFilters.Ordering.Count; i++)
                    {
                        // The loop stops at the first applied ordering whose constraint text is
                        // not empty.
                        strOrdering = (AppliedFilters.Ordering[i] as OrderCondition).Constraint;
                        if (!string.IsNullOrEmpty(strOrdering))
                                break;
                    }
                    
                }
                if (String.IsNullOrEmpty(strOrdering))
                {
                    // A display-type value of "inherited", in any case, defers to Basic1
                    // ImplicitOrdering. For example, "Inherited" with an ImplicitOrdering of
                    // "Price" gives "Price".
                    string implicitOrdering = (string)GetConfigValue("Basic1", "ImplicitOrdering", typeof(System.String), string.Empty);
                    string actualLayoutType = ActualProductListDisplayType;
                    string _strOrdering = (string)GetConfigValue(actualLayoutType, "Ordering", typeof(System.String), string.Empty);
                    if (_strOrdering.ToLower() != "inherited")
                        strOrdering = _strOrdering;
                    else strOrdering = implicitOrdering;

                    if (strOrdering == null)
                        strOrdering = "ProductName";
                }

                // An empty result is stored, but the early return above treats empty as not
                // cached, so such a result is worked out again on every read.
                _ActualOrdering = strOrdering;
                return strOrdering;
            }
        }

        /// <summary>
        /// Applies applied filters to given collection (ProductCatalog).
        /// </summary>
        /// <param name="collection">Collection to apply filter to.</param>
        public void ApplyAppliedFilters(BasicCollection collection)
        {
            // Attaches the AppliedFilters tree under the Parent of the ViewFilter's FilterRoot.
            // Unlike ApplyFullTimeFilters, it does not check AppliedFilters for null.
            if (AppliedFilters.HasConstraints)
                SetViewFilter(collection, ((FilterBindOperator)collection.ViewFilter.FilterRoot).Parent, AppliedFilters.Constraints.Root);
        }
    }
}
