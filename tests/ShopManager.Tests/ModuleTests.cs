/*
 * Runs ShopManager in-process on the application folder that InProcess.Start prepares, which the
 * constructor calls before every test. One test checks that ProcessAction runs "ShowCart", refuses
 * it with EInShopModuleActionIsNotExists after DisableAction, and runs it again after
 * EnableAction. The other checks that CreateObject builds an instance from an assembly-qualified
 * type name and throws ArgumentException for a type that does not exist.
 */
using System;
using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.Modules;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Modules and their actions, in-process on the site's configuration.</summary>
   [Collection("InProcess")]
   public class ModuleTests
   {
      public ModuleTests()
      {
         // Start returns at once after its first successful run, so each test instance can call
         // it; it has to come before the first ShopManager is built.
         InProcess.Start();
      }

      /// <summary>A registered action runs; disabled it is refused as missing, enabled it runs again.</summary>
      [Fact]
      public void DisabledActionIsRefusedUntilEnabledAgain()
      {
         using (var shop = new ShopManager("ModuleTests"))
         {
            Assert.True(shop.ProcessAction("ShowCart", new InShopModuleParametersTable()).Result);
            Assert.True(shop.DisableAction("ShowCart"));
            try
            {
               InShopModuleActionProcessorResult refused = shop.ProcessAction("ShowCart", new InShopModuleParametersTable());
               Assert.False(refused.Result);
               Assert.IsType<EInShopModuleActionIsNotExists>(refused.ActionError.LastException);
            }
            finally
            {
               // Runs in finally, so the action is enabled again even when an assert above fails,
               // before the last check and before the shop is disposed.
               Assert.True(shop.EnableAction("ShowCart"));
            }
            Assert.True(shop.ProcessAction("ShowCart", new InShopModuleParametersTable()).Result);
         }
      }

      [Theory]
      [InlineData("Quaretix.InShop.ShopManager.FilenameComparer, Quaretix.InShop.ShopManager", true)]
      [InlineData("Quaretix.InShop.ShopManager.NoSuchType, Quaretix.InShop.ShopManager", false)]
      public void CreateObjectMakesTheNamedType(string typeName, bool exists)
      {
         using (var shop = new ShopManager("ModuleTests"))
         {
            // The row's flag picks the expectation: FilenameComparer must come back as that type,
            // NoSuchType must throw ArgumentException.
            if (exists)
               Assert.IsType<FilenameComparer>(shop.CreateObject(typeName));
            else
               Assert.Throws<ArgumentException>(() => shop.CreateObject(typeName));
         }
      }
   }
}
