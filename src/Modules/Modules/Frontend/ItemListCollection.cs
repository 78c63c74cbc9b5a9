using System.Collections.Generic;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.Modules.Modules.Frontend
{
    /// <summary>
    /// A collection of already loaded items (languages, currencies, levels, cart items, the
    /// selected product) that a collection tag hands to the shop manager.
    /// </summary>
    public class ItemListCollection : InShopCursorCollection
    {
        private readonly List<IInShopItem> _items;

        public ItemListCollection(IEnumerable<IInShopItem> items)
        {
            _items = new List<IInShopItem>(items);
        }

        public override int Count
        {
            get { return _items.Count; }
        }

        protected override IInShopItem ItemAt(int index)
        {
            return _items[index];
        }
    }
}
