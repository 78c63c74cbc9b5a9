using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Quaretix.InShop.BusinessLayer.BusinessConfig;
using Quaretix.InShop.BusinessLayer.DynSql;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Whether a rights-holder filter hides products or makes hidden products visible again.
    /// </summary>
    public enum EnumFilterType
    {
        Disabling = 0,
        Enabling = 1,
        /// <summary>Same as Enabling.</summary>
        allow = Enabling
    }

    /// <summary>
    /// A product filter of a rights holder (account role or group, dbo.FilterForRightsHolder):
    /// the products in the given categories (or their subcategories), of the given manufacturers
    /// and meeting the stored conditions are hidden (Disabling) or shown again (Enabling).
    /// </summary>
    public class FilterForRightsHolder
    {
        /// <summary>
        /// Which disabling filters an enabling filter may override.
        /// </summary>
        public enum EnumFilterOverrideMode
        {
            /// <summary>Any disabling filter.</summary>
            none = 0,
            /// <summary>Disabling filters with a priority not higher than its own.</summary>
            priority_higher = 1,
            /// <summary>Disabling filters with the same priority.</summary>
            priority_higher_strict = 2,
            /// <summary>Disabling filters of the same rights holder.</summary>
            rh_strict = 3,
            /// <summary>Used only where the same filter list also disables something.</summary>
            Override = 4
        }

        private readonly BusinessCore _businessCore;
        private readonly List<int> _levelIDs = new List<int>();
        private readonly List<int> _manufacturerIDs = new List<int>();
        private List<Level> _levels;
        private List<Manufacturer> _manufacturers;
        private int _idConditionNode;
        private SelectConditionNode _conditions;
        private readonly Dictionary<int, bool> _matchCache = new Dictionary<int, bool>();

        public FilterForRightsHolder(BusinessCore businessCore)
        {
            _businessCore = businessCore;
            Enabled = true;
            FilterType = EnumFilterType.Disabling;
        }

        internal FilterForRightsHolder(BusinessCore businessCore, IDataRecord r) : this(businessCore)
        {
            IDFilterForRightsHolder = BaseBusinessObject.ReadInt(r, "intIDFilterForRightsHolder");
            IDRightsHolder = BaseBusinessObject.ReadInt(r, "intIDRightsHolder");
            FilterType = (EnumFilterType)BaseBusinessObject.ReadInt(r, "intFilterType");
            Mode2 = (EnumFilterOverrideMode)BaseBusinessObject.ReadInt(r, "intMode");
            Priority = BaseBusinessObject.ReadInt(r, "intPriority");
            Enabled = BaseBusinessObject.ReadBool(r, "bitEnabled");
            parseIDs(BaseBusinessObject.ReadString(r, "strLevels"), _levelIDs);
            parseIDs(BaseBusinessObject.ReadString(r, "strManufacturers"), _manufacturerIDs);
            _idConditionNode = BaseBusinessObject.ReadInt(r, "intIDSelectConditionNode");
        }

        public int IDFilterForRightsHolder { get; private set; }

        public int IDRightsHolder { get; set; }

        public EnumFilterType FilterType { get; set; }

        public EnumFilterOverrideMode Mode2 { get; set; }

        public int Priority { get; set; }

        public bool Enabled { get; set; }

        /// <summary>
        /// Categories of the filter (empty: any category).
        /// </summary>
        public List<Level> Levels
        {
            get
            {
                if (_levels == null)
                {
                    _levels = new List<Level>();
                    foreach (int id in _levelIDs)
                    {
                        Level l = _businessCore.GetLevel(id, false);
                        if (l != null)
                            _levels.Add(l);
                    }
                }
                return _levels;
            }
        }

        /// <summary>
        /// Manufacturers of the filter (empty: any manufacturer).
        /// </summary>
        public List<Manufacturer> Manufacturers
        {
            get
            {
                if (_manufacturers == null)
                {
                    _manufacturers = new List<Manufacturer>();
                    foreach (int id in _manufacturerIDs)
                    {
                        Manufacturer m = Manufacturer.Load(_businessCore, id);
                        if (m != null)
                            _manufacturers.Add(m);
                    }
                }
                return _manufacturers;
            }
        }

        /// <summary>
        /// Further conditions on the products (null: none).
        /// </summary>
        public SelectConditionNode Conditions
        {
            get
            {
                if (_conditions == null && _idConditionNode > 0)
                    _conditions = new SelectConditionNode(_businessCore, _idConditionNode, EnumBindOperator.AND);
                return _conditions;
            }
        }

        private static void parseIDs(string text, List<int> target)
        {
            target.Clear();
            if (string.IsNullOrEmpty(text))
                return;
            foreach (string part in text.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int id;
                if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    target.Add(id);
            }
        }

        /// <summary>
        /// Reads a filter written as text, parts separated by ';': "D" (disabling) or "E"
        /// (enabling), "L=id,id" categories, "M=id,id" manufacturers, "P=n" priority,
        /// "O=mode" override mode (none, priority_higher, priority_higher_strict, rh_strict,
        /// Override), "R=id" rights holder. Example: "D;L=12,15;M=3".
        /// </summary>
        public void LoadFromString(string text)
        {
            _levels = null;
            _manufacturers = null;
            _matchCache.Clear();
            foreach (string raw in text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string part = raw.Trim();
                int eq = part.IndexOf('=');
                string name = (eq < 0 ? part : part.Substring(0, eq)).Trim().ToUpperInvariant();
                string value = eq < 0 ? string.Empty : part.Substring(eq + 1).Trim();
                switch (name)
                {
                    case "D":
                        FilterType = EnumFilterType.Disabling;
                        break;
                    case "E":
                        FilterType = EnumFilterType.Enabling;
                        break;
                    case "L":
                        parseIDs(value, _levelIDs);
                        break;
                    case "M":
                        parseIDs(value, _manufacturerIDs);
                        break;
                    case "P":
                        Priority = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "O":
                        Mode2 = (EnumFilterOverrideMode)Enum.Parse(typeof(EnumFilterOverrideMode), value, true);
                        break;
                    case "R":
                        IDRightsHolder = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    default:
                        throw new FormatException("Unknown part '" + part + "' of a rights-holder filter.");
                }
            }
        }

        /// <summary>
        /// True when the product is in one of the filter's categories (or below one), is made by
        /// one of its manufacturers and meets its conditions.
        /// </summary>
        public bool MatchesProduct(Product product)
        {
            if (product == null)
                return false;
            bool cached;
            if (_matchCache.TryGetValue(product.IDProduct, out cached))
                return cached;

            bool result = matchesLevels(product) && matchesManufacturers(product) && matchesConditions(product);
            _matchCache[product.IDProduct] = result;
            return result;
        }

        private bool matchesLevels(Product product)
        {
            if (_levelIDs.Count == 0)
                return true;
            foreach (Inlevel il in product.Inlevels)
            {
                if (_levelIDs.Contains(il.IDLevel))
                    return true;
                Level l = il.Level;
                if (l != null)
                {
                    foreach (Level p in l.ParentLevels)
                    {
                        if (_levelIDs.Contains(p.IDLevel))
                            return true;
                    }
                }
            }
            return false;
        }

        private bool matchesManufacturers(Product product)
        {
            return _manufacturerIDs.Count == 0 || _manufacturerIDs.Contains(product.IDManufacturer);
        }

        /// <summary>
        /// The conditions are tested by the product query: one product filtered by its ID and by
        /// the conditions (constraints the configuration does not know are left out).
        /// </summary>
        private bool matchesConditions(Product product)
        {
            SelectConditionNode node = Conditions;
            if (node == null || node.IsEmpty)
                return true;

            ProductCollection coll = new ProductCollection(_businessCore, "FilterForRightsHolder.MatchesProduct");
            coll.setFilterCondition("IDProduct", product.IDProduct);
            addConditions(coll, (FilterBindOperator)coll.DynamicSql.FilterRoot, node);
            coll.Refresh();
            return coll.Count > 0;
        }

        private static void addConditions(BasicCollection coll, FilterBindOperator parent, SelectConditionNode node)
        {
            FilterBindOperator group = parent.AddFilterOperator(node.Operator);
            foreach (SelectCondition c in node.SelectConditions)
            {
                ConstraintDef def = coll.GetConstraint(c.Constraint);
                if (def == null)
                    continue;
                WhereFilterValue v = group.AddFilterValue(def);
                v.CompareOperator = (EnumCompareOperator)c.SearchOperator;
                v.Value = c.PossibleValues;
                v.ValueAsParameter = c.ValueAsParameter;
            }
            foreach (SelectConditionNode child in node.SelectConditionNodes)
                addConditions(coll, group, child);
        }

        /// <summary>
        /// True when this filter makes the other one redundant: same kind, mode and rights
        /// holder, a priority not lower, and a scope that covers the other's (no categories or a
        /// superset of them, the same for manufacturers, no conditions or the same ones).
        /// </summary>
        public bool Replaces(FilterForRightsHolder other)
        {
            if (other == null || object.ReferenceEquals(other, this))
                return false;
            if (other.FilterType != FilterType || other.Mode2 != Mode2 || other.IDRightsHolder != IDRightsHolder)
                return false;
            if (Priority < other.Priority)
                return false;
            if (!covers(_levelIDs, other._levelIDs) || !covers(_manufacturerIDs, other._manufacturerIDs))
                return false;
            return _idConditionNode == 0 || _idConditionNode == other._idConditionNode;
        }

        private static bool covers(List<int> mine, List<int> others)
        {
            if (mine.Count == 0)
                return true;
            if (others.Count == 0)
                return false;
            foreach (int id in others)
            {
                if (!mine.Contains(id))
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// The product filters of one rights holder (account role or group).
    /// </summary>
    public class FilterForRightsHolderCollection : IEnumerable<FilterForRightsHolder>
    {
        private readonly List<FilterForRightsHolder> _items = new List<FilterForRightsHolder>();

        /// <summary>
        /// Reads the filters of the rights holder, by priority (highest first).
        /// </summary>
        public FilterForRightsHolderCollection(BusinessCore businessCore, int idRightsHolder)
        {
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                "SELECT intIDFilterForRightsHolder, intIDRightsHolder, intFilterType, intMode, intPriority, bitEnabled, strLevels, strManufacturers, intIDSelectConditionNode FROM dbo.FilterForRightsHolder WHERE intIDRightsHolder = @rh ORDER BY intPriority DESC, intIDFilterForRightsHolder",
                new SqlParameter("@rh", idRightsHolder)))
            {
                while (r.Read())
                    _items.Add(new FilterForRightsHolder(businessCore, r));
            }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public FilterForRightsHolder this[int index]
        {
            get { return _items[index]; }
        }

        /// <summary>
        /// True when an enabled filter of the given kind is in the collection.
        /// </summary>
        public bool HasFilterType(EnumFilterType filterType)
        {
            return _items.Exists(f => f.Enabled && f.FilterType == filterType);
        }

        public IEnumerator<FilterForRightsHolder> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A manufacturer (dbo.Manufacturer).
    /// </summary>
    public class Manufacturer : ISObjectBusinessObject
    {
        private Manufacturer(BusinessCore businessCore, IDataRecord r) : base(businessCore)
        {
            IDManufacturer = ReadInt(r, "intIDManufacturer");
            Name = ReadString(r, "strName");
            ReadISObject(r);
            MarkAsLoaded();
        }

        public override int PrimaryKey
        {
            get { return IDManufacturer; }
        }

        protected override ISObjectTypeEnum ObjectType
        {
            get { return ISObjectTypeEnum.ISOT_MANUFACTURER; }
        }

        public int IDManufacturer { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Loads the manufacturer; null when there is none.
        /// </summary>
        public static Manufacturer Load(BusinessCore businessCore, int idManufacturer)
        {
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                "SELECT Manufacturer.intIDManufacturer, Manufacturer.strName, " + ISObjectColumns + " FROM dbo.Manufacturer INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Manufacturer.intIDISObject WHERE Manufacturer.intIDManufacturer = @id",
                new SqlParameter("@id", idManufacturer)))
            {
                return r.Read() ? new Manufacturer(businessCore, r) : null;
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
