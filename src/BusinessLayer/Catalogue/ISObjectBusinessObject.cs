using System;
using System.Data;
using System.Data.SqlClient;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Base of the business objects that own a row in dbo.ISObject (levels, products, ...): the
    /// ISObject ID, unique text ID, creation/change times and the attached URL references.
    /// </summary>
    public abstract class ISObjectBusinessObject : BaseBusinessObject, ISObjectBase
    {
        /// <summary>
        /// Columns of dbo.ISObject the loaders select next to the object's own columns.
        /// </summary>
        internal const string ISObjectColumns = "ISObject.intIDISObject AS iso_intIDISObject, ISObject.strUniqueID AS iso_strUniqueID, ISObject.datCreatedOn AS iso_datCreatedOn, ISObject.datChangedOn AS iso_datChangedOn, ISObject.bitIsDeleted AS iso_bitIsDeleted, ISObject.bitIsDraft AS iso_bitIsDraft";

        private URLReferenceCollection _allUrlReferences;

        protected ISObjectBusinessObject(BusinessCore businessCore) : base(businessCore)
        {
        }

        public int IDISObject { get; protected set; }

        public string UniqueID { get; set; }

        public DateTime CreatedOn { get; protected set; }

        public DateTime ChangedOn { get; protected set; }

        public bool IsDraft { get; protected set; }

        public bool IsObjectDeleted { get; protected set; }

        public DateTime LastModification
        {
            get { return ChangedOn > CreatedOn ? ChangedOn : CreatedOn; }
        }

        public string ReferID
        {
            get { return IDISObject.ToString(); }
        }

        /// <summary>
        /// The object's type in dbo.ISObject.
        /// </summary>
        protected abstract ISObjectTypeEnum ObjectType { get; }

        public URLReferenceCollection AllUrlReferences
        {
            get
            {
                if (_allUrlReferences == null)
                    _allUrlReferences = new URLReferenceCollection(Core, this);
                return _allUrlReferences;
            }
        }

        /// <summary>
        /// Reads the ISObject columns selected with ISObjectColumns.
        /// </summary>
        protected void ReadISObject(IDataRecord r)
        {
            IDISObject = ReadInt(r, "iso_intIDISObject");
            UniqueID = ReadString(r, "iso_strUniqueID");
            CreatedOn = ReadDate(r, "iso_datCreatedOn");
            ChangedOn = ReadDate(r, "iso_datChangedOn");
            IsObjectDeleted = ReadBool(r, "iso_bitIsDeleted");
            IsDraft = ReadBool(r, "iso_bitIsDraft");
        }

        /// <summary>
        /// Creates the ISObject row of a new object and returns its ID.
        /// </summary>
        protected int InsertISObject(DBEngine db)
        {
            CreatedOn = DateTime.Now;
            object id = db.ExecuteScalar(CommandType.Text,
                "INSERT INTO dbo.ISObject (intIDISObjectType, strUniqueID, bitIsDraft, bitIsDeleted, datCreatedOn) VALUES (@type, @uid, 0, 0, @created); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                new SqlParameter("@type", (int)ObjectType),
                new SqlParameter("@uid", DbValue(UniqueID)),
                new SqlParameter("@created", CreatedOn));
            IDISObject = Convert.ToInt32(id);
            return IDISObject;
        }

        /// <summary>
        /// Stamps the ISObject row with the change time.
        /// </summary>
        protected void TouchISObject(DBEngine db)
        {
            ChangedOn = DateTime.Now;
            db.ExecuteNonQuery(CommandType.Text,
                "UPDATE dbo.ISObject SET datChangedOn = @changed, strUniqueID = @uid WHERE intIDISObject = @id",
                new SqlParameter("@changed", ChangedOn),
                new SqlParameter("@uid", DbValue(UniqueID)),
                new SqlParameter("@id", IDISObject));
        }

        /// <summary>
        /// Marks the ISObject row as deleted.
        /// </summary>
        protected void DeleteISObject(DBEngine db)
        {
            db.ExecuteNonQuery(CommandType.Text,
                "UPDATE dbo.ISObject SET bitIsDeleted = 1, datChangedOn = @changed WHERE intIDISObject = @id",
                new SqlParameter("@changed", DateTime.Now),
                new SqlParameter("@id", IDISObject));
            IsObjectDeleted = true;
        }

        /// <summary>
        /// Loads the shop object that owns the given ISObject row (a level, a product, or a
        /// plain ISObject for other types); null when there is no such row.
        /// </summary>
        public static ISObjectBase LoadOwner(BusinessCore businessCore, int idISObject)
        {
            int type = 0;
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                "SELECT intIDISObjectType FROM dbo.ISObject WHERE intIDISObject = @id", new SqlParameter("@id", idISObject)))
            {
                if (!r.Read())
                    return null;
                type = Convert.ToInt32(r[0]);
            }

            switch ((ISObjectTypeEnum)type)
            {
                case ISObjectTypeEnum.ISOT_LEVEL:
                    return Level.LoadByISObject(businessCore, idISObject);
                case ISObjectTypeEnum.Product:
                    return Product.LoadByISObject(businessCore, idISObject);
                default:
                    return PlainISObject.Load(businessCore, idISObject);
            }
        }
    }

    /// <summary>
    /// An ISObject row of a type without its own business class (only its common values).
    /// </summary>
    public class PlainISObject : ISObjectBusinessObject
    {
        private ISObjectTypeEnum _type;

        private PlainISObject(BusinessCore businessCore) : base(businessCore)
        {
        }

        public override int PrimaryKey
        {
            get { return IDISObject; }
        }

        protected override ISObjectTypeEnum ObjectType
        {
            get { return _type; }
        }

        internal static PlainISObject Load(BusinessCore businessCore, int idISObject)
        {
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                "SELECT ISObject.intIDISObjectType, " + ISObjectColumns + " FROM dbo.ISObject WHERE ISObject.intIDISObject = @id",
                new SqlParameter("@id", idISObject)))
            {
                if (!r.Read())
                    return null;
                PlainISObject o = new PlainISObject(businessCore);
                o._type = (ISObjectTypeEnum)ReadInt(r, "intIDISObjectType");
                o.ReadISObject(r);
                o.MarkAsLoaded();
                return o;
            }
        }
    }
}
