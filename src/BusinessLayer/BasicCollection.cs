using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer.BusinessConfig;
using Quaretix.InShop.BusinessLayer.DynSql;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Base of the collections read through a <see cref="DynSql.DynamicSql"/> query: the
    /// collection's own filter and ordering (setFilterCondition, setOrdering, ...), a
    /// <see cref="DynSql.ViewFilter"/> laid over it by the presentation, loading on first use (all
    /// rows, or page by page when PageSize is set: TOP n and skipping rows in the reader), a
    /// cursor for tags (IInShopCollection), reload when CacheExpirationTime passes the load time,
    /// and patches that refresh items as they are read. Derived classes give the query and make
    /// items from rows; constraints (named fields) come from DefineConstraint or, when not
    /// defined there, from the business layer configuration.
    /// </summary>
    public abstract class BasicCollection : InShopCursorCollection, IEnumerable
    {
        /// <summary>
        /// When a patch collection does its work.
        /// </summary>
        public enum LoadingModeEnum
        {
            /// <summary>On each item the first time it is read after the patch was added.</summary>
            OnNextItemInvalidated = 0,
            /// <summary>On all loaded items as soon as the patch is added (and after each load).</summary>
            Immediately = 1
        }

        private readonly BusinessCore _businessCore;
        private readonly string _name;
        private readonly DynamicSql _dynamicSql;
        private readonly ViewFilter _viewFilter;
        private readonly Dictionary<string, ConstraintDef> _constraints = new Dictionary<string, ConstraintDef>(StringComparer.OrdinalIgnoreCase);
        private readonly List<PatchCollection> _patches = new List<PatchCollection>();

        private List<IInShopItem> _items;
        private int _itemsStart;
        private int? _count;
        private DateTime _loadedAt;
        private int _maxCount;
        private int _pageSize;

        /// <summary>
        /// Creates the collection of the given query.
        /// </summary>
        /// <param name="businessCore">Business core (database engine, configuration).</param>
        /// <param name="name">Name of the collection (used in logs).</param>
        /// <param name="selectList">Columns read by CreateItem.</param>
        /// <param name="fromSql">FROM part (tables and joins, without FROM).</param>
        /// <param name="paramsSubQuery">Sub-query that parameter filter pairs are tested in, or null.</param>
        protected BasicCollection(BusinessCore businessCore, string name, string selectList, string fromSql, string paramsSubQuery)
        {
            _businessCore = businessCore;
            _name = name ?? GetType().Name;
            _dynamicSql = new DynamicSql(selectList, fromSql, paramsSubQuery);
            _viewFilter = new ViewFilter(paramsSubQuery);
            CacheExpirationTime = DateTime.MinValue;
        }

        #region Properties

        /// <summary>
        /// The business core the collection reads through.
        /// </summary>
        public BusinessCore BusinessCore
        {
            get { return _businessCore; }
        }

        /// <summary>
        /// The collection's own query. Changing it after a load needs <see cref="Refresh"/>.
        /// </summary>
        public DynamicSql DynamicSql
        {
            get { return _dynamicSql; }
        }

        /// <summary>
        /// Filter and ordering of the presentation. Changing it after a load needs <see cref="Refresh"/>.
        /// </summary>
        public ViewFilter ViewFilter
        {
            get { return _viewFilter; }
        }

        /// <summary>
        /// Loaded data older than this time is read again on the next access.
        /// </summary>
        public DateTime CacheExpirationTime { get; set; }

        /// <summary>
        /// Key of a precalculated combination of product parameters the query may use.
        /// </summary>
        public string CombinedPropertyKey { get; set; }

        /// <summary>
        /// True when the collection can query by CombinedPropertyKey; collections without
        /// precalculated combinations answer false.
        /// </summary>
        public virtual bool IsCombinedPropertyKeyQueryEnabled
        {
            get { return false; }
        }

        /// <summary>
        /// How long the last query took (TimeSpan.Zero before the first one).
        /// </summary>
        public TimeSpan OpeningTime { get; private set; }

        /// <summary>
        /// Text of the last query.
        /// </summary>
        public string UsedQuery { get; private set; }

        /// <summary>
        /// Rows read per query; 0 reads all rows at once.
        /// </summary>
        public int PageSize
        {
            get { return _pageSize; }
            set
            {
                _pageSize = value < 0 ? 0 : value;
                Refresh();
            }
        }

        /// <summary>
        /// Number of rows.
        /// </summary>
        public override int Count
        {
            get
            {
                ensureCount();
                return _count.Value;
            }
        }

        #endregion

        #region Constraints, filters, ordering

        /// <summary>
        /// Defines a constraint of this collection (named field).
        /// </summary>
        protected void DefineConstraint(string name, string fieldSql, EnumConstraintDataType dataType)
        {
            DefineConstraint(name, fieldSql, dataType, null);
        }

        /// <summary>
        /// Defines a constraint of this collection whose field lies in a related table.
        /// </summary>
        protected void DefineConstraint(string name, string fieldSql, EnumConstraintDataType dataType, string existsSql)
        {
            _constraints[name] = new ConstraintDef(name, fieldSql, dataType, existsSql);
        }

        /// <summary>
        /// The constraint of the given name: the collection's own, else the configured one; null
        /// when neither exists.
        /// </summary>
        public ConstraintDef GetConstraint(string name)
        {
            ConstraintDef def;
            if (name != null && _constraints.TryGetValue(name, out def))
                return def;
            return _businessCore.Config != null ? _businessCore.Config.GetConstraint(name) : null;
        }

        private ConstraintDef getConstraintOrThrow(string name)
        {
            ConstraintDef def = GetConstraint(name);
            if (def == null)
                throw new EConstraintMissing(string.Format("Constraint {0} not found (collection {1})", name, _name));
            return def;
        }

        /// <summary>
        /// The field equals the value (replaces an earlier equality on the same field).
        /// </summary>
        public void setFilterCondition(string constraint, object value)
        {
            setFilterCondition(constraint, value, EnumCompareOperator.Equal);
        }

        /// <summary>
        /// The field compared with the value; replaces an earlier condition on the same field
        /// with the same operator, so a field can be bounded from both sides.
        /// </summary>
        public void setFilterCondition(string constraint, object value, EnumCompareOperator compareOperator)
        {
            ConstraintDef def = getConstraintOrThrow(constraint);
            FilterBindOperator root = (FilterBindOperator)_dynamicSql.FilterRoot;
            WhereFilterValue existing = null;
            foreach (FilterNode node in root.Nodes)
            {
                WhereFilterValue v = node as WhereFilterValue;
                if (v != null && string.Equals(v.Constraint.Name, def.Name, StringComparison.OrdinalIgnoreCase) && v.CompareOperator == compareOperator)
                {
                    existing = v;
                    break;
                }
            }
            if (existing == null)
            {
                existing = root.AddFilterValue(def);
                existing.CompareOperator = compareOperator;
            }
            existing.Value = value;
            Refresh();
        }

        /// <summary>
        /// The field has one of the values.
        /// </summary>
        public void setFilterConditionIn(string constraint, IEnumerable values)
        {
            List<object> list = new List<object>();
            if (values != null)
            {
                foreach (object v in values)
                    list.Add(v);
            }
            if (list.Count == 0)
            {
                // one of no values: no row matches
                ConstraintDef def = getConstraintOrThrow(constraint);
                FilterBindOperator none = ((FilterBindOperator)_dynamicSql.FilterRoot).AddFilterOperator(EnumBindOperator.AND);
                WhereFilterValue isNull = none.AddFilterValue(def);
                isNull.CompareOperator = EnumCompareOperator.Empty;
                WhereFilterValue notNull = none.AddFilterValue(def);
                notNull.CompareOperator = EnumCompareOperator.Empty;
                notNull.Value = false;
                Refresh();
                return;
            }
            setFilterCondition(constraint, list, EnumCompareOperator.Equal);
        }

        /// <summary>
        /// Orders by the field only.
        /// </summary>
        public void setOrdering(string constraint, bool desc)
        {
            _dynamicSql.Ordering.Clear();
            addOrdering(constraint, desc);
        }

        /// <summary>
        /// Adds ordering by the field after the existing ones.
        /// </summary>
        public void addOrdering(string constraint, bool desc)
        {
            Ordering o = new Ordering(getConstraintOrThrow(constraint));
            o.IsDesc = desc;
            _dynamicSql.Ordering.Add(o);
            Refresh();
        }

        #endregion

        #region Loading

        /// <summary>
        /// Makes an item of the current row of the reader.
        /// </summary>
        protected abstract IInShopItem CreateItem(SqlDataReader reader);

        /// <summary>
        /// Drops the loaded rows; the next access queries again.
        /// </summary>
        public void Refresh()
        {
            _items = null;
            _itemsStart = 0;
            _count = null;
        }

        /// <summary>
        /// Item by position (0-based).
        /// </summary>
        public IInShopItem GetObject(int index)
        {
            checkIndex(index);
            if (!isLoaded(index))
            {
                int skip, take;
                pageOf(index, out skip, out take);
                string sql;
                List<SqlParameter> pars;
                prepareSelect(skip, take, out sql, out pars);
                Stopwatch sw = Stopwatch.StartNew();
                using (SqlDataReader reader = _businessCore.DBEngineMod.ExecuteReader(_name, CommandType.Text, sql, pars.ToArray()))
                {
                    List<IInShopItem> items = new List<IInShopItem>();
                    int skipped = 0;
                    while (reader.Read())
                    {
                        if (skipped < skip)
                        {
                            skipped++;
                            continue;
                        }
                        items.Add(CreateItem(reader));
                        if (take > 0 && items.Count >= take)
                            break;
                    }
                    loaded(sql, sw, skip, take, items);
                }
                checkIndex(index);
            }
            return patch(index);
        }

        /// <summary>
        /// Number of rows, read asynchronously.
        /// </summary>
        public async Task<int> GetCountAsync()
        {
            checkExpired();
            if (_count == null)
            {
                if (_pageSize > 0)
                {
                    SqlBuildContext ctx = new SqlBuildContext("f");
                    string sql = _dynamicSql.BuildCount(ctx, _viewFilter);
                    Stopwatch sw = Stopwatch.StartNew();
                    object result = await _businessCore.DBEngineMod.ExecuteScalarAsync(_name, CommandType.Text, sql, ctx.Parameters.ToArray()).ConfigureAwait(false);
                    counted(sql, sw, Convert.ToInt32(result));
                }
                else
                {
                    await loadAsync(0, 0).ConfigureAwait(false);
                }
            }
            return _count.Value;
        }

        /// <summary>
        /// Item by position (0-based), read asynchronously.
        /// </summary>
        public async Task<IInShopItem> GetObjectAsync(int index)
        {
            await GetCountAsync().ConfigureAwait(false);
            checkIndex(index);
            if (!isLoaded(index))
            {
                int skip, take;
                pageOf(index, out skip, out take);
                await loadAsync(skip, take).ConfigureAwait(false);
                checkIndex(index);
            }
            return patch(index);
        }

        private async Task loadAsync(int skip, int take)
        {
            string sql;
            List<SqlParameter> pars;
            prepareSelect(skip, take, out sql, out pars);
            Stopwatch sw = Stopwatch.StartNew();
            using (SqlDataReader reader = await _businessCore.DBEngineMod.ExecuteReaderAsync(_name, CommandType.Text, sql, pars.ToArray()).ConfigureAwait(false))
            {
                List<IInShopItem> items = new List<IInShopItem>();
                int skipped = 0;
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    if (skipped < skip)
                    {
                        skipped++;
                        continue;
                    }
                    items.Add(CreateItem(reader));
                    if (take > 0 && items.Count >= take)
                        break;
                }
                loaded(sql, sw, skip, take, items);
            }
        }

        private void ensureCount()
        {
            checkExpired();
            if (_count != null)
                return;
            if (_pageSize > 0)
            {
                SqlBuildContext ctx = new SqlBuildContext("f");
                string sql = _dynamicSql.BuildCount(ctx, _viewFilter);
                Stopwatch sw = Stopwatch.StartNew();
                object result = _businessCore.DBEngineMod.ExecuteScalar(_name, CommandType.Text, sql, ctx.Parameters.ToArray());
                counted(sql, sw, Convert.ToInt32(result));
            }
            else
            {
                loadAll();
            }
        }

        private void loadAll()
        {
            string sql;
            List<SqlParameter> pars;
            prepareSelect(0, 0, out sql, out pars);
            Stopwatch sw = Stopwatch.StartNew();
            using (SqlDataReader reader = _businessCore.DBEngineMod.ExecuteReader(_name, CommandType.Text, sql, pars.ToArray()))
            {
                List<IInShopItem> items = new List<IInShopItem>();
                while (reader.Read())
                    items.Add(CreateItem(reader));
                loaded(sql, sw, 0, 0, items);
            }
        }

        private void counted(string sql, Stopwatch sw, int count)
        {
            sw.Stop();
            if (_maxCount > 0 && count > _maxCount)
                count = _maxCount;
            _count = count;
            UsedQuery = sql;
            OpeningTime = sw.Elapsed;
            _loadedAt = DateTime.Now;
        }

        private void loaded(string sql, Stopwatch sw, int skip, int take, List<IInShopItem> items)
        {
            sw.Stop();
            UsedQuery = sql;
            OpeningTime = sw.Elapsed;
            _items = items;
            _itemsStart = skip;
            if (take == 0)
                _count = items.Count;
            if (_count == null)
                _count = skip + items.Count;
            _loadedAt = DateTime.Now;
            foreach (PatchCollection p in _patches)
            {
                p.Reset();
                if (p.LoadingMode == LoadingModeEnum.Immediately)
                    applyPatchToLoaded(p);
            }
        }

        private void prepareSelect(int skip, int take, out string sql, out List<SqlParameter> pars)
        {
            // the view's ordering, when it has one, becomes the collection's ordering
            if (_viewFilter.Ordering.Count > 0)
                _dynamicSql.Ordering.CopyFrom(_viewFilter.Ordering);

            int top = take > 0 ? skip + take : 0;
            if (_maxCount > 0 && (top == 0 || top > _maxCount))
                top = _maxCount;
            SqlBuildContext ctx = new SqlBuildContext("f");
            sql = _dynamicSql.BuildSelect(ctx, _viewFilter, null, top);
            pars = ctx.Parameters;
        }

        private void checkExpired()
        {
            if (_count != null && CacheExpirationTime > _loadedAt)
                Refresh();
        }

        private void checkIndex(int index)
        {
            if (index < 0 || index >= Count)
                throw new ArgumentOutOfRangeException("index", index, "Collection " + _name + " has " + Count + " items.");
        }

        private bool isLoaded(int index)
        {
            return _items != null && index >= _itemsStart && index < _itemsStart + _items.Count;
        }

        private void pageOf(int index, out int skip, out int take)
        {
            if (_pageSize > 0)
            {
                skip = (index / _pageSize) * _pageSize;
                take = _pageSize;
            }
            else
            {
                skip = 0;
                take = 0;
            }
        }

        #endregion

        #region Patches

        /// <summary>
        /// Adds a patch that refreshes items (see LoadingModeEnum).
        /// </summary>
        public void AddPatchCollection(PatchCollection patch)
        {
            _patches.Add(patch);
            if (patch.LoadingMode == LoadingModeEnum.Immediately && _items != null)
                applyPatchToLoaded(patch);
        }

        private IInShopItem patch(int index)
        {
            int local = index - _itemsStart;
            IInShopItem item = _items[local];
            foreach (PatchCollection p in _patches)
            {
                if (p.LoadingMode == LoadingModeEnum.OnNextItemInvalidated && !p.IsPatched(item))
                {
                    IInShopItem patched = p.Patch(item);
                    if (patched != null)
                    {
                        item = patched;
                        _items[local] = item;
                    }
                }
            }
            return item;
        }

        private void applyPatchToLoaded(PatchCollection p)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                IInShopItem patched = p.Patch(_items[i]);
                if (patched != null)
                    _items[i] = patched;
            }
        }

        #endregion

        #region IInShopCollection

        protected override IInShopItem ItemAt(int index)
        {
            return GetObject(index);
        }

        /// <summary>
        /// Enumerates all items.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            int count = Count;
            for (int i = 0; i < count; i++)
                yield return GetObject(i);
        }

        #endregion
    }

    /// <summary>
    /// A patch over a <see cref="BasicCollection"/>: refreshes items changed between
    /// FirstInvalidationTime and LastInvalidationTime (e.g. stock amounts) without reading the
    /// whole collection again. Derived classes do the refresh of one item.
    /// </summary>
    public abstract class PatchCollection
    {
        private readonly HashSet<IInShopItem> _patched = new HashSet<IInShopItem>();

        /// <summary>
        /// Creates a patch of the collection.
        /// </summary>
        protected PatchCollection(BasicCollection collection, Type patchType, string name, BasicCollection.LoadingModeEnum loadingMode)
        {
            Collection = collection;
            PatchType = patchType ?? GetType();
            Name = string.IsNullOrEmpty(name) ? PatchType.Name : name;
            LoadingMode = loadingMode;
            RemovingEnabled = true;
        }

        /// <summary>
        /// The patched collection.
        /// </summary>
        public BasicCollection Collection { get; private set; }

        /// <summary>
        /// Type of the patch.
        /// </summary>
        public Type PatchType { get; private set; }

        /// <summary>
        /// Name of the patch.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// When the patch does its work.
        /// </summary>
        public BasicCollection.LoadingModeEnum LoadingMode { get; private set; }

        /// <summary>
        /// Start of the period whose changes the patch brings in.
        /// </summary>
        public DateTime FirstInvalidationTime { get; set; }

        /// <summary>
        /// End of the period whose changes the patch brings in.
        /// </summary>
        public DateTime LastInvalidationTime { get; set; }

        /// <summary>
        /// Tells the patch whether it may drop items that no longer meet the collection's filter;
        /// when false it only refreshes their values.
        /// </summary>
        public bool RemovingEnabled { get; set; }

        /// <summary>
        /// True when the item was already patched since the last load.
        /// </summary>
        public bool IsPatched(IInShopItem item)
        {
            return _patched.Contains(item);
        }

        /// <summary>
        /// Patches the item once; returns the item to use (the same or a fresh one), or null to
        /// keep the item as it is.
        /// </summary>
        public IInShopItem Patch(IInShopItem item)
        {
            if (item == null || _patched.Contains(item))
                return null;
            IInShopItem result = PatchItem(item);
            _patched.Add(result ?? item);
            return result;
        }

        /// <summary>
        /// Forgets which items were patched (the collection was read again).
        /// </summary>
        internal void Reset()
        {
            _patched.Clear();
        }

        /// <summary>
        /// Refreshes one item; returns the item to use, or null to keep it.
        /// </summary>
        protected abstract IInShopItem PatchItem(IInShopItem item);
    }
}
