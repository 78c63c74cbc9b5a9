namespace Quaretix.InShop.ShopManager.WebServices {
    using System.Web.Services;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using Quaretix.InShop.ShopManager.AppChecks;
    using Quaretix.InShop.ShopManager.TempProductReservations;
    using Quaretix.InShop.BusinessLayer;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void WriteToLogCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

    /// <summary>
    /// Admin and background entry points of the shop that nothing else starts: the app health
    /// checks, the async actions and the system checks. Served as MiscWebService.asmx; only the
    /// admin IP ranges may call it.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/InShop/MiscWebService")]
    public class MiscWebService : WebService {

        private static void checkAdmin() {
            if (!ShopManager.IsAdminIP())
                throw new System.Security.SecurityException("Not an admin address");
        }

        private static ShopManager createShopManager(string reason) {
            checkAdmin();
            return new ShopManager("MiscWebService." + reason);
        }

        private static string[] formatAppChecks(System.Collections.Generic.IEnumerable<AppCheckResult> results) {
            System.Collections.Generic.List<string> report = new System.Collections.Generic.List<string>();
            foreach (AppCheckResult result in results) {
                report.Add(result.CheckName + ": " + result.Status);
                foreach (string message in result.Messages)
                    report.Add("  " + message);
            }
            return report.ToArray();
        }

        [WebMethod(EnableSession = true)]
        public string[] RunAppChecks() {
            using (ShopManager shopMan = createShopManager("RunAppChecks"))
                return formatAppChecks(shopMan.RunAppChecks());
        }

        [WebMethod(EnableSession = true)]
        public string[] RunAppChecksAsync() {
            using (ShopManager shopMan = createShopManager("RunAppChecksAsync"))
                return formatAppChecks(shopMan.RunAppChecksAsync().GetAwaiter().GetResult());
        }

        /// <summary>
        /// Queues an async action of the given type (ShopManager.AsyncActionTypeEnum).
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void RunAsyncAction(string actionType) {
            checkAdmin();
            ShopManager.AsyncActionTypeEnum type = (ShopManager.AsyncActionTypeEnum)System.Enum.Parse(typeof(ShopManager.AsyncActionTypeEnum), actionType, true);
            ShopManager.RunAsyncAction(type, 0, new Quaretix.InShop.Modules.InShopModuleParametersTable(), "MiscWebService", null);
        }

        /// <summary>
        /// Runs the named module action asynchronously on the target object.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void InvokeAsyncAction(string actionName, string targetID) {
            using (ShopManager shopMan = createShopManager("InvokeAsyncAction"))
                shopMan.InvokeAsyncAction(actionName, targetID, new Quaretix.InShop.Modules.InShopModuleParametersTable(), 0, "MiscWebService", null);
        }

        [WebMethod(EnableSession = true)]
        public string[] GetAsyncActionRegistrations() {
            using (ShopManager shopMan = createShopManager("GetAsyncActionRegistrations")) {
                System.Collections.Generic.List<string> res = new System.Collections.Generic.List<string>();
                foreach (AsyncActionRegistration reg in shopMan.GetAsyncActionRegistrations())
                    res.Add(reg.ActionName + (reg.InProgress ? " in progress" : " waiting") + (reg.IsAbortRequested() ? ", abort requested" : ""));
                foreach (AsyncActionRegistration reg in shopMan.GetLastFinishedAsyncActions())
                    res.Add(reg.ActionName + " finished " + reg.FinishTime + (string.IsNullOrEmpty(reg.Error) ? "" : ": " + reg.Error));
                return res.ToArray();
            }
        }

        [WebMethod(EnableSession = true)]
        public void AbortAsyncAction(string actionName) {
            using (ShopManager shopMan = createShopManager("AbortAsyncAction"))
                shopMan.AbortAsyncAction(actionName);
        }

        /// <summary>
        /// Runs the system checks of the given frequency (0: all enabled), or the one named by
        /// checkIdent; returns "ident result: message" per check.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string[] PerformSystemChecks(int freq, string checkIdent) {
            using (ShopManager shopMan = createShopManager("PerformSystemChecks")) {
                System.Collections.Generic.IList<ISystemCheckRunResult> results;
                if (string.IsNullOrEmpty(checkIdent))
                    results = shopMan.PerformSystemChecks(freq, false, 0, new Quaretix.InShop.Modules.InShopModuleParametersTable());
                else
                    results = new ISystemCheckRunResult[] { shopMan.PerformSystemCheck(checkIdent, new Quaretix.InShop.Modules.InShopModuleParametersTable()) };
                System.Collections.Generic.List<string> res = new System.Collections.Generic.List<string>();
                foreach (ISystemCheckRunResult result in results)
                    res.Add((EnumSystemCheckRunResult)result.Result + ": " + result.Message + (string.IsNullOrEmpty(result.Error) ? "" : " " + result.Error));
                return res.ToArray();
            }
        }
    }
}
