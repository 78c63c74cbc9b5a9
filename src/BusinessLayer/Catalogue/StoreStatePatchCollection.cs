using System;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A patch over a product list that brings in stock changes made after the list was read:
    /// each product is given its current stock values from the database when it is read.
    /// </summary>
    public class StoreStatePatchCollection : PatchCollection
    {
        public StoreStatePatchCollection(BasicCollection collection, Type patchType, string name, BasicCollection.LoadingModeEnum loadingMode)
            : base(collection, patchType, name, loadingMode)
        {
        }

        protected override IInShopItem PatchItem(IInShopItem item)
        {
            Product product = item as Product;
            if (product == null)
                return null;
            product.ReloadStoreState();
            return product;
        }
    }
}
