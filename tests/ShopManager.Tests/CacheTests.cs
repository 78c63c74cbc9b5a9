using System;
using System.Collections.Generic;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>The object cache of the shop manager (job 13), in-process on the site's configuration.</summary>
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
   }
}
