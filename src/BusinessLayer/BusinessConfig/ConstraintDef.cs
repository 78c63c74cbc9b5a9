using System;
using System.Globalization;

namespace Quaretix.InShop.BusinessLayer.BusinessConfig
{
    /// <summary>
    /// Data type of a constraint's field; decides how filter values are converted.
    /// </summary>
    public enum EnumConstraintDataType
    {
        /// <summary>Text.</summary>
        Text,
        /// <summary>Whole number.</summary>
        Integer,
        /// <summary>Number with a fraction.</summary>
        Float,
        /// <summary>Yes / no.</summary>
        Boolean,
        /// <summary>Date and time.</summary>
        DateTime
    }

    /// <summary>
    /// A named field that collections can be filtered and ordered by: the SQL expression of the
    /// field, its data type and, for fields in a related table, the EXISTS sub-query that joins
    /// that table to the collection's row ({uid} in it stands for the filter value's ParamUID).
    /// </summary>
    public class ConstraintDef
    {
        private readonly string _name;
        private readonly string _fieldSql;
        private readonly EnumConstraintDataType _dataType;
        private readonly string _existsSql;
        private string _childrenSql;

        /// <summary>
        /// Creates a constraint definition.
        /// </summary>
        public ConstraintDef(string name, string fieldSql, EnumConstraintDataType dataType, string existsSql)
        {
            _name = name;
            _fieldSql = fieldSql;
            _dataType = dataType;
            _existsSql = string.IsNullOrEmpty(existsSql) ? null : existsSql;
        }

        /// <summary>
        /// Copies another definition.
        /// </summary>
        protected ConstraintDef(ConstraintDef source)
            : this(source.Name, source.FieldSQL, source.DataType, source.ExistsSQL)
        {
            _childrenSql = source.ChildrenSQL;
        }

        /// <summary>
        /// Name of the constraint (compared without regard to case).
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// SQL expression of the field.
        /// </summary>
        public virtual string FieldSQL
        {
            get { return _fieldSql; }
            set { throw new InvalidOperationException("The field SQL of constraint " + _name + " is fixed by the configuration."); }
        }

        /// <summary>
        /// Data type of the field.
        /// </summary>
        public EnumConstraintDataType DataType
        {
            get { return _dataType; }
        }

        /// <summary>
        /// Sub-query (SELECT ... WHERE ...) that a condition on this field is added to inside an
        /// EXISTS; null when the field belongs to the collection's own row.
        /// </summary>
        public string ExistsSQL
        {
            get { return _existsSql; }
        }

        /// <summary>
        /// For fields holding tree nodes (e.g. categories): the query of the child nodes of the
        /// nodes listed in {0}. A search on a node (OnSearchNode) then takes its sub-nodes too.
        /// Null for other fields.
        /// </summary>
        public string ChildrenSQL
        {
            get { return _childrenSql; }
            set { _childrenSql = string.IsNullOrEmpty(value) ? null : value; }
        }

        /// <summary>
        /// True for text fields.
        /// </summary>
        public bool IsTextConstraint()
        {
            return _dataType == EnumConstraintDataType.Text;
        }

        /// <summary>
        /// Converts a filter value (often text from a template or URL) to the field's type.
        /// Null and DBNull stay DBNull.
        /// </summary>
        public object ConvertValue(object value)
        {
            if (value == null || value == DBNull.Value)
                return DBNull.Value;
            if (value is Enum)
                value = Convert.ToInt32(value, CultureInfo.InvariantCulture);

            string text = value as string;
            switch (_dataType)
            {
                case EnumConstraintDataType.Text:
                    if (value is DateTime)
                        return ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                case EnumConstraintDataType.Integer:
                    if (text != null)
                    {
                        long number = long.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                        if (number >= int.MinValue && number <= int.MaxValue)
                            return (int)number;
                        return number;
                    }
                    if (value is bool)
                        return (bool)value ? 1 : 0;
                    if (value is long)
                        return value;
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case EnumConstraintDataType.Float:
                    if (text != null)
                        return double.Parse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case EnumConstraintDataType.Boolean:
                    if (text != null)
                    {
                        string t = text.Trim().ToLowerInvariant();
                        return t == "1" || t == "true" || t == "yes" || t == "on";
                    }
                    if (value is bool)
                        return value;
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
                case EnumConstraintDataType.DateTime:
                    if (text != null)
                        return DateTime.Parse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
                    return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            }
            return value;
        }

        /// <summary>
        /// Returns the constraint name.
        /// </summary>
        public override string ToString()
        {
            return _name;
        }
    }

    /// <summary>
    /// A filter or ordering names a constraint that is not defined.
    /// </summary>
    [Serializable]
    public class EConstraintMissing : Exception
    {
        /// <summary>
        /// Creates the error with a default message.
        /// </summary>
        public EConstraintMissing()
            : base("Constraint is not defined.")
        {
        }

        /// <summary>
        /// Creates the error with the given message.
        /// </summary>
        public EConstraintMissing(string message)
            : base(message)
        {
        }
    }
}
