using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Threading.Tasks;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// An item whose values templates and tags read by name.
    /// </summary>
    public interface IInShopItem
    {
        object GetValue(string name);
    }

    /// <summary>
    /// Base of the shop's plain data items: values are read by property name (case-insensitive).
    /// </summary>
    public class InShopItem : IInShopItem
    {
        /// <summary>
        /// Value of the public property with the given name, or null when there is none.
        /// </summary>
        public virtual object GetValue(string name)
        {
            return ReadProperty(this, name);
        }

        /// <summary>
        /// Value of the object's public property with the given name (any case); null when there
        /// is none.
        /// </summary>
        public static object ReadProperty(object obj, string name)
        {
            if (obj == null || string.IsNullOrEmpty(name))
                return null;
            PropertyInfo pi = obj.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (pi == null || !pi.CanRead || pi.GetIndexParameters().Length > 0)
                return null;
            return pi.GetValue(obj, null);
        }
    }

    /// <summary>
    /// Base of the business objects stored in the shop database: a primary key, the state of the
    /// object against the database (new, deleted) and saving.
    /// </summary>
    public abstract class BaseBusinessObject : InShopItem
    {
        private readonly BusinessCore _businessCore;
        private bool _isInserted = true;
        private bool _isDeleted;

        protected BaseBusinessObject(BusinessCore businessCore)
        {
            _businessCore = businessCore;
        }

        /// <summary>
        /// The business core the object was loaded by.
        /// </summary>
        protected BusinessCore Core
        {
            get { return _businessCore; }
        }

        /// <summary>
        /// Primary key in the object's own table; 0 for an object not yet saved.
        /// </summary>
        public abstract int PrimaryKey { get; }

        public long LongPrimaryKey
        {
            get { return PrimaryKey; }
        }

        /// <summary>
        /// True for an object created in memory that is not yet in the database.
        /// </summary>
        public bool IsInserted
        {
            get { return _isInserted; }
        }

        /// <summary>
        /// True once the object is marked to be deleted by the next Save.
        /// </summary>
        public bool IsDeleted
        {
            get { return _isDeleted; }
        }

        /// <summary>
        /// Marks (or unmarks) the object to be deleted by the next Save.
        /// </summary>
        public void SignedAsDeleted(bool deleted)
        {
            _isDeleted = deleted;
        }

        /// <summary>
        /// Called by loaders once the object's values come from the database.
        /// </summary>
        protected internal void MarkAsLoaded()
        {
            _isInserted = false;
        }

        protected DBEngine DB
        {
            get { return _businessCore.DBEngineMod; }
        }

        /// <summary>
        /// Writes the object: inserts a new one, updates a loaded one, deletes a marked one.
        /// </summary>
        public void Save()
        {
            if (_isDeleted)
            {
                if (!_isInserted)
                    DeleteFromDB(DB);
                _isInserted = true;
                return;
            }

            if (_isInserted)
            {
                InsertIntoDB(DB);
                _isInserted = false;
            }
            else
                UpdateInDB(DB);
        }

        public Task SaveAsync()
        {
            return Task.Run(() => Save());
        }

        protected virtual void InsertIntoDB(DBEngine db)
        {
            throw new NotSupportedException(GetType().Name + " cannot be inserted.");
        }

        protected virtual void UpdateInDB(DBEngine db)
        {
            throw new NotSupportedException(GetType().Name + " cannot be updated.");
        }

        protected virtual void DeleteFromDB(DBEngine db)
        {
            throw new NotSupportedException(GetType().Name + " cannot be deleted.");
        }

        public override string ToString()
        {
            return GetType().Name + "#" + PrimaryKey;
        }

        #region reading helpers

        internal static int ReadInt(IDataRecord r, string column)
        {
            object v = r[column];
            return v == null || v is DBNull ? 0 : Convert.ToInt32(v);
        }

        internal static int? ReadNullableInt(IDataRecord r, string column)
        {
            object v = r[column];
            return v == null || v is DBNull ? (int?)null : Convert.ToInt32(v);
        }

        internal static string ReadString(IDataRecord r, string column)
        {
            object v = r[column];
            return v == null || v is DBNull ? string.Empty : Convert.ToString(v);
        }

        internal static bool ReadBool(IDataRecord r, string column)
        {
            object v = r[column];
            return v != null && !(v is DBNull) && Convert.ToBoolean(v);
        }

        internal static double ReadDouble(IDataRecord r, string column)
        {
            object v = r[column];
            return v == null || v is DBNull ? 0 : Convert.ToDouble(v);
        }

        internal static DateTime ReadDate(IDataRecord r, string column)
        {
            object v = r[column];
            return v == null || v is DBNull ? DateTime.MinValue : Convert.ToDateTime(v);
        }

        internal static object DbValue(object value)
        {
            if (value == null)
                return DBNull.Value;
            if (value is DateTime && (DateTime)value == DateTime.MinValue)
                return DBNull.Value;
            return value;
        }

        #endregion
    }

    /// <summary>
    /// A plain list of business objects (for example the items a collection will remove).
    /// </summary>
    public class BaseBusinessObjectList : List<BaseBusinessObject>
    {
        public BaseBusinessObjectList()
        {
        }
    }
}
