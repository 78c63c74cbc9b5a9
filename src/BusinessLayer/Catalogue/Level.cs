using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Role of a category in the catalogue tree.
    /// </summary>
    public enum EnumLevelType
    {
        /// <summary>Top category of a shop department; its subtree belongs to the department.</summary>
        Department = 1,
        /// <summary>Category that groups its subtree by one categorization.</summary>
        Categorization = 2
    }

    /// <summary>
    /// A category of the catalogue tree (dbo.Level), with its thumbnail and picture files
    /// (catalogue\levels\thumbs and catalogue\levels\pictures).
    /// </summary>
    public class Level : ISObjectBusinessObject
    {
        internal const string SelectSql = "SELECT Level.intIDLevel, Level.intIDParentLevel, Level.strName, Level.intOrder, Level.intLevelType, Level.strThumbnail, Level.strPicture, "
            + ISObjectColumns + " FROM dbo.Level INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Level.intIDISObject";

        private LevelTree _tree;
        private List<Level> _parentLevels;

        internal Level(BusinessCore businessCore, IDataRecord r) : base(businessCore)
        {
            IDLevel = ReadInt(r, "intIDLevel");
            IDParentLevel = ReadInt(r, "intIDParentLevel");
            Name = ReadString(r, "strName");
            Order = ReadInt(r, "intOrder");
            LevelType = (EnumLevelType)ReadInt(r, "intLevelType");
            Thumbnail = ReadString(r, "strThumbnail");
            Picture = ReadString(r, "strPicture");
            ReadISObject(r);
            MarkAsLoaded();
        }

        public override int PrimaryKey
        {
            get { return IDLevel; }
        }

        protected override ISObjectTypeEnum ObjectType
        {
            get { return ISObjectTypeEnum.ISOT_LEVEL; }
        }

        public int IDLevel { get; private set; }

        /// <summary>
        /// ID of the parent category; 0 for the root.
        /// </summary>
        public int IDParentLevel { get; set; }

        public string Name { get; set; }

        public int Order { get; set; }

        public EnumLevelType LevelType { get; set; }

        /// <summary>
        /// File name of the thumbnail (under catalogue\levels\thumbs).
        /// </summary>
        public string Thumbnail { get; set; }

        /// <summary>
        /// File name of the picture (under catalogue\levels\pictures).
        /// </summary>
        public string Picture { get; set; }

        internal LevelTree Tree
        {
            get { return _tree; }
            set { _tree = value; _parentLevels = null; }
        }

        public Level Parent
        {
            get
            {
                if (IDParentLevel <= 0)
                    return null;
                if (_tree != null)
                    return _tree.Find(IDParentLevel);
                return Load(Core, IDParentLevel);
            }
        }

        /// <summary>
        /// Ancestors of the category, nearest first (the root last).
        /// </summary>
        public List<Level> ParentLevels
        {
            get
            {
                if (_parentLevels == null)
                {
                    List<Level> list = new List<Level>();
                    HashSet<int> seen = new HashSet<int>();
                    seen.Add(IDLevel);
                    Level p = Parent;
                    while (p != null && seen.Add(p.IDLevel))
                    {
                        list.Add(p);
                        p = p.Parent;
                    }
                    _parentLevels = list;
                }
                return _parentLevels;
            }
        }

        /// <summary>
        /// The nearest ancestor that is a department; null when there is none.
        /// </summary>
        public Level Department
        {
            get { return findAncestor(EnumLevelType.Department); }
        }

        /// <summary>
        /// The nearest ancestor that is a categorization; null when there is none.
        /// </summary>
        public Level Categorization
        {
            get { return findAncestor(EnumLevelType.Categorization); }
        }

        private Level findAncestor(EnumLevelType type)
        {
            foreach (Level l in ParentLevels)
            {
                if (l.LevelType == type)
                    return l;
            }
            return null;
        }

        /// <summary>
        /// True when another category uses the same thumbnail file, so the file must be kept.
        /// </summary>
        public bool IsAmbiguousThumbnail(string fileName)
        {
            return isUsedElsewhere("strThumbnail", fileName);
        }

        /// <summary>
        /// True when another category uses the same picture file, so the file must be kept.
        /// </summary>
        public bool IsAmbiguousPicture(string fileName)
        {
            return isUsedElsewhere("strPicture", fileName);
        }

        private bool isUsedElsewhere(string column, string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;
            object count = DB.ExecuteScalar(CommandType.Text,
                "SELECT COUNT(*) FROM dbo.Level INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Level.intIDISObject AND ISObject.bitIsDeleted = 0 WHERE Level.intIDLevel <> @id AND lower(Level." + column + ") = lower(@file)",
                new SqlParameter("@id", IDLevel),
                new SqlParameter("@file", fileName));
            return Convert.ToInt32(count) > 0;
        }

        /// <summary>
        /// Loads one category; null when there is none (or it is deleted).
        /// </summary>
        public static Level Load(BusinessCore businessCore, int idLevel)
        {
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                SelectSql + " WHERE Level.intIDLevel = @id AND ISObject.bitIsDeleted = 0", new SqlParameter("@id", idLevel)))
            {
                return r.Read() ? new Level(businessCore, r) : null;
            }
        }

        internal static Level LoadByISObject(BusinessCore businessCore, int idISObject)
        {
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                SelectSql + " WHERE Level.intIDISObject = @id", new SqlParameter("@id", idISObject)))
            {
                return r.Read() ? new Level(businessCore, r) : null;
            }
        }

        protected override void InsertIntoDB(DBEngine db)
        {
            InsertISObject(db);
            object id = db.ExecuteScalar(CommandType.Text,
                "INSERT INTO dbo.Level (intIDISObject, intIDParentLevel, strName, intOrder, intLevelType, strThumbnail, strPicture) VALUES (@iso, @parent, @name, @order, @type, @thumb, @pict); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                new SqlParameter("@iso", IDISObject),
                new SqlParameter("@parent", IDParentLevel > 0 ? (object)IDParentLevel : DBNull.Value),
                new SqlParameter("@name", Name ?? string.Empty),
                new SqlParameter("@order", Order),
                new SqlParameter("@type", (int)LevelType),
                new SqlParameter("@thumb", DbValue(Thumbnail)),
                new SqlParameter("@pict", DbValue(Picture)));
            IDLevel = Convert.ToInt32(id);
        }

        /// <summary>
        /// Saves the values; a thumbnail or picture replaced by another file has its old file
        /// removed (unless another category uses it).
        /// </summary>
        protected override void UpdateInDB(DBEngine db)
        {
            string oldThumb = null, oldPicture = null;
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text, "SELECT strThumbnail, strPicture FROM dbo.Level WHERE intIDLevel = @id", new SqlParameter("@id", IDLevel)))
            {
                if (r.Read())
                {
                    oldThumb = ReadString(r, "strThumbnail");
                    oldPicture = ReadString(r, "strPicture");
                }
            }

            db.ExecuteNonQuery(CommandType.Text,
                "UPDATE dbo.Level SET intIDParentLevel = @parent, strName = @name, intOrder = @order, intLevelType = @type, strThumbnail = @thumb, strPicture = @pict WHERE intIDLevel = @id",
                new SqlParameter("@parent", IDParentLevel > 0 ? (object)IDParentLevel : DBNull.Value),
                new SqlParameter("@name", Name ?? string.Empty),
                new SqlParameter("@order", Order),
                new SqlParameter("@type", (int)LevelType),
                new SqlParameter("@thumb", DbValue(Thumbnail)),
                new SqlParameter("@pict", DbValue(Picture)),
                new SqlParameter("@id", IDLevel));
            TouchISObject(db);

            if (!string.IsNullOrEmpty(oldThumb) && !string.Equals(oldThumb, Thumbnail, StringComparison.OrdinalIgnoreCase))
                Core.FileRemovers.RemovePicture(this, oldThumb, BusinessCore.EnumProductPicture.Thumbnail, "Level thumbnail replaced");
            if (!string.IsNullOrEmpty(oldPicture) && !string.Equals(oldPicture, Picture, StringComparison.OrdinalIgnoreCase))
                Core.FileRemovers.RemovePicture(this, oldPicture, BusinessCore.EnumProductPicture.Picture, "Level picture replaced");
        }

        /// <summary>
        /// Deletes the category (its ISObject is marked deleted) after removing its files.
        /// </summary>
        protected override void DeleteFromDB(DBEngine db)
        {
            Core.FileRemovers.RemoveFiles(this, "Level deleted");
            db.ExecuteNonQuery(CommandType.Text, "DELETE FROM dbo.Inlevels WHERE intIDLevel = @id", new SqlParameter("@id", IDLevel));
            DeleteISObject(db);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// All categories of the catalogue, read at once and linked into the tree.
    /// </summary>
    internal class LevelTree
    {
        private readonly Dictionary<int, Level> _levels = new Dictionary<int, Level>();
        private Level _root;

        public static LevelTree Load(BusinessCore businessCore)
        {
            LevelTree tree = new LevelTree();
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                Level.SelectSql + " WHERE ISObject.bitIsDeleted = 0 ORDER BY Level.intOrder, Level.intIDLevel"))
            {
                while (r.Read())
                {
                    Level l = new Level(businessCore, r);
                    l.Tree = tree;
                    tree._levels[l.IDLevel] = l;
                    if (tree._root == null && l.IDParentLevel <= 0)
                        tree._root = l;
                }
            }
            return tree;
        }

        public Level Root
        {
            get { return _root; }
        }

        public Level FindByUniqueID(string uniqueID)
        {
            foreach (Level l in _levels.Values)
            {
                if (string.Equals(l.UniqueID, uniqueID, StringComparison.OrdinalIgnoreCase))
                    return l;
            }
            return null;
        }

        public Level Find(int idLevel)
        {
            Level l;
            return _levels.TryGetValue(idLevel, out l) ? l : null;
        }
    }
}
