using System;

namespace Quaretix.InShop.ExchangerModule
{
    /// <summary>
    /// The data exchanger (imports and exports recorded in dbo.EXCH_Exchange). The shop core only
    /// names it (an alias in ShopManager.AsyncProcessing.cs); it calls no member of it.
    /// </summary>
    public class Exchanger
    {
    }
}
