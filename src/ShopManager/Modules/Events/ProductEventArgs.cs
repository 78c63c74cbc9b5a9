using System;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.ShopManager.Modules.Events
{
    /// <summary>
    /// Arguments of a shop event about one product (the PRODUCTEVENT async action).
    /// </summary>
    public class ProductEventArgs : InshopEventArgs
    {
        public int IDProduct { get; set; }
    }
}
