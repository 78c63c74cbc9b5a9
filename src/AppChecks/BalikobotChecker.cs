/*
 * Checks the health of the BALIKOBOT parcel service integration by querying its stored requests,
 * parcels and parcel sets. IsEnabled gates the check on the service's Active flag. RunCheck
 * requires the username and api_key attributes before it runs any query. Each query builds a
 * date-filtered collection and adds an error, warning or info line to one AppCheckResult, which is
 * set to OK at the end only if its Status is still UNKNOWN. Helpers collect carrier names, count
 * failed sets per carrier and shorten logged error text; exceptions are not caught here and reach
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer.Communication;
using Quaretix.InShop.BusinessLayer.ParcelServices;
using Quaretix.InShop.DataExchange;
using Quaretix.InShop.Modules;
using DynSql = Quaretix.InShop.BusinessLayer.DynSql;

namespace Quaretix.InShop.ShopManager.AppChecks
{
    class BalikobotChecker : IOptionalAppChecker
    {
        public bool IsEnabled(ShopManager shopMan)
        {
            // The service is looked up by the fixed code BALIKOBOT, the same code RunCheck uses.
            ParcelService oPS = new Quaretix.InShop.BusinessLayer.ParcelServices.ParcelService(shopMan.BusinessCore, "BALIKOBOT");
            return oPS.Active;
        }

        public string CheckName
        {
            get { return "Balikobot"; }
        }

        public AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options)
        {
            AppCheckResult oRes = new AppCheckResult();
            ParcelService oPS = new Quaretix.InShop.BusinessLayer.ParcelServices.ParcelService(shopMan.BusinessCore, "BALIKOBOT");

            oRes.CheckName = CheckName;

            string strUsername = oPS.GetAttr("username");
            string strApiKey = oPS.GetAttr("api_key");

            // Missing credentials end the check with only this error, and Status is not set to OK
            // on this path.
            if (String.IsNullOrEmpty(strUsername) || String.IsNullOrEmpty(strApiKey))
            {
                oRes.AddError("API credentials missing!");
            }
            else
            {
                CommService oComm = new CommService(shopMan.BusinessCore, "BALIKOBOT");

                CommRequestCollection oFailedComms = new CommRequestCollection(shopMan.BusinessCore, "FailedRequests");
                // The FailedRequests collection matches Status -100 or -10, combined through
                // setOrFilterCondition, and a DateCreated from midnight today onwards.
                oFailedComms.setOrFilterCondition("Status", -100, "Status", -10);
                oFailedComms.setFilterCondition("DateCreated", DateTime.Today, DynSql.EnumCompareOperator.GE);
                int iCount = oFailedComms.Count;
                if (iCount > 0)
                {
                    oRes.AddError("FAILED API calls today: {0}.", iCount);
                    oFailedComms.MaxCount = 5;
                }
                else
                {
                    // check previous 3 days
                    oFailedComms.setFilterCondition("DateCreated", DateTime.Today.AddDays(-3), DynSql.EnumCompareOperator.GE);
                    // Only when today's count is zero is the collection given a DateCreated bound
                    // three days back and counted again, and a match then gives a warning rather
                    // than an error.
                    iCount = oFailedComms.Count;
                    if (iCount > 0)
                        oRes.AddWarning("FAILED API calls in last 3 days: {0}", iCount);
                }

                // If an error log item is returned, its text is shortened by trimError and shown
                // with its time and action.
                ErrorLogItem oLast = ErrorLogItem.getLastErrorLog(shopMan, "ParcelServiceManager", null, 7);
                if (oLast != null)
                {
                    string strErr = trimError(oLast.Error);
                    oRes.AddWarning("{0:yyyy-MM-dd HH:mm} – {1}: {2}", oLast.Time, oLast.Action, strErr);
                }

                // check failed parcels
                DeliveringParcelCollection oFailedParcels = new DeliveringParcelCollection(shopMan.BusinessCore, "FailedParcels");
                // A failed parcel needs a negative Status and a last request between three days
                // and two hours ago. For example, a parcel whose last request was 1 hour ago is
                // not counted yet.
                oFailedParcels.setFilterCondition("Status", 0, DynSql.EnumCompareOperator.LT);
                oFailedParcels.setFilterCondition("LastRequestOn", DateTime.Now.AddDays(-3), DynSql.EnumCompareOperator.GE);
                oFailedParcels.setFilterCondition("LastRequestOn", DateTime.Now.AddHours(-2), DynSql.EnumCompareOperator.LT);
                if (oFailedParcels.Count > 0)
                {
                    oRes.AddWarning("Failed parcels in last 3 days: {0}", oFailedParcels.Count);
                }

                DeliveringParcelSetCollection oFailedSets = new DeliveringParcelSetCollection(shopMan.BusinessCore, "FailedParcelSets");
                oFailedSets.setFilterCondition("Status", 0, DynSql.EnumCompareOperator.LT);
                oFailedSets.setFilterCondition("LastRequestOn", DateTime.Now.AddDays(-3), DynSql.EnumCompareOperator.GE);
                if (oFailedSets.Count > 0)
                {
                    // Only the first failed set's Errors text is shown next to the count.
                    DeliveringParcelSet parFirst = oFailedSets[0];
                    oRes.AddError("Failed ordering ParcelSet in last 3 days: {0}, Error: {1}", oFailedSets.Count, parFirst.Errors);
                }

                // check opened shipments
                DeliveringParcelSetCollection oOpenSets = new DeliveringParcelSetCollection(shopMan.BusinessCore, "OpenedParcelSets");
                // Sets with IsClosed false, using the nullable filter, that were created more than
                // three days ago are reported together with their carrier names joined by commas.
                oOpenSets.setBoolFilterConditionNullable("IsClosed", false);
                oOpenSets.setFilterCondition("DateCreated", DateTime.Now.AddDays(-3), DynSql.EnumCompareOperator.LT);
                if (oOpenSets.Count > 0)
                {
                    List<string> carriers = getCarrierNames(oOpenSets);
                    oRes.AddWarning("Long opened ParcelSets: {0}, carriers: {1}", oOpenSets.Count, String.Join(",", carriers));
                }

                // Failed sets by carrier
                var orderedCarriers = getUnsuccessCarriers(shopMan, 5);
                // getUnsuccessCarriers returns only carriers with at least one collected set. A
                // count of 1 gives a warning and more gives an error, and that error's format
                // string puts the count in {1} and the name in {0}.
                if (orderedCarriers.Count > 0)
                {
                    foreach (var carrier in orderedCarriers)
                    {
                        if (carrier.Item2 > 1)
                            oRes.AddError("{1} FAILED ParcelSets for Carrier '{0}'", carrier.Item1.Name, carrier.Item2);
                        else
                            oRes.AddWarning("1 Failed ParcelSet for Carrier '{0}'", carrier.Item1.Name);
                    }
                }

                // last registered parcels
                DeliveringParcelCollection oTodayReg = new DeliveringParcelCollection(shopMan.BusinessCore, "TodaysRegisteredParcels");
                // Today's parcels are split by Registered, and the unregistered side uses the
                // nullable filter. Which info line is added depends on which side is non-zero.
                oTodayReg.setBoolFilterCondition("Registered", true);
                oTodayReg.setFilterCondition("DateCreated", DateTime.Today, DynSql.EnumCompareOperator.GE);

                DeliveringParcelCollection oTodayUnreg = new DeliveringParcelCollection(shopMan.BusinessCore, "TodaysUnRegisteredParcels");
                oTodayUnreg.setBoolFilterConditionNullable("Registered", false);
                oTodayUnreg.setFilterCondition("DateCreated", DateTime.Today, DynSql.EnumCompareOperator.GE);

                if (oTodayReg.Count > 0)
                {
                    oRes.AddInfo("Today registered {0} parcels, {1} not registered.", oTodayReg.Count, oTodayUnreg.Count);
                }
                else if (oTodayUnreg.Count > 0)
                    oRes.AddInfo("NO registered parcels today, {0} unregistered.", oTodayUnreg.Count);
                else
                    oRes.AddInfo("NO registered, NO unregistered parcels, today.");


                // last closed sets
                DeliveringParcelSetCollection oClosedSets = new DeliveringParcelSetCollection(shopMan.BusinessCore, "ClosedParcelSets");
                // Having no closed set in three days is reported only as a warning.
                oClosedSets.setBoolFilterConditionNullable("IsClosed", true);
                oClosedSets.setFilterCondition("DateCreated", DateTime.Now.AddDays(-3), DynSql.EnumCompareOperator.GE);
                if (oClosedSets.Count > 0)
                {
                    oRes.AddInfo("{0} closed ParcelSets in last 3 days", oClosedSets.Count);
                }
                else
                    oRes.AddWarning("NO closed ParcelSets in last 3 days");


                if (oRes.Status == AppCheckStatus.UNKNOWN)
                    oRes.Status = AppCheckStatus.OK;
            }


            return oRes;
        }

        /// <summary>
        /// Reads each set's Carrier.Name into a UniqueList and returns it; an empty collection
        /// gives an empty list.
        /// </summary>
        private static List<string> getCarrierNames(DeliveringParcelSetCollection parcelSets)
        {
            UniqueList res = new UniqueList();
            for (int i = 0; i < parcelSets.Count; i++)
            {
                res.Add(parcelSets[i].Carrier.Name);
            }
            return res;
        }

        /// <summary>
        /// Groups sets created in the last daysCount days with non-zero status by carrier, in
        /// DateCreated order, and returns each carrier with its failed-set count.
        /// </summary>
        private static List<Tuple<ParcelServiceCarrier, int>> getUnsuccessCarriers(ShopManager shopMan, int daysCount)
        {
            DeliveringParcelSetCollection parcelSets = new Quaretix.InShop.BusinessLayer.ParcelServices.DeliveringParcelSetCollection(
                shopMan.BusinessCore, "AllParcelSets");

            // The query excludes sets with Status 0, and the loop below sorts the remaining
            // non-zero statuses into failed and other.
            parcelSets.setFilterCondition("DateCreated", DateTime.Now.AddDays(-daysCount), DynSql.EnumCompareOperator.GE);
            parcelSets.setFilterCondition("Status", 0, DynSql.EnumCompareOperator.NE);
            parcelSets.setOrdering("DateCreated", true);

            Dictionary<int, DeliveringParcelSetCollection> failers = new Dictionary<int, DeliveringParcelSetCollection>();
            for (int i = 0; i < parcelSets.Count; i++)
            {
                DeliveringParcelSet parcel = parcelSets[i];
                DeliveringParcelSetCollection fails = null;
                // is new carrier?
                if (!failers.ContainsKey(parcel.IDCarrier))
                {
                    fails = new DeliveringParcelSetCollection(shopMan.BusinessCore, "ParcelSetsForCarrier");
                    fails.ManuallyFilled = true;

                    // The first set seen for a carrier decides its entry: FAILED or a negative
                    // status gives it a collection, and anything else gives null. With null, later
                    // failed sets of that carrier are never added. For example, a carrier whose
                    // sets come as FAILED, another non-zero status, then -5 ends with a count of
                    // 2. A carrier whose first set is not failed is left out even if later sets
                    // fail.
                    if (parcel.Status == EnumDeliveringParcelSetState.FAILED || (int)parcel.Status < 0)
                        failers.Add(parcel.IDCarrier, fails);
                    else
                        failers.Add(parcel.IDCarrier, null);  // carrier is not failed yet
                }
                else
                {
                    // is already fail carrier
                    fails = failers[parcel.IDCarrier];
                }

                // add failed parcel
                if (fails != null)
                {
                    if (parcel.Status == EnumDeliveringParcelSetState.FAILED || (int)parcel.Status < 0)
                        fails.Add(parcel);
                }
            }

            // compile results
            var res = new List<Tuple<ParcelServiceCarrier, int>>();
            // Each reported entry takes the Carrier of its first collected set and the number of
            // sets collected.
            foreach (int IDCarrier in failers.Keys)
            {
                DeliveringParcelSetCollection filter = failers[IDCarrier];
                if (filter != null && filter.Count > 0)
                {
                    DeliveringParcelSet parcel = filter[0];
                    res.Add(new Tuple<ParcelServiceCarrier, int>(
                        parcel.Carrier,
                        filter.Count)
                        );
                }
            }
            return res;
        }

        /// <summary>
        /// Cuts the text at the first stack marker, trying "  v " first and then "  at ", and keeps
        /// at most 350 characters. A marker at position 0, or no marker, leaves the text whole
        /// before the length cut, and a null value throws at IndexOf.
        /// </summary>
        private static string trimError(string value)
        {
            string res = value;
            // trim stack
            int _pos = res.IndexOf("  v ");
            if (_pos == -1)
                _pos = res.IndexOf("  at ");
            if (_pos > 0)
                res = res.Substring(0, _pos).Trim();

            // trim length
            if (res.Length > 350)
                res = res.Substring(0, 350);

            return res;
        }

        public Task<AppCheckResult> RunCheckAsync(ShopManager shopMan, AppCheckOptions options)
        {
            // Runs the check synchronously and wraps the result in a completed task.
            return Task.FromResult(RunCheck(shopMan, options));
        }
    }
}
