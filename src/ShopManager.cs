/*
 * Covers health checks, availability counters and tracking of background actions for the shop
 * manager. RunAppChecks and RunAppChecksAsync run a fixed, ordered list of checkers and collect
 * one result per checker that runs. FirstLoadAvailabilityCounters restores rolling page, error and
 * restart counters from an XML file and counts one restart. It also starts a chain that appends a
 * line of counts to a log every 10 minutes, while SaveAvailabilityCounters writes the XML at most
 * every 5 minutes unless forced. Background actions are kept in a shared static map keyed by their
 * registration with a rising sequence number, so listings come back in registration order.
 * Unregistered actions go into a queue of the last 200 finished ones. Abort is cooperative:
 * callers set a request flag on a registration and the running action has to poll for it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Xml;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.Configuration;
using Quaretix.InShop.Misc.FileLog;
using Quaretix.InShop.Misc.LockTypes;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Modules;
using Quaretix.InShop.Modules.StatLog;

namespace Quaretix.InShop.ShopManager
{
	public partial class ShopManager : IDisposable, Quaretix.InShop.Modules.IBaseShopManager
	{
      #region Fields

      /// <summary>
      /// Static cache shared by every instance; in this code it is set only through
      /// RegisterShopCache.
      /// </summary>
      private static Quaretix.InShop.Misc.Cache.CacheManager _shopCache;
      protected string _asyncActionDomain;
      private static bool? _preferCustomerCurrency;
      private bool? _debugEnabled;
      private bool? _CartSharingEnabled;
      private bool? _LoginSharingEnabled;
      private static bool? _DebugLayoutByDomain;
      private SelectedProduct _actualSelectedProduct;
      private SelectedProduct _currentSelectedProduct;
      private int _ActualProductIndex;
      private Quaretix.InShop.Modules.ErrorList errorList;
      private object _SystemMessage;
      private Quaretix.InShop.Modules.LayoutFilters _AppliedFilters;
      private int? _CountItemsOnPage;
      private Quaretix.InShop.Modules.LayoutFilters _SearchFilters;
      private Quaretix.InShop.Modules.LayoutFilters _AccountFilter;
      private bool? _AccountFiltersEnabled;
      private FiltersForAccountList _filtersForAccount;
      private string _cfgFullTimeFilters;
      private string _ActualOrdering;
      private int? _RootLevelID;
      private int? _ActualDepartmentID;
      private int? _ActualCategorizationID;
      private int? _DefaultLevelID;
      private int? _ActualLevelID;
      private int? _ForcedLevelRootID;
      private bool? _IsForcedLevelRootID;
      private int? _ProductListLevelID;
      private int? _ActualProfileID;
      private string _ActualTemplateSetDirectory;
      private string _actualTemplateSetVariant;
      private string _actualTemplateSetVersion;
      private int? _ActualTemplateSetID;
      private int? _ActualSkinID;
      private int? _ActualProductID;
      private int? _actualLanguageID;
      private int? _ActualCurrencyID;
      private int? _ActualTargetCountryID;
      private int? _DefaultTargetCountryID;
      private string _ActualProductListDisplayType;
      private string _CurrentAction;
      private int? _ProductListPageIndex;
      private bool? _IsTemplateSetTest;
      private static bool? _NonceAttributeRequired;
      private static bool? _IsCSPTestingEnabled;
      private static string _CSPHeader;
      private static string _TestCSPHeader;
      private bool? _IsTestCSPSession;
      private static UniqueList _RegisteredActiveStyleAttrs;
      private static UniqueList _RegisteredTestStyleAttrs;
      private bool? _IsDesignerMode;
      public bool? _IsNewSession;
      private string _CountryByIPAddress;
      public const string URLREFERRER_SESSION_LABEL = "UrlReferrer";
      private bool _forcedTemplateIncluded;
      private string _currentTemplate;
      private Quaretix.InShop.Modules.ITagCachingContext _TagCachingContext;
      private bool? _IsTimeDebug;
      private bool? _ShowPriceLog;
      private bool? _IsDevelopMode;
      private CollectionTagCounters _CollectionTagCounters;
      private TemplateTagCounters _TemplateTagCounters;
      private bool? _IsHttpsRequired;
      private bool? _ShowTemplatesEnabled;
      private static TemplatePathsInfoList _templatePhysPaths;
      private PagesForAnalyzeList _pagesToAnalyze;
      private static UsedDomains _usedDomains;
      private HttpServerUtility _Server;
      private int? _NewItemDefinition;
      private Quaretix.InShop.Misc.FileLog.FileLog _fileLog;
      private bool? _IsStaticTimeLogSession;
      private const string URL_ACTION_PARAM_NAME = "action";
      public const string DEFAULT_ERROR_PAGEIDENTIFIER = "error";
      private const string DEFAULT_INVALID_ACTION_PAGEIDENTIFIER = "invalidaction";
      private const string SESSION_BASICSEARCHQUERYFORLISTING = "basicsearchqueryforlisting";
      private InShopModuleManager moduleManager;
      private InshopTagManager tagManager;
      private Quaretix.InShop.LayoutModule.LayoutModule layoutModule;
      private Quaretix.InShop.Modules.InshopCollectionTable CollectionTable;
      private ArrayList collectionIDList;
      private Hashtable pageCache;
      private Guid _InstanceID;
      private Page page;
      private Quaretix.InShop.DatabaseLayer.DBEngine dbEngine;
      private Quaretix.InShop.Misc.Cache.CacheManager cacheManager;
      private Quaretix.InShop.Modules.IInShopLoginProtector _LoginProtector;
      private BusinessCore businessCore;
      private Quaretix.InShop.Misc.Configuration.ConfigManager configManager;
      private Quaretix.InShop.Misc.Logging.LogObject logObject;
      private Quaretix.InShop.Modules.InShopModuleInfrastructure infrastructure;
      private Quaretix.InShop.Modules.StatLog.Logger statLogger;
      private static int? _MaxMinutesToClearCache;
      private static bool? _timeLogEnabled;
      private int? _catalogueClientCachingInterval;
      private Dictionary<int, Quaretix.InShop.Modules.RPNExpression> _RPNTable;
      private static bool? _IsCartDataSupported;
      private static bool? _TempReservationsEnabled;
      private static bool _IsProductsTempReservationTableLoadStarted;

      #endregion

      #region AppChecks

      /// <summary>
      /// runs various health check on the application, eg database access, SMTP server access, external site availability etc.
      /// </summary>
      public IEnumerable<AppCheckResult> RunAppChecks()
      {
         // Checkers run one after another on the calling thread, in the order getAppCheckers
         // builds them. A checker that implements IOptionalAppChecker is asked IsEnabled(this)
         // first. When it says no, it is skipped and adds no result, so the returned list can be
         // shorter than the checker list.
         List<IAppChecker> checkers = getAppCheckers();
         List<AppCheckResult> res = new List<AppCheckResult>();
         // The same options object goes to every checker, and it asks each result to carry its
         // duration.
         AppCheckOptions opts = new AppCheckOptions();
         opts.IncludeDuration = true;

         foreach (IAppChecker checker in checkers)
         {
            bool enabled = true;
            if (checker is IOptionalAppChecker)
            {
               enabled = ((IOptionalAppChecker)checker).IsEnabled(this);
            }
            if (enabled)
            {
               // The start and finish entries go to the database log around each check, so a check
               // that hangs or throws shows as started with no matching finish.
               LogToDB("starting AppChecker: " + checker.CheckName);
               AppCheckResult checkResult = checker.RunCheck(this, opts);
               LogToDB("finished AppChecker: " + checker.CheckName);
               res.Add(checkResult);
            }
         }

         return res;
      }


      /// <summary>
      /// Unlike RunAppChecks, this does not ask IOptionalAppChecker.IsEnabled and does not log to
      /// the database, so every checker runs. Each check is awaited before the next starts, so the
      /// total time is the sum of all checks.
      /// </summary>
      public async Task<IEnumerable<AppCheckResult>> RunAppChecksAsync()
      {
         List<IAppChecker> appCheckers = getAppCheckers();
         List<AppCheckResult> results = new List<AppCheckResult>();

         AppCheckOptions options = new AppCheckOptions();
         options.IncludeDuration = true;
         foreach (IAppChecker checker in appCheckers)
         {
            AppCheckResult checkResult = await checker.RunCheckAsync(this, options);
            results.Add(checkResult);
         }
         return results;
      }

      /// <summary>
      /// Builds new checker instances on every call, so no checker state carries over from one run
      /// to the next. The thirteen entries are added in a fixed order, which is also the order of
      /// the results.
      /// </summary>
      private List<IAppChecker> getAppCheckers()
      {
         List<IAppChecker> appCheckers = new List<IAppChecker>();
         IAppChecker appChecker = new Quaretix.InShop.ShopManager.AppChecks.AvailabilityChecker();
         appCheckers.Add(appChecker);
         appChecker = new Quaretix.InShop.ShopManager.AppChecks.MemoryChecker();
         appCheckers.Add(appChecker);
         appChecker = new Quaretix.InShop.ShopManager.AppChecks.DBHealthChecker();
         appCheckers.Add(appChecker);
         appChecker = new Quaretix.InShop.ShopManager.AppChecks.EmailChecker();
         appCheckers.Add(appChecker);
         appChecker = new Quaretix.InShop.ShopManager.AppChecks.ShoppingCartChecker();
         appCheckers.Add(appChecker);
         appChecker = new Quaretix.InShop.ShopManager.AppChecks.SubmitOrderChecker();
         appCheckers.Add(appChecker);
         appChecker = new Quaretix.InShop.ShopManager.AppChecks.CatalogueChecker();
         appCheckers.Add(appChecker);
         appChecker = new Quaretix.InShop.ShopManager.AppChecks.XmlFeedsChecker();
         appCheckers.Add(appChecker);
         appChecker = new Quaretix.InShop.ShopManager.AppChecks.StatsChecker();
         appCheckers.Add(appChecker);
         appChecker = new Quaretix.InShop.ShopManager.AppChecks.ScheduledTasksChecker();
         appCheckers.Add(appChecker);
         appChecker = new Quaretix.InShop.ShopManager.AppChecks.ErrorLogChecker();
         appCheckers.Add(appChecker);
         appChecker = new Quaretix.InShop.ShopManager.AppChecks.UserRequestsChecker();
         appCheckers.Add(appChecker);
         appChecker = new Quaretix.InShop.ShopManager.AppChecks.BalikobotChecker();
         appCheckers.Add(appChecker);
         return appCheckers;
      }

      #endregion
      #region Availability Counters

      /// <summary>
      /// Read-only static access to the shared rolling counters. Each event type has a 10-minute,
      /// 1-hour and 24-hour window, with a few exceptions: user pages have only the hour, and
      /// restarts have the hour and the day.
      /// </summary>
      public static TimeSpanCounter UserPages1HourCounter { get { return _UserPages1HourCounter; } }

      public static TimeSpanCounter UnfinishedPages24HoursCounter { get { return _UnfinishedPages24HoursCounter; } }
      public static TimeSpanCounter UnfinishedPages1HourCounter { get { return _UnfinishedPages1HourCounter; } }
      public static TimeSpanCounter UnfinishedPages10MinsCounter { get { return _UnfinishedPages10MinsCounter; } }

      public static TimeSpanCounter ErrorPages24HoursCounter { get { return _ErrorPages24HoursCounter; } }
      public static TimeSpanCounter ErrorPages1HourCounter { get { return _ErrorPages1HourCounter; } }
      public static TimeSpanCounter ErrorPages10MinsCounter { get { return _ErrorPages10MinsCounter; } }

		public static TimeSpanCounter StartingWaitPages24HoursCounter { get { return _StartingWaitPages24HoursCounter; } }
		public static TimeSpanCounter StartingWaitPages10MinsCounter { get { return _StartingWaitPages10MinsCounter; } }
		public static TimeSpanCounter StartingWaitPages1HourCounter { get { return _StartingWaitPages1HourCounter; } }

		public static TimeSpanCounter Pages24HoursCounter { get { return _Pages24HoursCounter; } }
		public static TimeSpanCounter Pages1HourCounter { get { return _Pages1HourCounter; } }
      public static TimeSpanCounter Pages10MinsCounter { get { return _Pages10MinsCounter; } }

      public static TimeSpanCounter Long10sPages24HoursCounter { get { return _Long10sPages24HoursCounter; } }
      public static TimeSpanCounter Long10sPages1HourCounter { get { return _Long10sPages1HourCounter; } }
      public static TimeSpanCounter Long10sPages10MinsCounter { get { return _Long10sPages10MinsCounter; } }

      public static TimeSpanCounter Long30sPages24HoursCounter { get { return _Long30sPages24HoursCounter; } }
      public static TimeSpanCounter Long30sPages1HourCounter { get { return _Long30sPages1HourCounter; } }
      public static TimeSpanCounter Long30sPages10MinsCounter { get { return _Long30sPages10MinsCounter; } }

      public static TimeSpanCounter Restart24HoursCounter { get { return _Restart24HoursCounter; } }
      public static TimeSpanCounter Restart1HourCounter { get { return _Restart1HourCounter; } }

      /// <summary>
      /// Meant to run once at startup. TryEnter with no timeout means a second caller that finds
      /// the lock taken skips everything instead of waiting. The method returns true either way.
      /// </summary>
      public static bool FirstLoadAvailabilityCounters()
      {
         if (Monitor.TryEnter(_availCountersLocker))
         {
            try
            {
               // Loading comes first so that the restart added next is counted on top of the
               // restored values rather than being overwritten by them.
               LoadAvailabilityCounters();
               _Restart1HourCounter.IncCounter();
               _Restart24HoursCounter.IncCounter();
               // The save time is stamped before saving, so SaveAvailabilityCounters waits a full
               // 5 minutes after startup before it writes again.
               _lastAvailabilityCountersSave.DateTime = DateTime.Now;
               // A failed save is ignored so that startup goes on. The counters then stay in
               // memory only until the next successful save.
               try { saveAvailabilityCountersInternal(); }
               catch (Exception) { };

               // The first availability log line is written 5 minutes after startup. From then on
               // SaveAvailabilityLog reschedules itself.
               TimeSpan diff = new TimeSpan(0, 5, 0);
               Task.Delay(diff).ContinueWith((task) => SaveAvailabilityLog());
            }
            finally
            {
               Monitor.Exit(_availCountersLocker);
            }
         }
         return true;
      }

      /// <summary>
      /// Column order here must match the order in which SaveAvailabilityLog appends values; a new
      /// column has to be added in both places. The names ending in 60 are the 1-hour counters, and
      /// the names ending in 10 are the 10-minute counters.
      /// </summary>
      private static readonly string _AvailabilityHeader = "Time;\t\t\tPages60;\tPages10;\tErrors60;\tErrors10;\tUnfinished60;\tUnifinished10;\tLong30_60;\tLong30_10;\tLong10_60;\tLong10_10;\tRestarts60;\tWasRestart10;\tUserPages60";
		/// <summary>
		/// This writes one tab-separated line of current counts to Logs\Availability.log and then
		/// schedules itself again in 10 minutes, so it runs for the life of the process. It is
		/// async void, so an IO failure here is caught and ignored, and the chain of reschedules
		/// goes on.
		/// </summary>
		private static async void SaveAvailabilityLog()
		{
			string fileName = Path.Combine(getPhysicalApplicationPath(), "Logs", "Availability.log");

			try
			{
				bool fileFound = false;
				// The file is rotated once it was created 7 or more days ago. Example: at 8 days
				// old, an existing Availability1.log becomes Availability2.log (replacing any
				// older one), and the current file becomes Availability1.log. At most two old
				// generations are kept.
				if (File.Exists(fileName))
				{
					DateTime CreationTime = File.GetCreationTime(fileName);
					TimeSpan sinceCreated = DateTime.Now - CreationTime;
					fileFound = true;
					if (sinceCreated.TotalDays >= 7)
					{
						string backupFile = Path.Combine(getPhysicalApplicationPath(), "Logs", "Availability1.log");
						if (File.Exists(backupFile))
						{
							string backupFile2 = Path.Combine(getPhysicalApplicationPath(), "Logs", "Availability2.log");
							if (File.Exists(backupFile2))
								File.Delete(backupFile2);
							File.Move(backupFile, backupFile2);
						}
						File.Move(fileName, backupFile);
						// After rotation the file counts as new, so the header is written first
						// and the creation time is set afresh below.
						fileFound = false;
					}
				}

				using (StreamWriter w = File.AppendText(fileName))
				{
					if (!fileFound)
						await w.WriteLineAsync(_AvailabilityHeader);

					StringBuilder sb = new StringBuilder();

					// A fixed sortable timestamp, so lines from different days order correctly as
					// text.
					sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
					sb.Append(';');
					sb.Append('\t');

					sb.Append(Pages1HourCounter.GetCount());
					sb.Append(';');
					sb.Append("\t\t");

					sb.Append(Pages10MinsCounter.GetCount());
					sb.Append(';');
					sb.Append("\t\t");

					sb.Append(ErrorPages1HourCounter.GetCount());
					sb.Append(';');
					sb.Append("\t\t");

					sb.Append(ErrorPages10MinsCounter.GetCount());
					sb.Append(';');
					sb.Append("\t\t");

					sb.Append(UnfinishedPages1HourCounter.GetCount());
					sb.Append(';');
					sb.Append("\t\t");

					sb.Append(UnfinishedPages10MinsCounter.GetCount());
					sb.Append(';');
					sb.Append("\t\t");

					sb.Append(Long30sPages1HourCounter.GetCount());
					sb.Append(';');
					sb.Append("\t\t");

					sb.Append(Long30sPages10MinsCounter.GetCount());
					sb.Append(';');
					sb.Append("\t\t");

					sb.Append(Long10sPages1HourCounter.GetCount());
					sb.Append(';');
					sb.Append("\t\t");

					sb.Append(Long10sPages10MinsCounter.GetCount());
					sb.Append(';');
					sb.Append("\t\t");

					sb.Append(Restart1HourCounter.GetCount());
					sb.Append(';');
					sb.Append("\t\t");

					// The process is treated as restarted if AppStartTime is less than 10 minutes
					// ago. For example, a start 4 minutes ago writes True and one 25 minutes ago
					// writes False; the bool is appended as its text.
					TimeSpan sinceLastStart = DateTime.Now - AppStartTime;
					bool wasRestartIn10Mins = sinceLastStart.TotalMinutes < 10;
					sb.Append(wasRestartIn10Mins);
					sb.Append(';');
					sb.Append("\t\t");

					// The last column has no trailing separator, which matches the header.
					sb.Append(UserPages1HourCounter.GetCount());

					string line = sb.ToString();

					await w.WriteLineAsync(line);
				}

				// The creation time is set explicitly on a new or rotated file because the 7-day
				// rotation check reads that timestamp.
				if (!fileFound)
					File.SetCreationTime(fileName, DateTime.Now);
			}
			catch (IOException) { }

			TimeSpan delay = new TimeSpan(0, 10, 0);
			Task.Delay(delay).ContinueWith((task) => SaveAvailabilityLog());
		}


		/// <summary>
		/// Throttles writes of the counter XML. Example: with force false, a last save 3 minutes
		/// ago does nothing, while one 6 minutes ago writes. The 50 ms TryEnter keeps request
		/// threads from waiting on the lock; on timeout the save is skipped. The result is always
		/// true.
		/// </summary>
		public static bool SaveAvailabilityCounters(bool force)
      {
         TimeSpan sinceSave = DateTime.Now - _lastAvailabilityCountersSave.DateTime;
         if (force || sinceSave.TotalMinutes > 5)
         {
            if (Monitor.TryEnter(_availCountersLocker, 50))
            {
               try
               {
                  // The time is stamped before writing, so a save that throws still waits another
                  // 5 minutes before the next try.
                  _lastAvailabilityCountersSave.DateTime = DateTime.Now;
                  saveAvailabilityCountersInternal();
               }
               catch (Exception) { }
               finally
               {
                  Monitor.Exit(_availCountersLocker);
               }
            }
         }
         return true;
      }

      /// <summary>
      /// Every counter is written under its own element name. LoadAvailabilityCounters reads by the
      /// same names, so renaming one here breaks restoring it.
      /// </summary>
      private static void saveAvailabilityCountersInternal()
      {
         XmlDocument doc = new XmlDocument();
         XmlNode rootNode = doc.CreateElement("AvailabilityCounters");
         doc.AppendChild(rootNode);

         _Restart1HourCounter.SaveToXml(rootNode, "Restarts1Hour");
         _Restart24HoursCounter.SaveToXml(rootNode, "Restarts24Hours");

         _Pages10MinsCounter.SaveToXml(rootNode, "Pages10Mins");
         _Pages1HourCounter.SaveToXml(rootNode, "Pages1Hour");
         _Pages24HoursCounter.SaveToXml(rootNode, "Pages24Hours");
         _UserPages1HourCounter.SaveToXml(rootNode, "UserPages1Hour");

         _ErrorPages10MinsCounter.SaveToXml(rootNode, "ErrorPages10Mins");
         _ErrorPages1HourCounter.SaveToXml(rootNode, "ErrorPages1Hour");
         _ErrorPages24HoursCounter.SaveToXml(rootNode, "ErrorPages24Hours");

         _UnfinishedPages10MinsCounter.SaveToXml(rootNode, "UnfinishedPages10Mins");
         _UnfinishedPages1HourCounter.SaveToXml(rootNode, "UnfinishedPages1Hour");
         _UnfinishedPages24HoursCounter.SaveToXml(rootNode, "UnfinishedPages24Hours");

			_StartingWaitPages10MinsCounter.SaveToXml(rootNode, "StartingWaitPages10Mins");
			_StartingWaitPages1HourCounter.SaveToXml(rootNode, "StartingWaitPages1Hour");
			_StartingWaitPages24HoursCounter.SaveToXml(rootNode, "StartingWaitPages24Hours");
			
			_Long10sPages10MinsCounter.SaveToXml(rootNode, "Long10sPages10Mins");
         _Long10sPages1HourCounter.SaveToXml(rootNode, "Long10sPages1Hour");
         _Long10sPages24HoursCounter.SaveToXml(rootNode, "Long10sPages24Hours");

         _Long30sPages10MinsCounter.SaveToXml(rootNode, "Long30sPages10Mins");
         _Long30sPages1HourCounter.SaveToXml(rootNode, "Long30sPages1Hour");
         _Long30sPages24HoursCounter.SaveToXml(rootNode, "Long30sPages24Hours");

         string filePath = System.IO.Path.Combine(getPhysicalApplicationPath(), "Logs\\_AvailabilityCounters.xml");

         // The previous file is kept as a copy with a trailing tilde. The old copy has to be
         // deleted first because File.Move throws when the target already exists.
         if (File.Exists(filePath))
         {
            string overWritePath = filePath + "~";
            if (File.Exists(overWritePath))
               File.Delete(overWritePath);
            File.Move(filePath, overWritePath);
         }
         doc.Save(filePath);
      }

      /// <summary>
      /// Restores counters only from a file written within the last 24 hours, going by its local
      /// last-write time. A missing file leaves all counters as they are.
      /// </summary>
      private static void LoadAvailabilityCounters()
      {
         string filePath = System.IO.Path.Combine(getPhysicalApplicationPath(), "Logs\\_AvailabilityCounters.xml");
         if (!File.Exists(filePath))
            return;

         try
         {
            DateTime lastWriteTimeUTC = File.GetLastWriteTime(filePath);
            TimeSpan sinceSave = DateTime.Now - lastWriteTimeUTC;
            if (sinceSave.TotalHours > 24)
               return;

            // For pages, errors, unfinished pages, starting-wait pages and restarts, each window
            // is restored only if the file is younger than that window. Example: saved 30 minutes
            // ago, loadHour is true and load10 is false, so the 1-hour and 24-hour values come
            // back and the 10-minute ones do not.
            bool loadHour = sinceSave.TotalHours < 1;
            bool load10 = sinceSave.TotalMinutes < 10;


            XmlDocument doc = new XmlDocument();
            // A failure while parsing or reading any element is swallowed by the outer catch.
            // Counters loaded before the failure keep their restored values, and the rest keep
            // their current ones.
            doc.Load(filePath);
            XmlNode rootNode = doc.SelectSingleNode("AvailabilityCounters");

            if (loadHour)
               _Restart1HourCounter.LoadFromXml(rootNode, "Restarts1Hour");
            _Restart24HoursCounter.LoadFromXml(rootNode, "Restarts24Hours");

            if (load10)
               Pages10MinsCounter.LoadFromXml(rootNode, "Pages10Mins");
            if (loadHour)
            {
               Pages1HourCounter.LoadFromXml(rootNode, "Pages1Hour");
               UserPages1HourCounter.LoadFromXml(rootNode, "UserPages1Hour");
            }
            Pages24HoursCounter.LoadFromXml(rootNode, "Pages24Hours");

            if (loadHour)
               ErrorPages1HourCounter.LoadFromXml(rootNode, "ErrorPages1Hour");
            if (load10)
               ErrorPages10MinsCounter.LoadFromXml(rootNode, "ErrorPages10Mins");
            ErrorPages24HoursCounter.LoadFromXml(rootNode, "ErrorPages24Hours");

            if (load10)
               UnfinishedPages10MinsCounter.LoadFromXml(rootNode, "UnfinishedPages10Mins");
            if (loadHour)
               UnfinishedPages1HourCounter.LoadFromXml(rootNode, "UnfinishedPages1Hour");
            UnfinishedPages24HoursCounter.LoadFromXml(rootNode, "UnfinishedPages24Hours");

				if (load10)
					StartingWaitPages10MinsCounter.LoadFromXml(rootNode, "StartingWaitPages10Mins");
				if (loadHour)
					StartingWaitPages1HourCounter.LoadFromXml(rootNode, "StartingWaitPages1Hour");
				StartingWaitPages24HoursCounter.LoadFromXml(rootNode, "StartingWaitPages24Hours");
				
				_Long10sPages10MinsCounter.LoadFromXml(rootNode, "Long10sPages10Mins");
            _Long10sPages1HourCounter.LoadFromXml(rootNode, "Long10sPages1Hour");
            _Long10sPages24HoursCounter.LoadFromXml(rootNode, "Long10sPages24Hours");
            
            _Long30sPages10MinsCounter.LoadFromXml(rootNode, "Long30sPages10Mins");
            _Long30sPages1HourCounter.LoadFromXml(rootNode, "Long30sPages1Hour");
            _Long30sPages24HoursCounter.LoadFromXml(rootNode, "Long30sPages24Hours");
         }
         catch (Exception)
         { 
         }
      }


      #endregion


      #region Async Actions

      private static Quaretix.InShop.Misc.FileLog.FileLog _asyncLogger;

      /// <summary>
      /// Created on first use and then reused. It writes to Logs\AsyncActions.log under the
      /// application domain path.
      /// </summary>
      private static Quaretix.InShop.Misc.FileLog.FileLog getAsyncActionsLogger()
      {
         if (_asyncLogger == null)
            _asyncLogger = new Quaretix.InShop.Misc.FileLog.FileLog(Path.Combine(HttpRuntime.AppDomainAppPath, "Logs\\AsyncActions.log"),
                  5000, Quaretix.InShop.Misc.FileLog.LoggingPriority.InfoDetail, Quaretix.InShop.Misc.FileLog.FileLog.DEF_MAX_LOG_SIZE);
         return _asyncLogger;
      }

      /// <summary>
      /// Instance entry point that hands off to the static registration, so callers holding a
      /// manager and static callers share the same map.
      /// </summary>
      public AsyncActionRegistration RegisterAsyncAction(string actionName, string source)
      {
         return registerAsyncAction(actionName, source);
      }

      public static AsyncActionRegistration registerAsyncAction(string actionName, string source)
      {
         return registerAsyncAction(actionName, source, null);
      }

      /// <summary>
      /// Each registration is stored as a key in the shared static map. Its value is a sequence
      /// number from Interlocked.Increment, which stays unique and rising across threads and serves
      /// as the sort key in GetAsyncActionRegistrations.
      /// </summary>
      public static AsyncActionRegistration registerAsyncAction(string actionName, string source, IAsyncAction action)
      {
         AsyncActionRegistration reg = new AsyncActionRegistration(actionName, source, action);
         _registeredAsyncActions.TryAdd(reg, Interlocked.Increment(ref _asyncRegIndex));
         return reg;
      }

      public static AsyncActionRegistration RegisterWaitingAction(string actionName, string source)
      {
         return RegisterWaitingAction(actionName, source, null, null);
      }

      /// <summary>
      /// Works like a normal registration, but marked as waiting. WaitingUntil is set only when a
      /// value is passed, so a null until leaves the registration's own value.
      /// </summary>
      public static AsyncActionRegistration RegisterWaitingAction(string actionName, string source, IAsyncAction action, DateTime? until)
      {
         AsyncActionRegistration reg = new AsyncActionRegistration(actionName, source, action);
         reg.Waiting = true;
         if (until.HasValue)
            reg.WaitingUntil = until;
         _registeredAsyncActions.TryAdd(reg, Interlocked.Increment(ref _asyncRegIndex));
         return reg;
      }

      public static void UnregisterWaitingAction(AsyncActionRegistration registration)
      {
         // Only waiting registrations are handled here. A null or normal registration is ignored,
         // so this path cannot remove a running action by mistake.
         if (registration == null || !registration.Waiting)
            return;

         long val;
         // Unlike unregisterAsyncAction, a waiting registration is not added to the finished
         // history.
         _registeredAsyncActions.TryRemove(registration, out val);
         registration.InProgress = false;
         registration.FinishTime = DateTime.Now;
      }

      public void UnregisterAsyncAction(AsyncActionRegistration registration)
      {
         unregisterAsyncAction(registration);
      }

      public static void unregisterAsyncAction(AsyncActionRegistration registration)
      {
         // A null registration is ignored, so callers can pass the result of a registration that
         // may never have been made.
         if (registration == null)
            return;

         long val;
         _registeredAsyncActions.TryRemove(registration, out val);
         // The finished state is written on the registration object itself, so anyone still
         // holding a reference, for example through the history, sees it as done.
         registration.InProgress = false;
         registration.FinishTime = DateTime.Now;

         // The history is capped by dropping the oldest entry after each enqueue. Example: adding
         // the 201st entry removes the first one, leaving 200.
         _lastFinishedActions.Enqueue(registration);
         if (_lastFinishedActions.Count > 200)
         {
            AsyncActionRegistration reg2;
            _lastFinishedActions.TryDequeue(out reg2);
         }
      }

      /// <summary>
      /// Abort is cooperative: this only reports whether someone asked for one, and a null
      /// registration reports false.
      /// </summary>
      public bool IsAsyncActionAbortRequested(IAbortableAction registration)
      {
         if (registration == null)
            return false;

         return registration.IsAbortRequested();
      }

      /// <summary>
      /// Names are compared without regard to case. The result is true if any current registration
      /// with that name has an abort requested, even when others with the same name do not.
      /// </summary>
      public bool IsAsyncActionAbortRequested(string actionName)
      {
         List<AsyncActionRegistration> currActions = GetAsyncActionRegistrations();
         foreach (AsyncActionRegistration reg in currActions)
         {
            if (string.Compare(reg.ActionName, actionName, true) == 0)
            {
               if (reg.IsAbortRequested())
                  return true;
            }
         }
         return false;
      }


      public void AbortAsyncAction(IAbortableAction registration)
      {
         if (registration == null)
            return;

         registration.RequestAbort();
      }

      /// <summary>
      /// Sets the abort request on every current registration whose name matches without regard to
      /// case. The actions keep running until they check IsAsyncActionAbortRequested and stop on
      /// their own.
      /// </summary>
      public void AbortAsyncAction(string actionName)
      {
         List<AsyncActionRegistration> currActions = GetAsyncActionRegistrations();
         foreach (AsyncActionRegistration reg in currActions)
         {
            if (string.Compare(reg.ActionName, actionName, true) == 0)
            {
               reg.RequestAbort();
            }
         }
      }

      /// <summary>
      /// Returns a snapshot copy, so callers can iterate it while actions register and unregister.
      /// </summary>
      public List<AsyncActionRegistration> GetAsyncActionRegistrations()
      {
         List<AsyncActionRegistration> res = new List<AsyncActionRegistration>();

         List<Tuple<long, AsyncActionRegistration>> tempRes = new List<Tuple<long, AsyncActionRegistration>>();
         long val;
         foreach (AsyncActionRegistration reg in _registeredAsyncActions.Keys)
         {
            // A registration removed between enumerating the keys and this lookup makes
            // TryGetValue fail, and it is simply left out.
            if (_registeredAsyncActions.TryGetValue(reg, out val))
            {
               tempRes.Add(new Tuple<long, AsyncActionRegistration>(val, reg));
            }
         }
         // Sorting by sequence number gives oldest-first order. Example: numbers 7, 3 and 5 come
         // back as 3, 5, 7.
         tempRes.Sort((item1, item2) => item1.Item1.CompareTo(item2.Item1));

         foreach (var reg in tempRes)
            res.Add(reg.Item2);

         return res;
      }

      public List<AsyncActionRegistration> GetLastFinishedAsyncActions()
      {
         // A zero span turns the age filter off, so the whole history is returned.
         return GetLastFinishedAsyncActions(TimeSpan.FromTicks(0));
      }

      public List<AsyncActionRegistration> GetLastFinishedAsyncActions(TimeSpan maxOld)
      {
         List<AsyncActionRegistration> res = new List<AsyncActionRegistration>();
         foreach (AsyncActionRegistration reg in _lastFinishedActions)
         {
            bool include = true;
            // Entries without a FinishTime are always included. Example: with maxOld at 10
            // minutes, an action that finished 12 minutes ago is left out and one that finished 4
            // minutes ago is kept.
            if (maxOld.Ticks > 0 && reg.FinishTime.HasValue)
            {
               TimeSpan sinceFinish = DateTime.Now - reg.FinishTime.Value;
               include = sinceFinish <= maxOld;
            }
            if (include)
               res.Add(reg);
         }
         // The queue holds the oldest entry first, so reversing it puts the most recently finished
         // actions at the front.
         res.Reverse();
         return res;
      }

      #endregion


      /// <summary>
      /// Replaces the cache held in the static field, which every instance shares, so the last call
      /// wins.
      /// </summary>
      public static void RegisterShopCache(Quaretix.InShop.Misc.Cache.CacheManager cache)
      {
         _shopCache = cache;
      }
   }
}
