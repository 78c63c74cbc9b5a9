/*
 * Compares the application's memory use against limits in megabytes and reports an error, a
 * warning or the current usage. The managed heap size is judged against limits that come from the
 * licence or the configuration. The process working set is shown alongside and is only warned
 * about above a fixed 10000 MB.
 */
namespace Quaretix.InShop.ShopManager.AppChecks
{
    using System;
    using Quaretix.InShop.Misc.General;
    using Quaretix.InShop.DataExchange;
    using Quaretix.InShop.BusinessLayer;

    /// <summary>
    /// Checks memory usage of the application
    /// </summary>
    class MemoryChecker : IAppChecker
    {

        public string CheckName => "Memory";

        /// <summary>
        /// Default error limit in MB by licence name, case-insensitive; an empty licence counts as
        /// lite and an unknown one gets 1000.
        /// </summary>
        int getDefMaxMemoryForError(string licence)
        {
            if (string.IsNullOrEmpty(licence)) licence = "lite";
            switch (licence.ToLower())
            {
                case "lite" : return 1500;
                case "standard": return 2500;
                case "professional": return 4000;
                case "enterprise": return 6000;
                default: return 1000;
            }
        }

        /// <summary>
        /// Warning limits sit below the error limits for known licences; for an unknown licence
        /// both are 1000, so only the error branch can fire.
        /// </summary>
        int getDefMaxMemoryForWarning(string licence)
        {
            if (string.IsNullOrEmpty(licence)) licence = "lite";
            switch (licence.ToLower())
            {
                case "lite": return 500;
                case "standard": return 1500;
                case "professional": return 2500;
                case "enterprise": return 5000;
                default: return 1000;
            }
        }

        #region IAppChecker Members

        public AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options)
        {
            AppCheckResult checkResult = new AppCheckResult();
            checkResult.CheckName = CheckName;

            try
            {
                const int D1MB = 1024 * 1024;
                // false means no collection is forced first, so the figure can include garbage not
                // yet collected; integer division by D1MB truncates to whole MB.
                long memGC = GC.GetTotalMemory(false);
                memGC = memGC / D1MB;
                long memProcess = 0;
                using (System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess())
                {
                    memProcess = currentProcess.WorkingSet64 / D1MB;
                }
                string licence = shopMan.GetLicence();
                // The licence default is passed as the fallback value for each configuration key.
                int maxSizeError = shopMan.GetWebConfigValue("AppStatus.MaxUsedMemory.Error", getDefMaxMemoryForError(licence));
                int maxSizeWarning = shopMan.GetWebConfigValue("AppStatus.MaxUsedMemory.Warning", getDefMaxMemoryForWarning(licence)); 
                if (memGC > maxSizeError)
                {
                    // Shown in GB: 3072 MB prints as 3.0 GB.
                    checkResult.AddError("Too high memory usage: {0:f1} GB, allocated for process: {1:f1} GB", memGC / 1024.0, memProcess / 1024.0);
                }
                else if (memGC > maxSizeWarning)
                {
                    checkResult.AddWarning("High memory usage: {0} MB, allocated for process: {1} MB", memGC, memProcess);
                }
                // Checked independently of the heap limits, so an error and this warning can both
                // be added.
                if (memProcess > 10000)
                {
                    checkResult.AddWarning("High memory allocated for process: {0:f1} GB", memProcess / 1024.0);
                }

                // Usage is reported as info and the status set to OK only when the status is still
                // UNKNOWN after the checks above.
                if (checkResult.Status == AppCheckStatus.UNKNOWN)
                {
                    checkResult.AddInfo("Memory usage: {0:f0} MB, allocated for process: {1} MB", memGC, memProcess);
                    checkResult.Status = AppCheckStatus.OK;
                }

            }
            catch (Exception exc)
            {
                checkResult.Status = AppCheckStatus.CHECK_FAILED;
                checkResult.Messages.Add("CHECK FAILED: " + exc.Message);
                shopMan.LogToDB($"CHECK {CheckName} FAILED: " + exc.Message, exc.ToString());
            }
            return checkResult;
        }

        #endregion

        public System.Threading.Tasks.Task<AppCheckResult> RunCheckAsync(ShopManager shopMan, AppCheckOptions options)
        {
            return System.Threading.Tasks.Task.FromResult(RunCheck(shopMan, options));
        }
    }
}
