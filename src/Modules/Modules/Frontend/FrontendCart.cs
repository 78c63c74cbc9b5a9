/*
 * FrontendCart keeps one visitor's cart in three database tables, keyed by the session ID it is
 * built with. The cart ID is looked up lazily once and cached, and ensureCart inserts the cart row
 * only when something must be written. Items are read once and cached until Refresh. Each item
 * change writes to the database, stamps the cart through touch and then drops the cached list.
 * Named data set through SetData is buffered in _pending and laid over the stored rows by GetData
 * until SaveUpdated writes it by deleting and re-inserting each name. FrontendCartItem holds one
 * line, with its unit price fixed when the line was read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Exceptions;

namespace Quaretix.InShop.Modules.Modules.Frontend
{
    /// <summary>
    /// The cart of the visitor's session in the shop database: dbo.CART_Cart (found by the
    /// session ID the shop manager names, MainCartSessionID), its items (dbo.CART_CartItem) and
    /// its named data (dbo.CART_CartData). Data set through <see cref="SetData"/> stays in memory
    /// until <see cref="SaveUpdated"/> writes it. Without a session ID (background work) the
    /// cart is empty and nothing is written.
    /// </summary>
    public class FrontendCart
    {
        /// <summary>
        /// A buffered data value: a null Value means the name is deleted at save, and a null
        /// ValidTo is written as DBNull, so the value never expires.
        /// </summary>
        private class PendingValue
        {
            public string Value;
            public DateTime? ValidTo;
        }

        private readonly BusinessCore _core;
        private readonly string _sessionID;
        /// <summary>
        /// Null means not looked up yet and 0 means looked up and none found; once set it is kept
        /// for the object's life, because Refresh does not reset it.
        /// </summary>
        private int? _idCart;
        /// <summary>
        /// Null until Items loads it, and set back to null by Refresh after every change.
        /// </summary>
        private List<FrontendCartItem> _items;
        /// <summary>
        /// Names are compared case-insensitively, so "Note" and "note" are one entry and the last
        /// SetData wins.
        /// </summary>
        private readonly Dictionary<string, PendingValue> _pending = new Dictionary<string, PendingValue>(StringComparer.OrdinalIgnoreCase);

        public FrontendCart(BusinessCore core, string sessionID)
        {
            _core = core;
            // A null session is treated as empty, which turns off lookups and writes.
            _sessionID = sessionID ?? string.Empty;
        }

        /// <summary>The session the cart belongs to.</summary>
        public string SessionID
        {
            get { return _sessionID; }
        }

        /// <summary>ID of the session's cart; 0 while the session has none.</summary>
        public int IDCart
        {
            get
            {
                // Without a session the query is skipped and 0 is cached.
                if (!_idCart.HasValue && _sessionID.Length == 0)
                    _idCart = 0;
                if (!_idCart.HasValue)
                {
                    // MAX picks the highest cart ID when several rows share the session, and it
                    // yields NULL when there are none.
                    object id = _core.DBEngineMod.ExecuteScalar(CommandType.Text,
                        "SELECT MAX(intIDCart) FROM dbo.CART_Cart WHERE strSessionID = @strSessionID",
                        new SqlParameter("@strSessionID", _sessionID));
                    _idCart = (id == null || id == DBNull.Value) ? 0 : Convert.ToInt32(id);
                }
                return _idCart.Value;
            }
        }

        /// <summary>
        /// Returns the existing cart ID or inserts a cart row and returns the new ID; it throws
        /// when there is no session, so callers must only reach it when a write is wanted.
        /// </summary>
        private int ensureCart()
        {
            if (IDCart > 0)
                return IDCart;
            if (_sessionID.Length == 0)
                throw new InvalidOperationException("There is no visitor session to keep a cart for.");
            // An account ID of 0 or less (guest or no user session) is stored as NULL.
            int idAccount = _core.UserSession != null ? _core.UserSession.IDAccount : 0;
            object id = _core.DBEngineMod.ExecuteScalar(CommandType.Text,
                "INSERT INTO dbo.CART_Cart (intIDAccount, strSessionID, datCreatedOn) VALUES (@intIDAccount, @strSessionID, GetDate()); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                new SqlParameter("@intIDAccount", idAccount > 0 ? (object)idAccount : DBNull.Value),
                new SqlParameter("@strSessionID", _sessionID));
            // Cached, so IDCart does not query again for this object.
            _idCart = Convert.ToInt32(id);
            return _idCart.Value;
        }

        /// <summary>
        /// Stamps the cart's change time; with IDCart 0 no row matches and nothing changes.
        /// </summary>
        private void touch()
        {
            _core.DBEngineMod.ExecuteNonQuery(CommandType.Text,
                "UPDATE dbo.CART_Cart SET datChangedOn = GetDate() WHERE intIDCart = @intIDCart",
                new SqlParameter("@intIDCart", IDCart));
        }

        /// <summary>Drops what was read, so the next read sees the database (and the active currency).</summary>
        public void Refresh()
        {
            // Only the item list is dropped; the cart ID and the pending data stay.
            _items = null;
        }

        #region Items

        /// <summary>The items of the cart in the order they were added.</summary>
        public List<FrontendCartItem> Items
        {
            get
            {
                if (_items == null)
                {
                    List<FrontendCartItem> items = new List<FrontendCartItem>();
                    if (IDCart > 0)
                    {
                        // Each row is intIDCartItem paired with (product ID, amount); the rows are
                        // collected first so the reader is closed before any product or price is
                        // loaded.
                        List<KeyValuePair<int, KeyValuePair<int, double>>> rows = new List<KeyValuePair<int, KeyValuePair<int, double>>>();
                        using (SqlDataReader r = _core.DBEngineMod.ExecuteReader(CommandType.Text,
                            "SELECT intIDCartItem, intIDProduct, numAmount FROM dbo.CART_CartItem WHERE intIDCart = @intIDCart ORDER BY intIDCartItem",
                            new SqlParameter("@intIDCart", IDCart)))
                        {
                            while (r.Read())
                                rows.Add(new KeyValuePair<int, KeyValuePair<int, double>>(Convert.ToInt32(r.GetValue(0)),
                                    new KeyValuePair<int, double>(Convert.ToInt32(r.GetValue(1)), Convert.ToDouble(r.GetValue(2)))));
                        }
                        foreach (KeyValuePair<int, KeyValuePair<int, double>> row in rows)
                        {
                            try
                            {
                                // A skipped line stays in the database but is missing from Items,
                                // so ItemsCount and TotalPrice leave it out too.
                                Product product = new Product(_core, row.Value.Key);
                                // The unit price is taken in the active currency when the list is
                                // read, so only a Refresh makes it follow a currency change.
                                items.Add(new FrontendCartItem(row.Key, product, row.Value.Value, FrontendPrices.GetPrice(_core, product)));
                            }
                            catch (EdbItmNotExists)
                            {
                                // a product deleted from the catalogue is not shown
                            }
                        }
                    }
                    _items = items;
                }
                return _items;
            }
        }

        /// <summary>
        /// Sums amounts, not lines: lines of 2 and 1.5 give 3.5.
        /// </summary>
        public double ItemsCount
        {
            get
            {
                double count = 0;
                foreach (FrontendCartItem item in Items)
                    count += item.Amount;
                return count;
            }
        }

        /// <summary>
        /// A line without a price adds 0: a line of 3 at 10.00 plus one without a price gives
        /// 30.00.
        /// </summary>
        public double TotalPrice
        {
            get
            {
                double total = 0;
                foreach (FrontendCartItem item in Items)
                    total += item.TotalPrice;
                return total;
            }
        }

        /// <summary>
        /// Adds the amount of the product (to its existing line, if any) and returns the line.
        /// </summary>
        public FrontendCartItem AddItem(Product product, double amount)
        {
            // The cart row must exist before a line can reference it, so calling this alone
            // creates a cart.
            int idCart = ensureCart();
            // Matched among the loaded lines by product ID; a second add of the same product
            // raises that line's amount instead of adding a line.
            FrontendCartItem existing = Items.Find(i => i.Product.IDProduct == product.IDProduct);
            int idCartItem;
            if (existing != null)
            {
                idCartItem = existing.IDCartItem;
                // The amount is added in SQL to the stored value and is not checked here.
                _core.DBEngineMod.ExecuteNonQuery(CommandType.Text,
                    "UPDATE dbo.CART_CartItem SET numAmount = numAmount + @numAmount WHERE intIDCartItem = @intIDCartItem",
                    new SqlParameter("@numAmount", amount),
                    new SqlParameter("@intIDCartItem", idCartItem));
            }
            else
            {
                idCartItem = Convert.ToInt32(_core.DBEngineMod.ExecuteScalar(CommandType.Text,
                    "INSERT INTO dbo.CART_CartItem (intIDCart, intIDProduct, numAmount, datCreatedOn) VALUES (@intIDCart, @intIDProduct, @numAmount, GetDate()); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new SqlParameter("@intIDCart", idCart),
                    new SqlParameter("@intIDProduct", product.IDProduct),
                    new SqlParameter("@numAmount", amount)));
            }
            // The list is stamped, dropped and re-read so the returned line carries its new amount
            // and price; the result is null when the line is not in the reloaded list.
            touch();
            Refresh();
            return Items.Find(i => i.IDCartItem == idCartItem);
        }

        /// <summary>Sets the amount of a line.</summary>
        public void SetAmount(int idCartItem, double amount)
        {
            // The cart ID in the WHERE clause keeps other carts' lines out of reach; without a
            // cart (ID 0) no row matches and no cart is created.
            _core.DBEngineMod.ExecuteNonQuery(CommandType.Text,
                "UPDATE dbo.CART_CartItem SET numAmount = @numAmount WHERE intIDCartItem = @intIDCartItem AND intIDCart = @intIDCart",
                new SqlParameter("@numAmount", amount),
                new SqlParameter("@intIDCartItem", idCartItem),
                new SqlParameter("@intIDCart", IDCart));
            touch();
            Refresh();
        }

        /// <summary>Removes the line; false when the cart has no such line.</summary>
        public bool RemoveItem(int idCartItem)
        {
            // Without a cart there is nothing to remove, so no query runs.
            if (IDCart <= 0)
                return false;
            int removed = _core.DBEngineMod.ExecuteNonQuery(CommandType.Text,
                "DELETE FROM dbo.CART_CartItem WHERE intIDCartItem = @intIDCartItem AND intIDCart = @intIDCart",
                new SqlParameter("@intIDCartItem", idCartItem),
                new SqlParameter("@intIDCart", IDCart));
            touch();
            Refresh();
            // True when the returned count shows at least one deleted row.
            return removed > 0;
        }

        #endregion

        #region Data

        /// <summary>
        /// Sets a value in memory (null removes it); <see cref="SaveUpdated"/> writes it.
        /// </summary>
        public void SetData(string name, string value, DateTime? validTo)
        {
            // Replaces any earlier unsaved value of the same name.
            _pending[name] = new PendingValue { Value = value, ValidTo = validTo };
        }

        /// <summary>Writes the values set since the last save; false when there were none.</summary>
        public bool SaveUpdated()
        {
            if (_pending.Count == 0)
                return false;
            if (_sessionID.Length == 0)
            {
                // outside a visitor's session (background work) there is no cart to keep data in
                _pending.Clear();
                return false;
            }
            // Saving data alone creates the cart row when the session has none.
            int idCart = ensureCart();
            foreach (KeyValuePair<string, PendingValue> entry in _pending)
            {
                // Deleting first makes each save a replacement, and a null value stops after the
                // delete, which removes the name.
                _core.DBEngineMod.ExecuteNonQuery(CommandType.Text,
                    "DELETE FROM dbo.CART_CartData WHERE intIDCart = @intIDCart AND strName = @strName",
                    new SqlParameter("@intIDCart", idCart),
                    new SqlParameter("@strName", entry.Key));
                if (entry.Value.Value != null)
                {
                    _core.DBEngineMod.ExecuteNonQuery(CommandType.Text,
                        "INSERT INTO dbo.CART_CartData (intIDCart, strName, strValue, datValidTo) VALUES (@intIDCart, @strName, @strValue, @datValidTo)",
                        new SqlParameter("@intIDCart", idCart),
                        new SqlParameter("@strName", entry.Key),
                        new SqlParameter("@strValue", entry.Value.Value),
                        new SqlParameter("@datValidTo", entry.Value.ValidTo.HasValue ? (object)entry.Value.ValidTo.Value : DBNull.Value));
                }
            }
            // Cleared only after every name was written.
            _pending.Clear();
            touch();
            return true;
        }

        /// <summary>
        /// The valid values of the cart whose names start with the prefix (all for an empty
        /// prefix), unsaved values included; keys are the names without the prefix.
        /// </summary>
        public Dictionary<string, string> GetData(string prefix)
        {
            // A null prefix selects every name.
            prefix = prefix ?? string.Empty;
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (IDCart > 0)
            {
                // Stored expiry is checked against the database clock, while unsaved values are
                // checked against the application clock below.
                using (SqlDataReader r = _core.DBEngineMod.ExecuteReader(CommandType.Text,
                    "SELECT strName, strValue FROM dbo.CART_CartData WHERE intIDCart = @intIDCart AND (datValidTo IS NULL OR datValidTo > GetDate())",
                    new SqlParameter("@intIDCart", IDCart)))
                {
                    while (r.Read())
                    {
                        string name = Convert.ToString(r.GetValue(0));
                        if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            result[name.Substring(prefix.Length)] = r.IsDBNull(1) ? null : Convert.ToString(r.GetValue(1));
                    }
                }
            }
            // Unsaved values win over stored ones: a valid one replaces the stored value, and a
            // null or expired one hides it, so a pending removal already shows before the save.
            foreach (KeyValuePair<string, PendingValue> entry in _pending)
            {
                if (!entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                string key = entry.Key.Substring(prefix.Length);
                bool valid = entry.Value.Value != null && (!entry.Value.ValidTo.HasValue || entry.Value.ValidTo.Value > DateTime.Now);
                if (valid)
                    result[key] = entry.Value.Value;
                else
                    result.Remove(key);
            }
            return result;
        }

        #endregion
    }

    /// <summary>
    /// A line of the visitor's cart: product, amount and unit price in the active currency.
    /// </summary>
    public class FrontendCartItem : InShopItem, ICartItem
    {
        /// <summary>
        /// Amount and unit price are fixed at construction; a changed cart is seen only through a
        /// newly read line.
        /// </summary>
        public FrontendCartItem(int idCartItem, Product product, double amount, double? unitPrice)
        {
            IDCartItem = idCartItem;
            Product = product;
            Amount = amount;
            UnitPrice = unitPrice;
        }

        public int IDCartItem { get; private set; }

        public Product Product { get; private set; }

        public int IDProduct
        {
            get { return Product.IDProduct; }
        }

        public string Name
        {
            get { return Product.Name; }
        }

        public string Code
        {
            get { return Product.Code; }
        }

        public double Amount { get; private set; }

        /// <summary>Null when the product has no price.</summary>
        public double? UnitPrice { get; private set; }

        public double TotalPrice
        {
            // No price counts as 0; otherwise 12.50 × 2 gives 25.00.
            get { return UnitPrice.HasValue ? UnitPrice.Value * Amount : 0; }
        }

        public string Price
        {
            // Formats the line total, not the unit price.
            get { return FrontendPrices.Format(TotalPrice); }
        }

        double ICartItem.Count
        {
            get { return Amount; }
        }

        /// <summary>
        /// Lines never carry components, so GetSelectedComponents below returns null.
        /// </summary>
        bool ICartItem.HasComponents
        {
            get { return false; }
        }

        IComponentCollection ICartItem.GetSelectedComponents()
        {
            return null;
        }
    }
}
