/*
 * Accumulates call statistics for one tag, adding one call at a time through Add and formatting
 * the totals as text. Add sorts each call into one of three kinds: result-cached,
 * collection-cached or loaded from the database. Only the database kind adds database time and
 * count. Rendering time is summed for every call that was not result-cached, while full time and
 * the longest-duration record skip recursive calls. GetHeader and ValuesToString produce a header
 * and one row whose columns use the same widths, so they line up when printed together.
 */
using System;

namespace Quaretix.InShop.ShopManager
{
	public class CollectionTagCounter
	{
		public string TagName { get; set; }
		public int Count { get; private set; }
		public int ResultCachedCount { get; private set; }
		public int CollCachedCount { get; private set; }
		public int RandomCount { get; private set; }
		public int DBOpeningCount { get; private set; }
		public TimeSpan FullDuration { get; private set; }
		public TimeSpan RenderingDuration { get; private set; }
		public TimeSpan DBOpeningDuration { get; private set; }
		public TimeSpan CacheLoadingDuration { get; private set; }
		public TimeSpan MaxDBOpening { get; private set; }
		public TimeSpan MaxRendering { get; private set; }
		public TimeSpan MaxDuration { get; private set; }
		public string LongestSQL { get; private set; }
		public string LongestName { get; private set; }
		public string NoCacheReason { get; set; }
		/// <summary>
		/// Recursive calls are counted too, since only result-cached calls are subtracted: 5 calls
		/// with 2 result-cached give 3.
		/// </summary>
		public int RenderingCount { get { return Count - ResultCachedCount; } }

		public CollectionTagCounter()
		{
			Count = 0;
			ResultCachedCount = 0;
			CollCachedCount = 0;
			DBOpeningCount = 0;

			// The Max fields, RandomCount and the text fields keep their defaults of zero or null,
			// so the first call with a positive duration becomes the maximum.
			FullDuration = new TimeSpan (0);
			RenderingDuration = new TimeSpan (0);
			DBOpeningDuration = new TimeSpan(0);
			CacheLoadingDuration = new TimeSpan(0);
		}

		public void Add(CollectionTagCounterArgs args)
		{
			// Locks on the instance so that concurrent Add calls cannot interleave their updates
			// to the totals.
			lock (this)
			{
				Count++;
				if (args.IsRandom) RandomCount++;

				if (!args.IsRecursiveCall)
				{
					FullDuration += args.FullDuration;
					if (args.FullDuration > MaxDuration)
					{
						LongestName = args.Name;
						MaxDuration = args.FullDuration;
					}
				}

				// The reason is kept only when this call's name equals LongestName, which this
				// same call may have just set above.
				if (!String.IsNullOrEmpty(args.NoCacheReason))
				{
					if (LongestName == args.Name)
					{
						NoCacheReason = args.NoCacheReason;
					}
				}


				CacheLoadingDuration += args.CacheLoadingDuration;

				if (args.ResultCached)
					ResultCachedCount++;
				else
				{
					if (args.CollCached)
						CollCachedCount++;
					else
					{
						DBOpeningDuration += args.DBOpeningDuration;
						// A zero database time adds no count. Extended arguments add their own
						// count, for example 3 openings, instead of one.
						if (args.DBOpeningDuration.Ticks > 0)
						{
							if (args is CollectionTagCounterExArgs)
								DBOpeningCount += (args as CollectionTagCounterExArgs).DBOpeningCount;
							else
								DBOpeningCount++;
						}


						// LongestName is overwritten here as well, so it holds whichever record
						// was set last: full duration or database opening.
						if (args.DBOpeningDuration > MaxDBOpening)
						{
							MaxDBOpening = args.DBOpeningDuration;
							LongestSQL = args.SQL;
							LongestName = args.Name;
						}
					}

					if (!args.IsRecursiveCall)
					{
						if (args.RenderingDuration > MaxRendering)
						{
							MaxRendering = args.RenderingDuration;
						}
						RenderingDuration += args.RenderingDuration;
					}
				}
			}
		}

		public override string ToString()
		{
			string ret = TagName + ":  " + String.Format("Call count: {0}, ", Count) + ", ";
			ret += String.Format("random: {0}, ", RandomCount);
			ret += String.Format("full duration: {0}, ", FullDuration);
			ret += String.Format("db opening: {0} ms {1}x, ", DBOpeningDuration, DBOpeningCount);
			ret += String.Format("cache loading: {0} ms {1}x, ", CacheLoadingDuration, ResultCachedCount);
			ret += String.Format("rendering: {0} ms {1}x, ", RenderingDuration, RenderingCount);
			ret += String.Format("longest name: {0}, ", LongestName);
			ret += String.Format("no cache reason: {0}", NoCacheReason);

			return ret;
		}
		
		public string GetHeader()
		{
			string ret = "Tag name".PadRight(30);
			ret += "Calls".PadLeft(8);						
			ret += "Random".PadLeft(8);
			ret += "full time".PadLeft(12);
			ret += "db opening".PadLeft(20);
			ret += "cache load".PadLeft(20);
			ret += "rendering".PadLeft(20);			
			ret += "longest name".PadLeft(20);
			ret += "no cache reason".PadLeft(20) + "\r\n";
						
			ret += new String('_', 8).PadRight(30);
			ret += new String('_', 4).PadLeft(8);			
			ret += new String('_', 6).PadLeft(8);
			ret += new String('_', 9).PadLeft(12);
			ret += new String('_', 15).PadLeft(20);
			ret += new String('_', 15).PadLeft(20);
			ret += new String('_', 15).PadLeft(20);
			ret += new String(' ', 8);
			ret += new String('_', 15);
			ret += new String('_', 15);
			
			return ret;
		}
		
		public string ValuesToString()
		{
		    string ret = ("shop:" + TagName).PadRight(30);
			ret += string.Format("{0}x", Count).PadLeft(8);
			ret += string.Format("{0}x", RandomCount).PadLeft(8);
			// Each timed item uses two columns of 8 and 12 characters, which add up to the
			// 20-character columns of GetHeader.
			ret += string.Format("{0:0.00} ms", FullDuration.TotalMilliseconds).PadLeft(12);
			ret += String.Format("{0}x ", DBOpeningCount).PadLeft(8);
			ret += String.Format("{0:0.00} ms", DBOpeningDuration.TotalMilliseconds).PadLeft(12);						
			ret += String.Format("{0}x ", ResultCachedCount).PadLeft(8);
			ret += String.Format("{0:0.00} ms", CacheLoadingDuration.TotalMilliseconds).PadLeft(12);
			ret += String.Format("{0}x ", RenderingCount).PadLeft(8);						
			ret += String.Format("{0:0.00} ms", RenderingDuration.TotalMilliseconds).PadLeft(12);
			ret += String.Format("        {0}", LongestName);
			ret += String.Format("        {0}", NoCacheReason);
			
			return ret;
		}
	}
}
