using System;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// One line of a shopping cart: a product with its amount and, for a product put together
    /// from parts, the chosen components.
    /// </summary>
    public interface ICartItem
    {
        int IDCartItem { get; }
        Product Product { get; }
        double Count { get; }
        bool HasComponents { get; }
        IComponentCollection GetSelectedComponents();
    }

    /// <summary>
    /// A component chosen for a cart item: its product and the pieces per one cart item.
    /// </summary>
    public interface ICartItemComponent
    {
        Product Product { get; }
        double Count { get; }
    }

    /// <summary>
    /// The components chosen for a cart item, by index.
    /// </summary>
    public interface IComponentCollection
    {
        int Count { get; }
        ICartItemComponent this[int index] { get; }
    }

    /// <summary>
    /// Thrown when a temporary reservation asks for more than the free stock of the product.
    /// </summary>
    [Serializable]
    public class ENotEnoughFreeAmount : Exception
    {
        public ENotEnoughFreeAmount()
            : base("Not enough free amount of the product in stock")
        {
        }
    }

    /// <summary>
    /// One step of a temporary product reservation transaction: it writes its change to the
    /// database, then applies it in memory; the memory change can be rolled back, and a step not
    /// yet processed can be cancelled.
    /// </summary>
    public interface IProductReservationAction
    {
        void ProcessDB(IBaseShopManager shopManager);
        void ProcessMem(IBaseShopManager shopManager);
        void RollbackMem(IBaseShopManager shopManager);
        void Cancel();
    }

    /// <summary>
    /// A set of reservation steps committed together (database first, then memory) or cancelled
    /// together.
    /// </summary>
    public interface IProductReservationTransaction
    {
        void Add(IProductReservationAction action);
        void Commit(IBaseShopManager shopMan);
        void Cancel();
    }
}
