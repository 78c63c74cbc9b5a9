/*
 * Shared contracts of the app checks: status values of a check result, numeric result codes of
 * system check runs, and interfaces through which checkers run a check and pages expose their
 * ShopManager.
 */
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Logging;
using System.Web.UI;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.ShopManager.AppChecks;
using Quaretix.InShop.ShopManager.WebServices;
using System.Security.Cryptography.X509Certificates;
using Quaretix.InShop.Misc.Cache;

namespace Quaretix.InShop.ShopManager
{
    public enum AppCheckStatus {
        UNKNOWN,
        DISABLED,
        OK,
        WITHPROBLEMS,
        FAILED,
        CHECK_FAILED
    }

    public enum EnumSystemCheckRunResult {
        /// <summary>
        /// Skip and failure codes are negative and SUCCESS is 1. MiscWebService casts a run's
        /// numeric result to this enum for its report.
        /// </summary>
        CHECKNOTFOUND = -200,
        CHECKDEACTIVATED = -100,
        SKIPPED = -10,
        ACTIONMISSING = -2,
        FAILED = -1,
        SUCCESS = 1
    }

    interface IAppChecker
    {
        String CheckName { get; }
        AppCheckResult RunCheck(ShopManager shopMan, AppCheckOptions options);
        Task<AppCheckResult> RunCheckAsync(ShopManager shopMan, AppCheckOptions options);
    }

    public interface IIGetShopManager
    {
        ShopManager ShopManager { get; }
    }

    public interface IInShopBasePage
    {
        ShopManager ShopManager { get; set; }
    }

    interface IOptionalAppChecker: IAppChecker
    {
        /// <summary>
        /// Checkers of this kind add an IsEnabled test, answered per ShopManager.
        /// </summary>
        bool IsEnabled(ShopManager shopMan);
    }

    public enum ViewStateEnum {
        SessionOnly,
        EachInstance,
        UpLevelSingle
    }
}
