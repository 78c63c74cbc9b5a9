using System;

namespace Quaretix.InShop.ShopManager.ExceptionProcessors
{
    /// <summary>
    /// The action an action result asks to run on the visitor's next request; kept in the
    /// visitor's session (ShopManager.NextAction).
    /// </summary>
    [Serializable]
    public class InShopNextAction
    {
    }
}
