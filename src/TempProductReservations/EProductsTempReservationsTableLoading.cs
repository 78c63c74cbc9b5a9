using System;

namespace Quaretix.InShop.ShopManager.TempProductReservations
{
    /// <summary>
    /// Thrown while the temporary product reservations are still being loaded from the database
    /// after the start and the asked product has not been loaded yet.
    /// </summary>
    [Serializable]
    public class EProductsTempReservationsTableLoading : Exception
    {
        public EProductsTempReservationsTableLoading()
            : base("Temporary product reservations are still being loaded")
        {
        }
    }
}
