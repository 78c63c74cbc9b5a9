/*
 * Builds one exchange record from the current row of an open SqlDataReader, reading each column by
 * name and converting the integer codes to their enum types. The reader must already be positioned
 * on a row.
 */
namespace Quaretix.InShop.ShopManager.AppChecks
{
    using System;
    using Quaretix.InShop.DatabaseLayer;
    using Quaretix.InShop.Misc.General;
    using System.Data.SqlClient;
    using Quaretix.InShop.BusinessLayer;
    using Quaretix.InShop.DataExchange;

    class ExchangeRecord
    {
        public string ExchangeID { get; set; }
        public DateTime Time { get; set; }
        public string ExchangeType { get; set; }
        public EnumExchangeDirect Direction { get; set; }
        public EnumImportMode Mode { get; set; }
        public EnumExchangeStatus Status { get; set; }

        public ExchangeRecord(SqlDataReader reader)
        {
            ExchangeID = reader["strExchangeID"].ToString();
            ExchangeType = reader["strExchangeType"].ToString();
            Direction = StaticFunctions.ConvertTo<EnumExchangeDirect>(reader["intExchangeDirect"]);
            Mode = StaticFunctions.ConvertTo<EnumImportMode>(reader["intExchangeMode"]);
            // A NULL intExchangeStatus is not converted; the record gets EXCHANGE_PENDING instead.
            object valueObj = reader["intExchangeStatus"]; 
            if (valueObj != null && valueObj != System.DBNull.Value)
                Status = StaticFunctions.ConvertTo<EnumExchangeStatus>(valueObj);
            else
                Status = EnumExchangeStatus.EXCHANGE_PENDING;
            Time = StaticFunctions.ConvertTo<DateTime>(reader["datDateTime"]);
        }
    }
}
