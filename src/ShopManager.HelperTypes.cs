/*
 * Helper types nested in the shop manager that track runtime conditions and keep some of them on
 * disk. A timer-driven batch step drains queued page files and analyzes them one at a time.
 * Recently seen domains and database connection outages are written to XML files; before each
 * write the old file is renamed with a trailing "~". A sliding time window of write counters
 * throttles log messages once the average passes five per second. Two more types match IPv4
 * addresses against ranges and map trusted link hosts to a canonical form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Modules;
using Quaretix.InShop.ShopManager.TempProductReservations;

namespace Quaretix.InShop.ShopManager
{
	public partial class ShopManager : Quaretix.InShop.Modules.IBaseShopManager, IDisposable
	{
		public delegate void ActionDefinedHandler(ActionDefinedArgs args);

		public enum KnownSystemError
		{
			/// <summary>
			/// Set to 1 explicitly, so GENERATEXMLFEEDDIRECTCALL takes the value 2.
			/// </summary>
			SCHEDULEDTASKSCALLING = 1,
			GENERATEXMLFEEDDIRECTCALL
		}

		private enum EnumSkinSelection
		{
			SKINIDFROMSESSION,
			SKINUIDFROMSESSION,
			PROFILEDEFAULT
		}

		private partial class PagesForAnalyzeList : List<PhysFileInfo>
		{
			/// <summary>
			/// Takes a snapshot of the queued items and empties the list before any awaiting, so
			/// items added during processing wait for the next batch. The timer is disposed and
			/// nulled up front so it does not fire again for this batch. Items are awaited one
			/// after another with a single ShopManager; the first exception stops the remaining
			/// items and is logged.
			/// </summary>
			private async void ProcessAnalyze(object state)
			{
				List<PhysFileInfo> list = new List<PhysFileInfo>(this);
				Clear();
				_timer.Dispose();
				_timer = null;
				using (ShopManager shopMan = new ShopManager("PagesForAnalyzeList"))
				{
					try
					{
						foreach (PhysFileInfo item in list)
						{
							await ProcessAnalyzeCustomPageAsync(shopMan, item);
						}
					}
					catch (Exception e)
					{
						shopMan.LogError(e, 10, "ShopManager", "ProcessAnalyzeCustomPages");
					}
				}
			}
		}

		private class UsedDomain
		{
			public string Domain;

			public DateTime LastUsed;

			/// <summary>
			/// The timestamp is taken when the entry is built, so Register always stores the time
			/// of the call.
			/// </summary>
			public UsedDomain(string domain)
			{
				Domain = domain;
				LastUsed = DateTime.Now;
			}

			internal UsedDomain(string domain, DateTime lastUsed)
			{
				Domain = domain;
				LastUsed = lastUsed;
			}
		}

		private class UsedDomains : ConcurrentDictionary<string, UsedDomain>
		{
			private DateTime _lastSave = DateTime.Now;

			private bool _wasSaved = false;

			private string _path;

			private object _locker = new object();

			/// <summary>
			/// Keys are lower-cased, so "Shop.COM" and "shop.com" share one entry and the newest
			/// registration replaces the older one. Saving is skipped only when all three hold: the
			/// last save was at most 10 minutes ago, a save has already happened, and the call
			/// added no new key. So the first call after start, or any new domain, writes the file
			/// at once. TryEnter does not wait: if another thread is saving, this call skips the
			/// save.
			/// </summary>
			public void Register(string domain)
			{
				UsedDomain usedDomain = new UsedDomain(domain);
				int countBefore = base.Count;
				AddOrUpdate(domain.ToLower(), usedDomain, (string key, UsedDomain oldValue) => usedDomain);
				if (_lastSave.AddMinutes(10.0) >= DateTime.Now && _wasSaved && base.Count <= countBefore)
				{
					return;
				}
				bool lockTaken = false;
				try
				{
					Monitor.TryEnter(_locker, ref lockTaken);
					if (lockTaken)
					{
						Save(_path);
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(_locker);
					}
				}
			}

			/// <summary>
			/// Remembers the path for later saves even when the file doesn't exist yet. Entries
			/// whose lastused is 30 days old or more are dropped. Entries without that attribute
			/// count as used now and are kept. Keys are added as read, without lower-casing.
			/// </summary>
			public void Load(string path)
			{
				_path = path;
				if (File.Exists(path))
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.Load(path);
					XmlNodeList xmlNodeList = xmlDocument.SelectNodes("/domains/domain");
					foreach (XmlNode item in xmlNodeList)
					{
						string domain = item.InnerText;
						DateTime lastUsed = DateTime.Now;
						string attributeValue = StaticFunctions.GetAttributeValue(item, "lastused");
						if (attributeValue != string.Empty)
						{
							lastUsed = Convert.ToDateTime(attributeValue);
						}
						if (lastUsed.AddDays(30.0) > DateTime.Now)
						{
							TryAdd(domain, new UsedDomain(domain, lastUsed));
						}
					}
				}
			}

			/// <summary>
			/// The document is built in memory first, so a failure there leaves the existing file
			/// untouched. The current file is moved to path + "~", replacing any older backup. If
			/// writing the new file throws, the backup is moved back and the exception is rethrown;
			/// _lastSave and _wasSaved change only after a successful write.
			/// </summary>
			public void Save(string path)
			{
				XmlDocument xmlDocument = new XmlDocument();
				XmlNode domainsNode = xmlDocument.CreateElement("domains");
				xmlDocument.AppendChild(domainsNode);
				foreach (string key in Keys)
				{
					UsedDomain usedDomain = this[key];
					XmlNode domainNode = xmlDocument.CreateElement("domain");
					domainNode.InnerText = usedDomain.Domain;
					StaticFunctions.SetAttributeValue(domainNode, "lastused", usedDomain.LastUsed.ToString("O"));
					domainsNode.AppendChild(domainNode);
				}
				bool backupMade = false;
				string backupPath = path + "~";
				if (File.Exists(path))
				{
					if (File.Exists(backupPath))
					{
						File.Delete(backupPath);
					}
					File.Move(path, backupPath);
					backupMade = true;
				}
				try
				{
					xmlDocument.Save(path);
					_lastSave = DateTime.Now;
					_wasSaved = true;
				}
				catch (Exception)
				{
					if (backupMade)
					{
						File.Move(backupPath, path);
					}
					throw;
				}
			}
		}

		private class IPv4Range
		{
			public uint MinIP { get; private set; }

			public uint MaxIP { get; private set; }

			/// <summary>
			/// Accepts a single address, which gives equal bounds, or "min-max"; a third part after
			/// a second dash is ignored. Both bounds are inclusive.
			/// </summary>
			public IPv4Range(string value)
			{
				string[] bounds = value.Split('-');
				if (bounds.Length == 1)
				{
					MinIP = IpToInt(bounds[0]);
					MaxIP = MinIP;
				}
				else
				{
					MinIP = IpToInt(bounds[0]);
					MaxIP = IpToInt(bounds[1]);
				}
			}

			public static uint IpToInt(string IP)
			{
				IPAddress iPAddress = IPAddress.Parse(IP);
				byte[] addressBytes = iPAddress.GetAddressBytes();
				Array.Reverse(addressBytes);
				return BitConverter.ToUInt32(addressBytes, 0);
			}

			public bool IsInRange(string address)
			{
				uint ip = IpToInt(address);
				if (ip >= MinIP)
				{
					return ip <= MaxIP;
				}
				return false;
			}
		}

		public class DirContentSecurityPolicy : IDirContentSecurityPolicy
		{
			public List<string> AlwaysTrust = new List<string>();

			private Dictionary<string, string> _alwaysTrustTable = null;

			private void fillTable()
			{
				_alwaysTrustTable = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
				foreach (string item in AlwaysTrust)
				{
					if (item.StartsWith("//"))
					{
						string key = "http:" + item;
						string key2 = "https:" + item;
						string key3 = item;
						if (!_alwaysTrustTable.ContainsKey(key))
						{
							_alwaysTrustTable.Add(key, item);
						}
						if (!_alwaysTrustTable.ContainsKey(key2))
						{
							_alwaysTrustTable.Add(key2, item);
						}
						if (!_alwaysTrustTable.ContainsKey(key3))
						{
							_alwaysTrustTable.Add(key3, item);
						}
					}
					else if (!Quaretix.InShop.Modules.UrlPath.HasHost(item))
					{
						string key4 = "http://" + item;
						string key5 = "https://" + item;
						string key6 = "//" + item;
						if (!_alwaysTrustTable.ContainsKey(key4))
						{
							_alwaysTrustTable.Add(key4, "//" + item);
						}
						if (!_alwaysTrustTable.ContainsKey(key5))
						{
							_alwaysTrustTable.Add(key5, "//" + item);
						}
						if (!_alwaysTrustTable.ContainsKey(key6))
						{
							_alwaysTrustTable.Add(key6, "//" + item);
						}
					}
					else
					{
						string key8 = item;
						if (!_alwaysTrustTable.ContainsKey(key8))
						{
							_alwaysTrustTable.Add(key8, item);
						}
					}
				}
			}

			public string GetTrustworthyDomain(string linkUrl)
			{
				if (_alwaysTrustTable == null)
				{
					fillTable();
				}
				string value = linkUrl;
				if (value.StartsWith("//"))
				{
					value = "http:" + value;
				}
				string host = new Uri(value).Host;
				if (linkUrl.StartsWith("//"))
				{
					host = "//" + host;
				}
				else if (linkUrl.StartsWith("https://"))
				{
					host = "https://" + host;
				}
				else if (linkUrl.StartsWith("http://"))
				{
					host = "http://" + host;
				}
				if (_alwaysTrustTable.ContainsKey(host))
				{
					return _alwaysTrustTable[host];
				}
				return null;
			}
		}

		private class LogLimiter
		{
			/// <summary>
			/// Ring of per-interval write counters; the slot for a moment is chosen by CurrentIndex
			/// from the time elapsed since _StartTime.
			/// </summary>
			private Quaretix.InShop.Misc.Cache.LockLong[] _writes;

			private const int LIMIT_PER_SECOND = 5;

			private const int LIMITED_WRITE_PER_SECONDS = 5;

			/// <summary>
			/// Nothing in this class clears this flag, and while it is true CanWrite allows every
			/// message without counting it.
			/// </summary>
			private bool _Disabled = true;

			private object _locker = new object();

			private string _LastMessage = string.Empty;

			private Quaretix.InShop.Misc.Cache.LockDateTime _lastWriteTryTime = new Quaretix.InShop.Misc.Cache.LockDateTime();

			private Quaretix.InShop.Misc.Cache.LockDateTime _lastAllowedWriteTime = new Quaretix.InShop.Misc.Cache.LockDateTime();

			private int _IntervalsCount = 10;

			private Quaretix.InShop.Misc.Cache.LockBool _isLimited = new Quaretix.InShop.Misc.Cache.LockBool(false);

			private int _MaxWritesLimit = 40000;

			private int _limitMessages = 1000;

			private int _SecondsPerInterval = 60;

			private int _TotalSeconds = 600;

			private DateTime _StartTime = DateTime.Now;

			private ConcurrentDictionary<string, bool> _messagesInPeriod;

			private string LastMessage
			{
				get
				{
					lock (_locker)
					{
						return _LastMessage;
					}
				}
				set
				{
					lock (_locker)
					{
						_LastMessage = value;
					}
				}
			}

			public bool IsLimited => _isLimited.Bool;

			/// <summary>
			/// The limit averages LIMIT_PER_SECOND over the whole window. Example: 10 intervals of
			/// 60 s give a 600 s window and at most 3000 writes.
			/// </summary>
			public LogLimiter(int intervalsCount, int secondsPerInterval)
			{
				_IntervalsCount = intervalsCount;
				_SecondsPerInterval = secondsPerInterval;
				_TotalSeconds = _IntervalsCount * _SecondsPerInterval;
				_MaxWritesLimit = LIMIT_PER_SECOND * intervalsCount * secondsPerInterval;
				InitCounters();
			}

			/// <summary>
			/// Over the limit, a message still passes if three things hold: it differs from the
			/// previous message, fewer than _limitMessages distinct messages have been seen, and it
			/// is new to the distinct set. Failing that, it passes if more than 5 s have gone by
			/// since the last allowed write. Dropping back under the limit empties the distinct
			/// set. Every call updates LastMessage and the last-try time, allowed or not. Any
			/// exception lets the message through.
			/// </summary>
			public bool CanWrite(string message)
			{
				try
				{
					if (_Disabled)
					{
						return true;
					}
					EraseAbandonedBands();
					bool canWrite = true;
					int sum = GetSum();
					if (sum > _MaxWritesLimit)
					{
						canWrite = false;
						_isLimited.Bool = true;
						if (message != LastMessage && CountOfMessages < _limitMessages && !IsUsedMessage(message))
						{
							canWrite = true;
						}
						if (!canWrite && (DateTime.Now - _lastAllowedWriteTime.DateTime).TotalSeconds > LIMITED_WRITE_PER_SECONDS)
						{
							canWrite = true;
						}
					}
					else
					{
						_isLimited.Bool = false;
						if (_messagesInPeriod.Count > 0)
						{
							_messagesInPeriod.Clear();
						}
					}
					LastMessage = message;
					if (canWrite)
					{
						IncrementWrite();
					}
					_lastWriteTryTime.DateTime = DateTime.Now;
					return canWrite;
				}
				catch (Exception)
				{
				}
				return true;
			}

			/// <summary>
			/// Replaces the counters and the message set with new instances instead of clearing
			/// them.
			/// </summary>
			private void InitCounters()
			{
				_messagesInPeriod = new ConcurrentDictionary<string, bool>();
				_writes = new Quaretix.InShop.Misc.Cache.LockLong[_IntervalsCount];
				for (int i = 0; i < _IntervalsCount; i++)
				{
					_writes[i] = new Quaretix.InShop.Misc.Cache.LockLong();
				}
			}

			private int CountOfMessages => _messagesInPeriod.Count;

			/// <summary>
			/// Has a side effect: a message not seen before is recorded, so the next check for it
			/// returns true.
			/// </summary>
			private bool IsUsedMessage(string message)
			{
				ConcurrentDictionary<string, bool> messagesInPeriod = _messagesInPeriod;
				if (messagesInPeriod.ContainsKey(message))
				{
					return true;
				}
				messagesInPeriod.TryAdd(message, value: true);
				return false;
			}

			private void IncrementWrite()
			{
				_writes[CurrentIndex].Inc();
				_lastAllowedWriteTime.DateTime = DateTime.Now;
			}

			/// <summary>
			/// If no write was tried for longer than the whole window, all counters start over.
			/// Otherwise slots are zeroed from the one after the last-used slot up to the current
			/// one, wrapping around the ring. Example: with 10 slots, last 8 and current 2, slots
			/// 9, 0, 1 and 2 are zeroed.
			/// </summary>
			private void EraseAbandonedBands()
			{
				DateTime now = DateTime.Now;
				DateTime dateTime = _lastWriteTryTime.DateTime;
				if ((now - dateTime).TotalSeconds > _TotalSeconds)
				{
					InitCounters();
					return;
				}
				int currentIndex = CurrentIndex;
				int lastIndex = LastIndex;
				if (currentIndex < lastIndex)
				{
					if (GetNextIndex(lastIndex) != currentIndex)
					{
						for (int i = GetNextIndex(lastIndex); i != currentIndex; i = GetNextIndex(i))
						{
							_writes[i].Int = 0;
						}
					}
					_writes[currentIndex].Int = 0;
				}
				else if (currentIndex > lastIndex)
				{
					for (int j = lastIndex + 1; j <= currentIndex; j++)
					{
						_writes[j].Int = 0;
					}
				}
			}

			/// <summary>
			/// Example: 60 s intervals, 10 slots, 725 s since start gives interval 12, which is
			/// slot 2.
			/// </summary>
			private int CurrentIndex
			{
				get
				{
					TimeSpan timeSpan = DateTime.Now - _StartTime;
					int elapsedSeconds = (int)timeSpan.TotalSeconds;
					int intervalNumber = elapsedSeconds / _SecondsPerInterval;
					return intervalNumber % _IntervalsCount;
				}
			}

			private int LastIndex
			{
				get
				{
					DateTime dateTime = _lastWriteTryTime.DateTime;
					TimeSpan timeSpan = dateTime - _StartTime;
					int elapsedSeconds = (int)timeSpan.TotalSeconds;
					int intervalNumber = elapsedSeconds / _SecondsPerInterval;
					return intervalNumber % _IntervalsCount;
				}
			}

			private int GetNextIndex(int index)
			{
				int next = index + 1;
				if (next >= _IntervalsCount)
				{
					next = 0;
				}
				return next;
			}

			private int GetPrevIndex(int index)
			{
				int prev = index - 1;
				if (prev < 0)
				{
					prev = _IntervalsCount - 1;
				}
				return prev;
			}

			private int GetSum()
			{
				return GetSum(_IntervalsCount);
			}

			/// <summary>
			/// Walks backwards from the current slot, wrapping, and adds up the given number of
			/// counters; passing _IntervalsCount sums the whole window.
			/// </summary>
			private int GetSum(int pocetIntervalu)
			{
				int index = CurrentIndex;
				int sum = 0;
				for (int i = 0; i < pocetIntervalu; i++)
				{
					Quaretix.InShop.Misc.Cache.LockLong lockLong = _writes[index];
					sum += lockLong.Int;
					index = GetPrevIndex(index);
				}
				return sum;
			}
		}

		private class TagIsPrecompilable
		{
			public bool IsPrecompilable;

			public InShopModulePrecompilableType PrecompType;
		}

		public class DBConnectionLogItem
		{
			public DateTime StartTime;

			public DateTime EndTime;

			public TimeSpan Duration => EndTime - StartTime;

			/// <summary>
			/// The dates are omitted when the start falls on today. Example: "9:05:00 — 9:12:30"
			/// today, otherwise "2024-03-01 9:05:00 — ...".
			/// </summary>
			public override string ToString()
			{
				string format = "{0:yyyy-MM-dd H:mm:ss} — {1:yyyy-MM-dd H:mm:ss}";
				if (StartTime.Date == DateTime.Today)
				{
					format = "{0:H:mm:ss} — {1:H:mm:ss}";
				}
				return string.Format(format, StartTime, EndTime);
			}
		}

		private class DBConnectionStatus
		{
			private object _locker = new object();

			private Quaretix.InShop.Misc.Cache.LockBool _IsProblem = new Quaretix.InShop.Misc.Cache.LockBool(false);

			private Quaretix.InShop.Misc.Cache.LockBool _statusSaved = new Quaretix.InShop.Misc.Cache.LockBool(false);

			private Quaretix.InShop.Misc.Cache.LockDateTime _firstOK = null;

			private Quaretix.InShop.Misc.Cache.LockDateTime _ProblemStart = new Quaretix.InShop.Misc.Cache.LockDateTime(0L);

			private Quaretix.InShop.Misc.Cache.LockDateTime _ProblemEnd = new Quaretix.InShop.Misc.Cache.LockDateTime(0L);

			private List<DBConnectionLogItem> _prevProblems = new List<DBConnectionLogItem>();

			public List<DBConnectionLogItem> LastProblems => _prevProblems;

			public DBConnectionStatus()
			{
				Load();
			}

			/// <summary>
			/// The unlocked check makes repeated failure reports cheap; only the first one records
			/// the start, cancels any pending recovery and saves.
			/// </summary>
			public void SetIsProblem()
			{
				if (_IsProblem.Bool)
				{
					return;
				}
				lock (_locker)
				{
					_ProblemStart.DateTime = DateTime.Now;
					_firstOK = null;
					_IsProblem.Change(value: true);
					Save();
				}
			}

			/// <summary>
			/// Recovery is debounced. The first OK during a problem only stores its time; a later
			/// OK more than 10 s after that closes the problem, and the stored time becomes the
			/// end. Example: outage at 12:00:00, first OK at 12:05:00, an OK call at 12:05:11 logs
			/// 12:00:00–12:05:00. History is kept newest first and cut to 50 entries. When no
			/// problem is open, the file is written once if it hasn't been saved or loaded yet.
			/// </summary>
			public void SetOK()
			{
				if (_IsProblem.Bool)
				{
					if (_firstOK is null)
					{
						_firstOK = new Quaretix.InShop.Misc.Cache.LockDateTime(DateTime.Now);
					}
					else
					{
						if (!((DateTime.Now - _firstOK.DateTime).TotalSeconds > 10.0))
						{
							return;
						}
						lock (_locker)
						{
							_IsProblem.Change(value: false);
							_ProblemEnd.DateTime = _firstOK.DateTime;
							DBConnectionLogItem item = new DBConnectionLogItem
							{
								StartTime = _ProblemStart.DateTime,
								EndTime = _firstOK.DateTime
							};
							_prevProblems.Insert(0, item);
							while (_prevProblems.Count > 50)
							{
								_prevProblems.RemoveAt(_prevProblems.Count - 1);
							}
							Save();
						}
					}
				}
				else if (!_statusSaved.Bool)
				{
					Save();
				}
			}

			/// <summary>
			/// Restores an open problem and the history from the log file. A missing or unparsable
			/// ProblemStart falls back to _appStartTime. History entries with a start or end that
			/// won't parse are skipped. Any error ends loading silently and leaves _statusSaved
			/// false, so a later SetOK writes a fresh file.
			/// </summary>
			private void Load()
			{
				lock (_locker)
				{
					string path = Path.Combine(getPhysicalApplicationPath(), "Logs\\DBConnectionStatus.xml");
					if (!File.Exists(path))
					{
						return;
					}
					try
					{
						XmlDocument xmlDocument = new XmlDocument();
						xmlDocument.Load(path);
						XmlNode xmlNode = xmlDocument.SelectSingleNode("DBStatus");
						string nodeValue = StaticFunctions.GetNodeValue(xmlNode, "CurrentState");
						if (nodeValue == "ERROR")
						{
							_IsProblem.Change(value: true);
							_ProblemStart.DateTime = StaticFunctions.ConvertToDateTime(StaticFunctions.GetNodeValue(xmlNode, "ProblemStart"), _appStartTime);
						}
						XmlNodeList xmlNodeList = xmlNode.SelectNodes("History/Problem");
						foreach (XmlNode item in xmlNodeList)
						{
							DateTime start = StaticFunctions.ConvertToDateTime(StaticFunctions.GetAttributeValue(item, "start"), DateTime.MinValue);
							DateTime end = StaticFunctions.ConvertToDateTime(StaticFunctions.GetAttributeValue(item, "end"), DateTime.MinValue);
							if (start > DateTime.MinValue && end > DateTime.MinValue)
							{
								DBConnectionLogItem logItem = new DBConnectionLogItem
								{
									StartTime = start,
									EndTime = end
								};
								_prevProblems.Add(logItem);
							}
						}
						_statusSaved.Change(value: true);
					}
					catch (Exception)
					{
					}
				}
			}

			/// <summary>
			/// ProblemEnd is written only if it lies after application start, so an end from an
			/// earlier run isn't repeated. The old file is moved to a "~" backup before the write.
			/// </summary>
			private void Save()
			{
				XmlDocument xmlDocument = new XmlDocument();
				XmlNode statusNode = xmlDocument.CreateElement("DBStatus");
				xmlDocument.AppendChild(statusNode);
				XmlNode currentStateNode = xmlDocument.CreateElement("CurrentState");
				statusNode.AppendChild(currentStateNode);
				XmlNode childNode;
				if (_IsProblem.Bool)
				{
					currentStateNode.InnerText = "ERROR";
					childNode = xmlDocument.CreateElement("ProblemStart");
					statusNode.AppendChild(childNode);
					childNode.InnerText = _ProblemStart.DateTime.ToString("o");
				}
				else
				{
					currentStateNode.InnerText = "OK";
					if (_ProblemEnd.DateTime > _appStartTime)
					{
						childNode = xmlDocument.CreateElement("ProblemEnd");
						statusNode.AppendChild(childNode);
						childNode.InnerText = _ProblemEnd.DateTime.ToString("o");
					}
				}
				childNode = xmlDocument.CreateElement("History");
				statusNode.AppendChild(childNode);
				foreach (DBConnectionLogItem prevProblem in _prevProblems)
				{
					XmlNode problemNode = xmlDocument.CreateElement("Problem");
					childNode.AppendChild(problemNode);
					StaticFunctions.SetAttributeValue(problemNode, "start", prevProblem.StartTime.ToString("o"));
					StaticFunctions.SetAttributeValue(problemNode, "end", prevProblem.EndTime.ToString("o"));
				}
				string path = Path.Combine(getPhysicalApplicationPath(), "Logs\\DBConnectionStatus.xml");
				if (File.Exists(path))
				{
					if (File.Exists(path + "~"))
					{
						File.Delete(path + "~");
					}
					File.Move(path, path + "~");
				}
				xmlDocument.Save(path);
				_statusSaved.Change(value: true);
			}
		}

		/// <summary>
		/// Reservation lists keyed by an int. The properties let callers record whether loading
		/// finished or failed, the error, and how far loading got.
		/// </summary>
		private class ProductsTempReservationsTable : ConcurrentDictionary<int, ProductReservationList>
		{
			public bool Loaded { get; internal set; }

			public bool LoadingFailed { get; internal set; }

			public Exception LoadingError { get; internal set; }

			public int LastLoadedIDProduct { get; internal set; } = 0;

			public DateTime CreationTime { get; internal set; } = DateTime.Now;
		}

		public delegate void ParamsDefinedHandler(InShopModuleParametersTable parameters);

		/// <summary>
		/// No explicit values, so the numeric value of each member depends on its position;
		/// inserting a member shifts all later ones.
		/// </summary>
		public enum AsyncActionTypeEnum
		{
			GENERATESMALLCHANGESXML,
			GENERATEXML,
			PRODUCTSAVERULES,
			PRICEPRECALCULATION,
			INITCOMBINEDPROPERTIES,
			PRECALCCOMBINEDPROPERTIES,
			RELOADPICKUPPOINTS,
			LOADCURRENCYRATES,
			CLEARCACHE,
			AUTOGROUPING,
			REMINDABANDONEDCARTS,
			DELETEREMOVEDPRODUCTFILES,
			EVENT,
			PRODUCTEVENT,
			PROCESSASYNCACTION,
			DOWNLOADPRODUCTFILES
		}
	}
}
