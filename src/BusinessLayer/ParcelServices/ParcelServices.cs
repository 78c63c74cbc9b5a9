/*
 * Reads parcel-delivery data from the database: ParcelService loads one service by its ident
 * together with its settings, and the two collections turn rows of parcels and parcel sets into
 * objects for their filtered-collection base. Each collection supplies its table or join, its
 * column list and a map from filter field names to SQL columns. CreateItem then reads those
 * columns by position, so SelectColumns and CreateItem must list them in the same order. A parcel
 * set also gets a carrier object built from the joined carrier row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Quaretix.InShop.BusinessLayer.ParcelServices
{
    /// <summary>
    /// State of a parcel set handed to a carrier; negative values are errors.
    /// </summary>
    public enum EnumDeliveringParcelSetState
    {
        /// <summary>
        /// Only FAILED is named here, but Status casts whatever integer is stored, so other values
        /// come through as unnamed enum values.
        /// </summary>
        FAILED = -1,
    }

    /// <summary>
    /// A parcel delivery service the shop is connected to (a row of dbo.PS_ParcelService, e.g.
    /// "BALIKOBOT") with its settings (dbo.PS_ParcelServiceAttr). A service missing in the
    /// database reads as inactive, without settings.
    /// </summary>
    public class ParcelService
    {
        /// <summary>
        /// Keys compare case-insensitively, so GetAttr("API_KEY") finds a setting stored as
        /// "api_key".
        /// </summary>
        private readonly Dictionary<string, string> _attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ParcelService(BusinessCore businessCore, string ident)
        {
            Ident = ident;

            // The LEFT JOIN yields one row per setting, or a single row with a null setting name
            // when the service has no settings. An unknown ident yields no rows, which leaves
            // IDParcelService at 0, Active false and no settings.
            const string cmd = "SELECT s.intIDParcelService, s.bitActive, a.strName, a.strValue "
                + "FROM dbo.PS_ParcelService AS s LEFT JOIN dbo.PS_ParcelServiceAttr AS a ON a.intIDParcelService = s.intIDParcelService "
                + "WHERE s.strIdent = @strIdent";
            // A null ident is queried as an empty string rather than passed as null.
            using (SqlDataReader reader = businessCore.DBEngineMod.ExecuteReader(CommandType.Text, cmd, new SqlParameter("@strIdent", ident ?? string.Empty)))
            {
                while (reader.Read())
                {
                    // Every row repeats the service columns, so these are overwritten with the
                    // same values on each pass.
                    IDParcelService = Convert.ToInt32(reader.GetValue(0));
                    Active = !reader.IsDBNull(1) && Convert.ToBoolean(reader.GetValue(1));
                    // The null-name row of a service without settings adds nothing. A name read
                    // twice keeps the last value.
                    if (!reader.IsDBNull(2))
                        _attributes[Convert.ToString(reader.GetValue(2))] = reader.IsDBNull(3) ? null : Convert.ToString(reader.GetValue(3));
                }
            }
        }

        public int IDParcelService { get; private set; }
        public string Ident { get; private set; }
        public bool Active { get; private set; }

        /// <summary>
        /// A setting of the service (e.g. "username", "api_key"), or null when it is not set.
        /// </summary>
        public string GetAttr(string name)
        {
            string value;
            // A null name returns null instead of reaching TryGetValue, which would throw on a
            // null key. A setting stored with a null value also returns null, the same as one that
            // is missing.
            if (name != null && _attributes.TryGetValue(name, out value))
                return value;
            return null;
        }
    }

    /// <summary>
    /// A carrier reached through a parcel service (dbo.PS_Carrier).
    /// </summary>
    public class ParcelServiceCarrier
    {
        public int IDCarrier { get; internal set; }
        public string Name { get; internal set; }
    }

    /// <summary>
    /// One parcel of an order registered (or to be registered) with a carrier.
    /// </summary>
    public class DeliveringParcel
    {
        public int IDParcel { get; internal set; }
        public int IDCarrier { get; internal set; }
        public int Status { get; internal set; }
        public bool? Registered { get; internal set; }
        public DateTime DateCreated { get; internal set; }
        public DateTime LastRequestOn { get; internal set; }
    }

    /// <summary>
    /// A set of parcels (a shipment) ordered from one carrier, with its state and errors.
    /// </summary>
    public class DeliveringParcelSet
    {
        public int IDParcelSet { get; internal set; }
        public int IDCarrier { get; internal set; }
        public ParcelServiceCarrier Carrier { get; internal set; }
        public EnumDeliveringParcelSetState Status { get; internal set; }
        public string Errors { get; internal set; }
        public bool? IsClosed { get; internal set; }
        public DateTime DateCreated { get; internal set; }
        public DateTime LastRequestOn { get; internal set; }
    }

    /// <summary>
    /// Parcels (dbo.PS_DeliveringParcel), filterable by Status, Registered, DateCreated and
    /// LastRequestOn.
    /// </summary>
    public class DeliveringParcelCollection : DBFilteredCollection<DeliveringParcel>
    {
        public DeliveringParcelCollection(BusinessCore businessCore, string name)
            : base(businessCore, name)
        {
        }

        protected override string FromClause
        {
            get { return "dbo.PS_DeliveringParcel"; }
        }

        protected override string SelectColumns
        {
            get { return "intIDParcel, intIDCarrier, intStatus, bitRegistered, datDateCreated, datLastRequestOn"; }
        }

        protected override string GetColumn(string field)
        {
            // Field names match case-insensitively, e.g. "Status" and "status" both map to
            // intStatus. Any name not listed returns null.
            switch (field.ToLowerInvariant())
            {
                case "idparcel": return "intIDParcel";
                case "idcarrier": return "intIDCarrier";
                case "status": return "intStatus";
                case "registered": return "bitRegistered";
                case "datecreated": return "datDateCreated";
                case "lastrequeston": return "datLastRequestOn";
                default: return null;
            }
        }

        protected override DeliveringParcel CreateItem(SqlDataReader reader)
        {
            DeliveringParcel parcel = new DeliveringParcel();
            parcel.IDParcel = ReadInt(reader, 0);
            parcel.IDCarrier = ReadInt(reader, 1);
            parcel.Status = ReadInt(reader, 2);
            // Registered stays null when the column is null, so an unrecorded registration is kept
            // apart from false.
            parcel.Registered = ReadNullableBool(reader, 3);
            parcel.DateCreated = ReadDateTime(reader, 4);
            parcel.LastRequestOn = ReadDateTime(reader, 5);
            return parcel;
        }
    }

    /// <summary>
    /// Parcel sets with their carriers (dbo.PS_DeliveringParcelSet), filterable by Status,
    /// IsClosed, DateCreated and LastRequestOn.
    /// </summary>
    public class DeliveringParcelSetCollection : DBFilteredCollection<DeliveringParcelSet>
    {
        public DeliveringParcelSetCollection(BusinessCore businessCore, string name)
            : base(businessCore, name)
        {
        }

        protected override string FromClause
        {
            // The LEFT JOIN keeps a parcel set whose carrier row is missing; the carrier name
            // column then reads as null.
            get { return "dbo.PS_DeliveringParcelSet AS ps LEFT JOIN dbo.PS_Carrier AS c ON c.intIDCarrier = ps.intIDCarrier"; }
        }

        protected override string SelectColumns
        {
            get { return "ps.intIDParcelSet, ps.intIDCarrier, ps.intStatus, ps.strErrors, ps.bitIsClosed, ps.datDateCreated, ps.datLastRequestOn, c.strName"; }
        }

        protected override string GetColumn(string field)
        {
            switch (field.ToLowerInvariant())
            {
                case "idparcelset": return "ps.intIDParcelSet";
                case "idcarrier": return "ps.intIDCarrier";
                case "status": return "ps.intStatus";
                case "isclosed": return "ps.bitIsClosed";
                case "datecreated": return "ps.datDateCreated";
                case "lastrequeston": return "ps.datLastRequestOn";
                default: return null;
            }
        }

        protected override DeliveringParcelSet CreateItem(SqlDataReader reader)
        {
            DeliveringParcelSet set = new DeliveringParcelSet();
            set.IDParcelSet = ReadInt(reader, 0);
            set.IDCarrier = ReadInt(reader, 1);
            // The stored integer is cast as is, so a status such as -2 is kept even though the
            // enum does not name it.
            set.Status = (EnumDeliveringParcelSetState)ReadInt(reader, 2);
            // A null error column becomes an empty string, so callers can test Errors.Length
            // without a null check.
            set.Errors = ReadString(reader, 3) ?? string.Empty;
            set.IsClosed = ReadNullableBool(reader, 4);
            set.DateCreated = ReadDateTime(reader, 5);
            set.LastRequestOn = ReadDateTime(reader, 6);
            // The carrier is built from the joined columns and not loaded separately. A missing
            // carrier name falls back to "#" and the id, e.g. "#12" for carrier 12.
            set.Carrier = new ParcelServiceCarrier()
            {
                IDCarrier = set.IDCarrier,
                Name = ReadString(reader, 7) ?? ("#" + set.IDCarrier)
            };
            return set;
        }
    }
}
