/*
 * Maps rows of dbo.URLReference and dbo.URLReferenceLangAttrs to objects attached to a shop
 * object. URLReferenceCollection builds its query from URLReference.Columns and filters it by the
 * owner's id, passed as @owner. It creates each URLReference from the reader and hands it the
 * owner it was built with. A URLReference reads its per-language file lists only on first access
 * to URLReferenceLangAttrs. On insert or update, that cached list replaces all language rows of
 * the reference if it was ever read; if it was never read, those rows are left untouched.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A file set or link attached to a shop object (dbo.URLReference). Files of a
    /// language-independent reference are listed in FileList (separated by ';') and live under
    /// files\&lt;ReferID&gt;; the files of a language-dependent one are listed per language in
    /// URLReferenceLangAttrs and live under files\&lt;ReferID&gt;_&lt;language code&gt;.
    /// </summary>
    public class URLReference : BaseBusinessObject
    {
        /// <summary>
        /// Kind of reference (dbo.URLReference.intReferenceType).
        /// </summary>
        public enum EnumUrlReferenceType
        {
            File = 0,
            Link = 1,
            Redirect = 2,
            WfImportPhoto = 3
        }

        /// <summary>
        /// The constructor reads each of these columns by name, so every column it reads must be
        /// listed here for the collection's SELECT to supply it.
        /// </summary>
        internal const string Columns = "URLReference.intIDURLReference, URLReference.intIDISObject, URLReference.strGuid, URLReference.strURLAddress, URLReference.strFileList, URLReference.bitLangInDependent, URLReference.bitProtected, URLReference.intReferenceType";

        /// <summary>
        /// The owner given at construction, or the one loaded on first use of Owner.
        /// </summary>
        private ISObjectBase _owner;
        /// <summary>
        /// Null means the language rows were never read; saveLangAttrs relies on that to leave them
        /// alone in the database.
        /// </summary>
        private List<URLReferenceLangAttrs> _langAttrs;

        /// <summary>
        /// Builds a reference from a row holding the Columns list; the owner may be null and is
        /// then loaded on demand from IDISobject.
        /// </summary>
        internal URLReference(BusinessCore businessCore, ISObjectBase owner, IDataRecord r) : base(businessCore)
        {
            _owner = owner;
            IDURLReference = ReadInt(r, "intIDURLReference");
            IDISobject = ReadInt(r, "intIDISObject");
            Guid = ReadString(r, "strGuid");
            URLAddress = ReadString(r, "strURLAddress");
            FileList = ReadString(r, "strFileList");
            LangInDependent = ReadBool(r, "bitLangInDependent");
            Protected = ReadBool(r, "bitProtected");
            ReferenceType = ReadInt(r, "intReferenceType");
            MarkAsLoaded();
        }

        public override int PrimaryKey
        {
            get { return IDURLReference; }
        }

        public int IDURLReference { get; private set; }

        public int IDISobject { get; set; }

        public string Guid { get; set; }

        public string URLAddress { get; set; }

        /// <summary>
        /// File names of a language-independent reference, separated by ';'.
        /// </summary>
        public string FileList { get; set; }

        public bool LangInDependent { get; set; }

        /// <summary>
        /// Protected files live under protectedfiles\ and are never removed by the shop.
        /// </summary>
        public bool Protected { get; set; }

        /// <summary>
        /// The reference's EnumUrlReferenceType as its number.
        /// </summary>
        public int ReferenceType { get; set; }

        /// <summary>
        /// The shop object the reference is attached to.
        /// </summary>
        public ISObjectBase Owner
        {
            get
            {
                // The owner is loaded only when none was given and the reference points at an
                // object; with IDISobject 0 or less, Owner stays null.
                if (_owner == null && IDISobject > 0)
                    _owner = ISObjectBusinessObject.LoadOwner(Core, IDISobject);
                return _owner;
            }
        }

        /// <summary>
        /// Per-language file lists of a language-dependent reference.
        /// </summary>
        public List<URLReferenceLangAttrs> URLReferenceLangAttrs
        {
            get
            {
                // Read once and kept, so changes made to the returned list are what saveLangAttrs
                // later writes back.
                if (_langAttrs == null)
                    _langAttrs = loadLangAttrs();
                return _langAttrs;
            }
        }

        private List<URLReferenceLangAttrs> loadLangAttrs()
        {
            List<URLReferenceLangAttrs> list = new List<URLReferenceLangAttrs>();
            // When IsInserted is true, no query runs and an empty list is returned; the getter
            // still caches it, so items added to it are written by saveLangAttrs.
            if (IsInserted)
                return list;

            // Rows come ordered by language id, so the list has the same order on every load.
            using (SqlDataReader r = DB.ExecuteReader(CommandType.Text,
                "SELECT intIDLanguage, strFileList FROM dbo.URLReferenceLangAttrs WHERE intIDURLReference = @id ORDER BY intIDLanguage",
                new SqlParameter("@id", IDURLReference)))
            {
                while (r.Read())
                    list.Add(new URLReferenceLangAttrs(Core, ReadInt(r, "intIDLanguage"), ReadString(r, "strFileList")));
            }
            return list;
        }

        protected override void InsertIntoDB(DBEngine db)
        {
            // The insert and SCOPE_IDENTITY run in one batch, so the identity returned is the one
            // created by this insert.
            object id = db.ExecuteScalar(CommandType.Text,
                "INSERT INTO dbo.URLReference (intIDISObject, strGuid, strURLAddress, strFileList, bitLangInDependent, bitProtected, intReferenceType) VALUES (@iso, @guid, @url, @files, @langind, @prot, @type); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                parameters());
            // The new id must be set before saveLangAttrs runs, because the language rows are
            // written with it.
            IDURLReference = Convert.ToInt32(id);
            saveLangAttrs(db);
        }

        protected override void UpdateInDB(DBEngine db)
        {
            // Copies the shared parameters and adds @id, which only the UPDATE needs.
            List<SqlParameter> pars = new List<SqlParameter>(parameters());
            pars.Add(new SqlParameter("@id", IDURLReference));
            db.ExecuteNonQuery(CommandType.Text,
                "UPDATE dbo.URLReference SET intIDISObject = @iso, strGuid = @guid, strURLAddress = @url, strFileList = @files, bitLangInDependent = @langind, bitProtected = @prot, intReferenceType = @type WHERE intIDURLReference = @id",
                pars.ToArray());
            saveLangAttrs(db);
        }

        /// <summary>
        /// Deleting a reference removes its unshared files first (through the business core's
        /// file removers), then the rows.
        /// </summary>
        protected override void DeleteFromDB(DBEngine db)
        {
            // Files are removed before the rows are deleted; if the removal throws, no row is
            // deleted.
            Core.FileRemovers.RemoveFiles(this, "URLReference deleted");

            // Language rows are deleted before the reference row that they refer to by
            // intIDURLReference.
            db.ExecuteNonQuery(CommandType.Text, "DELETE FROM dbo.URLReferenceLangAttrs WHERE intIDURLReference = @id", new SqlParameter("@id", IDURLReference));
            db.ExecuteNonQuery(CommandType.Text, "DELETE FROM dbo.URLReference WHERE intIDURLReference = @id", new SqlParameter("@id", IDURLReference));
        }

        /// <summary>
        /// Shared by insert and update; the string fields go through DbValue, while the int and
        /// bool fields are passed as they are.
        /// </summary>
        private SqlParameter[] parameters()
        {
            return new SqlParameter[]
            {
                new SqlParameter("@iso", IDISobject),
                new SqlParameter("@guid", DbValue(Guid)),
                new SqlParameter("@url", DbValue(URLAddress)),
                new SqlParameter("@files", DbValue(FileList)),
                new SqlParameter("@langind", LangInDependent),
                new SqlParameter("@prot", Protected),
                new SqlParameter("@type", ReferenceType)
            };
        }

        private void saveLangAttrs(DBEngine db)
        {
            // An unread list means the language rows were never touched, so the rows in the
            // database are kept as they are.
            if (_langAttrs == null)
                return;
            // Delete-then-insert leaves exactly the rows in the list; an empty list removes every
            // language row of the reference.
            db.ExecuteNonQuery(CommandType.Text, "DELETE FROM dbo.URLReferenceLangAttrs WHERE intIDURLReference = @id", new SqlParameter("@id", IDURLReference));
            foreach (URLReferenceLangAttrs a in _langAttrs)
            {
                db.ExecuteNonQuery(CommandType.Text,
                    "INSERT INTO dbo.URLReferenceLangAttrs (intIDURLReference, intIDLanguage, strFileList) VALUES (@id, @lang, @files)",
                    new SqlParameter("@id", IDURLReference),
                    new SqlParameter("@lang", a.IDLanguage),
                    new SqlParameter("@files", DbValue(a.FileList)));
            }
        }
    }

    /// <summary>
    /// The files of a language-dependent URL reference for one language.
    /// </summary>
    public class URLReferenceLangAttrs
    {
        private readonly BusinessCore _businessCore;
        private Language _language;

        public URLReferenceLangAttrs(BusinessCore businessCore, int idLanguage, string fileList)
        {
            _businessCore = businessCore;
            IDLanguage = idLanguage;
            // A null file list becomes an empty string, so FileList is not null right after
            // construction; the setter can still assign null.
            FileList = fileList ?? string.Empty;
        }

        public int IDLanguage { get; private set; }

        /// <summary>
        /// File names separated by ';'.
        /// </summary>
        public string FileList { get; set; }

        public Language Language
        {
            get
            {
                // Resolved once through the business core and then cached.
                if (_language == null)
                    _language = _businessCore.GetLanguage(IDLanguage);
                return _language;
            }
        }
    }

    /// <summary>
    /// The URL references attached to one shop object.
    /// </summary>
    public class URLReferenceCollection : BusinessObjectCollection<URLReference>
    {
        private readonly ISObjectBase _owner;
        private readonly int _idISObject;

        public URLReferenceCollection(BusinessCore businessCore, ISObjectBase owner) : base(businessCore, "URLReferencesOfObject")
        {
            _owner = owner;
            int id = 0;
            // The owner id comes from IDISObject for an ISObjectBusinessObject, otherwise from
            // ReferID parsed as an integer; for example, ReferID "42" gives 42, while "A42" or a
            // null owner leaves 0.
            ISObjectBusinessObject isObj = owner as ISObjectBusinessObject;
            if (isObj != null)
                id = isObj.IDISObject;
            else if (owner != null)
                int.TryParse(owner.ReferID, out id);
            _idISObject = id;
        }

        protected override string SelectSql
        {
            get { return "SELECT " + URLReference.Columns + " FROM dbo.URLReference"; }
        }

        protected override string BaseCondition
        {
            get { return "URLReference.intIDISObject = @owner"; }
        }

        protected override void AddBaseParameters(List<SqlParameter> parameters)
        {
            // The id fixed in the constructor is bound on every query, so with id 0 the collection
            // holds the references whose intIDISObject is 0.
            parameters.Add(new SqlParameter("@owner", _idISObject));
        }

        protected override string OrderBy
        {
            get { return "URLReference.intIDURLReference"; }
        }

        protected override string GetColumn(string field)
        {
            // Only these three names, compared without regard to case, map to columns; any other
            // field gets null.
            switch (field.ToLowerInvariant())
            {
                case "referencetype": return "URLReference.intReferenceType";
                case "guid": return "URLReference.strGuid";
                case "protected": return "URLReference.bitProtected";
            }
            return null;
        }

        protected override URLReference CreateItem(SqlDataReader reader)
        {
            // Every item gets this collection's owner, so its Owner getter has no need to load it.
            return new URLReference(BusinessCore, _owner, reader);
        }
    }
}
