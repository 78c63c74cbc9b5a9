/*
 * Keeps in-memory totals of temporarily reserved product amounts and applies reservation changes
 * to the database and to memory. ProductReservationList holds one reservation per cart item for a
 * product and keeps a running sum of their amounts. An optional PendingReservationList sums
 * reservations that are not yet confirmed. ProductReservationAction carries out one ADD, UPDATE or
 * REMOVE: ProductReservationTransaction.Commit calls ProcessDB on every action first, then
 * ProcessMem, and if a memory step throws it calls RollbackMem on the actions already applied.
 * Once a reservation is added in memory, a delayed task removes it from the database when ValidTo
 * passes, unless it was cancelled first.
 */
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.LockTypes;
using System.Data;

using Quaretix.InShop.Modules;
using Quaretix.InShop.ShopManager.WebServices;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Quaretix.InShop.ShopManager.TempProductReservations
{
    /// <summary>
    /// One reserved amount of a product for a cart item, optionally attached to the
    /// ProductReservationList whose running sum includes that amount.
    /// </summary>
    class ProductReservation
    {
        ProductReservation _PendingReservation;
        ProductReservationList _InList;
        /// <summary>
        /// Changed only by the constructors and UpdateAmount, so the sum of an attached list moves
        /// with it.
        /// </summary>
        double _Amount;

        /// <summary>
        /// Guid rezervace - použijeme při operacích s rezervacemi v pending state
        /// </summary>
        public Guid Guid { get; } = Guid.NewGuid();

        /// <summary>
        /// Filled only by the database-loading constructor; reservations created in code keep 0
        /// here and a default CreatedOn.
        /// </summary>
        public long IDReservation; // Database ID of reservation
        public int IDProduct;      // Product ID
        /// <summary>
        /// Key under which ProductReservationList stores the reservation, so a product's list holds
        /// at most one reservation per cart item.
        /// </summary>
        public int IDCartItem;     // Cart item ID (= CustomID of reservation)
        public DateTime CreatedOn; // Date time when created (only DB created reservations)
        public DateTime ValidTo;   // Valid until this date
        public double Amount
        {
            get { return _Amount; }
            private set { _Amount = value;  }
        }
        public bool RemoveFromCartOnExpire; // When the reservation expires, corresponding cart item is removed from cart [DEFAULT: FALSE]

        /// <summary>
        /// Read by IsValid and by the expiry task, which skips the database removal for a cancelled
        /// reservation.
        /// </summary>
        public bool Cancelled;             // The reservation was cancelled - has to be removed from database

        /// <summary>
        /// Constructor for reservation
        /// </summary>
        /// <param name="idProduct">Product ID</param>
        /// <param name="idCartItem">Cart item ID</param>
        /// <param name="amount">Reservation amount</param>
        /// <param name="validity">Default validity of reservation</param>
        /// <param name="removeFromCart">Removing cart item from cart when reservation expires</param>
        public ProductReservation(ProductReservationList inList, int idProduct, int idCartItem, double amount, TimeSpan validity, bool removeFromCart)
        {
            this._InList = inList;
            this.IDProduct = idProduct;
            this.IDCartItem = idCartItem;
            this._Amount = amount;
            // Validity is counted from the moment of construction, e.g. a validity of 15 minutes
            // gives a ValidTo 15 minutes from now.
            this.ValidTo = DateTime.Now + validity;
            this.RemoveFromCartOnExpire = removeFromCart;

            // The amount enters the list's sum at once, before the reservation is stored in the
            // list; ProductReservationList.Add later sees InList already set and does not count it
            // again.
            if (_InList != null)
                _InList.AddAmount(amount);
        }

        /// <summary>
        /// Constructor for reservation
        /// </summary>
        /// <param name="idReservation">Database generated ID </param>
        /// <param name="idProduct">Product ID</param>
        /// <param name="idCartItem">Cart item ID</param>
        /// <param name="createdOn">Created date</param>
        /// <param name="validTo">Valid to date</param>
        /// <param name="amount">Reservation amount</param>
        /// <param name="removeFromCart">Removing cart item from cart when reservation expires</param>
        public ProductReservation(long idReservation, int idProduct, int idCartItem, DateTime createdOn, DateTime validTo, double amount, bool removeFromCart)
        {
            // Used for rows loaded from the database: InList stays null, and nothing is added to
            // any sum until ProductReservationList.Add attaches the reservation and counts its
            // amount.
            this.IDReservation = idReservation;
            this.IDProduct = idProduct;
            this.IDCartItem = idCartItem;
            this.CreatedOn = createdOn;
            this.ValidTo = validTo;
            this.Amount = amount;
            this.RemoveFromCartOnExpire = removeFromCart;
        }

        /// <summary>
        /// Setting InList does not move the amount between sums; ProductReservationList.Add counts
        /// the amount only when it assigns this itself.
        /// </summary>
        public ProductReservationList InList
        {
            get { return _InList; }
            set { _InList = value; }
        }
        public void UpdateAmount(double newValue)
        {
            // Only the difference goes to the list, e.g. changing 3 to 5 adds 2 and changing 3 to
            // 0 subtracts 3, so the list sum keeps matching the amounts of its attached
            // reservations.
            double diff = newValue - _Amount;

            _Amount = newValue;

            if (_InList != null)
            {
                _InList.AddAmount(diff);
            }
        }

        internal bool IsValid()
        {
            // Valid while not cancelled and ValidTo is still in the future; a reservation whose
            // ValidTo equals now counts as invalid.
            return ((!Cancelled) && (ValidTo > DateTime.Now));
        }

        internal void RegisterPending(ProductReservation pendingReservation)
        {
            _PendingReservation = pendingReservation;
        }
    }

    /// <summary>
    /// Reservations that have been requested but are not yet confirmed, keyed by their Guid, with a
    /// running total readable through AmountSum.
    /// </summary>
    internal class PendingReservationList : ConcurrentDictionary<Guid, ProductReservation>
    {
        LockDouble _AmountSum = new LockDouble(0);

        public bool Add(ProductReservation reservation)
        {
            // Adds the amount to the total, then stores the reservation under its Guid; the result
            // is that of TryAdd.
            AddAmount(reservation.Amount);
            return TryAdd(reservation.Guid, reservation);
        }

        public void Remove(ProductReservation reservation)
        {
            ProductReservation res;
            // The amount is subtracted only when an entry was actually removed, so removing the
            // same reservation twice, or one never added, leaves the total unchanged.
            if (TryRemove(reservation.Guid, out res))
            {
                AddAmount(-reservation.Amount);
            }
        }

        public void AddAmount(double amount)
        {
            _AmountSum.Add(amount);
        }

        public double AmountSum
        {
            get { return _AmountSum.Value; }
        }
    }

    /// <summary>
    /// Reservations of one product keyed by cart item ID, with a running sum of their amounts and a
    /// pending list created on the first AddPending.
    /// </summary>
    internal class ProductReservationList : ConcurrentDictionary<int, ProductReservation>
    {
        LockDouble _AmountSum = new LockDouble(0);

        public int IDProduct { get; private set; }

        public ProductReservationList(int idProduct)
        {
            IDProduct = idProduct;
        }

        public bool Add(ProductReservation reservation)
        {
            // Counting only unattached reservations avoids counting twice those built with this
            // list, which added their amount in their constructor.
            if (reservation.InList == null)
            {
                reservation.InList = this;
                AddAmount(reservation.Amount);
            }
            try
            {
                return TryAdd(reservation.IDCartItem, reservation);
            } finally
            {
                // Runs whether TryAdd succeeds, fails on a duplicate cart item or throws, so a
                // reservation being stored is always dropped from the pending total.
                CancelPending(reservation);
            }
        }

        public void Remove(ProductReservation reservation)
        {
            // The argument is marked cancelled even when nothing is stored under its cart item, so
            // its expiry task skips the database removal.
            reservation.Cancelled = true;

            ProductReservation res;
            if (TryRemove(reservation.IDCartItem, out res))
            {
                // The entry found under that cart item is the one cancelled and zeroed;
                // UpdateAmount(0) subtracts its amount from the sum of its own InList.
                res.Cancelled = true;
                res.UpdateAmount(0);
            }
        }

        public bool AddPending(ProductReservation reservation)
        {
            // The pending list is created on first use, so PendingAmountSum and CancelPending have
            // to cope with it being null.
            if (_PendingReservations == null) _PendingReservations = new PendingReservationList();
            return _PendingReservations.Add(reservation);
        }

        public void CancelPending(ProductReservation reservation)
        {
            // Removal is by Guid and subtracts from the pending total only if the entry exists, so
            // calling this for a reservation that was never pending has no effect.
            _PendingReservations?.Remove(reservation);
        }

        PendingReservationList _PendingReservations;

        public void AddAmount(double amount)
        {
            _AmountSum.Add(amount);
        }

        public double AmountSum
        {
            get { return _AmountSum.Value; }
        }

        public double PendingAmountSum
        {
            // Returns 0 until the first AddPending creates the pending list.
            get { return _PendingReservations != null ? _PendingReservations.AmountSum : 0; }
        }


    }

    /// <summary>
    /// Action class for product reservation control and dispose
    /// </summary>
    class ProductReservationAction : IProductReservationAction
    {

        /// <summary>
        /// Selects which DB, memory and rollback helper the public methods run; a value other than
        /// ADD, UPDATE or REMOVE matches no case, and nothing is done.
        /// </summary>
        public EnumActionType ActionType { get; set; }

        public double CurrentAmountInStore { get; set; }
        public double NewAmount { get; set; }
        /// <summary>
        /// Saved by the UPDATE and REMOVE memory steps so that the rollback can restore the
        /// previous amount.
        /// </summary>
        public double OldAmount { get; set; }

        public ICartItem CartItem { get; set; }

        internal ProductReservationList ProductReservations { get; set; }
        internal ProductReservation Reservation { get; set; }
        /// <summary>
        /// Pending entry that the UPDATE memory step and Cancel drop from the pending list.
        /// </summary>
        internal ProductReservation PendingReservation { get; set; }

        /// <summary>
        /// When false, the DB helpers skip the stored procedure call, but the memory step,
        /// including the expiry task for ADD, still runs.
        /// </summary>
        public bool UpdateDB { get; set; }

        /// <summary>
        /// Metoda volaná při zpracování product reservation v DB
        /// </summary>
        /// <param name="shopManager"></param>
        public void ProcessDB(IBaseShopManager shopManager)
        {
            // After Cancel has closed the action, every public method returns without doing
            // anything.
            if (_isClosed) return;

            ShopManager shopMan = shopManager as ShopManager;
            // Throws before touching anything if the manager is not a ShopManager, because the
            // helpers use its DBEngine.
            if (shopMan == null) throw new InvalidCastException("Only ShopManager class is valid as parameter");

            switch (this.ActionType)
            {
                case EnumActionType.ADD:
                    AddReservationDB(shopMan);
                    break;

                case EnumActionType.UPDATE:
                    UpdateReservationDB(shopMan);
                    break;

                case EnumActionType.REMOVE:
                    RemoveReservationDB(shopMan);
                    break;
            }
        }

        public void ProcessMem(IBaseShopManager shopManager)
        {
            if (_isClosed) return;

            ShopManager shopMan = shopManager as ShopManager;
            if (shopMan == null) throw new InvalidCastException("Only ShopManager class is valid as parameter");

            switch (this.ActionType)
            {
                case EnumActionType.ADD:
                    AddReservationMem(shopMan);
                    break;

                case EnumActionType.UPDATE:
                    UpdateReservationMem(shopMan);
                    break;

                case EnumActionType.REMOVE:
                    RemoveReservationMem(shopMan);
                    break;
            }
        }

        public void RollbackMem(IBaseShopManager shopManager)
        {
            //Metoda volaná po Process DB pokud selže ProcessMem některé z operací
            if (_isClosed) return;

            // No ShopManager check is made here; the rollback helpers never use the manager, so a
            // null from the cast does not affect them.
            switch (this.ActionType)
            {
                case EnumActionType.ADD:
                    RollbackAddReservationMem(shopManager as ShopManager);
                    break;

                case EnumActionType.UPDATE:
                    RollbackUpdateReservationMem(shopManager as ShopManager);
                    break;

                case EnumActionType.REMOVE:
                    RollbackRemoveReservationMem(shopManager as ShopManager);
                    break;
            }
        }
        
        public void Cancel()
        {
            //Metoda volaná po rollbacku - nelze už udělat nic jiného než to nechat být...
            if (_isClosed) return;

            // Drops both the reservation and any pending reservation from the pending total, then
            // closes the action for good.
            ProductReservations?.CancelPending(Reservation);
            if (PendingReservation != null)
                ProductReservations?.CancelPending(PendingReservation);

            _isClosed = true;
        }

        #region ProcessDB metody

            void AddReservationDB(ShopManager shopMan)
            {
                if (UpdateDB)
            {
                    try
                    {
                        // The cart item ID comes from CartItem rather than from Reservation,
                        // because Reservation.IDCartItem is copied over only later, in
                        // AddReservationMem.
                        shopMan.DBEngine.ExecuteNonQuery(CommandType.StoredProcedure, "sp_create_TempProductReservation",
                            new System.Data.SqlClient.SqlParameter("@intIDProduct", this.Reservation.IDProduct),
                            new System.Data.SqlClient.SqlParameter("@intIDCartItem", this.CartItem.IDCartItem),
                            new System.Data.SqlClient.SqlParameter("@datValidTo", this.Reservation.ValidTo),
                            new System.Data.SqlClient.SqlParameter("@numAmount", this.Reservation.Amount),
                            new System.Data.SqlClient.SqlParameter("@bitRemoveFromCartOnExpire", this.Reservation.RemoveFromCartOnExpire));
                    }
                    catch (Exception ex)
                    {
                        shopMan.LogError(ex, 6, "TempProductReservations", "AddReservationDB");
                        // Rethrowing stops Commit before any memory step runs, so the in-memory
                        // sums stay untouched when the database call fails.
                        throw;
                    }
                }
            }

            void AddReservationMem(ShopManager shopMan)
            {
                //add reservation into ProductReservations in disposal manager
                if (Reservation != null)
                {
                    // Must be set before Add, because ProductReservationList stores the
                    // reservation under this cart item ID.
                    Reservation.IDCartItem = CartItem.IDCartItem;

                    if (ProductReservations != null)
                    {
                        // Add also removes the reservation from the pending total.
                        ProductReservations.Add(Reservation);
                    }

                    //new task with delay after reservation expires
                    var diff = Reservation.ValidTo - DateTime.Now;
                    // The delay is clamped at zero, because Task.Delay rejects negative spans: a
                    // ValidTo two minutes ahead waits two minutes, and a ValidTo already past
                    // starts the removal at once.
                    if (diff < TimeSpan.Zero) diff = TimeSpan.Zero;

                    // Only the connection string is captured, so the expiry task opens its own
                    // DBEngine and does not need this manager later.
                    var connectionString = shopMan.DBEngine.ConnectionString;

                    // The task is not awaited, so Commit returns while the delay runs; Reservation
                    // is read from this action when the delay ends.
                    Task.Delay(diff).ContinueWith(async task =>
                    {
                        await removeExpiredReservationAsync(Reservation, connectionString);
                    });
                }
            }

            void RollbackAddReservationMem(ShopManager shopMan)
            {
                if (Reservation != null)
                {
                    if (ProductReservations != null)
                    {
                        // Remove subtracts the amount from the list sum; setting Cancelled
                        // afterwards also covers a reservation with no list, and makes the
                        // scheduled expiry task do nothing.
                        ProductReservations.Remove(Reservation);
                    }
                    Reservation.Cancelled = true;
                }
            }

            void UpdateReservationDB(ShopManager shopMan)
            {
                // The current ValidTo is passed unchanged; only the amount differs from what ADD
                // sent.
                if (UpdateDB)
                {
                    try
                    {
                        // An update calls the same create procedure as an add, with the new amount.
                        shopMan.DBEngine.ExecuteNonQuery(CommandType.StoredProcedure, "sp_create_TempProductReservation",
                            new System.Data.SqlClient.SqlParameter("@intIDProduct", this.Reservation.IDProduct),
                            new System.Data.SqlClient.SqlParameter("@intIDCartItem", this.Reservation.IDCartItem),
                            new System.Data.SqlClient.SqlParameter("@datValidTo", this.Reservation.ValidTo),
                            new System.Data.SqlClient.SqlParameter("@numAmount", this.NewAmount),
                            new System.Data.SqlClient.SqlParameter("@bitRemoveFromCartOnExpire", this.Reservation.RemoveFromCartOnExpire));
                    }
                    catch (Exception ex)
                    {
                        shopMan.LogError(ex, 6, "TempProductReservations", "UpdateReservationDB");
                        throw;
                    }
                }
            }

            void UpdateReservationMem(ShopManager shopMan)
            {
                ////update reservation amount int ProductReservations in disposal manager
                OldAmount = Reservation.Amount;
                // Example: Amount 2 and NewAmount 5 store OldAmount 2 and add 3 to the list sum;
                // the rollback calls UpdateAmount(2), which subtracts the 3 again.
                Reservation.UpdateAmount(NewAmount);

                //vyresime pendingReservation
                if (PendingReservation != null)
                    ProductReservations.CancelPending(PendingReservation);
            }

            void RollbackUpdateReservationMem(ShopManager shopMan)
            {
                //update reservation amount int ProductReservations in disposal manager
                Reservation.UpdateAmount(OldAmount);
            }

            void RemoveReservationDB(ShopManager shopMan)
            {
                if (UpdateDB)
                {
                    try
                    {
                        // Rows are identified by product and cart item ID only; no amount or date
                        // is passed.
                        shopMan.DBEngine.ExecuteNonQuery(CommandType.StoredProcedure, "sp_remove_TempProductReservation",
                            new System.Data.SqlClient.SqlParameter("@intIDProduct", this.Reservation.IDProduct),
                            new System.Data.SqlClient.SqlParameter("@intIDCartItem", this.Reservation.IDCartItem));
                    }
                    catch (Exception ex)
                    {
                        shopMan.LogError(ex, 6, "TempProductReservations", "RemoveReservationDB");
                        throw;
                    }
                }
            }

            void RemoveReservationMem(ShopManager shopMan)
            {
                //update reservation amount int ProductReservations in disposal manager
                if (!Reservation.Cancelled)
                {
                    // An already cancelled reservation is left alone, for example one removed
                    // through ProductReservationList.Remove, and OldAmount is then not refreshed.
                    this.OldAmount = Reservation.Amount;

                    // Zeroing first subtracts the amount from the list sum through InList, before
                    // the entry leaves the dictionary.
                    Reservation.UpdateAmount(0);

                    if (ProductReservations != null)
                    {
                        ProductReservation rem;
                        ProductReservations.TryRemove(Reservation.IDCartItem, out rem);
                        // Cancelled is set only when a list is present; it also makes the
                        // scheduled expiry task skip the database removal.
                        Reservation.Cancelled = true;
                    }
                }
            }

            void RollbackRemoveReservationMem(ShopManager shopMan)
            {
                //update reservation amount int ProductReservations in disposal manager
                Reservation.UpdateAmount(this.OldAmount);

                if (ProductReservations != null)
                {
                    // Example: an OldAmount of 4 has just been added back to the sum through the
                    // still-set InList, so Add sees InList and does not count the 4 a second time.
                    ProductReservations.Add(Reservation);
                    // Clearing Cancelled lets the scheduled expiry task remove the database row
                    // again once ValidTo passes.
                    Reservation.Cancelled = false;
                }
            }

        #endregion

        #region ProcessMem metody

            private static async Task removeExpiredReservationAsync(ProductReservation reservation, string connectionString)
            {
                // Cancelled is checked only when the delay ends, so a reservation removed or
                // rolled back in the meantime is not removed from the database again.
                if (reservation.Cancelled) return;

                // A new DBEngine is opened from the captured connection string and disposed once
                // the removal has completed.
                using (var dbEngine = new DatabaseLayer.DBEngine(connectionString))
                {
                    await ShopManager.RemoveTempProductReservationAsync(dbEngine, reservation.IDProduct, reservation.IDCartItem, false);
                }
            }


        #endregion

        /// <summary>
        /// Set only by Cancel; once true, the action ignores every further call.
        /// </summary>
        bool _isClosed = false;
    }
}
