using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Security.Principal;
using Quaretix.InShop.Modules;
using System.Web.UI.WebControls;
using Quaretix.InShop.Misc.Exceptions;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Modules.StatLog;
using System.Web.UI;
using System.Web;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DynSql;
using System.Linq;

namespace Quaretix.InShop.ShopManager
{
    /// <summary>
    /// Inshop hlavní třída pro řízení jednotlivých instancí
    /// </summary>
    public partial class ShopManager : IDisposable, IBaseShopManager
    {
        #region sprava cache

        /// <summary>
        /// Loads the prefixed param from page cache.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="prefix">The prefix.</param>
        /// <returns></returns>
        public System.Collections.Hashtable LoadPrefixedParamFromPageCache(string name, string prefix)
        {
            // Matches the exact name or any key starting with prefix, ignoring case. Returns null
            // when nothing matches or when PageCache or its "parameters" table is missing.
            System.Collections.Hashtable returnValue = null;
            if (PageCache != null)
            {
                if (PageCache.Contains("parameters"))
                {
                    InShopModuleParametersTable parameterTable = PageCache["parameters"] as InShopModuleParametersTable;
                    foreach (DictionaryEntry entry in parameterTable)
                    {
                        if (entry.Key.ToString().Equals(name, StringComparison.OrdinalIgnoreCase) ||
                            entry.Key.ToString().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            if (returnValue == null)
                                returnValue = new System.Collections.Hashtable();
                            returnValue.Add(entry.Key, entry.Value);
                        }
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Removes the param from page cache.
        /// </summary>
        /// <param name="key">The key.</param>
        public void RemoveParamFromPageCache(string key)
        {
            if (PageCache != null)
            {
                if (PageCache.Contains("parameters"))
                {
                    if (((InShopModuleParametersTable)PageCache["parameters"]).Contains(key))
                        ((InShopModuleParametersTable)PageCache["parameters"]).Remove(key);
                }
            }
        }

        /// <summary>
        /// Updates the param in page cache.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void UpdateParamInPageCache(string key, object value)
        {
            if (PageCache != null)
            {
                // Without an existing "parameters" table nothing is stored; this method never
                // creates the table.
                if (PageCache.Contains("parameters"))
                {
                    InShopModuleParametersTable moduleParameters = (InShopModuleParametersTable)PageCache["parameters"];
                    if (moduleParameters.Contains(key))
                        moduleParameters[key] = value;
                    else
                        ((InShopModuleParametersTable)PageCache["parameters"]).Add(key, value);
                }
            }
        }

        /// <summary>
        /// Saves the data to page cache.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void SaveDataToPageCache(object key, object value)
        {
            // Keys are stored lowercased. Both the original-case and the lowercased entry are
            // removed first so a mixed-case key added elsewhere doesn't stay beside the new one.
            // Example: "SortOrder" is stored as "sortorder". The key must not be null.
            if (pageCache != null)
            {
                if (pageCache.Contains(key))
                    pageCache.Remove(key);
                if (pageCache.Contains(key.ToString().ToLower()))
                    pageCache.Remove(key.ToString().ToLower());

                pageCache.Add(key.ToString().ToLower(), value);
            }
        }

        /// <summary>
        /// Loads the data from page cache.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public object LoadDataFromPageCache(string key)
        {
            object value = null;
            if (PageCache != null)
            {
                // The lookup lowercases the key to match entries written by SaveDataToPageCache.
                if (PageCache.Contains(key.ToLower()))
                    value = pageCache[key.ToLower()];
            }
            return value;
        }


        /// <summary>
        /// Determines whether [is data in page cache] [the specified name].
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>
        /// 	<c>true</c> if [is data in page cache] [the specified name]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsDataInPageCache(string name)
        {
            bool returnValue = false;
            if (pageCache != null)
                returnValue = pageCache.Contains(name.ToLower());
            return returnValue;
        }

        /// <summary>
        /// Loads the prefixed data from page cache.
        /// </summary>
        /// <param name="prefix">The prefix.</param>
        /// <returns></returns>
        public System.Collections.Hashtable LoadPrefixedDataFromPageCache(string prefix)
        {
            // Returns null, not an empty table, when no key matches.
            System.Collections.Hashtable returnValue = null;
            foreach (DictionaryEntry entry in pageCache)
            {
                // The prefix is lowercased but the stored keys are not, so this finds only entries
                // whose keys were written lowercased, as SaveDataToPageCache writes them.
                if (entry.Key.ToString().StartsWith(prefix.ToLower()))
                {
                    if (returnValue == null)
                        returnValue = new System.Collections.Hashtable();

                    returnValue.Add(entry.Key, entry.Value);
                }
            }
            return returnValue;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Vybraný produkt, v akci - aktuálně uložená kopie je přepsána při čtení vlastnosti!
        /// </summary>
        /// <value>The actual selected product.</value>
        public SelectedProduct ActualSelectedProduct
        {
            get
            {
                // The memoized product is reused only while its id still equals ActualProductID;
                // after the id changes the getter looks in the page cache and the database again.
                if ((_actualSelectedProduct != null) && (_actualSelectedProduct.IDProduct == this.ActualProductID))
                    return _actualSelectedProduct;

                SelectedProduct returnValue = null;
                if (PageCache != null)
                    if (PageCache.Contains("ActualSelectedProduct"))
                        returnValue = (SelectedProduct)PageCache["ActualSelectedProduct"];
                //Jestliže PageCache neobsahuje produkt, pak hledej informace o produktu
                if ((returnValue == null) && (ActualProductID > 0))
                {
                    // A missing product (EdbItmNotExists) gives null instead of an exception. The
                    // null is memoized, but the check above never matches null, so the next read
                    // tries again.
                    try
                    {
                        Product product = new Product(BusinessCore, ActualProductID);
                        if (product != null)
                        {
                            returnValue = new SelectedProduct(BusinessCore, product);
                            UpdatePageCache("ActualSelectedProduct", returnValue);
                        }
                    }
                    catch (EdbItmNotExists)
                    {
                        returnValue = null;
                    }
                }
                _actualSelectedProduct = returnValue;
                return returnValue;
            }

            set
            {
                _actualSelectedProduct = value;
                if (PageCache != null)
                {
                    if (PageCache.Contains("ActualSelectedProduct"))
                    {
                        // A different instance with the same IDProduct does not replace the cached
                        // one, so the cache keeps the older object while the field holds the new
                        // one. UpdateActualSelectedProduct always replaces it.
                        if (value == null || (PageCache["ActualSelectedProduct"]) == null)
                            PageCache["ActualSelectedProduct"] = value;
                        else if (((SelectedProduct)PageCache["ActualSelectedProduct"]).IDProduct != value.IDProduct)
                            PageCache["ActualSelectedProduct"] = value;
                    }
                    else
                        PageCache.Add("ActualSelectedProduct", value);
                }
                // The history is kept only when a session exists and the value is not null.
                if (this.FrontEndSession != null && value != null)
                {
                    //ActualSelectedProduct je nastaven a je ulo?en. M??eme do?asn? p?iáznat, ?e se jedná o posledn? nau?en? produkt
                    int LastLearnedProductID = value.IDProduct;
                    History<int> productHistory = null;
                    if (FrontEndSession["LastViewedProducts"] != null)
                        productHistory = (History<int>)FrontEndSession["LastViewedProducts"];
                    if (productHistory == null)
                    {
                        productHistory = new History<int>();
                        FrontEndSession["LastViewedProducts"] = productHistory;
                    }
                    //Pokud je produkt s variantami, odstraníme jeho varianty z Historie
                    if (value.MainGroupingProduct != null)
                    {
                        // Every variant of the group is removed, by both its coupled and its own
                        // id, before the current product is added. A product family then takes
                        // only one place in the history.
                        RemoveProductVariantsFromHistory(value, productHistory);
                    }
                    productHistory.Add(LastLearnedProductID);
                }
                #region Logování
                // A failed stat-log write is swallowed so it never stops the product from being
                // set. Every non-null set logs a view, including setting the same product again.
                try
                {
                    if (value != null)
                    {
                        LogActionInfo logInfo = new LogActionInfo();
                        logInfo.IDItem = value.IDProduct;
                        this.statLogger.LogAction("DoViewProductDetail", logInfo);
                    }
                }
                catch { }
                #endregion
            }
        }

        /// <summary>
        /// Pokud je produkt s variantami, odstraní jeho varianty z Historie naposledy zobrazených
        /// </summary>
        /// <param name="selProduct"></param>
        /// <param name="history"></param>
        private static void RemoveProductVariantsFromHistory(SelectedProduct selProduct, History<int> history)
        {
            for (int i = 0; i < selProduct.MainGroupingProduct.GroupedProducts.Count; i++)
            {
                CoupledProduct vp = selProduct.MainGroupingProduct.GroupedProducts[i];
                history.Remove(vp.IDCoupledProduct);
                history.Remove(vp.IDProduct);
            }
        }

        /// <summary>
        /// Gets the last viewed products.
        /// </summary>
        /// <value>The last viewed products.</value>
        public List<int> LastViewedProducts
        {
            get
            {
                History<int> productHistory = null;
                if (FrontEndSession["LastViewedProducts"] != null)
                    productHistory = (History<int>)FrontEndSession["LastViewedProducts"];
                else
                    productHistory = new History<int>();

                // On the product detail action the newest history entry is the product being
                // shown, so it is trimmed off and the list doesn't offer the current product.
                // Reading ActualSelectedProduct here can load the product from the database.
                if (productHistory.Count > 0 && ActualSelectedProduct != null && ActualSelectedProduct.IDProduct == productHistory.FirstValue && productHistory.FirstValue != 0 && CurrectAction.ToLower() == "doviewproductdetail")
                    return productHistory.TrimFirst();
                else
                    return productHistory;
            }
        }

        /// <summary>
        /// Momentální produkt. Z úsporných důvodů se jedná o produkt, načtený do VariantsenItemlistu
        /// </summary>
        /// <value></value>
        public SelectedProduct CurrentProductItem
        {
            get
            {
                // Once a non-null product is memoized it is returned for the rest of this
                // instance's life; nothing compares it with the current product id.
                if (_currentSelectedProduct != null)
                    return _currentSelectedProduct;

                SelectedProduct returnValue = null;
                if (PageCache != null)
                    if (PageCache.Contains("CurrentProductItem"))
                        returnValue = (SelectedProduct)PageCache["CurrentProductItem"];

                _currentSelectedProduct = returnValue;
                return returnValue;
            }

            set
            {
                _currentSelectedProduct = value;
                if (PageCache != null)
                    if (PageCache.Contains("CurrentProductItem"))
                        PageCache["CurrentProductItem"] = value;
                    else
                        PageCache.Add("CurrentProductItem", value);
            }
        }

        /// <summary>
        /// Akutální detailně načtený produkt
        /// </summary>
        /// <value></value>
        public SelectedProduct ActualDetailedProduct
        {
            get
            {
                if (PageCache != null)
                {
                    if (PageCache["ActualDetailedProduct"] != null)
                        return (SelectedProduct)PageCache["ActualDetailedProduct"];
                    // The product is loaded once and then returned from the page cache without
                    // comparing its id to ActualProductID.
                    if (ActualProductID != 0)
                    {
                        PageCache.Add("ActualDetailedProduct", businessCore.GetSelectedProduct(ActualProductID));
                        return (SelectedProduct)PageCache["ActualDetailedProduct"];
                    }
                }
                return null;
            }

            set
            {
                if (PageCache != null)
                {
                    if (PageCache["ActualDetailedProduct"] != null)
                        PageCache["ActualDetailedProduct"] = value;
                    else
                        PageCache.Add("ActualDetailedProduct", value);
                }
            }
        }

        /// <summary>
        /// Lze aktualizovat pouze ActualSelectedProduct v PageCache!!
        /// </summary>
        public void UpdateActualSelectedProduct(SelectedProduct selProduct)
        {
            // Unlike the ActualSelectedProduct setter, this always replaces the cached instance
            // and neither touches the viewed-products history nor logs a view.
            _actualSelectedProduct = selProduct;
            if (PageCache != null)
            {
                if (PageCache["ActualSelectedProduct"] != null)
                {
                    PageCache["ActualSelectedProduct"] = selProduct;
                }
                else
                    PageCache.Add("ActualSelectedProduct", selProduct);
            }
        }

        /// <summary>
        /// Aktualni control na strance - vyuziti nap pro Rating k detailu produktu
        /// </summary>
        public Control CurrentControl
        {
            get
            {
                if (PageCache != null)
                    if (PageCache["CurrentControl"] != null)
                        return (Control)PageCache["CurrentControl"];
                return null;
            }

            set
            {
                if (PageCache != null)
                {
                    if (PageCache["CurrentControl"] != null)
                        PageCache["CurrentControl"] = value;
                    else
                        PageCache.Add("CurrentControl", value);
                }
            }
        }
        #endregion

        #region InshopViewState

        /// <summary>
        /// Trys the load view state.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="valuetype">The valuetype.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public bool TryLoadViewState(string key, Type valuetype, out object value)
        {
            bool returnValue = false;
            value = null;
            // Any failure, including a failed conversion, gives false with value null. Example: a
            // stored "12" read as typeof(int) gives 12, while a stored "abc" gives false.
            try
            {
                if (FrontEndSession != null && FrontEndSession["InshopViewState"] != null)
                {
                    StateBag viewState = (StateBag)FrontEndSession["InshopViewState"];
                    if (viewState[key] != null)
                    {
                        value = Convert.ChangeType(viewState[key], valuetype);
                        returnValue = true;
                    }
                }
            }
            catch { }

            return returnValue;
        }


        /// <summary>
        /// Loads the view state.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="valuetype">The valuetype.</param>
        /// <returns></returns>
        public object LoadViewState(string key, Type valuetype)
        {
            object value = null;

            // Unlike TryLoadViewState, a failed Convert.ChangeType throws here. Null means the key
            // is absent, so a stored null can't be told apart from a missing one.
            if (FrontEndSession != null && FrontEndSession["InshopViewState"] != null)
            {
                StateBag viewState = (StateBag)FrontEndSession["InshopViewState"];
                if (viewState[key] != null)
                    value = Convert.ChangeType(viewState[key], valuetype);
            }
            return value;
        }

        /// <summary>
        /// Saves the view state.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void SaveViewState(string key, object value)
        {
            if (FrontEndSession != null)
            {
                // StateBag(true) ignores case in keys. The bag lives in the session, so its values
                // outlive the page request, unlike the page's own ViewState.
                if (FrontEndSession["InshopViewState"] == null)
                    FrontEndSession["InshopViewState"] = new StateBag(true);

                StateBag viewState = (StateBag)FrontEndSession["InshopViewState"];
                viewState[key] = value;
            }
        }

        /// <summary>
        /// Removes from view state.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="prefix">The prefix.</param>
        public void RemoveFromViewState(string key, string prefix)
        {
            if (FrontEndSession != null && FrontEndSession["InshopViewState"] != null)
            {
                StateBag viewState = null;
                if (!String.IsNullOrEmpty(key))
                {
                    viewState = (StateBag)FrontEndSession["InshopViewState"];
                    viewState.Remove(key);
                }
                if (!String.IsNullOrEmpty(prefix))
                {
                    viewState = (StateBag)FrontEndSession["InshopViewState"];
                    // The keys are copied first because removing from the StateBag while
                    // enumerating its Keys would break the enumeration.
                    ArrayList al = new ArrayList(viewState.Keys);
                    foreach (object item in al)
                    {
                        // Both sides are lowercased, so prefix "grid_" removes "Grid_Page" and
                        // "GRID_sort". Key and prefix can both be applied in one call.
                        if (item.ToString().ToLower().StartsWith(prefix.ToLower()))
                            viewState.Remove(item.ToString());
                    }
                }
            }
        }
        #endregion

        #region DataBinding

        /// <summary>
        /// Collections the contains.
        /// </summary>
        /// <param name="collection">The collection.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public bool CollectionContains(IInShopCollection collection, IInShopItem item)
        {
            bool returnValue = false;
            // This moves the collection's own cursor and never resets it. The search starts at the
            // current item, not the first, and the cursor is left on the match or at Eof.
            while (!collection.Eof())
            {
                if (collection.CurrentItem().Equals(item))
                {
                    returnValue = true;
                    break;
                }
                collection.Next();
            }
            return returnValue;
        }

        /// <summary>
        /// Fills the data bound control.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="boundControl">The bound control.</param>
        /// <param name="table">The table.</param>
        public void FillDataBoundControl(string name, ListControl boundControl, InshopSelectTable table)
        {
            FillDataBoundControl(name, boundControl, table, true);
        }


        /// <summary>
        /// Fills the data bound control.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="boundControl">The bound control.</param>
        /// <param name="table">The table.</param>
        /// <param name="FirstItemSelectEnabled">if set to <c>true</c> [first item select enabled].</param>
        public void FillDataBoundControl(string name, ListControl boundControl, InshopSelectTable table, bool FirstItemSelectEnabled)
        {
            bool AnyItemSelect = true;

            boundControl.DataSource = table;
            boundControl.DataTextField = "name";
            boundControl.DataValueField = "value";
            boundControl.DataBind();

            System.Collections.Hashtable parameters = LoadPrefixedParamFromPageCache(name, name);
            if (parameters != null)
            {
                AnyItemSelect = false;

                foreach (DictionaryEntry par in parameters)
                {
                    int index = 0;
                    if (par.Key.ToString().Length == name.Length)
                    {
                        for (int i = 0; i < boundControl.Items.Count; i++)
                        {
                            if (par.Value.ToString().CompareTo(boundControl.Items[i].Value) == 0)
                            {
                                index = i;
                                break;
                            }
                        }
                    }
                    else
                    {
                        string indexName = par.Key.ToString().Substring(name.Length);

                        if (indexName.StartsWith("_"))
                            indexName = indexName.Substring(1);

                        index = int.Parse(indexName);
                    }

                    boundControl.Items[index].Selected = true;
                }
            }
            else
            {
                // Table rows and list items are matched by index, which relies on DataBind
                // creating one item per row in table order.
                for (int i = 0; i < table.Count; i++)
                {
                    if (table[i].IsSelected)
                    {
                        boundControl.Items[i].Selected = true;
                        AnyItemSelect = false;
                    }
                }
            }
            // The first item is selected only when no table row is marked IsSelected and
            // FirstItemSelectEnabled is true.
            if ((AnyItemSelect) && (FirstItemSelectEnabled))
                boundControl.SelectedIndex = 0;
        }
        #endregion

        #region Collection

        /// <summary>
        /// Gets or sets the collection ID list.
        /// </summary>
        /// <value>The collection ID list.</value>
        public ArrayList CollectionIDList
        {
            get { return collectionIDList; }
            set { collectionIDList = value; }
        }

        /// <summary>
        /// Kolekce v Session
        /// Unikátní identifikátor kolekce
        /// </summary>
        /// <returns>Unikání hodnota indetifikátoru.</returns>
        public string GetUniqueKey()
        {
            // A new GUID on every call, so the same collection never gets the same key twice.
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Remove a Collection from Table
        /// </summary>
        /// <param name="UK"></param>
        public void RemoveCollectionFromTable(string UK)
        {
            CollectionTable.Remove(UK);
        }

        /// <summary>
        /// Gets the collection by key.
        /// </summary>
        /// <param name="UniqueKey">The unique key.</param>
        /// <returns></returns>
        public IInShopCollection GetCollectionByKey(string UniqueKey)
        {
            return CollectionTable.GetCollection(UniqueKey);
        }

        /// <summary>
        /// Locks the or un lock collection.
        /// </summary>
        /// <param name="UniqueKey">The unique key.</param>
        /// <param name="Lock">if set to <c>true</c> [lock].</param>
        public void LockOrUnLockCollection(string UniqueKey, bool Lock)
        {
            CollectionTable.LockOrUnlock(UniqueKey, Lock);
        }

        /// <summary>
        /// Gets the collection by type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public IInShopCollection GetCollectionByType(Type type)
        {
            return CollectionTable.GetCollectionByType(type);
        }

        /// <summary>
        /// Gets the collection by type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="withInheritedTypes">if set to <c>true</c> [with inherited types].</param>
        /// <returns></returns>
        public IInShopCollection GetCollectionByType(Type type, bool withInheritedTypes)
        {
            return CollectionTable.GetCollectionByType(type, withInheritedTypes);
        }

        /// <summary>
        /// Gets the collection identity.
        /// </summary>
        /// <param name="tagName">Name of the tag.</param>
        /// <returns></returns>
        public string GetCollectionIdentity(string tagName)
        {
            return CollectionTable.GetCollectionIdentity(tagName);
        }

        /// <summary>
        /// Gets the collection identity.
        /// </summary>
        /// <returns></returns>
        public string GetCollectionIdentity()
        {
            return CollectionTable.GetCollectionIdentity();
        }

        /// <summary>
        /// Gets or sets index of the actual product.
        /// </summary>
        /// <value>Index of the actual product.</value>
        public int ActualProductIndex
        {
            get
            {
                return this._ActualProductIndex;
            }
            set
            {
                this._ActualProductIndex = value;
            }
        }

        /// <summary>
        /// Gets the count of the actual collection items.
        /// </summary>
        /// <value>The count of the actual collection items.</value>
        public int ActualCollectionItemsCount
        {
            get
            {
                if (CollectionTable.Count > 0)
                    return CollectionTable.GetLastCollection().Count;
                return 0;
            }
        }

        /// <summary>
        /// Gets the actual collection used query.
        /// </summary>
        /// <value>The actual collection used query.</value>
        public string ActualCollectionUsedQuery
        {
            get
            {
                if (CollectionTable.Count > 0)
                {
                    BasicCollection resCollection = CollectionTable.GetLastCollection() as BasicCollection;
                    if (resCollection != null)
                        return resCollection.UsedQuery;
                    return null;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the actual collection time.
        /// </summary>
        /// <value>The actual collection time.</value>
        public TimeSpan ActualCollectionTime
        {
            get
            {
                if (CollectionTable.Count > 0)
                {
                    BasicCollection resCollection = CollectionTable.GetLastCollection() as BasicCollection;
                    if (resCollection != null)
                        return resCollection.OpeningTime;
                    // TimeSpan.MinValue, not zero, marks "no time", so callers have to test for
                    // it.
                    return TimeSpan.MinValue;
                }
                return TimeSpan.MinValue;
            }
        }

        /// <summary>
        /// Gets or sets the index of the actual collection item.
        /// </summary>
        /// <value>The index of the actual collection item.</value>
        public int ActualCollectionItemIndex
        {
            get
            {
                // The getter is 1-based (RecNo + 1), but the setter writes RecNo directly.
                // Example: RecNo 0 reads as 1, and setting 5 then reads as 6.
                if (CollectionTable.Count > 0)
                    return CollectionTable.GetLastCollection().RecNo + 1;
                return 0;
            }
            set
            {
                CollectionTable.GetLastCollection().RecNo = value;
            }
        }

        /// <summary>
        /// Gets the index of the actual collection item on page.
        /// </summary>
        /// <value>The index of the actual collection item on page.</value>
        public int ActualCollectionItemIndexOnPage
        {
            get
            {
                // This assumes a 1-based page index. Example: item 47, page 3, page size 20 gives
                // 47 - 40 = 7. With no collection every term is 0, so the result is 0.
                return this.ActualCollectionItemIndex - ((this.ActualCollectionPageIndex - 1) * this.ActualCollectionPageSize);
            }
        }

        /// <summary>
        /// Gets the actual collection page count.
        /// </summary>
        /// <value>The actual collection page count.</value>
        public int ActualCollectionPageCount
        {
            get
            {
                if (CollectionTable.Count > 0)
                    return CollectionTable.GetLastRecord().PageCount;
                return 0;
            }
        }

        /// <summary>
        /// Keep an actual collection
        /// </summary>
        /// <value></value>
        public IInShopCollection ActualCollection
        {
            get
            {
                if (CollectionTable.Count > 0)
                    return CollectionTable.GetLastRecord().Collection;
                return null;
            }
        }

        /// <summary>
        /// Zjistí směr řazení aktuální kolekce podle daného sloupce
        /// </summary>
        /// <param name="Constraint">Atribut k porovnání, CASE IN- SENSITIVE</param>
        /// <returns>negace příznaku sestupného řazení pro daný sloupec; false, pokud podle něj není řazeno</returns>
        public bool IsSortDescendant(string Constraint)
        {
            bool returnValue = false;
            if (CollectionTable.Count > 0)
            {
                IInShopCollection rcol = CollectionTable.GetLastRecord().Collection;
                OrderingSet ordSet = (rcol as BasicCollection).DynamicSql.Ordering;

                for (int i = 0; i < ordSet.Count; i++)
                {
                    // The column name is matched without regard to case, and the first matching
                    // ordering entry decides the result.
                    if (String.Compare(ordSet[i].Constraint.Name, Constraint, true) == 0)
                        return !ordSet[i].IsDesc;
                }
            }
            return returnValue;
        }


        /// <summary>
        /// Gets the actual collection page size.
        /// </summary>
        /// <value>The actual collection page size.</value>
        public int ActualCollectionPageSize
        {
            get
            {
                if (CollectionTable.Count > 0)
                    return CollectionTable.GetLastRecord().PageSize;
                return 0;
            }
        }

        /// <summary>
        /// Gets the index of the actual collection page.
        /// </summary>
        /// <value>The index of the actual collection page.</value>
        public int ActualCollectionPageIndex
        {
            get
            {
                if (CollectionTable.Count > 0)
                    return CollectionTable.GetLastRecord().PageIndex;
                return 0;
            }
        }

        /// <summary>
        /// Pro produktové kolekce jsou při potřebě doplněny timestampy
        /// </summary>
        /// <param name="IDLevel">The ID level.</param>
        /// <param name="checkStoreStateChanges">if set to <c>true</c> store state changes are checked.</param>
        /// <param name="collection">The collection.</param>
        public void OverrideCacheOnProductsCollection(int IDLevel, bool checkStoreStateChanges, BasicCollection collection)
        {
            DateTime? storeTime = null;
            DateTime? catalogTime = null;

            ShopManager parent = this;
            if (parent != null)
            {
                // The catalogue time only ever moves CacheExpirationTime forward. Example:
                // expiration 10:00, catalogue updated at 10:05, so expiration becomes 10:05; a
                // catalogue time of 9:50 leaves 10:00.
                catalogTime = parent.GetCatalogUpdateTimeForLevel(IDLevel);

                if (catalogTime.HasValue)
                {
                    if (catalogTime.Value > collection.CacheExpirationTime)
                        collection.CacheExpirationTime = catalogTime.Value;
                }

                //Dynamic in-store filter
                bool dynInstoreFilter = getIsDynamicInStoreFilterApplied(collection);
                // The store-state time is read only when asked for or when the collection filters
                // on stock amounts; otherwise stock changes never affect the cache expiration
                // here.
                if (checkStoreStateChanges || dynInstoreFilter)
                {
                    //Jsou podporovány lokální zmìny stavu skladu, takže zkouset pøidat i store_state_update_time.
                    storeTime = parent.GetStoreStateUpdateTimeForLevel(IDLevel);
                }
                if (storeTime.HasValue && storeTime.Value > collection.CacheExpirationTime)
                {
                    // With a stock-amount filter, stock changes can change which rows match at
                    // all, so the whole collection's expiration moves forward instead of adding an
                    // item patch.
                    if (dynInstoreFilter)
                    {
                        //Pokud aplikace používá dynamický instore filtr, pak musíme celou kolekci nenahrazovat pouze èástmi (patche), ale nahraï celou
                        collection.CacheExpirationTime = storeTime.Value;
                    }
                    else
                    {
                        // Without a Page there is no application state to read, so no patch is
                        // added and the expiration stays as it was.
                        if (this.Page != null)
                        {
                            // This takes the later of the application-wide "StoreStateUpdateTime"
                            // and the level's store time. Example: application 10:02 and level
                            // 10:07 gives 10:07.
                            DateTime lastSearchPeriodTime = StaticFunctions.ConvertToDateTime(Page.Application["StoreStateUpdateTime"], DateTime.MinValue);

                            if ((storeTime.HasValue) && (storeTime.Value > lastSearchPeriodTime))
                                lastSearchPeriodTime = storeTime.Value;

                            bool hasChange = lastSearchPeriodTime > collection.CacheExpirationTime;
                            if (hasChange)
                            {
                                // When "LastStoreStateUpdateTime" is missing from application
                                // state, the value from the line above is used instead.
                                DateTime firstSearchTime = StaticFunctions.ConvertToDateTime(Page.Application["LastStoreStateUpdateTime"], lastSearchPeriodTime);
                                PatchCollection patch = new StoreStatePatchCollection(collection, typeof(StoreStatePatchCollection), string.Empty, BasicCollection.LoadingModeEnum.OnNextItemInvalidated);
                                patch.FirstInvalidationTime = lastSearchPeriodTime;
                                patch.LastInvalidationTime = firstSearchTime;
                                // The patch only refreshes items already in the collection and
                                // never drops rows from it.
                                patch.RemovingEnabled = false;
                                collection.AddPatchCollection(patch);
                            }
                        }
                    }
                }
            }
        }

        private bool getIsDynamicInStoreFilterApplied(BasicCollection coll)
        {
            WhereFilterValue filterValue = null;
            // Skládá se z filtrù dynSqlWhere i z ViewFilters. Øeší se ale pouze atributy souèástèícechse filtrovací logické strukturì. 
            // Je zde poèítáno s tím, že v ViewFilters je umístìn filtr OnStore...(pokud se takový používá).

            string[] ViewFiltersToTest = new string[] { "amountinstore", "onstorecombine", "onstoreamount","onstorecombinesubtract", "onstoreamountsubtract"};

            // View filters are checked before the DynamicSql filters. Both roots must be
            // FilterBindOperator, or the cast throws InvalidCastException.
            filterValue = ((FilterBindOperator)coll.ViewFilter.FilterRoot).IsAppliedAnyConstrLowercase(ViewFiltersToTest);
            if (filterValue != null)
                return true;

            filterValue = ((FilterBindOperator)coll.DynamicSql.FilterRoot).IsAppliedAnyConstrLowercase(ViewFiltersToTest);
            return (filterValue != null);
        }
        #endregion

        #region Error
        /// <summary>
        /// Gets the error list.
        /// </summary>
        /// <value>The error list.</value>
        public ErrorList ErrorList
        {
            get
            {
                return errorList;
            }
        }

        /// <summary>
        /// Gets the error list.
        /// </summary>
        /// <value>The error list.</value>
        public ErrorList TagErrorList
        {
            get
            {
                return tagErrorList;
            }
        }

        /// <summary>
        /// Gets the error and get it from the error queue.
        /// </summary>
        /// <returns></returns>
        public Error GetFirstError()
        {
            Error returnValue = null;
            if (errorList != null)
                returnValue = errorList.GetFirstError();
            return returnValue;
        }

        /// <summary>
        /// Gets the last error.
        /// </summary>
        /// <returns></returns>
        public Error GetLastError()
        {
            Error returnValue = null;
            if (errorList != null)
                returnValue = errorList.GetLastError();
            return returnValue;
        }

        /// <summary>
        /// Sets the last exception.
        /// </summary>
        /// <param name="lastException">The last exception.</param>
        public void SetLastError(Exception lastException)
        {

            SetLastError(lastException, true);
        }
        public void SetLastError(Exception lastException, bool LogToTB)
        {
            // The list is created on demand here only. Passing null clears every stored error
            // instead of adding one.
            if (errorList == null)
                errorList = new ErrorList();

            if (lastException == null)
                errorList.Clear();
            else
            {
                errorList.Add(lastException);
                // Only this overload can skip the database log; every other SetLastError overload
                // always logs.
                if (LogToTB)
                    LogToDB(lastException);
            }
        }

        public void SetLastTagError(Exception lastException)
        {
            tagErrorList.Add(lastException);
        }

        /// <summary>
        /// Sets the last exception.
        /// </summary>
        /// <param name="error">The Error.</param>
        public void SetLastError(Error error)
        {
            if (error == null)
                errorList.Clear();
            else
            {
                errorList.Add(error);
                LogToDB(error);
            }
        }


        /// <summary>
        /// Sets the last error.
        /// </summary>
        /// <param name="lastException">The last exception.</param>
        /// <param name="userMessage">The user message.</param>
        public void SetLastError(Exception lastException, string userMessage)
        {
            errorList.Add(lastException, userMessage);
            Error err = new Error(lastException, userMessage, null);
            LogToDB(err);
        }

        /// <summary>
        /// Sets the last error.
        /// </summary>
        /// <param name="lastException">The last exception.</param>
        /// <param name="userArray">The user array.</param>
        public void SetLastError(Exception lastException, ArrayList userArray)
        {
            errorList.Add(lastException, userArray);
            Error err = new Error(lastException, null, userArray);
            LogToDB(err);
        }

        /// <summary>
        /// Sets the last error.
        /// </summary>
        /// <param name="lastException">The last exception.</param>
        /// <param name="userMessage">The user message.</param>
        /// <param name="userArray">The user array.</param>
        public void SetLastError(Exception lastException, string userMessage, ArrayList userArray)
        {
            errorList.Add(lastException, userMessage, userArray);
            Error err = new Error(lastException, userMessage, userArray);
            LogToDB(err);
        }

        /// <summary>
        /// Updates the last error.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <param name="exc">The exc.</param>
        /// <param name="userArrayItem">The user array item.</param>
        public void UpdateLastError(ref Error error, Exception exc, string userArrayItem)
        {
            // exc is used only when a new Error is created; an existing error keeps its
            // LastException. The new instance goes back to the caller through ref.
            if (error == null)
            {
                error = new Error();
                error.LastException = exc;
            }
            if (error.UserArray == null)
                error.UserArray = new ArrayList();

            error.UserArray.Add(userArrayItem);
        }

        /// <summary>
        /// Updates the last error.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <param name="exc">The exc.</param>
        /// <param name="tableKey">The table key.</param>
        /// <param name="tableValue">The table value.</param>
        public void UpdateLastError(ref Error error, Exception exc, object tableKey, object tableValue)
        {
            if (error == null)
            {
                error = new Error();
                error.LastException = exc;
            }
            if (error.UserTable == null)
                error.UserTable = new Hashtable();
            // Removing first lets a repeated key overwrite its value, where Hashtable.Add would
            // throw ArgumentException.
            if (error.UserTable.Contains(tableKey))
                error.UserTable.Remove(tableKey);
            error.UserTable.Add(tableKey, tableValue);
        }

        private string GetDetailException(Exception ex)
        {
            string returnValue = string.Empty;
            Exception iter = ex;
            try
            {
                // Walks the InnerException chain from the outermost exception inward and appends
                // one block per level.
                while (iter != null)
                {
                    if (iter.StackTrace != null)
                        returnValue = returnValue + "\nError Message:" + iter.Message.ToString() + "\nStack Trace:" + iter.StackTrace.ToString();
                    else
                        returnValue = returnValue + "\nError Message:" + iter.Message.ToString();
                    returnValue = returnValue + "\nExtra details:\n";
                    // An exception that carries Data contributes only its Data entries. Otherwise
                    // the template control and the full ToString are appended, and ToString
                    // already includes the inner exceptions, so their details can repeat in later
                    // blocks.
                    if (iter.Data != null && iter.Data.Count > 0)
                    {
                        foreach (DictionaryEntry item in iter.Data)
                        {
                            returnValue += string.Format("Variable '{0}' has value: {1}\n", item.Key, item.Value);
                        }
                    }
                    else
                    {
                        if (this.Page != null && this.Page.TemplateControl != null)
                            returnValue += this.Page.TemplateControl.ToString();

                        returnValue += iter.ToString();
                    }
                    iter = iter.InnerException;
                }
            }
            catch { }

            return returnValue;
        }

        /// <summary>
        /// Gets the detail error.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <returns></returns>
        public string GetDetailError(Error error)
        {
            // The result holds the user array, then the user message, then the exception detail.
            // Every UserArray item must be a string, or the foreach throws InvalidCastException.
            string returnValue = GetDetailException(error.LastException);
            StringBuilder dynamicMessages = null;

            if (error.UserArray != null && error.UserArray.Count > 0)
            {
                dynamicMessages = new StringBuilder();
                dynamicMessages.Append("Uživatelské pole:\r\n");
                foreach (string err in error.UserArray)
                {
                    dynamicMessages.Append(err + "\r\n");
                }
                dynamicMessages.Append("\r\n\r\n");
            }

            if (!String.IsNullOrEmpty(error.UserMessage))
            {
                if (dynamicMessages == null)
                    dynamicMessages = new StringBuilder();
                dynamicMessages.Append("Uživatelská zpráva:\r\n");
                dynamicMessages.Append(error.UserMessage + "\r\n");
                dynamicMessages.Append("\r\n\r\n");
            }
            if (dynamicMessages != null)
                return dynamicMessages.ToString() + returnValue;
            return returnValue;
        }

        public object SystemMessage
        {
            get
            {
                return _SystemMessage;
            }
            set
            {
                _SystemMessage = value;
            }
        }


        public System.Collections.Hashtable SystemMessageConsts
        {
            get
            {
                return _SystemMessageConsts;
            }
            set
            {
                _SystemMessageConsts = value;
                // Assigning null stores an empty table, so after any set the getter never returns
                // null.
                if (_SystemMessageConsts == null)
                    _SystemMessageConsts = new Hashtable();
            }
        }
        #endregion

        #region LayoutFilter

        /// <summary>
        /// Filtry o nezm?n?ném kontextu rozd?lu dat na str?nce, nap?. filtr dle ceny - chce by ji? \
        /// klient dohledal barvu automatu, simulovali jsme, ?e produkty z automatu obsahuj? vlastnost
        /// Barva a za pomoci tohoto kontextu a výrazu Like a ( Automaty % Modré) vyfiltrovali naše
        /// odpov?dní produkty
        /// </summary>
        public LayoutFilters FullTimeFilters
        {
            get
            {
                // The first read stores an empty LayoutFilters in the session. Null comes back
                // only without a session, and nothing is memoized here, unlike AppliedFilters.
                if (this.FrontEndSession != null)
                    if (this.FrontEndSession["FullTimeFilters"] != null)
                        return (LayoutFilters)this.FrontEndSession["FullTimeFilters"];
                    else
                    {
                        this.FrontEndSession.Add("FullTimeFilters", new LayoutFilters());
                        return (LayoutFilters)this.FrontEndSession["FullTimeFilters"];
                    }
                return null;
            }
            set
            {
                if (this.FrontEndSession != null)
                    if (this.FrontEndSession["FullTimeFilters"] != null)
                        this.FrontEndSession["FullTimeFilters"] = value;
                    else
                        this.FrontEndSession.Add("FullTimeFilters", value);
            }
        }

        /// <summary>
        /// Gets or sets the applied filters.
        /// </summary>
        /// <value>The applied filters.</value>
        public LayoutFilters AppliedFilters
        {
            get
            {
                // The session value is read only once per instance. Without a session, null is
                // memoized and stays null even if a session appears later.
                if (!_AppliedFiltersLoaded)
                {
                    if (this.FrontEndSession != null)
                        if (this.FrontEndSession["AppliedFilters"] != null)
                            _AppliedFilters = (LayoutFilters)this.FrontEndSession["AppliedFilters"];
                        else
                        {
                            this.FrontEndSession.Add("AppliedFilters", new LayoutFilters());
                            _AppliedFilters = (LayoutFilters)this.FrontEndSession["AppliedFilters"];
                        }
                    else
                    {
                        _AppliedFilters = null;
                    }
                    _AppliedFiltersLoaded = true;
                }
                return _AppliedFilters;
            }
            set
            {
                _AppliedFilters = value;
                _AppliedFiltersLoaded = true;
                if (this.FrontEndSession != null)
                    if (this.FrontEndSession["AppliedFilters"] != null)
                        this.FrontEndSession["AppliedFilters"] = value;
                    else
                        this.FrontEndSession.Add("AppliedFilters", value);
            }
        }

        /// <summary>
        /// Gets or sets the count items on page.
        /// </summary>
        /// <value>The count items on page.</value>
        public int CountItemsOnPage
        {
            get
            {
                if (!_CountItemsOnPage.HasValue)
                {
                    if (this.FrontEndSession != null)
                        if (this.FrontEndSession["CountItemsOnPage"] != null)
                            _CountItemsOnPage = (int)this.FrontEndSession["CountItemsOnPage"];
                        else
                        {
                            // int.MinValue means "not set", so callers must check for it before
                            // using the value as a count. A session value that is not a boxed int
                            // makes the cast throw.
                            _CountItemsOnPage = int.MinValue;
                        }
                    else
                    {
                        _CountItemsOnPage = int.MinValue;
                    }
                }
                return _CountItemsOnPage.Value;
            }
            set
            {
                _CountItemsOnPage = value;
                if (this.FrontEndSession != null)
                    if (this.FrontEndSession["CountItemsOnPage"] != null)
                        this.FrontEndSession["CountItemsOnPage"] = value;
                    else
                        this.FrontEndSession.Add("CountItemsOnPage", value);
            }
        }


        public LayoutFilters SearchFilters
        {
            get
            {
                if (!_SearchFiltersLoaded)
                {
                    if (this.FrontEndSession != null)
                        if (this.FrontEndSession["SearchFilters"] != null)
                            _SearchFilters = (LayoutFilters)this.FrontEndSession["SearchFilters"];
                        else
                        {
                            this.FrontEndSession.Add("SearchFilters", new LayoutFilters());
                            _SearchFilters = (LayoutFilters)this.FrontEndSession["SearchFilters"];
                        }
                    else
                    {
                        _SearchFilters = null;
                    }
                    _SearchFiltersLoaded = true;
                }
                return _SearchFilters;
            }
            set
            {
                _SearchFilters = value;
                _SearchFiltersLoaded = true;
                if (this.FrontEndSession != null)
                    if (this.FrontEndSession["SearchFilters"] != null)
                        this.FrontEndSession["SearchFilters"] = value;
                    else
                        this.FrontEndSession.Add("SearchFilters", value);
            }
        }

        /// <summary>
        /// Zjistí, jde-li o rozšířené vyhledávání
        /// </summary>
        /// <value>True, jestliže SearchFilters obsahují některé z omezení vyhledávání podle názvu, katalogového čísla nebo popisu produktu.</value>
        public bool IsAdvancedSearch
        {
            get
            {
                // Reading SearchFilters creates an empty filter set in the session when none
                // exists yet.
                if (SearchFilters != null && SearchFilters.HasConstraints)
                {
                    return IsAppledConstraint("ProductName", string.Empty, false)
                        || IsAppledConstraint("ProductCatalogueNumber", string.Empty, false)
                        || IsAppledConstraint("ProductDescription", string.Empty, false)
                        || IsAppledConstraint("ProductEnhancedDescription", string.Empty, false);
                }
                else
                    return false;
            }
        }

        public LayoutFilters AccountFilter
        {
            get
            {
                if (!_AccountFilterLoaded)
                {
                    // When account filters are disabled nothing is loaded and null is returned.
                    // When enabled, the result is computed once for the account current at first
                    // read, and a null result is kept.
                    if (AccountFiltersEnabled)
                    {
                        _AccountFilter = getAccountFilter(BusinessCore.UserSession.UserAccount);
                        _AccountFilterLoaded = true;
                    }
                }

                return _AccountFilter;
            }
        }
        internal bool AccountFiltersEnabled
        {
            get
            {
                // The configuration value is read once and then cached for this instance.
                if(!_AccountFiltersEnabled.HasValue)
                    _AccountFiltersEnabled = getWebConfigValue("Catalogue.AccountFilters.Enabled", true);
                
                return _AccountFiltersEnabled.Value;
            }
        }
        /// <summary>
        /// Zjistí, je-li produkt pøístupný pro pøihlášeného uživatele. Vychází ze filtrovacích pravidel závislých na 
        /// uživatelském úètu, jež jsou nastavena v tabulce block_statement_accounts.
        /// </summary>
        public bool IsProductEnabledForAccount(Product product)
        {
            // With no account filter list, every product is allowed.
            if(FiltersForAccount != null)
            {
                return FiltersForAccount.IsProductEnabled(product);
            }
            return true;
        }
        internal FiltersForAccountList FiltersForAccount
        {
            get
            {
                // Jsou získány poprvé
                if ((_filtersForAccount == null))
                {
                    if (AccountFiltersEnabled)
                        _filtersForAccount = getFiltersForAccount(BusinessCore.UserSession.UserAccount);
                }
                return _filtersForAccount;
            }
        }

        private FiltersForAccountList getFiltersForAccount(Account account)
        {
            // Jsou nalezeny všechny pøíslušné zákazy pro RightsHoldery (stavící produkty) speciálnì vázané pro pøihlášeného uživatele 
            // a ty které jsou na speciální úèty nenavázané.
            FilterForRightsHolderList disabling = this.createDisablingFiltersList(account);

            // Nyní jsou získányváhy pøiøazené jednotlivým výrobcùm
            FilterForRightsHolderList enabling = this.createEnablingFiltersList(account);

            // Disabling rules drive the result. With none, the enabling weights are ignored and an
            // empty list is returned rather than null.
            if (disabling.Count > 0)
            {
                // Protože je tøídìna sestupnì, je v poøadí sleva první záznam obsahující to nejvìtší povolení tedy [0].EnabledOnDegree.

                // Toto je tabulka, v níž budou jednotlivé záznamy sestupnì tøízeny dle vahy vlastníkù práv
                // a vidìt v ní budou ty, které mají zákaz na daném nejvìtším úètu, pokud jej mají vùbec.
                return this.createFiltersForAccount(disabling, enabling);
            }

            return new FiltersForAccountList();
        }
        private LayoutFilters getAccountFilter(Account account)
        {
            // Jsou nalezeny všechny pøíslušné zákazy pro RightsHoldery (stavící produkty) speciálnì vázané pro pøihlášeného uživatele 
            // a ty které jsou na speciální úèty nenavázané.
            FilterForRightsHolderList disabling = this.createDisablingFiltersList(account);

            // Nyní jsou získány váhy pøiøazené jednotlivým výrobcùm
            FilterForRightsHolderList enabling = this.createEnablingFiltersList(account);

            // Unlike getFiltersForAccount, this returns null, not an empty filter set, when there
            // are no disabling rules.
            if (disabling.Count > 0)
            {
                // Protože je tøídìna sestupnì, je v poøadí sleva první záznam obsahující to nejvìtší povolení tedy [0].EnabledOnDegree.

                // Toto je tabulka, v níž budou jednotlivé záznamy sestupnì tøízeny dle vahy vlastníkù práv
                // a vidìt v ní budou ty, které mají zákaz na daném nejvìtším úètu, pokud jej mají vùbec.
                FiltersForAccountList accountFilters = this.createFiltersForAccount(disabling, enabling);

                return this.createLayoutFilters(accountFilters);
            }
            return null;
        }
        #endregion
    }
}
