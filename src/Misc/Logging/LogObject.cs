using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Quaretix.InShop.Misc.Configuration;

namespace Quaretix.InShop.Misc.Logging
{
    /// <summary>
    /// Writes message requests (events, profile and debug messages) by priority
    /// (1 = most important ... 6 = debug): to the file Logs/&lt;log&gt;.log under the application
    /// path when the priority is at most MinimalMessagePriority, to the table dbo.Log_Messages
    /// when it is at most MinimalSQLMessagePriority, and to the trace listeners (this platform's
    /// stand-in for WMI events) when WMI events are enabled and it is at most
    /// MinimalWMIMessagePriority.
    /// </summary>
    public class LogObject
    {
        private const string InsertSql =
            "INSERT INTO dbo.Log_Messages (datDateTime, strLogFile, intPriority, intRequestType, intIDProfile, intIDAccount, strMessage, strDescription) " +
            "VALUES (@datDateTime, @strLogFile, @intPriority, @intRequestType, @intIDProfile, @intIDAccount, @strMessage, @strDescription)";

        private static readonly ConcurrentDictionary<string, Quaretix.InShop.Misc.FileLog.FileLog> _files =
            new ConcurrentDictionary<string, Quaretix.InShop.Misc.FileLog.FileLog>(StringComparer.OrdinalIgnoreCase);

        private string _logDirectory;

        public LogObject()
        {
            MinimalMessagePriority = 3;
            MinimalSQLMessagePriority = 2;
            MinimalWMIMessagePriority = 1;
        }

        /// <summary>Connection string of the shop database (messages table).</summary>
        public string ConnectionString { get; set; }

        public int MinimalMessagePriority { get; set; }

        public int MinimalSQLMessagePriority { get; set; }

        public int MinimalWMIMessagePriority { get; set; }

        public bool WMIEventsEnabled { get; set; }

        /// <summary>
        /// Directory of the log files; defaults to Logs under the application path.
        /// </summary>
        public string LogDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(_logDirectory))
                    return Path.Combine(ConfigManager.ApplicationPath, "Logs");
                return _logDirectory;
            }
            set { _logDirectory = value; }
        }

        /// <summary>
        /// Writes the request to every target its priority reaches. Failures of one target are
        /// reported to the file log and do not reach the caller.
        /// </summary>
        public void WriteMessage(MessageLogRequest request)
        {
            if (request == null)
                return;

            if (request.Priority <= MinimalMessagePriority)
                writeToFile(request);

            if (request.Priority <= MinimalSQLMessagePriority && !string.IsNullOrEmpty(ConnectionString))
            {
                try
                {
                    writeToDatabase(request);
                }
                catch (Exception ex)
                {
                    getFile(request.LogFile).writeAlways("Message could not be stored in the database: " + ex.Message);
                }
            }

            if (WMIEventsEnabled && request.Priority <= MinimalWMIMessagePriority)
                Trace.WriteLine(formatLine(request), "InShop." + request.LogFile);
        }

        private void writeToFile(MessageLogRequest request)
        {
            getFile(request.LogFile).writeAlways(formatLine(request));
        }

        private Quaretix.InShop.Misc.FileLog.FileLog getFile(LogFileIdentifier logFile)
        {
            string path = Path.Combine(LogDirectory, logFile.ToString() + ".log");
            return _files.GetOrAdd(path, p => new Quaretix.InShop.Misc.FileLog.FileLog(p, 5000,
                Quaretix.InShop.Misc.FileLog.LoggingPriority.All, Quaretix.InShop.Misc.FileLog.FileLog.DEF_MAX_LOG_SIZE));
        }

        private static string formatLine(MessageLogRequest request)
        {
            string line = string.Format("P{0} {1:yyyy-MM-dd HH:mm:ss} profile={2} account={3}: {4}",
                request.Priority, request.Time, request.IDProfile, request.IDAccount, request.Message);
            if (!string.IsNullOrEmpty(request.Description))
                line += " | " + request.Description;
            return line;
        }

        private void writeToDatabase(MessageLogRequest request)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            using (SqlCommand command = new SqlCommand(InsertSql, connection))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = 10;
                command.Parameters.Add(new SqlParameter("@datDateTime", request.Time));
                command.Parameters.Add(new SqlParameter("@strLogFile", request.LogFile.ToString()));
                command.Parameters.Add(new SqlParameter("@intPriority", request.Priority));
                command.Parameters.Add(new SqlParameter("@intRequestType", (int)request.RequestType));
                command.Parameters.Add(new SqlParameter("@intIDProfile", request.IDProfile));
                command.Parameters.Add(new SqlParameter("@intIDAccount", request.IDAccount));
                command.Parameters.Add(new SqlParameter("@strMessage", truncate(request.Message, 4000)));
                command.Parameters.Add(new SqlParameter("@strDescription", (object)request.Description ?? DBNull.Value));
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        private static object truncate(string value, int length)
        {
            if (value == null)
                return DBNull.Value;
            return value.Length > length ? value.Substring(0, length) : value;
        }
    }
}
