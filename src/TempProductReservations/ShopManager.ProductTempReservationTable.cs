using System;
using System.Threading.Tasks;

namespace Quaretix.InShop.ShopManager
{
    public partial class ShopManager
    {
        /// <summary>
        /// Loads the temporary product reservations table from the database once after the start
        /// (ShopManager's constructor schedules it), writing the start and the outcome to the
        /// async-actions log. Nested in ShopManager because the table and its loader are
        /// ShopManager's own.
        /// </summary>
        private static class ProductTempReservationTable
        {
            public static async Task AsyncTableFetchWithLogAndCheck(string connectionString)
            {
                DateTime start = DateTime.Now;
                writeLog("Loading temporary product reservations...");
                try
                {
                    await startLoadProductReservationsTableAsync(connectionString);
                }
                catch (Exception ex)
                {
                    // the loader handles its own errors; anything else must not be lost in the task
                    writeLog("Loading temporary product reservations failed: " + ex.ToString());
                    return;
                }

                TimeSpan duration = DateTime.Now - start;
                if (_ProductsTempReservationsTable.LoadingFailed)
                {
                    string error = _ProductsTempReservationsTable.LoadingError != null ? _ProductsTempReservationsTable.LoadingError.Message : string.Empty;
                    writeLog("Loading temporary product reservations FAILED: " + error);
                }
                else if (_ProductsTempReservationsTable.Loaded)
                {
                    int reservations = 0;
                    foreach (var list in _ProductsTempReservationsTable.Values)
                        reservations += list.Count;
                    writeLog(string.Format("Temporary product reservations loaded: {0} reservations of {1} products in {2:f0} ms",
                        reservations, _ProductsTempReservationsTable.Count, duration.TotalMilliseconds));
                }
                else
                {
                    writeLog("Loading temporary product reservations did not succeed, retrying");
                }
            }

            private static void writeLog(string message)
            {
                getAsyncActionsLogger().Write(message);
            }
        }
    }
}
