using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.BusinessLayer.TempProductReservations
{
    /// <summary>
    /// One rule of temporary product reservations (a row of dbo.TempProductReservationSetting):
    /// for which products and visitors stock is reserved when put into the cart, for how long,
    /// and whether the cart item goes when the reservation expires.
    /// </summary>
    public class TempProductReservationsSetting
    {
        public int IDSetting { get; internal set; }

        /// <summary>
        /// The product the rule is for; null means every product.
        /// </summary>
        public int? IDProduct { get; internal set; }

        /// <summary>
        /// True: only anonymous visitors, false: only logged-in accounts, null: both.
        /// </summary>
        public bool? ForAnonymous { get; internal set; }

        public int ValidityMinutes { get; internal set; }

        public bool RemoveFromCartOnExpire { get; internal set; }

        public int Priority { get; internal set; }

        public TimeSpan GetReservationValidity()
        {
            return TimeSpan.FromMinutes(ValidityMinutes);
        }

        internal bool Matches(bool isAnonymous, int idProduct)
        {
            if (IDProduct.HasValue && IDProduct.Value != idProduct)
                return false;
            if (ForAnonymous.HasValue && ForAnonymous.Value != isAnonymous)
                return false;
            return true;
        }
    }

    /// <summary>
    /// The enabled temporary-reservation rules of the shop, read from the database and kept for
    /// a few minutes for all requests. Reservations are on in the business layer when at least
    /// one rule is enabled.
    /// </summary>
    public class TempProductReservationsSettings
    {
        private static readonly TimeSpan ReloadInterval = TimeSpan.FromMinutes(5);
        private static readonly object _loadLock = new object();
        private static List<TempProductReservationsSetting> _cached;
        private static DateTime _cachedAt = DateTime.MinValue;

        private readonly List<TempProductReservationsSetting> _settings;

        internal TempProductReservationsSettings(List<TempProductReservationsSetting> settings)
        {
            _settings = settings ?? new List<TempProductReservationsSetting>();
        }

        public bool Enabled
        {
            get { return _settings.Count > 0; }
        }

        /// <summary>
        /// The rule that applies to the visitor and product, or null when no reservation is
        /// required. A rule for the product wins over a rule for every product, then the higher
        /// priority wins.
        /// </summary>
        public TempProductReservationsSetting GetSetting(Account account, SelectedProduct product)
        {
            if (product == null)
                return null;

            bool isAnonymous = account == null || account.IsAnonymous;
            int idProduct = product.IDProduct;

            TempProductReservationsSetting best = null;
            foreach (TempProductReservationsSetting setting in _settings)
            {
                if (!setting.Matches(isAnonymous, idProduct))
                    continue;
                if (best == null || isBetter(setting, best))
                    best = setting;
            }
            return best;
        }

        private static bool isBetter(TempProductReservationsSetting candidate, TempProductReservationsSetting current)
        {
            if (candidate.IDProduct.HasValue != current.IDProduct.HasValue)
                return candidate.IDProduct.HasValue;
            if (candidate.ForAnonymous.HasValue != current.ForAnonymous.HasValue)
                return candidate.ForAnonymous.HasValue;
            return candidate.Priority > current.Priority;
        }

        /// <summary>
        /// The shop's rules, reloaded from the database at most every five minutes.
        /// </summary>
        public static TempProductReservationsSettings Load(DBEngine dbEngine)
        {
            lock (_loadLock)
            {
                if (_cached == null || DateTime.Now - _cachedAt > ReloadInterval)
                {
                    _cached = loadFromDB(dbEngine);
                    _cachedAt = DateTime.Now;
                }
                return new TempProductReservationsSettings(_cached);
            }
        }

        private static List<TempProductReservationsSetting> loadFromDB(DBEngine dbEngine)
        {
            List<TempProductReservationsSetting> result = new List<TempProductReservationsSetting>();
            const string cmd = "SELECT intIDSetting, intIDProduct, bitForAnonymous, intValidityMinutes, bitRemoveFromCartOnExpire, intPriority "
                + "FROM dbo.TempProductReservationSetting WHERE bitEnabled = @enabled";
            using (SqlDataReader reader = dbEngine.ExecuteReader(CommandType.Text, cmd, new SqlParameter("@enabled", true)))
            {
                while (reader.Read())
                {
                    TempProductReservationsSetting setting = new TempProductReservationsSetting();
                    setting.IDSetting = Convert.ToInt32(reader.GetValue(0));
                    if (!reader.IsDBNull(1)) setting.IDProduct = Convert.ToInt32(reader.GetValue(1));
                    if (!reader.IsDBNull(2)) setting.ForAnonymous = Convert.ToBoolean(reader.GetValue(2));
                    setting.ValidityMinutes = reader.IsDBNull(3) ? 30 : Convert.ToInt32(reader.GetValue(3));
                    if (!reader.IsDBNull(4)) setting.RemoveFromCartOnExpire = Convert.ToBoolean(reader.GetValue(4));
                    if (!reader.IsDBNull(5)) setting.Priority = Convert.ToInt32(reader.GetValue(5));
                    result.Add(setting);
                }
            }
            return result;
        }
    }
}
