using System.Data.SqlClient;
using Quaretix.InShop.BusinessLayer.BusinessConfig;
using Quaretix.InShop.LayoutModule;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// The stored ordering requests of a filter (dbo.DYN_OrderCondition), by position.
    /// </summary>
    public class OrderConditionForFilterCollection : BasicCollection
    {
        /// <summary>
        /// Reads the ordering requests of the filter with the given id.
        /// </summary>
        public OrderConditionForFilterCollection(BusinessCore businessCore, string name, int idFilter)
            : base(businessCore, name,
                "oc.strConstraint, oc.intPosition, oc.bitIsDesc, oc.bitIsPreOrdering",
                "dbo.DYN_OrderCondition AS oc", null)
        {
            DefineConstraint("IDFilter", "oc.intIDFilter", EnumConstraintDataType.Integer);
            DefineConstraint("Position", "oc.intPosition", EnumConstraintDataType.Integer);
            DefineConstraint("IDOrderCondition", "oc.intIDOrderCondition", EnumConstraintDataType.Integer);
            setFilterCondition("IDFilter", idFilter);
            setOrdering("Position", false);
            addOrdering("IDOrderCondition", false);
        }

        /// <summary>
        /// Ordering request by position.
        /// </summary>
        public OrderCondition this[int index]
        {
            get { return (OrderCondition)GetObject(index); }
        }

        /// <summary>
        /// Makes an ordering request of a row.
        /// </summary>
        protected override IInShopItem CreateItem(SqlDataReader reader)
        {
            OrderCondition oc = new OrderCondition(reader.GetString(0), reader.GetInt32(1));
            if (!reader.IsDBNull(2))
                oc.OrderType = reader.GetBoolean(2);
            oc.IsPreOrdering = !reader.IsDBNull(3) && reader.GetBoolean(3);
            return oc;
        }
    }
}
