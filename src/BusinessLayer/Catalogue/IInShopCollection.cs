using System;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A collection that tags walk record by record: a cursor (RecNo) moved by First/Next and
    /// read by CurrentItem until Eof.
    /// </summary>
    public interface IInShopCollection
    {
        int Count { get; }

        /// <summary>
        /// Zero-based position of the cursor.
        /// </summary>
        int RecNo { get; set; }

        void First();

        void Next();

        bool Eof();

        IInShopItem CurrentItem();
    }

    /// <summary>
    /// One collection registered for a page: its key, the collection, the item name the tag
    /// uses for it and its paging.
    /// </summary>
    public class InshopCollectionItem
    {
        public InshopCollectionItem(string uniqueKey, IInShopCollection collection, string itemName, int pageSize, int pageCount, int pageIndex)
        {
            UniqueKey = uniqueKey;
            Collection = collection;
            ItemName = itemName;
            PageSize = pageSize;
            PageCount = pageCount;
            PageIndex = pageIndex;
        }

        public string UniqueKey { get; private set; }

        public IInShopCollection Collection { get; private set; }

        public string ItemName { get; private set; }

        public int PageSize { get; set; }

        public int PageCount { get; set; }

        /// <summary>
        /// One-based index of the shown page.
        /// </summary>
        public int PageIndex { get; set; }

        /// <summary>
        /// A locked item is kept in the page's table when other collections are released.
        /// </summary>
        public bool Locked { get; set; }
    }
}
