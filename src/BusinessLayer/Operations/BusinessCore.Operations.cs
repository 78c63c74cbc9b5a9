using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer.TempProductReservations;
using Quaretix.InShop.Misc.Logging;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// BusinessCore members of the shop operations area: temporary reservation rules and the
    /// combined-properties precalculation start.
    /// </summary>
    public partial class BusinessCore
    {
        private TempProductReservationsSettings _tempProductReservationsSettings;

        /// <summary>
        /// The shop's temporary product reservation rules (read once per BusinessCore from the
        /// shared, periodically reloaded copy).
        /// </summary>
        public TempProductReservationsSettings TempProductReservationsSettings
        {
            get
            {
                if (_tempProductReservationsSettings == null)
                    _tempProductReservationsSettings = TempProductReservationsSettings.Load(DBEngineMod);
                return _tempProductReservationsSettings;
            }
        }

        /// <summary>
        /// Starts a new precalculation of combined properties: every precalculated combination in
        /// dbo.CombinedPropertyPrecalc is marked outdated, so the precalculation that follows
        /// (PRECALCCOMBINEDPROPERTIES) computes them again. Stops early when an abort is asked.
        /// </summary>
        public async Task<InitCombinedPropertiesResult> InitPrecalculateCombinedPropertiesAsync(ILogger logger, IAbortableAction abortable)
        {
            InitCombinedPropertiesResult result = new InitCombinedPropertiesResult();
            if (abortable != null)
                abortable.StartPhase("Initialization");

            if (abortable != null && abortable.IsAbortRequested())
            {
                result.Aborted = true;
                return result;
            }

            object total = await DBEngineMod.ExecuteScalarAsync(CommandType.Text,
                "SELECT COUNT(*) FROM dbo.CombinedPropertyPrecalc");
            result.TotalCount = Convert.ToInt32(total);

            if (abortable != null)
                abortable.StartPhase("Invalidate precalculated combinations");

            result.InvalidatedCount = await DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                "UPDATE dbo.CombinedPropertyPrecalc SET bitValid = @invalid, datInvalidatedOn = @now WHERE bitValid = @valid",
                new SqlParameter("@invalid", false),
                new SqlParameter("@valid", true),
                new SqlParameter("@now", DateTime.Now));

            if (abortable != null)
                abortable.Progress(result.TotalCount, result.TotalCount);
            if (logger != null)
                logger.Write(string.Format("InitPrecalculateCombinedProperties: {0} of {1} combinations marked outdated", result.InvalidatedCount, result.TotalCount));

            result.Result = true;
            return result;
        }
    }

    /// <summary>
    /// Outcome of InitPrecalculateCombinedPropertiesAsync.
    /// </summary>
    public class InitCombinedPropertiesResult
    {
        public bool Result { get; set; }
        public bool Aborted { get; set; }
        public int TotalCount { get; set; }
        public int InvalidatedCount { get; set; }

        public override string ToString()
        {
            return string.Format("Result: {0}, combinations: {1}, marked outdated: {2}{3}",
                Result, TotalCount, InvalidatedCount, Aborted ? ", aborted" : string.Empty);
        }
    }
}
