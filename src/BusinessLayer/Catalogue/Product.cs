/*
 * Loads a product row joined with its ISObject and ProductBase rows, and keeps a snapshot of its
 * values taken at load and after every save; GetTotalSaveState compares that snapshot with the
 * current values. Categories, variant-group members and parameter values are read lazily on first
 * access or by the async loaders. Insert and update apply the save rules, check the
 * enabled-product count, write the ISObject and Product rows, rewrite Inlevels when changed and
 * retake the snapshot. Delete removes files and Inlevels rows and marks the ISObject deleted,
 * leaving the Product row in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.Misc.Exceptions;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Whether an object has changes that are not saved yet.
    /// </summary>
    public enum EnumSaveState
    {
        Unchanged = 0,
        SaveRequired = 1
    }

    /// <summary>
    /// A product of the catalogue (dbo.Product): stock, sign flags, the categories it is in
    /// (Inlevels), the products grouped with it (variants) and its parameter values. Saving
    /// applies the product save rules first, unless SaveRulesDisabled.
    /// </summary>
    public class Product : ISObjectBusinessObject
    {
        /// <summary>
        /// ProductBase.Type is aliased to intProductBaseType, the name read() looks for, and
        /// ISObjectColumns adds the iso_ aliases that ReadISObject reads.
        /// </summary>
        internal const string SelectColumns = "Product.intIDProduct, Product.intIDProductBase, Product.intIDManufacturer, Product.strCode, Product.strName, Product.numAmountInStore, Product.numReservedAmount, Product.bitSubtractReserved, Product.bitForbidden, Product.bitAction, Product.bitTip, Product.bitSale, Product.bitNewBie, ProductBase.Type AS intProductBaseType, "
            + ISObjectColumns;

        /// <summary>
        /// The ISObject join is inner, so a product without its ISObject row is never loaded; the
        /// ProductBase join is left, so a missing base row does not hide the product. No deleted
        /// filter is included here, and each caller adds its own.
        /// </summary>
        internal const string FromSql = "dbo.Product AS Product INNER JOIN dbo.ISObject AS ISObject ON ISObject.intIDISObject = Product.intIDISObject LEFT JOIN dbo.ProductBase AS ProductBase ON ProductBase.intIDProductBase = Product.intIDProductBase";

        /// <summary>
        /// Shared by the loading constructor and LoadByISObject, each of which appends its own
        /// WHERE clause.
        /// </summary>
        internal const string SelectSql = "SELECT " + SelectColumns + " FROM " + FromSql;

        /// <summary>
        /// The product values that save rules read and set: name, column of dbo.Product.
        /// </summary>
        internal static readonly Dictionary<string, string> RuleFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Code", "strCode" },
            { "Name", "strName" },
            { "IDManufacturer", "intIDManufacturer" },
            { "AmountInStore", "numAmountInStore" },
            { "Forbidden", "bitForbidden" },
            { "Action", "bitAction" },
            { "Tip", "bitTip" },
            { "Sale", "bitSale" },
            { "NewBie", "bitNewBie" }
        };

        /// <summary>
        /// Baseline for GetTotalSaveState and checkEnabledCount, keyed like snapshot(); set by
        /// read(), retaken after each insert and update, and partly refreshed by ReloadStoreState;
        /// null means no baseline, which counts as needing a save.
        /// </summary>
        private Dictionary<string, object> _loadedValues;
        /// <summary>
        /// Lazy caches: null until first access or until the matching async loader has run.
        /// </summary>
        private InlevelsCollection _inlevels;
        private List<CoupledProduct> _groupedWith;
        private Dictionary<int, string> _propertyValues;

        /// <summary>
        /// Loads the product; throws EdbItmNotExists when there is none (or it is deleted).
        /// </summary>
        public Product(BusinessCore businessCore, int idProduct) : base(businessCore)
        {
            // The bitIsDeleted filter makes a product whose ISObject is marked deleted throw
            // EdbItmNotExists just like a missing one.
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                SelectSql + " WHERE Product.intIDProduct = @id AND ISObject.bitIsDeleted = 0", new SqlParameter("@id", idProduct)))
            {
                if (!r.Read())
                    throw new EdbItmNotExists("Product " + idProduct + " does not exist.");
                read(r);
            }
        }

        /// <summary>
        /// The record must hold every column read() reads, i.e. one selected with SelectColumns.
        /// </summary>
        internal Product(BusinessCore businessCore, IDataRecord r) : base(businessCore)
        {
            read(r);
        }

        private void read(IDataRecord r)
        {
            IDProduct = ReadInt(r, "intIDProduct");
            IDProductBase = ReadInt(r, "intIDProductBase");
            IDManufacturer = ReadInt(r, "intIDManufacturer");
            Code = ReadString(r, "strCode");
            Name = ReadString(r, "strName");
            AmountInStore = ReadDouble(r, "numAmountInStore");
            ReservedAmount = ReadDouble(r, "numReservedAmount");
            SubtractReservedFromAmountInStore = ReadBool(r, "bitSubtractReserved");
            Forbidden = ReadBool(r, "bitForbidden");
            Action = ReadBool(r, "bitAction");
            Tip = ReadBool(r, "bitTip");
            Sale = ReadBool(r, "bitSale");
            NewBie = ReadBool(r, "bitNewBie");
            ProductBaseType = ReadInt(r, "intProductBaseType");
            ReadISObject(r);
            MarkAsLoaded();
            // Taken after every field is assigned, so the baseline equals the loaded values and a
            // freshly loaded product reports Unchanged.
            _loadedValues = snapshot();
        }

        /// <summary>
        /// Unlike the public constructor this does not filter on bitIsDeleted, so a product marked
        /// deleted still loads; null only when no Product row points at the ISObject.
        /// </summary>
        internal static Product LoadByISObject(BusinessCore businessCore, int idISObject)
        {
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                SelectSql + " WHERE Product.intIDISObject = @id", new SqlParameter("@id", idISObject)))
            {
                return r.Read() ? new Product(businessCore, r) : null;
            }
        }

        public override int PrimaryKey
        {
            get { return IDProduct; }
        }

        protected override ISObjectTypeEnum ObjectType
        {
            get { return ISObjectTypeEnum.Product; }
        }

        #region values

        public int IDProduct { get; private set; }

        public int IDProductBase { get; set; }

        /// <summary>
        /// Type of the product base: 1 plain product, 2 variant set, 3 component.
        /// </summary>
        public int ProductBaseType { get; private set; }

        public int IDManufacturer { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Stock in store; UnlimitedAmount (int.MinValue) means unlimited.
        /// </summary>
        public double AmountInStore { get; set; }

        /// <summary>
        /// Amount reserved by orders not yet dispatched.
        /// </summary>
        public double ReservedAmount { get; set; }

        /// <summary>
        /// When true the free amount is AmountInStore less ReservedAmount.
        /// </summary>
        public bool SubtractReservedFromAmountInStore { get; set; }

        public bool Forbidden { get; set; }

        public bool Action { get; set; }

        public bool Tip { get; set; }

        public bool Sale { get; set; }

        public bool NewBie { get; set; }

        /// <summary>
        /// When true, Save does not apply the product save rules.
        /// </summary>
        public bool SaveRulesDisabled { get; set; }

        #endregion

        #region rule field access

        internal object GetRuleField(string field)
        {
            // Names match case-insensitively, so "amountInStore" and "AmountInStore" read the same
            // value; numbers and flags come back boxed.
            switch (field.ToLowerInvariant())
            {
                case "code": return Code;
                case "name": return Name;
                case "idmanufacturer": return IDManufacturer;
                case "amountinstore": return AmountInStore;
                case "forbidden": return Forbidden;
                case "action": return Action;
                case "tip": return Tip;
                case "sale": return Sale;
                case "newbie": return NewBie;
            }
            // Every key of RuleFields has a case above, so snapshot() never reaches this throw.
            throw new ArgumentException("Unknown product field '" + field + "'.");
        }

        internal void SetRuleField(string field, string value)
        {
            // Values arrive as text; a null text gives an empty string for Code and Name and 0 for
            // the ID and amount.
            switch (field.ToLowerInvariant())
            {
                case "code": Code = value ?? string.Empty; break;
                case "name": Name = value ?? string.Empty; break;
                case "idmanufacturer": IDManufacturer = Convert.ToInt32(value); break;
                // Parsed with the invariant culture, so "12.5" gives 12.5 whatever culture the
                // server runs under.
                case "amountinstore": AmountInStore = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture); break;
                case "forbidden": Forbidden = parseBool(value); break;
                case "action": Action = parseBool(value); break;
                case "tip": Tip = parseBool(value); break;
                case "sale": Sale = parseBool(value); break;
                case "newbie": NewBie = parseBool(value); break;
                default: throw new ArgumentException("Unknown product field '" + field + "'.");
            }
        }

        private static bool parseBool(string value)
        {
            // Only "1" or "true" in any letter case give true; "0", "yes", empty and null all give
            // false.
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        private Dictionary<string, object> snapshot()
        {
            // Case-insensitive keys so rule-field names match however they are written; the three
            // extra entries make changes to reserved stock, the subtract flag and the product base
            // count as unsaved too.
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string field in RuleFields.Keys)
                values[field] = GetRuleField(field);
            values["ReservedAmount"] = ReservedAmount;
            values["SubtractReserved"] = SubtractReservedFromAmountInStore;
            values["IDProductBase"] = IDProductBase;
            return values;
        }

        /// <summary>
        /// SaveRequired when the product is new or any value differs from the loaded one.
        /// </summary>
        public EnumSaveState GetTotalSaveState()
        {
            // A pending insert or delete, or a missing baseline, always needs saving without
            // comparing values.
            if (IsInserted || IsDeleted || _loadedValues == null)
                return EnumSaveState.SaveRequired;
            Dictionary<string, object> now = snapshot();
            foreach (KeyValuePair<string, object> kv in now)
            {
                object old;
                // object.Equals compares the boxed values, strings ordinally and case-sensitively,
                // so renaming "abc" to "ABC" gives SaveRequired; a key absent from the baseline
                // also counts as a change.
                if (!_loadedValues.TryGetValue(kv.Key, out old) || !object.Equals(old, kv.Value))
                    return EnumSaveState.SaveRequired;
            }
            return EnumSaveState.Unchanged;
        }

        #endregion

        #region related data

        /// <summary>
        /// The categories the product is in.
        /// </summary>
        public InlevelsCollection Inlevels
        {
            get
            {
                if (_inlevels == null)
                {
                    // A new product has no Inlevels rows yet, so its collection starts empty
                    // instead of being read.
                    _inlevels = new InlevelsCollection(Core, IDProduct);
                    if (!IsInserted)
                        _inlevels.Load();
                }
                return _inlevels;
            }
        }

        public async Task LoadInlevelsAsync()
        {
            // The new collection replaces the cache only after loading completes, so a failed load
            // keeps the previous one; a successful load discards any unsaved category changes in
            // it.
            InlevelsCollection inlevels = new InlevelsCollection(Core, IDProduct);
            if (!IsInserted)
                await inlevels.LoadAsync();
            _inlevels = inlevels;
        }

        /// <summary>
        /// The other products of the same variant set (empty for a product that is not a variant).
        /// </summary>
        public List<CoupledProduct> GroupedWithProducts
        {
            get
            {
                if (_groupedWith == null)
                {
                    _groupedWith = new List<CoupledProduct>();
                    // Only a variant set (type 2) with a base has group members; any other product
                    // gets an empty list that stays cached even if IDProductBase later changes.
                    if (ProductBaseType == 2 && IDProductBase > 0)
                    {
                        foreach (int id in LoadGroupMembers(Core, IDProductBase))
                        {
                            // The member query includes the product itself, so it is skipped here.
                            if (id != IDProduct)
                                _groupedWith.Add(new CoupledProduct(Core, IDProduct, id));
                        }
                    }
                }
                return _groupedWith;
            }
        }

        internal static List<int> LoadGroupMembers(BusinessCore businessCore, int idProductBase)
        {
            List<int> ids = new List<int>();
            // Members marked deleted are left out, and ordering by ID gives a stable order; the
            // list includes the product whose base is queried.
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                "SELECT Product.intIDProduct FROM dbo.Product INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0 WHERE Product.intIDProductBase = @base ORDER BY Product.intIDProduct",
                new SqlParameter("@base", idProductBase)))
            {
                while (r.Read())
                    ids.Add(Convert.ToInt32(r[0]));
            }
            return ids;
        }

        /// <summary>
        /// Text values of the product's parameters by property ID (loaded by
        /// LoadProductPropertyRefinementsAsync or on first use).
        /// </summary>
        public Dictionary<int, string> PropertyValues
        {
            get
            {
                // readPropertyValues disposes the reader once it is consumed.
                if (_propertyValues == null)
                    _propertyValues = readPropertyValues(DB.ExecuteReader(CommandType.Text, propertyValuesSql, new SqlParameter("@id", IDProduct)));
                return _propertyValues;
            }
        }

        private const string propertyValuesSql = "SELECT intIDProperty, strTextValue FROM dbo.ProductPropertyValue WHERE intIDProduct = @id";

        public async Task LoadProductPropertyRefinementsAsync()
        {
            // Replaces any cached values, whether they were read before or not.
            _propertyValues = readPropertyValues(await DB.ExecuteReaderAsync(CommandType.Text, propertyValuesSql, new SqlParameter("@id", IDProduct)));
        }

        private static Dictionary<int, string> readPropertyValues(SqlDataReader reader)
        {
            Dictionary<int, string> values = new Dictionary<int, string>();
            // The using disposes the reader even when reading throws; if a property ID appears
            // twice, the later row wins.
            using (reader)
            {
                while (reader.Read())
                    values[ReadInt(reader, "intIDProperty")] = ReadString(reader, "strTextValue");
            }
            return values;
        }

        #endregion

        /// <summary>
        /// Reads the current stock values (amount in store, reserved amount) again.
        /// </summary>
        internal void ReloadStoreState()
        {
            // A product not yet inserted has no row to reread.
            if (IsInserted)
                return;
            using (SqlDataReader r = DB.ExecuteReader(CommandType.Text,
                "SELECT numAmountInStore, numReservedAmount FROM dbo.Product WHERE intIDProduct = @id", new SqlParameter("@id", IDProduct)))
            {
                if (r.Read())
                {
                    AmountInStore = ReadDouble(r, "numAmountInStore");
                    ReservedAmount = ReadDouble(r, "numReservedAmount");
                    // Updating the baseline too keeps the refreshed stock from counting as an
                    // unsaved change; any unsaved edit of these two values is overwritten.
                    if (_loadedValues != null)
                    {
                        _loadedValues["AmountInStore"] = AmountInStore;
                        _loadedValues["ReservedAmount"] = ReservedAmount;
                    }
                }
            }
        }

        #region saving

        private void applySaveRules()
        {
            if (SaveRulesDisabled)
                return;
            // Runs before checkEnabledCount so the count check sees any value, such as Forbidden,
            // that the rules set.
            SaveRulesList rules = Core.GetSaveRules(ISObjectTypeEnum.Product, true, DateTime.MaxValue, false);
            rules.ApplyOn(this);
        }

        /// <summary>
        /// A save that enables the product (a new one not forbidden, or a forbidden one allowed)
        /// must keep the licence's count of enabled products (the validator registered for
        /// Product); otherwise it is refused with the validator's message.
        /// </summary>
        private void checkEnabledCount()
        {
            IMaxCountValidator validator = Core.GetMaxCountValidator(typeof(Product));
            // No check when no validator is registered, when the product stays forbidden, or when
            // an existing product was already enabled at load. Example: loaded with Forbidden true
            // and saved with Forbidden false, the check runs; loaded with Forbidden false, it is
            // skipped.
            if (validator == null || Forbidden || (!IsInserted && _loadedValues != null && !(bool)_loadedValues["Forbidden"]))
                return;
            // The count is refreshed so CanAdd(1) judges one more enabled product against the
            // current total.
            validator.Refresh();
            if (!validator.CanAdd(1))
                throw new ERestrictionExceeded(validator.Message);
        }

        protected override void InsertIntoDB(DBEngine db)
        {
            applySaveRules();
            checkEnabledCount();
            // The ISObject row comes first because the Product insert needs its IDISObject.
            InsertISObject(db);
            // A product without a base gets a new ProductBase of type 1 (plain product), and
            // ProductBaseType is updated to match it without rereading.
            if (IDProductBase <= 0)
            {
                IDProductBase = Convert.ToInt32(db.ExecuteScalar(CommandType.Text,
                    "INSERT INTO dbo.ProductBase (Type) VALUES (1); SELECT CAST(SCOPE_IDENTITY() AS INT)"));
                ProductBaseType = 1;
            }
            List<SqlParameter> pars = valueParameters();
            pars.Add(new SqlParameter("@iso", IDISObject));
            IDProduct = Convert.ToInt32(db.ExecuteScalar(CommandType.Text,
                "INSERT INTO dbo.Product (intIDISObject, intIDProductBase, intIDManufacturer, strCode, strName, numAmountInStore, numReservedAmount, bitSubtractReserved, bitForbidden, bitAction, bitTip, bitSale, bitNewBie) "
                + "VALUES (@iso, @base, @manuf, @code, @name, @amount, @reserved, @subtract, @forbidden, @action, @tip, @sale, @newbie); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                pars.ToArray()));
            // Runs after IDProduct is known, because the Inlevels rows are written with it.
            saveInlevels(db);
            // Retaken after the writes so GetTotalSaveState reports Unchanged until the next edit.
            _loadedValues = snapshot();
        }

        protected override void UpdateInDB(DBEngine db)
        {
            applySaveRules();
            checkEnabledCount();
            List<SqlParameter> pars = valueParameters();
            pars.Add(new SqlParameter("@id", IDProduct));
            db.ExecuteNonQuery(CommandType.Text,
                "UPDATE dbo.Product SET intIDProductBase = @base, intIDManufacturer = @manuf, strCode = @code, strName = @name, numAmountInStore = @amount, numReservedAmount = @reserved, bitSubtractReserved = @subtract, "
                + "bitForbidden = @forbidden, bitAction = @action, bitTip = @tip, bitSale = @sale, bitNewBie = @newbie WHERE intIDProduct = @id",
                pars.ToArray());
            // Stamps ChangedOn and also writes UniqueID to the ISObject row.
            TouchISObject(db);
            saveInlevels(db);
            _loadedValues = snapshot();
        }

        protected override void DeleteFromDB(DBEngine db)
        {
            // Files are removed before the rows change; the Product row itself stays, and marking
            // its ISObject deleted hides it from the public constructor and the group-member
            // query.
            Core.FileRemovers.RemoveFiles(this, "Product deleted");
            db.ExecuteNonQuery(CommandType.Text, "DELETE FROM dbo.Inlevels WHERE intIDProduct = @id", new SqlParameter("@id", IDProduct));
            DeleteISObject(db);
        }

        private List<SqlParameter> valueParameters()
        {
            // A manufacturer ID of 0 or less is stored as NULL and a null name as an empty string;
            // insert and update share these names, each adding its own key parameter.
            return new List<SqlParameter>
            {
                new SqlParameter("@base", IDProductBase),
                new SqlParameter("@manuf", IDManufacturer > 0 ? (object)IDManufacturer : DBNull.Value),
                new SqlParameter("@code", DbValue(Code)),
                new SqlParameter("@name", Name ?? string.Empty),
                new SqlParameter("@amount", AmountInStore),
                new SqlParameter("@reserved", ReservedAmount),
                new SqlParameter("@subtract", SubtractReservedFromAmountInStore),
                new SqlParameter("@forbidden", Forbidden),
                new SqlParameter("@action", Action),
                new SqlParameter("@tip", Tip),
                new SqlParameter("@sale", Sale),
                new SqlParameter("@newbie", NewBie)
            };
        }

        private void saveInlevels(DBEngine db)
        {
            // Nothing is written when the categories were never accessed or were not changed, so
            // the stored rows stay as they are.
            if (_inlevels == null || !_inlevels.IsChanged)
                return;
            // The categories are replaced wholesale: all rows of the product are deleted, then one
            // row is inserted per collection entry.
            db.ExecuteNonQuery(CommandType.Text, "DELETE FROM dbo.Inlevels WHERE intIDProduct = @id", new SqlParameter("@id", IDProduct));
            foreach (Inlevel il in _inlevels)
            {
                db.ExecuteNonQuery(CommandType.Text, "INSERT INTO dbo.Inlevels (intIDProduct, intIDLevel) VALUES (@id, @level)",
                    new SqlParameter("@id", IDProduct), new SqlParameter("@level", il.IDLevel));
            }
            // Cleared after writing so a later save without category edits does not rewrite the
            // rows.
            _inlevels.IsChanged = false;
        }

        #endregion

        public override string ToString()
        {
            return Name;
        }
    }
}
