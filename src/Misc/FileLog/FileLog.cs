using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Quaretix.InShop.Misc.Logging;

namespace Quaretix.InShop.Misc.FileLog
{
    /// <summary>
    /// Threshold of a <see cref="FileLog"/>: a line is written when its priority is at or below
    /// the log's level. Always = only lines written with writeAlways; medium = plain Write lines;
    /// InfoDetail and All (= LogAlways) = everything.
    /// </summary>
    public enum LoggingPriority
    {
        Always = 0,
        medium = 2,
        InfoDetail = 3,
        All = 4,
        LogAlways = 4
    }

    /// <summary>
    /// Text log file with buffered lines: lines are kept until MaxCachedLines is reached, the
    /// flush interval elapses or the log is disposed. The file is renamed to *.1 (replacing an
    /// older one) when it grows over the size limit. Several instances may share one file.
    /// </summary>
    public class FileLog : IDisposable, ILogger
    {
        /// <summary>Default size limit of a log file (10 MB).</summary>
        public const long DEF_MAX_LOG_SIZE = 10L * 1024 * 1024;

        private static readonly ConcurrentDictionary<string, object> _fileLocks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private readonly string _path;
        private readonly LoggingPriority _level;
        private readonly long _maxSize;
        private readonly List<string> _lines = new List<string>();
        private readonly object _sync = new object();
        private Timer _timer;
        private int _maxCachedLines = 1;
        private bool _disposed;

        /// <param name="path">File path; backslashes are accepted on any platform.</param>
        /// <param name="flushInterval">Milliseconds after which buffered lines are written.</param>
        /// <param name="level">Lines above this priority are dropped.</param>
        /// <param name="maxSize">Size (bytes) at which the file is rotated.</param>
        public FileLog(string path, int flushInterval, LoggingPriority level, long maxSize)
        {
            path = Quaretix.Util.Environment.ToPlatformPath(path);
            _path = Path.GetFullPath(path);
            _level = level;
            _maxSize = maxSize > 0 ? maxSize : DEF_MAX_LOG_SIZE;
            if (flushInterval > 0)
                _timer = new Timer(state => Flush(), null, flushInterval, flushInterval);
        }

        /// <summary>
        /// Number of lines kept in memory before they are written (1 = write at once).
        /// </summary>
        public int MaxCachedLines
        {
            get { return _maxCachedLines; }
            set { _maxCachedLines = value < 1 ? 1 : value; }
        }

        /// <summary>Writes a line with the ordinary (medium) priority.</summary>
        public void Write(string message)
        {
            Write(message, LoggingPriority.medium);
        }

        /// <summary>Writes a line with the given priority, if the log's level lets it through.</summary>
        public void Write(string message, LoggingPriority priority)
        {
            if ((int)priority > (int)_level)
                return;
            addLine(message);
        }

        public void Write(string message, Exception ex)
        {
            Write(ex == null ? message : message + ": " + ex.ToString());
        }

        public void Write(Exception ex)
        {
            if (ex != null)
                Write(ex.ToString());
        }

        public void LogException(Exception ex, string source)
        {
            Write("EXCEPTION in " + source, ex);
        }

        /// <summary>Writes a line whatever the log's level is.</summary>
        public void writeAlways(string message)
        {
            addLine(message);
        }

        private void addLine(string message)
        {
            if (message == null)
                message = string.Empty;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" +
                Thread.CurrentThread.ManagedThreadId + "] " + message.TrimEnd('\r', '\n');
            bool flush;
            lock (_sync)
            {
                _lines.Add(line);
                flush = _disposed || _lines.Count >= _maxCachedLines;
            }
            if (flush)
                Flush();
        }

        /// <summary>Writes the buffered lines to the file.</summary>
        public void Flush()
        {
            string[] lines;
            lock (_sync)
            {
                if (_lines.Count == 0)
                    return;
                lines = _lines.ToArray();
                _lines.Clear();
            }

            object fileLock = _fileLocks.GetOrAdd(_path, p => new object());
            lock (fileLock)
            {
                try
                {
                    string dir = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    FileInfo info = new FileInfo(_path);
                    if (info.Exists && info.Length >= _maxSize)
                    {
                        string old = _path + ".1";
                        if (File.Exists(old))
                            File.Delete(old);
                        File.Move(_path, old);
                    }

                    using (FileStream fs = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (StreamWriter writer = new StreamWriter(fs, new UTF8Encoding(false)))
                    {
                        foreach (string line in lines)
                            writer.WriteLine(line);
                    }
                }
                catch (IOException)
                {
                    // A log that cannot be written must not break the caller.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public void Dispose()
        {
            Timer timer;
            lock (_sync)
            {
                _disposed = true;
                timer = _timer;
                _timer = null;
            }
            if (timer != null)
                timer.Dispose();
            Flush();
        }
    }
}
