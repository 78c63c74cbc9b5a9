/*
 * Names three kinds of action: ADD, UPDATE and REMOVE.
 */
using System.Data.SqlClient;

namespace Quaretix.InShop.ShopManager.TempProductReservations
{
    internal enum EnumActionType {
        ADD,
        UPDATE,
        REMOVE
    }
}
