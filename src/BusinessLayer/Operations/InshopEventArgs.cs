using System;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Arguments of a shop event raised through ShopManager.ProcessEvent: the event's parameters.
    /// </summary>
    public class InshopEventArgs : EventArgs
    {
        public InShopModuleParametersTable Parameters { get; set; }
    }
}
