using System.Collections.Generic;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.Modules.Modules.Frontend
{
    /// <summary>
    /// A collection of already loaded items (languages, currencies, levels, cart items, the
    /// selected product) that a collection tag hands to the shop manager.
    /// </summary>
    public class ItemListCollection : IInShopCollection
    {
        private readonly List<IInShopItem> _items;
        private int _recNo;

        public ItemListCollection(IEnumerable<IInShopItem> items)
        {
            _items = new List<IInShopItem>(items);
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public int RecNo
        {
            get { return _recNo; }
            set { _recNo = value; }
        }

        public void First()
        {
            _recNo = 0;
        }

        public void Next()
        {
            _recNo++;
        }

        public bool Eof()
        {
            return _recNo < 0 || _recNo >= _items.Count;
        }

        public IInShopItem CurrentItem()
        {
            return Eof() ? null : _items[_recNo];
        }
    }
}
