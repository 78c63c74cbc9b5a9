/*
 * Runs the per-request action pipeline of the shop manager. ProcessPreAction reads the start
 * conditions cached on the page under "STARTCONDITIONS". It applies skin, country, target country,
 * level, language, currency and default delivery and payment, sending level, language and currency
 * changes through ProcessAction. ProcessAction and its async twin send system-check action names
 * to their own handlers and reset the last error. They then run an anti-forgery check on POST
 * requests, hand the action to the module manager, and turn any exception into an error-page
 * result. System checks are read from dbo.SystemCheck and run either as a module action or through
 * a class created by name, and each attempted run is logged by a stored procedure in a finally
 * block.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Net.Http;

using Quaretix.InShop.Modules;
using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.Misc.Configuration;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Misc.Exceptions;
using Quaretix.InShop.Misc.Cache;



namespace Quaretix.InShop.ShopManager
{
	/// <summary>
	/// Shrnuti pro ShopManager.
	/// </summary>
	public partial class ShopManager : IDisposable, IBaseShopManager
	{
		public bool Precompilling {get; set;}

		public TimeSpan ElapsedTime
		{
			get
			{
				// Computed afresh on every read, from _startTime to the local clock, so the value
				// keeps growing while the instance lives.
				return DateTime.Now - _startTime;
			}
		}

		public Guid InstanceID { 
			get => _InstanceID; 
		}

		public static DateTime AppStartTime { get { return _appStartTime;} }

		public bool IsDisposed {
			get{
				return _isDisposed;
			}
		}

		public Page Page {
			get {
				// Throws only when page is null and the instance is disposed; a live instance with
				// no page returns null. The message carries the creation reason, disposing URL and
				// disposing stack so late use can be traced to where disposal happened.
				if (page == null && _isDisposed) throw new ObjectDisposedException("ShopManager.Page", "CreationReason: "+ _creationReason+ "\nDisposingURL: "+_disposingUrl+"\nDisposingStack: "+_disposingStackTrace);
				return page;
			}
			set {page = value;}
		}

		#region Vstupni conditions

		/// <summary>
		/// Zpracovani vstupnich pozadavku: nastaveni kurzu, jazyku, modulu
		/// </summary>
		/// <returns>the system waits on the result of the action</returns>
		public InShopModuleActionProcessorResult ProcessPreAction() {
			// Paired with the TimeLogStop just before the return, under the same label.
			TimeLogStart("ProcessPreAction");
			InShopModuleActionProcessorResult result = null;
			// Starts from the current level and language so that missing parameters leave them as
			// they are; later comparisons against the actual values decide which change actions
			// run.
			int ActLevelID = Infrastructure.BaseShopManager.ActualLevelID;
			string ActLevelTextID = String.Empty;
			int ActLangID = Infrastructure.BaseShopManager.ActualLanguageID;
			bool FilterByCategory = false;
			// Start conditions are read from the page cache. A null value or any other type skips
			// the whole block, and the method then returns null.
			object data = infrastructure.BaseShopManager.LoadDataFromPageCache("STARTCONDITIONS");
			if (data!=null && data is InShopModuleParametersTable) {
				int Currency = -1;
				InShopModuleParametersTable par = data as InShopModuleParametersTable;
				string _inpar = par.ToString();
				string _rqpar = "";
				if (HttpContext.Current!=null && HttpContext.Current.Request!=null)
					_rqpar = HttpContext.Current.Request.QueryString["debugstartupconditions"];
				// Debug logging is on when DebugLayoutByDomain is set or the query string carries
				// debugstartupconditions=1.
				bool _debug = DebugLayoutByDomain || _rqpar=="1";
				string _dom = infrastructure.BaseShopManager.getCurrentDomain();
				if ( _debug ) {
					string RawURL = HttpContext.Current.Request.RawUrl;
					infrastructure.BaseShopManager.LogToDB(string.Format("STARTCONDITIONS (domain={0}): {1},  RawURL: {2}", _dom, _inpar, RawURL));
				}

				Level level = null;

				if (par.ContainsKey("skinid")) {
					int skinid = (int)par.GetValue("skinid", typeof(int), 0);
					// Only a positive skin ID is applied: it is stored in the front-end session
					// first, then pushed into the business core. When skinid and skinuid are both
					// given, both are stored and the core is updated twice.
					if (skinid > 0) {
					    FrontEndSession["skinid"] = skinid;
					    SetActiveSkinToBusinessCore();
					}
				}
				if (par.ContainsKey("skinuid")) {
					string skinuid = (string)par.GetValue("skinuid", typeof(string), string.Empty);
					if (!string.IsNullOrEmpty(skinuid)) {
						FrontEndSession["skinuid"] = skinuid;
						SetActiveSkinToBusinessCore();
					}
				}

				if (par.ContainsKey("country")) {
					string country = (string)par.GetValue("country", typeof(string), string.Empty);
					// An empty country value is ignored; otherwise it becomes the session's
					// defaultcountry before the business core is updated.
					if (!string.IsNullOrEmpty(country)) {
						FrontEndSession["defaultcountry"] = country;
					    SetDefaultCountryToBusinessCore();
					}
				}

				if (par.ContainsKey("targetcountry")) {
					string arg = (string)par.GetValue("targetcountry", typeof(string), string.Empty);
					if (!string.IsNullOrEmpty(arg)) {
						// A known target country sets both the default and the actual target
						// country and the price module's country. An unknown code raising
						// EdbItmNotExists is always logged, not only in debug mode, while other
						// exceptions propagate.
						try {
							Country targetCountry = businessCore.GetCountry(arg);
							if (targetCountry != null) {
								DefaultTargetCountryID = targetCountry.IDCountry;
								ActualTargetCountryID = targetCountry.IDCountry;
								businessCore.PriceModule.TargetCountry = targetCountry;
								if (_debug) infrastructure.BaseShopManager.LogToDB(_dom+": Nastaveno TargetCountry v InputCondition: " + arg);
							}
						} catch (EdbItmNotExists) {
							infrastructure.BaseShopManager.LogToDB(_dom+": Neexistujici TargetCountry v InputCondition: " + arg);
						}
					}
				}

				if (par.ContainsKey("LevelTextID")) {
					// FilterByCategory is read only when LevelTextID is present, so without it the
					// domain default is saved unfiltered.
					ActLevelTextID = (string)par.GetValue("LevelTextID", typeof(string), ActLevelTextID);
					FilterByCategory = (bool)par.GetValue("FilterByCategory", typeof(bool), false);
					level = infrastructure.BaseShopManager.BusinessCore.GetLevelByExternalID(ActLevelTextID);
				}

				// The numeric Level is used only when no level was found by text ID. A found level
				// wins and is written back so DoChangeLevel sees it. Example: LevelTextID resolves
				// to level 12 while par has Level=5, so ActLevelID becomes 12 and par["Level"]
				// becomes 12.
				if (level == null)
				{
					if (par.ContainsKey("Level"))
					{
						ActLevelID = (int)par.GetValue("Level", typeof(int), ActLevelID);
					}
				}
				else
				{
					ActLevelID = level.IDLevel;
					par["Level"] = ActLevelID;
				}

				Language lng = null;
				// LangTextID wins over LangID. An unknown external ID is logged and leaves lng
				// null, so the method falls back to LangID.
				if (par.ContainsKey("LangTextID"))
				{
					string lngID = string.Empty;
					lngID = (string)par.GetValue("LangTextID", typeof(string), lngID);
					try
					{
						lng = infrastructure.BaseShopManager.BusinessCore.GetLanguageByExtID(lngID);
						if (lng != null) ActLangID = lng.IDLanguage;
					} catch (EdbItmNotExists)
					{
						infrastructure.BaseShopManager.LogToDB("Neexistujici langTextID v InputCondition: " + lngID);
					}
				}
				if (lng == null)
				{
					if (par.ContainsKey("LangID"))
					{
						ActLangID = (int)par.GetValue("LangID", typeof(int), ActLangID);
					}
				}

				// DoChangeLevel runs whenever a Level key exists, including one written above. The
				// level actually in effect afterwards is stored as the domain default. Each later
				// action replaces result, so the caller gets the result of the last action run.
				if (par.ContainsKey("Level"))
				{
					result = ProcessAction("DoChangeLevel", par);
					(infrastructure.BaseShopManager as ShopManager).SetDefaultLevelForDomain(infrastructure.BaseShopManager.ActualLevelID, FilterByCategory);
					if (FilterByCategory) result.ShowMainActionResult = true;
				}
				// Zavolej ChangeLanguage pouze tehdy, kdyz se meni jazyk
				if (ActLangID != infrastructure.BaseShopManager.ActualLanguageID) {
					// LangID is added only when IsDefined reports it absent, so DoChangeLanguage
					// receives the ID resolved from LangTextID.
					if(!par.IsDefined("LangID", 0)) par["LangID"] = ActLangID;
					result = ProcessAction("DoChangeLanguage", par);
					result.ShowMainActionResult = true;
				}

				// The Currency code takes precedence over CurrID. The new currency is looked up
				// only when its code differs from the current one's, and an unknown code is logged
				// and leaves the currency unchanged.
				Currency = infrastructure.BaseShopManager.ActualCurrencyID;
				if (par.ContainsKey("Currency")) {
					string CurrencyCode = (string)par.GetValue("Currency", typeof(string), string.Empty);
					if (!String.IsNullOrEmpty(CurrencyCode)) {
						Currency curr = infrastructure.BaseShopManager.BusinessCore.GetCurrency(infrastructure.BaseShopManager.ActualCurrencyID);
						if (curr.Code != CurrencyCode) {
							Currency testCurr = infrastructure.BaseShopManager.BusinessCore.GetCurrency(CurrencyCode);
							if (testCurr != null) Currency = testCurr.IDCurrency;
							else infrastructure.BaseShopManager.LogToDB("Neexistujici currency v InputCondition: " + CurrencyCode);
						}
					}
				} else
				if (par.ContainsKey("CurrID")) {
					Currency = (int)par.GetValue("CurrID", typeof(int), 0);
				}

				// DoChangeCurrency runs only on a real change. For example, current currency 1 and
				// code "EUR" resolving to 3 gives Currency=3, so the action runs with CurrID=3.
				if (Currency != infrastructure.BaseShopManager.ActualCurrencyID)
				{
					if(!par.IsDefined("CurrID", 0)) par.Add("CurrID",Currency);
					result = ProcessAction("DoChangeCurrency", par);
					if ( _debug ) infrastructure.BaseShopManager.LogToDB(_dom+": Nastavena mena podle domeny: " + Currency.ToString());
					result.ShowMainActionResult = true;
				}

				// IDDeliveryMethod
				if (par.IsDefined("DefaultDelivery", string.Empty)) {
					// The delivery method is looked up by its UID. Any exception is logged as a
					// nonexistent method and leaves DefaultDeliveryID unchanged.
					string UIDDeliveryMethod = (string)par.GetValue("DefaultDelivery", typeof(string), string.Empty);
					if (!string.IsNullOrEmpty(UIDDeliveryMethod)) {
						try {
							DeliveryMethod v = infrastructure.BusinessCore.GetDeliveryMethod(UIDDeliveryMethod);
							if (v != null) {
								infrastructure.BaseShopManager.DefaultDeliveryID = v.IDDeliveryMethod;
							}
						} catch (Exception) {
							infrastructure.BaseShopManager.LogToDB("Neexistujici DefaultDelivery v InputCondition: " + UIDDeliveryMethod);
						}
					}
				}

				// IDPaymentMethod
				if (par.IsDefined("DefaultPayment", string.Empty)) {
					// Same lookup as delivery, except that a successful assignment is also logged,
					// whatever the debug setting.
					string UIDPaymentMethod = (string)par.GetValue("DefaultPayment", typeof(string), string.Empty);
					if (!string.IsNullOrEmpty(UIDPaymentMethod)) {
						try {
							PaymentMethod pm = infrastructure.BusinessCore.GetPaymentMethod(UIDPaymentMethod);
							if (pm != null) {
								infrastructure.BaseShopManager.DefaultPaymentID = pm.IDPaymentMethod;
								infrastructure.BaseShopManager.LogToDB("DefaultPayment nastaven podle InputCondition: " + UIDPaymentMethod);
							}
						} catch (Exception) {
							infrastructure.BaseShopManager.LogToDB("Neexistujici DefaultPayment v InputCondition: " + UIDPaymentMethod);
						}
					}
				}
			}
			TimeLogStop("ProcessPreAction");
			// Null when there were no start conditions or when no level, language or currency
			// action ran.
			return result;
		}


		/// <summary>
		/// Zpracovani ceho v rozhrani - akci: formulare, buttony etc. 
		/// Rozhoduje o dalsi aktivite systemu.
		/// </summary>
		/// <param name="actionName">
		/// Jmeno akce, ktera se ma provest
		/// </param>
		/// <param name="parameters">
		/// Parametry akce
		/// </param>
		/// <returns>
		/// ActionResult, ktery se asociuje se stranou k vyrenderovani
		/// </returns>
		public InShopModuleActionProcessorResult ProcessAction( string actionName, InShopModuleParametersTable parameters, bool IgnoreSetLastError ) {
			// Forwards with no pre-action, so an empty action name yields the "welcome" result.
			return ProcessAction(actionName, parameters, IgnoreSetLastError, null);
		}

		public InShopModuleActionProcessorResult ProcessAction( string actionName, InShopModuleParametersTable parameters, bool IgnoreSetLastError, InShopModuleActionProcessorResult PreAction ) {
			TimeLogStart("ProcessAction " + actionName);
			try {
				// System-check names are matched case-insensitively before anything else. For
				// example, "SystemCheck-Disk" goes to ProcessActionSystemCheck and skips the
				// last-error reset, the anti-forgery check and the module manager.
				if (!string.IsNullOrEmpty(actionName) && actionName.ToLower() == "performsystemchecks") {
					return ProcessActionSystemChecks(parameters);
				}
				if (!string.IsNullOrEmpty(actionName) && actionName.ToLower().StartsWith("systemcheck-")) {
					return ProcessActionSystemCheck(actionName, parameters);
				}

				InShopModuleActionProcessorResult result = PreAction;
				// The IgnoreSetLastError parameter is consulted only when the caller passed false;
				// a caller's true cannot be overridden by parameters.
				if (!IgnoreSetLastError && parameters.IsDefined("IgnoreSetLastError", false))
				{
					IgnoreSetLastError = (bool)parameters.GetValue("IgnoreSetLastError", typeof(bool), false);
				}
				// Clears the previous error so that an earlier action's failure is not reported
				// against this one.
				if (!IgnoreSetLastError) SetLastError((Exception)null);

				///
				/// === INvoke InShopModule
				///
				try {
					// An empty action name yields a "welcome" result when there is no pre-action
					// or the pre-action asks for the main result. Otherwise the pre-action's own
					// result is returned untouched.
					if(!string.IsNullOrEmpty(actionName)) {
                        // Runs before the module is invoked. Its exceptions land in the catch
                        // below and become an error-page result.
                        DoAntiForgeryCheck(parameters);

						DebugToDB(string.Format("{0} - Started",actionName));
						result = moduleManager.ProcessAction(actionName, parameters);
						// Only this synchronous path marks the result; the async variant leaves
						// ExecutedSynchronously as the module returned it.
						result.ExecutedSynchronously = true;
						DebugToDB(string.Format("{0} - Completed",actionName));

						// The layout is turned off only when the result includes one and
						// LayoutNotIncluded is true. LayoutDisabledByParameter records that the
						// parameter, not the module, removed it.
						if (result.LayoutIncluded && parameters.IsDefined("LayoutNotIncluded", string.Empty) && (bool)parameters.GetValue("LayoutNotIncluded", typeof(bool), true)) {
							result.LayoutIncluded = false;
							result.LayoutDisabledByParameter = true;
						}
					} else {
						// AK nemam ActionName vratim True ... tj. pokracuju dal
						if ((PreAction == null) || (PreAction != null && PreAction.ShowMainActionResult)) result = new InShopModuleActionProcessorResult(true, "welcome");
					}
				} catch (Exception exception) {
					// Every failure, including anti-forgery exceptions, is stored as the last
					// error. It is returned as a failed result on DEFAULT_ERROR_PAGEIDENTIFIER
					// carrying the same "Neznama akce" label whatever the cause.
					SetLastError(exception);
					result = new InShopModuleActionProcessorResult(false, DEFAULT_ERROR_PAGEIDENTIFIER);
					result.ActionError = new Error(exception, "Neznama akce", null);
				}
				return result;
			} finally {
				// Stops the timer on every path, including the early system-check returns.
				TimeLogStop("ProcessAction " + actionName);
			}
		}

		/// <summary>
		/// Zpracovani ceho v rozhrani async verze ProcessAction
		/// </summary>
		/// <param name="actionName">
		/// Jmeno akce, ktera se ma provest
		/// </param>
		/// <param name="parameters">
		/// Parametry akce
		/// </param>
		/// <returns>
		/// ActionResult, ktery se asociuje se stranou k vyrenderovani
		/// </returns>
		public async Task<InShopModuleActionProcessorResult> ProcessActionAsync( string actionName, InShopModuleParametersTable parameters, bool IgnoreSetLastError, InShopModuleActionProcessorResult PreAction, ILogger logger, IAbortableAction abortable ) {
			// Mirrors ProcessAction but awaits the module manager with a logger and an abort
			// handle. The system-check branches still run synchronously.
			TimeLogStart("ProcessActionAsync " + actionName);
			try {
				if (!string.IsNullOrEmpty(actionName) && actionName.ToLower() == "performsystemchecks") {
					return ProcessActionSystemChecks(parameters);
				}
				if (!string.IsNullOrEmpty(actionName) && actionName.ToLower().StartsWith("systemcheck-")) {
					return ProcessActionSystemCheck(actionName, parameters);
				}

				InShopModuleActionProcessorResult result = PreAction;
				if (!IgnoreSetLastError && parameters.IsDefined("IgnoreSetLastError", false))
				{
					IgnoreSetLastError = (bool)parameters.GetValue("IgnoreSetLastError", typeof(bool), false);
				}
				if (!IgnoreSetLastError) SetLastError((Exception)null);

				///
				/// === INvoke InShopModule
				///
				try {
					if(!string.IsNullOrEmpty(actionName)) {
                        DoAntiForgeryCheck(parameters);

						DebugToDB(string.Format("{0} - Started",actionName));
						result = await moduleManager.ProcessActionAsync(actionName, parameters, logger, abortable);
						DebugToDB(string.Format("{0} - Completed",actionName));

						if (result.LayoutIncluded && parameters.IsDefined("LayoutNotIncluded", string.Empty) && (bool)parameters.GetValue("LayoutNotIncluded", typeof(bool), true)) {
							result.LayoutIncluded = false;
							result.LayoutDisabledByParameter = true;
						}
					} else {
						// AK nemam ActionName vratim True ... tj. pokracuju dal
						if ((PreAction == null) || (PreAction != null && PreAction.ShowMainActionResult)) result = new InShopModuleActionProcessorResult(true, "welcome");
					}
				} catch (Exception exception) {
					SetLastError(exception);
					result = new InShopModuleActionProcessorResult(false, DEFAULT_ERROR_PAGEIDENTIFIER);
					result.ActionError = new Error(exception, "Neznama akce", null);
				}
				return result;
			} finally {
				TimeLogStop("ProcessActionAsync " + actionName);
			}
		}





        /// <summary>
        /// ochrana proti CSRF
        /// </summary>
        /// <param name="parameters"></param>
        private void DoAntiForgeryCheck(InShopModuleParametersTable parameters)
        {
            // Only POST requests are checked; GET requests and calls without an HTTP context pass
            // through.
            if (HttpContext.Current != null && HttpContext.Current.Request != null 
                && HttpContext.Current.Request.HttpMethod.ToUpper()=="POST") {

                // The check is off unless the configuration enables it.
                bool checkEnabled = GetWebConfigValue("AntiForgery.Check.Enabled", false);
                if (checkEnabled) {
				        // The list is separated by semicolons and compared in lower case against
				        // CurrectAction, not against the action name passed to ProcessAction. "*"
				        // checks every action. Example: "DoLogin;dochangepassword" with current
				        // action "DOLOGIN" gives "dologin", which is found.
				        string actionsToCheck = GetWebConfigValue("AntiForgery.Actions", "dologin;doeditsubject;docreateaccount;docreatesubaccount;dologinasadmin;dochangepassword;processpasswordrequest"); 
                    bool checkAll = actionsToCheck == "*";
                    bool checkActionFound = false;
                    if (!checkAll) {
                        string[] interestingActions = actionsToCheck.ToLower().Split(';');
                        string thisAction = CurrectAction.ToLower();
                        checkActionFound = Array.IndexOf(interestingActions, thisAction) != -1;
                    }

                    if (checkAll || checkActionFound) {
                        // Each parameter whose key starts with _AntiForgeryToken names a cookie,
                        // and the first token equal to its cookie passes the request. Tokens that
                        // all differ raise a mismatch exception, and no token parameter at all
                        // raises a missing-token exception.
                        Hashtable required = parameters.GetParamsWithKeyPrefix("_AntiForgeryToken");
                        if ((required!=null) && (required.Count > 0)) {
                            foreach (string transTokenName in required.Keys) {
                                string cookieTokenStr = getCookie(transTokenName);
                                string transTokenStr = required[transTokenName].ToString();

                                if (String.Compare(cookieTokenStr, transTokenStr)==0) return;
                            }

                            throw new EAntiForgeryTokenCheckMismatch();
                        }
                        throw new EAntiForgeryTokenMissing();
                    }
                }
            }
        }



        private string getCookie(string name)
        {
            // Returns null without an HTTP context or when the cookie is absent; a null cookie
            // value then compares unequal to any non-null token.
            if (HttpContext.Current!=null && HttpContext.Current.Request != null && name != null)
            {
                HttpCookie cookie = HttpContext.Current.Request.Cookies[name];
                if (cookie != null)
                    return cookie.Value;
            }
            return null;
        }


		/// <summary>
		/// Zpracovani eventu modulu mezi sebou, ...
		/// </summary>
		/// <param name="interfaceName"></param>
		/// <param name="eventName"></param>
		/// <param name="eventArgs"></param>
		/// <returns></returns>
		public InShopModuleActionProcessorResult ProcessEvent(string InterfaceName, object Sender, string EventName, InshopEventArgs EventArgs) {
			// Times the call under the event name and passes it straight to the module manager.
			TimeLogStart("ProcessEvent-" + EventName);
			try {
				return moduleManager.ProcessEvent(InterfaceName, Sender, EventName, EventArgs);
			} finally {
				TimeLogStop("ProcessEvent-" + EventName);
			}
		}

		public async Task<InShopModuleActionProcessorResult> ProcessEventAsync(string InterfaceName, object Sender, string EventName, InshopEventArgs EventArgs, ILogger logger, IAbortableAction abortable) {
			TimeLogStart("ProcessEventAsync-" + EventName);
			try {
				return await moduleManager.ProcessEventAsync(InterfaceName, Sender, EventName, EventArgs, logger, abortable);
			} finally {
				TimeLogStop("ProcessEventAsync-" + EventName);
			}
		}

		public InShopModuleActionProcessorResult ProcessEvent(Type Interface, object Sender, string EventName, InshopEventArgs EventArgs) {
			TimeLogStart("ProcessEvent-" + EventName);
			try {
				// Hands the time log to the module manager only when timing is explicitly enabled,
				// so module timings land in the same log. A null _timeLogEnabled counts as
				// disabled.
				if (_timeLogEnabled.HasValue && _timeLogEnabled.Value) moduleManager.TimeLog = _timeLog;
				return moduleManager.ProcessEvent(Interface, Sender, EventName, EventArgs);
			} finally {
				TimeLogStop("ProcessEvent-" + EventName);
			}
		}
#endregion

		#region IBaseShopManager Members
		public bool EnableAction(string actionName)
		{
			// Returns whatever the module manager reports for the state change.
			return moduleManager.SetActionState(actionName, true);
		}
		public bool DisableAction(string actionName)
		{
			return moduleManager.SetActionState(actionName, false);
		}
		#endregion

		// --------------------------------------- System Checks ---------------------------
		public IList<ISystemCheckRunResult> PerformSystemChecks(int Freq, bool isPlanned, int IDScheduledTaskRun, InShopModuleParametersTable parameters)
		{
			IList<ISystemCheckRunResult> results = new List<ISystemCheckRunResult>();
			// Loads enabled checks for the given frequency type, where 0 means all of them. They
			// run one after another and results are kept in load order.
			List<SystemCheck> checks = loadSystemChecks(Freq);

			foreach (SystemCheck check in checks)
			{
				ISystemCheckRunResult runResult = PerformSystemCheck(check, isPlanned, IDScheduledTaskRun, parameters);
				results.Add(runResult);
			}
			TimeLogStop("PerformSystemChecks");
			return results;
		}

		public ISystemCheckRunResult PerformSystemCheck(string checkIdent, InShopModuleParametersTable parameters)
		{
			// Ad hoc run: not planned, with scheduled task run ID 0.
			return PerformSystemCheck(checkIdent, false, 0, parameters);
		}

		/// <summary>
		/// Provede system check zadaný stringovým identifikátorem, je možné předat parametry pro check
		/// </summary>
		/// <param name="checkIdent"></param>
		/// <param name="parameters"></param>
		/// <returns>
		/// Result:
		/// 1 ... check proběhl v pořádku
		/// -1 ... testy neuspěly
		/// -100 ... test není zapnut
		/// -200 ... test nenalezen
		/// -10 ... přeskočeno, od posledního běhu neuplynul zadaný počet hodin
		/// </returns>
		public ISystemCheckRunResult PerformSystemCheck(string checkIdent, bool isPlanned, int IDScheduledTaskRun, InShopModuleParametersTable parameters)
		{
			SystemCheckRunResult result = new SystemCheckRunResult();
			SystemCheck check = getSystemCheck(checkIdent);

			// Codes follow the summary: -200 when no row matches the identifier and -100 when the
			// check is disabled.
			if (check == null) {
				result.Result = -200;
				return result;
			}
			else {
				if (check.Enabled) {
					ISystemCheckRunResult runResult = PerformSystemCheck(check, isPlanned, IDScheduledTaskRun, parameters);
					return runResult;
				}
				else {
					result.Result = -100;
					return result;
				}
			}
		}

		private SystemCheck getSystemCheck(string checkIdent)
		{
			// Only the first matching row is used. The column order must match the ordinals read
			// in createSystemCheck.
			using (SqlDataReader reader = DBEngine.ExecuteReader(CommandType.Text, "select intIDSystemCheck, strCheckIdent, strDescription, bitEnabled, datInserted, datChangedOn, intFreqType, intMinHours, strAction, strClassName, strParams from dbo.SystemCheck where strCheckIdent=@strCheckIdent",
				new SqlParameter[] {
					new SqlParameter("@strCheckIdent",checkIdent)
				}))
			{
				if (reader.Read()) {
					SystemCheck check = createSystemCheck(reader);
					return check;
				}
			}
			return null;
		}

		private SystemCheck createSystemCheck(SqlDataReader reader)
		{
			SystemCheck check = new SystemCheck();
			// The ID and identifier are read without NULL checks and must be present. Every other
			// column keeps its default when NULL.
			check.IDSystemCheck = reader.GetInt32(0);
			check.CheckIdent = reader.GetString(1);
			if (!reader.IsDBNull(2)) check.Description = reader.GetString(2);
			if (!reader.IsDBNull(3)) check.Enabled = reader.GetBoolean(3);
			if (!reader.IsDBNull(4)) check.Inserted = reader.GetDateTime(4);
			if (!reader.IsDBNull(5)) check.ChangedOn = reader.GetDateTime(5);
			if (!reader.IsDBNull(6)) check.FrequencyType = asEnumFrequencyType(reader.GetInt32(6));
			if (!reader.IsDBNull(7)) check.MinHours = reader.GetInt32(7);
			if (!reader.IsDBNull(8)) check.Action = reader.GetString(8);
			if (!reader.IsDBNull(9)) check.ClassName = reader.GetString(9);
			if (!reader.IsDBNull(10)) check.Params = reader.GetString(10);
			// With neither an action nor a class name, the identifier itself becomes the action.
			// Example: ident "CheckOrders" with both columns NULL gives Action "CheckOrders".
			if (string.IsNullOrEmpty(check.Action) && string.IsNullOrEmpty(check.ClassName)) check.Action = check.CheckIdent;
			return check;
		}

		private List<SystemCheck> loadSystemChecks(int Freq)
		{
			List<SystemCheck> checks = new List<SystemCheck>();

			// Passing 0 for @intFreqType disables the frequency filter; disabled checks are always
			// excluded.
			string sqlCmd = "select intIDSystemCheck, strCheckIdent, strDescription, bitEnabled, datInserted, datChangedOn, intFreqType, intMinHours, strAction, strClassName, strParams " +
				"from dbo.SystemCheck " +
				"where (intFreqType=@intFreqType or @intFreqType=0) " +
				"and bitEnabled=1";

			using (SqlDataReader reader = DBEngine.ExecuteReader(CommandType.Text, sqlCmd, new SqlParameter[] {new SqlParameter("@intFreqType", Freq)})) {
				while (reader.Read()) {
					SystemCheck check = createSystemCheck(reader);
					checks.Add(check);
				}
			}

			return checks;
		}

		private EnumSystemCheckFrequencyType asEnumFrequencyType(int value)
		{
			// Integers outside the enum map to Other, so 99 becomes
			// EnumSystemCheckFrequencyType.Other.
			if (Enum.IsDefined(typeof(EnumSystemCheckFrequencyType), value)) return (EnumSystemCheckFrequencyType)value;
			else return EnumSystemCheckFrequencyType.Other;
		}

		private ISystemCheckRunResult PerformSystemCheck(SystemCheck check, bool isPlanned, int IDScheduledTaskRun, InShopModuleParametersTable parameters)
		{
			SystemCheckRunResult result = new SystemCheckRunResult();

			// Returns -100 before the try, so disabled checks are not written to the run log.
			if (!check.Enabled) {
				result.Result = -100;
				return result;
			}

			try {
				DateTime startTime = DateTime.Now;

				try {
					// The skip threshold comes from the caller's hoursSinceLastRun parameter, not
					// from the check's MinHours. Example: 24 with a last run 10 hours ago returns
					// -10 with the last run time in the message.
					int minHours = (int)parameters.GetValue("hoursSinceLastRun", typeof(int), 0);
					if(minHours>0) {
						DateTime lastRun = check.GetLastRun(dbEngine);
						if((DateTime.Now-lastRun).TotalHours<minHours) {
							result.Message = "Skipped, Last run was " + lastRun.ToString();
							result.Result = -10;
							return result;
						}
					}

					// Parameters handed to the action or checker are built by the check from the
					// caller's parameters.
					InShopModuleParametersTable paramsTable = check.GetParametersTable(parameters);

					// A configured action is preferred over a class name.
					if (!string.IsNullOrEmpty(check.Action)) {
						InShopModuleActionProcessorResult actionResult = ProcessAction(check.Action, paramsTable);
						if (actionResult.SystemMessage != null) result.Message = actionResult.SystemMessage.ToString();

						bool isProblem = false;
						if (actionResult.ResultData["IsProblem"] != null && actionResult.ResultData["IsProblem"] is bool) isProblem = Convert.ToBoolean(actionResult.ResultData["IsProblem"]);
						if (actionResult is InShopModuleCheckActionProcessorResult)
						{
							InShopModuleCheckActionProcessorResult checkActionResult = (actionResult as InShopModuleCheckActionProcessorResult);
						}

						// Success is code 1 with both timestamps set; failure sets -1 with the
						// same timestamps.
						if (actionResult.Result) {
							result.Result = 1;
							result.StartDate = startTime;
							result.EndDate = DateTime.Now;
						}
						else {
							result.EndDate = DateTime.Now;
							result.StartDate = startTime;
							result.Result = -1;
							// Exception text overrides the user message because it is assigned
							// second. Without an ActionError the result's own Error is used, and
							// if that is empty the message stands in.
							if (actionResult.ActionError != null)
							{
								if (!string.IsNullOrEmpty(actionResult.ActionError.UserMessage)) result.Error = actionResult.ActionError.UserMessage;
								if (actionResult.ActionError.LastException != null) result.Error = actionResult.ActionError.LastException.ToString();
							}
							else result.Error = actionResult.Error;
							if (string.IsNullOrEmpty(result.Error)) {
								result.Error = result.Message; // unknown error, action could return error info (ResultData["Msgs"]) inside result message
							}
						}
					}
					else {
						// Thrown here and caught below, which turns it into -1 with the exception
						// text.
						if (string.IsNullOrEmpty(check.ClassName)) throw new ESystemCheckConfigError("System check '" + check.CheckIdent + "' Missing classname");

						string assemblyName = check.GetAssembly();
						string typeName = check.GetTypeName();

						// A type name with no assembly is loaded from "BusinessLayer".
						// Activator.CreateInstance by assembly and type name returns an
						// ObjectHandle that Unwrap turns into the instance.
						if (string.IsNullOrEmpty(assemblyName) && !string.IsNullOrEmpty(typeName))
							assemblyName = "BusinessLayer";
						ObjectHandle hndl = Activator.CreateInstance(assemblyName, typeName);
						ISystemChecker checker = hndl.Unwrap() as ISystemChecker;

						// The checker's result is returned directly. The local result is pointed
						// at it only when it is a SystemCheckRunResult, so the finally block logs
						// the checker's outcome just in that case.
						if (checker != null) {
							ISystemCheckRunResult result2 = checker.PerformCheck(paramsTable);
							if (result2 is SystemCheckRunResult) result = (SystemCheckRunResult)result2;
							return result2;
						}
						else {
							result.Result = -1;
							result.Error = "Class '" + check.ClassName + "' doesnt implement interface ISystemChecker";
							throw new ESystemCheckConfigError(result.Error);
						}
					}
				} catch (Exception ex) {
					// Any exception gives -1 and becomes the last error, except
					// EInShopModuleActionIsNotExists, which gives -2.
					result.Result = -1;
					SetLastError(ex);
					result.Error = ex.ToString();
					if (ex is EInShopModuleActionIsNotExists) result.Result = -2;
				}
			} finally {
				// Logs every outcome reached inside the try, including the -10 skip and the
				// checker's early return.
				LogSystemCheckRun(check, result, isPlanned, IDScheduledTaskRun);
			}
			return result;
		}

		private void LogSystemCheckRun(SystemCheck check, SystemCheckRunResult runResult, bool isPlanned, int IDScheduledTaskRun)
		{
			try {
				// DateTime.MinValue and MaxValue lie outside the SQL datetime range, which starts
				// in 1753, so unset dates are clamped to the SqlDateTime bounds before being sent.
				if (runResult.EndDate == DateTime.MaxValue) runResult.EndDate = System.Data.SqlTypes.SqlDateTime.MaxValue.Value;
				if (runResult.StartDate == DateTime.MinValue) runResult.StartDate = System.Data.SqlTypes.SqlDateTime.MinValue.Value;

				string sqlCmd2 = "sp_write_SystemCheckLog";

				dbEngine.ExecuteProcedureNonQuery(sqlCmd2, new SqlParameter[] {
					new SqlParameter("@intIDSystemCheck",check.IDSystemCheck),
					new SqlParameter("@strCheckIdent",check.CheckIdent),
					new SqlParameter("@bitIsPlanned",isPlanned),
					new SqlParameter("@intIDScheduledTaskRun",IDScheduledTaskRun),
					new SqlParameter("@datStartDate",runResult.StartDate),
					new SqlParameter("@datEndDate",runResult.EndDate),
					new SqlParameter("@intResult",runResult.Result),
					new SqlParameter("@strError",runResult.Error),
					new SqlParameter("@strMessage",runResult.Message)
				});
			} catch (Exception ex) {
				// A logging failure is only recorded as the last error, so it does not replace the
				// check's result.
				SetLastError(ex);
			}
		}

		public static void AssignActionResult(InShopModuleActionProcessorResult result,InShopModuleParametersTable parameters)
		{
			// Assignment PageIdentifier
			bool experiment = false;
			// formpageidentifier sets the page directly. formtemplate puts its template in the
			// "mainbar" slot and switches to "staticpage" only when no page identifier was given.
			// Example: only formtemplate="x" gives PageIdentifier "staticpage" and
			// TemplatesPath["mainbar"]="x".
			if ( parameters.IsDefined("formpageidentifier",string.Empty) ) {
				result.PageIdentifier = (string)parameters.GetValue("formpageidentifier",typeof(string),string.Empty);
				experiment = true;
			}
			// Parameter pro umístění modulárního panelu
			if ( parameters.IsDefined("formtemplate",string.Empty) ) {
				if ( !experiment ) result.PageIdentifier = "staticpage";
				if ( result.TemplatesPath == null ) result.TemplatesPath = new Hashtable();
				result.TemplatesPath["mainbar"] = (string)parameters.GetValue("formtemplate",typeof(string),string.Empty);
			}
		}

		public LayoutModule.LayoutModule LayoutModule {
			get { return layoutModule; }
		}

		#region CacheManager
		public CacheManager CacheManager
		{
			get
			{
				// Same rule as Page: throws only when the field is null after disposal.
				if (cacheManager == null && _isDisposed) throw new ObjectDisposedException("ShopManager.CacheManager","CreationReason: "+_creationReason+"\nDisposingURL: "+_disposingUrl+"\nDisposingStack: "+_disposingStackTrace);
				return cacheManager;

			}
		}
		#endregion


		#region DBEngine
		public DBEngine DBEngine
		{
			// Unlike Page and CacheManager, this throws whenever the engine is null, whether or
			// not the disposed flag is set.
			get { if (dbEngine == null) throw new ObjectDisposedException("ShopManager.DBEngine","CreationReason: "+ _creationReason + "\nDisposingURL: " + _disposingUrl + "\nDisposingStack: " + _disposingStackTrace); return dbEngine; }
		}
		#endregion


		#region FE Session
		public System.Web.SessionState.HttpSessionState HttpFrontEndSession
		{
			get 
			{
				// Null outside an HTTP request, such as during scheduled or background work.
				if (System.Web.HttpContext.Current != null) return System.Web.HttpContext.Current.Session;
				return null;
			}
		}

		public InshopSessionState FrontEndSession
		{
			get { return _sessionState; }
		}
		#endregion


		#region LoginProtector
		public IInShopLoginProtector LoginProtector
		{
			get
			{
				return _LoginProtector;
			}
			set
			{
				_LoginProtector = value;
			}
		}
		#endregion


		#region BusinessCore
		public BusinessCore BusinessCore {
			get 
			{
				// Throws whenever the core is null, like DBEngine, regardless of the disposed
				// flag.
				if (businessCore == null) throw new ObjectDisposedException("ShopManager.BusinessCore", "CreationReason: " + _creationReason + "\nDisposingURL: " + _disposingUrl + "\nDisposingStack: " + _disposingStackTrace);
				return businessCore; 
			}
		}
		#endregion


		#region ConfigManager
		public ConfigManager ConfigManager {
			get {return configManager;}
		}
		#endregion


		#region LogObject
		public LogObject LogObject {
			get { return logObject; }
		}
		#endregion


		public LayoutModule.Image GetImage(string ExternalID)
		{
			// Delegates the lookup by external ID to the layout module.
			return layoutModule.GetImage(ExternalID);
		}
	}
}
