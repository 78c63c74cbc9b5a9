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
    /// The cursor of a collection whose items are reached by position.
    /// </summary>
    public abstract class InShopCursorCollection : IInShopCollection
    {
        private int _recNo;

        public abstract int Count { get; }

        /// <summary>
        /// The item at the position (0 &lt;= index &lt; Count).
        /// </summary>
        protected abstract IInShopItem ItemAt(int index);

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

        /// <summary>
        /// True when the cursor is outside the items.
        /// </summary>
        public bool Eof()
        {
            return _recNo < 0 || _recNo >= Count;
        }

        /// <summary>
        /// The item under the cursor (null at Eof).
        /// </summary>
        public IInShopItem CurrentItem()
        {
            return Eof() ? null : ItemAt(_recNo);
        }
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
