using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// One measured step of a <see cref="TimeLogTree"/>: name, start, duration and nested steps.
    /// </summary>
    public class TimeLogItem
    {
        private readonly List<TimeLogItem> _children = new List<TimeLogItem>();
        private readonly Stopwatch _watch;
        private TimeSpan? _duration;

        internal TimeLogItem(string name, TimeLogItem parent)
        {
            Name = name;
            Parent = parent;
            StartTime = DateTime.Now;
            _watch = Stopwatch.StartNew();
        }

        public string Name { get; private set; }

        public TimeLogItem Parent { get; private set; }

        public DateTime StartTime { get; private set; }

        public IList<TimeLogItem> Children
        {
            get { return _children; }
        }

        /// <summary>True after Stop.</summary>
        public bool IsFinished
        {
            get { return _duration.HasValue; }
        }

        /// <summary>Measured time; for an unfinished step the time so far.</summary>
        public TimeSpan Duration
        {
            get { return _duration ?? _watch.Elapsed; }
        }

        internal void Finish()
        {
            if (!_duration.HasValue)
            {
                _watch.Stop();
                _duration = _watch.Elapsed;
            }
        }

        /// <summary>"name: 12.3 ms" (unfinished steps are marked "(running)").</summary>
        public override string ToString()
        {
            return Name + ": " + Duration.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms" +
                (IsFinished ? string.Empty : " (running)");
        }
    }

    /// <summary>
    /// Tree of named time measurements of a request (shown with ?ShowTimes=1 and logged for slow
    /// pages): Start opens a step inside the step open at that moment, Stop closes the most recent
    /// open step of that name (and any step still open inside it). Thread-safe.
    /// </summary>
    public class TimeLogTree
    {
        private readonly object _sync = new object();
        private readonly List<TimeLogItem> _roots = new List<TimeLogItem>();
        private TimeLogItem _current;

        public TimeLogTree()
        {
            Created = DateTime.Now;
        }

        /// <summary>URL of the request the tree was recorded for.</summary>
        public string Url { get; set; }

        public DateTime Created { get; private set; }

        public void Start(string name)
        {
            lock (_sync)
            {
                TimeLogItem item = new TimeLogItem(name ?? string.Empty, _current);
                if (_current == null)
                    _roots.Add(item);
                else
                    _current.Children.Add(item);
                _current = item;
            }
        }

        /// <summary>
        /// Closes the innermost open step of that name; a name with no open step is ignored.
        /// </summary>
        public void Stop(string name)
        {
            lock (_sync)
            {
                TimeLogItem item = _current;
                while (item != null && item.Name != (name ?? string.Empty))
                    item = item.Parent;
                if (item == null)
                    return;
                for (TimeLogItem open = _current; open != item; open = open.Parent)
                    open.Finish();
                item.Finish();
                _current = item.Parent;
            }
        }

        /// <summary>
        /// The step that took longest; with leavesOnly, only steps with no nested steps count
        /// (the innermost work). Null when nothing was measured.
        /// </summary>
        public TimeLogItem GetLongestItem(bool leavesOnly)
        {
            lock (_sync)
            {
                TimeLogItem longest = null;
                Stack<TimeLogItem> stack = new Stack<TimeLogItem>(_roots);
                while (stack.Count > 0)
                {
                    TimeLogItem item = stack.Pop();
                    foreach (TimeLogItem child in item.Children)
                        stack.Push(child);
                    if (leavesOnly && item.Children.Count > 0)
                        continue;
                    if (longest == null || item.Duration > longest.Duration)
                        longest = item;
                }
                return longest;
            }
        }

        /// <summary>The whole tree, one step a line, indented by depth.</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(Url))
                sb.AppendLine("URL: " + Url);
            lock (_sync)
            {
                foreach (TimeLogItem root in _roots)
                    append(sb, root, 0);
            }
            return sb.ToString();
        }

        private static void append(StringBuilder sb, TimeLogItem item, int depth)
        {
            sb.Append(' ', depth * 2).Append(item.StartTime.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture))
              .Append(' ').AppendLine(item.ToString());
            foreach (TimeLogItem child in item.Children)
                append(sb, child, depth + 1);
        }
    }
}
