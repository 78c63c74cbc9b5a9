using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Quaretix.InShop.Misc.Exceptions;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A product's placement in one category (a row of dbo.Inlevels).
    /// </summary>
    public class Inlevel
    {
        private readonly BusinessCore _businessCore;
        private Level _level;

        public Inlevel(BusinessCore businessCore, int idProduct, int idLevel)
        {
            _businessCore = businessCore;
            IDProduct = idProduct;
            IDLevel = idLevel;
        }

        public int IDProduct { get; private set; }

        public int IDLevel { get; private set; }

        /// <summary>
        /// The category; null when it no longer exists.
        /// </summary>
        public Level Level
        {
            get
            {
                if (_level == null)
                    _level = _businessCore.GetLevel(IDLevel, false);
                return _level;
            }
        }
    }

    /// <summary>
    /// The categories a product is in.
    /// </summary>
    public class InlevelsCollection : IEnumerable<Inlevel>
    {
        private const string selectSql = "SELECT intIDLevel FROM dbo.Inlevels WHERE intIDProduct = @id ORDER BY intIDLevel";

        private readonly BusinessCore _businessCore;
        private readonly int _idProduct;
        private readonly List<Inlevel> _items = new List<Inlevel>();

        public InlevelsCollection(BusinessCore businessCore, int idProduct)
        {
            _businessCore = businessCore;
            _idProduct = idProduct;
        }

        /// <summary>
        /// True after Add or Remove, until the product is saved.
        /// </summary>
        public bool IsChanged { get; set; }

        public int Count
        {
            get { return _items.Count; }
        }

        public Inlevel this[int index]
        {
            get { return _items[index]; }
        }

        public bool Contains(int idLevel)
        {
            return _items.Exists(i => i.IDLevel == idLevel);
        }

        internal void Load()
        {
            _items.Clear();
            using (SqlDataReader r = _businessCore.DBEngineMod.ExecuteReader(CommandType.Text, selectSql, new SqlParameter("@id", _idProduct)))
            {
                while (r.Read())
                    _items.Add(new Inlevel(_businessCore, _idProduct, Convert.ToInt32(r[0])));
            }
        }

        internal async Task LoadAsync()
        {
            _items.Clear();
            using (SqlDataReader r = await _businessCore.DBEngineMod.ExecuteReaderAsync(CommandType.Text, selectSql, new SqlParameter("@id", _idProduct)))
            {
                while (await r.ReadAsync())
                    _items.Add(new Inlevel(_businessCore, _idProduct, Convert.ToInt32(r[0])));
            }
        }

        public IEnumerator<Inlevel> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A link from a product to another product grouped with it (a variant of the same set).
    /// </summary>
    public class CoupledProduct
    {
        private readonly BusinessCore _businessCore;
        private Product _product;

        public CoupledProduct(BusinessCore businessCore, int idProduct, int idCoupledProduct)
        {
            _businessCore = businessCore;
            IDProduct = idProduct;
            IDCoupledProduct = idCoupledProduct;
        }

        /// <summary>
        /// The product the link starts from.
        /// </summary>
        public int IDProduct { get; private set; }

        /// <summary>
        /// The grouped product.
        /// </summary>
        public int IDCoupledProduct { get; private set; }

        /// <summary>
        /// The grouped product (loaded on first use).
        /// </summary>
        public Product Product
        {
            get
            {
                if (_product == null)
                    _product = new Product(_businessCore, IDCoupledProduct);
                return _product;
            }
        }
    }

    /// <summary>
    /// A part of the product detail that carries its product.
    /// </summary>
    public class SelectedProductPart : InShopItem
    {
        private readonly Product _product;

        public SelectedProductPart(Product product)
        {
            _product = product;
        }

        public Product Product
        {
            get { return _product; }
        }
    }

    /// <summary>
    /// The product shown in detail (or put in the cart), with its variant set.
    /// </summary>
    public class SelectedProduct : SelectedProductPart
    {
        private readonly BusinessCore _businessCore;
        private bool _groupingResolved;
        private GroupingProduct _mainGroupingProduct;

        public SelectedProduct(BusinessCore businessCore, Product product)
            : base(product)
        {
            _businessCore = businessCore;
        }

        public int IDProduct
        {
            get { return Product.IDProduct; }
        }

        /// <summary>
        /// The variant set the product belongs to (its first product with all members); null
        /// for a product that is not a variant.
        /// </summary>
        public GroupingProduct MainGroupingProduct
        {
            get
            {
                if (!_groupingResolved)
                {
                    _groupingResolved = true;
                    if (Product.ProductBaseType == 2 && Product.IDProductBase > 0)
                    {
                        List<int> members = Product.LoadGroupMembers(_businessCore, Product.IDProductBase);
                        if (members.Count > 0)
                            _mainGroupingProduct = new GroupingProduct(_businessCore, members);
                    }
                }
                return _mainGroupingProduct;
            }
        }
    }

    /// <summary>
    /// The head of a variant set: its first product and the links to all products of the set.
    /// </summary>
    public class GroupingProduct
    {
        private readonly BusinessCore _businessCore;

        internal GroupingProduct(BusinessCore businessCore, List<int> memberIDs)
        {
            _businessCore = businessCore;
            IDProduct = memberIDs[0];
            GroupedProducts = new List<CoupledProduct>();
            foreach (int id in memberIDs)
                GroupedProducts.Add(new CoupledProduct(businessCore, IDProduct, id));
        }

        public int IDProduct { get; private set; }

        /// <summary>
        /// All products of the set (the head included).
        /// </summary>
        public List<CoupledProduct> GroupedProducts { get; private set; }
    }

    /// <summary>
    /// A product parameter (dbo.Property).
    /// </summary>
    public class Property : ISObjectBusinessObject
    {
        private const string selectSql = "SELECT Property.intIDProperty, Property.strName, " + ISObjectColumns
            + " FROM dbo.Property INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Property.intIDISObject";

        private Property(BusinessCore businessCore, IDataRecord r) : base(businessCore)
        {
            IDProperty = ReadInt(r, "intIDProperty");
            Name = ReadString(r, "strName");
            ReadISObject(r);
            MarkAsLoaded();
        }

        public override int PrimaryKey
        {
            get { return IDProperty; }
        }

        protected override ISObjectTypeEnum ObjectType
        {
            get { return ISObjectTypeEnum.ISOT_PROPERTIES; }
        }

        public int IDProperty { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Loads the parameter; throws EdbItmNotExists when there is none.
        /// </summary>
        public static Property Load(BusinessCore businessCore, int idProperty)
        {
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                selectSql + " WHERE Property.intIDProperty = @id", new SqlParameter("@id", idProperty)))
            {
                if (!r.Read())
                    throw new EdbItmNotExists("Property " + idProperty + " does not exist.");
                return new Property(businessCore, r);
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
