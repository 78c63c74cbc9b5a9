using System;

namespace Quaretix.InShop.BusinessLayer.SVRAlternativePrices
{
    /// <summary>
    /// Extension methods of the alternative-price fetchers. ShopManager imports the class
    /// statically (ShopManager.Constructors.cs); none of its members is called there.
    /// </summary>
    public static class SVRAlternativePriceFetcherExtensions
    {
    }
}
