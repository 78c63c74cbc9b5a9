using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Modules;
using System;
using System.Collections.Generic;

namespace Quaretix.InShop.ShopManager.TempProductReservations
{
    /// <summary>
    /// Zapouzdřuje sadu ProductReservationAction definujících FIFO transakci rezervace produktu
    /// </summary>
    public class ProductReservationTransaction : IProductReservationTransaction
    {
        /// <summary>
        /// Aktuální sada Actions
        /// </summary>
        List<IProductReservationAction> _Actions = new List<IProductReservationAction>();

        /// <summary>
        /// Indikuje že je v rámci transakce nějaká akce
        /// </summary>
        public bool HasActions { get { return _Actions.Count > 0; } }

        /// <summary>
        /// Commit transakce - volá Process DB na všechny akce
        /// </summary>
        /// <param name="shopMan"></param>
        public void Commit(IBaseShopManager shopMan)
        {
            // Actions need the concrete ShopManager; any other manager is rejected before anything
            // is written.
            if (!(shopMan is ShopManager)) {
                throw new NotImplementedException("Only ShopManager can be passed");
            }

            //databaze
            foreach (IProductReservationAction action in _Actions)
            {
                action.ProcessDB(shopMan);
            }

            //memory
            List<IProductReservationAction> clearActions = new List<IProductReservationAction>();
            try
            {
                foreach (IProductReservationAction action in _Actions)
                {
                    action.ProcessMem(shopMan);
                    clearActions.Add(action);
                }
                // The list is cleared only after full success; on failure the actions stay so
                // Cancel can still release their pending amounts.
                _Actions.Clear();
            }
            catch (Exception ex) //chyby by se potenciálně mohly projevit i z DB, ale dost nepravděpodobně, nicméně...
            {
                shopMan.LogError(ex, 8, "TempProductReservations", "CommitTransaction");

                // Rollback errors are logged and swallowed so every other action still gets rolled
                // back before the original exception is rethrown.
                foreach (IProductReservationAction action in clearActions)
                {
                    try
                    {
                        action.RollbackMem(shopMan);
                    }
                    catch (Exception ex2)
                    {
                        shopMan.LogError(ex2, 9, "TempProductReservations", "RollbackAction");
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Rollback transakce
        /// </summary>
        public void Cancel()
        {
            // Cancels every queued action and empties the transaction, so a later Commit does
            // nothing.
            foreach (IProductReservationAction action in _Actions)
            {
                action.Cancel();
            }
            _Actions.Clear();
        }

        /// <summary>
        /// Přidání další Action do sady
        /// </summary>
        /// <param name="action"></param>
        public void Add(IProductReservationAction action)
        {
            _Actions.Add(action);
        }
    }
}
