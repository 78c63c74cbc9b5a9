using System.Data.SqlClient;
using Quaretix.InShop.BusinessLayer.Common;
using Quaretix.InShop.BusinessLayer.Common.Interface;
using Quaretix.InShop.BusinessLayer.Repositories.Interface.Entities;
using Quaretix.InShop.BusinessLayer.Repositories.Interface.Entities.StoredProcedures;
using Quaretix.InShop.BusinessLayer.Repositories.Interface.Query;
using Quaretix.InShop.BusinessLayer.ShopConfig;

namespace Quaretix.InShop.ShopManager.TempProductReservations
{
    /// <summary>
    /// The kind of change made to a temporary product reservation.
    /// </summary>
    internal enum EnumActionType {
        ADD,
        UPDATE,
        REMOVE
    }
}
