using System;
using System.Collections.Generic;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>The object cache of the shop manager, in-process on the site's configuration.</summary>
   [Collection("InProcess")]
   public class CacheTests
   {
      public CacheTests()
      {
         InProcess.Start();
      }

      /// <summary>
      /// An object is found again by its own type, hash and user; the shop cache (registered as
      /// the site does) is emptied by the CLEARCACHE action.
      /// </summary>
      [Fact]
      public void CachedObjectIsFoundByTypeAndUserUntilClearCache()
      {
         using (var shop = new ShopManager("CacheTests"))
         {
            int hash = Guid.NewGuid().GetHashCode();
            var data = new List<string> { "cached" };
            shop.SaveDataToCache(hash, data, 7);

            Assert.Same(data, shop.LoadDataFromCache(typeof(List<string>), hash, 7));
            Assert.Null(shop.LoadDataFromCache(typeof(List<string>), hash, 8));
            Assert.Null(shop.LoadDataFromCache(typeof(IList<string>), hash, 7));

            ShopManager.RegisterShopCache(shop.CacheManager);
            ShopManager.AsyncActionResult result = ShopManager.RunAsyncActionAsync(ShopManager.AsyncActionTypeEnum.CLEARCACHE, 0, null, "CacheTests", null).GetAwaiter().GetResult();

            Assert.True(result.Result);
            Assert.Null(shop.LoadDataFromCache(typeof(List<string>), hash, 7));
         }
      }

      /// <summary>
      /// The final-price precalculation of a product, run in the background as the site runs it,
      /// sets the catalogue update time of the product's category and its parent in the shop cache.
      /// </summary>
      [Fact]
      public void PricePrecalculationSetsCatalogueTimeOfProductLevels()
      {
         using (var shop = new ShopManager("CacheTests"))
         {
            ShopManager.RegisterShopCache(shop.CacheManager);
            DateTime started = DateTime.Now.AddSeconds(-1);
            var parameters = new Quaretix.InShop.Modules.InShopModuleParametersTable { { "IDProduct", 1 } };
            Assert.True(ShopManager.RunAsyncActionAsync(ShopManager.AsyncActionTypeEnum.PRICEPRECALCULATION, 0, parameters, "CacheTests", null).GetAwaiter().GetResult().Result);

            Assert.True(shop.GetCatalogUpdateTimeForLevel(3) >= started);
            Assert.True(shop.GetCatalogUpdateTimeForLevel(2) >= started);
            Assert.Null(shop.GetCatalogUpdateTimeForLevel(5));
         }
      }
   }
}

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Clear-cache on the running site.</summary>
   [Collection("Site")]
   public class ClearCacheTests
   {
      /// <summary>A change of dbo.LAY_Layout shows on the next request after CLEARCACHE.</summary>
      [Fact]
      public void LayoutChangeShowsAfterClearCache()
      {
         const string sql = "UPDATE dbo.LAY_Layout SET strTemplate = @template WHERE strPageIdentifier = 'cart' AND strPosition = 'mainbar'";
         using (var visitor = new Visitor())
         {
            Assert.Contains("Košík je prázdný.", System.Net.WebUtility.HtmlDecode(visitor.Page("?action=ShowCart")));
            try
            {
               Site.Exec(sql, "@template", "productlist.ascx");
               Site.RunAsyncAction("CLEARCACHE");
               Assert.DoesNotContain("Košík je prázdný.", System.Net.WebUtility.HtmlDecode(visitor.Page("?action=ShowCart")));
            }
            finally
            {
               Site.Exec(sql, "@template", "cart.ascx");
               Site.RunAsyncAction("CLEARCACHE");
            }
         }
      }
   }
}
