using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.DatabaseLayer
{
    /// <summary>
    /// The shop's access to its SQL Server database through System.Data.SqlClient. Every command
    /// runs on a pooled connection of its own (a reader keeps its connection until the reader is
    /// closed). SQL errors are raised as <see cref="ESQLError"/> with the SqlException inside.
    /// Commands that take longer than a threshold are recorded in <see cref="LongQueries"/>;
    /// commands and failures are counted in the performance counters and failures are written
    /// to the log object, when the engine was given them.
    /// </summary>
    public class DBEngine : IDisposable
    {
        /// <summary>
        /// Value that stands for "no date" in date fields that the business objects store.
        /// </summary>
        public static readonly DateTime DATETIME_NULL_VALUE = DateTime.MinValue;

        /// <summary>
        /// Commands running at least this long are recorded in LongQueries.
        /// </summary>
        private const int LONG_QUERY_THRESHOLD_MS = 300;

        /// <summary>
        /// Performance counter of the commands run.
        /// </summary>
        public const string COUNTER_COMMANDS = "DB commands";

        /// <summary>
        /// Performance counter of the commands that failed.
        /// </summary>
        public const string COUNTER_ERRORS = "DB errors";

        /// <summary>
        /// Priority of the log message written for a failed command.
        /// </summary>
        private const int ERROR_MESSAGE_PRIORITY = 2;

        private readonly string _connectionString;
        private readonly Misc.Logging.LogObject _logObject;
        private readonly Misc.Monitoring.PerformanceCounterProvider _perfcntProvider;
        private readonly LongQueryList _longQueries = new LongQueryList();
        private bool _disposed;

        /// <summary>
        /// Creates an engine for the given connection string.
        /// </summary>
        public DBEngine(string connectionString)
            : this(connectionString, null, null, null, null)
        {
        }

        /// <summary>
        /// Creates an engine for the given connection string (the personal-data key password is not
        /// used: the database keeps no encrypted data), the log object, the performance counter provider and the reason it was created for
        /// (kept for debugging).
        /// </summary>
        public DBEngine(string connectionString, string personalDataKeyPassword, Misc.Logging.LogObject logObject,
            Misc.Monitoring.PerformanceCounterProvider perfcntProvider, string creationReason)
        {
            _connectionString = connectionString;
            _logObject = logObject;
            _perfcntProvider = perfcntProvider;
            CreationReason = creationReason;
        }

        #region Properties

        /// <summary>
        /// Connection string the engine connects with.
        /// </summary>
        public string ConnectionString
        {
            get { return _connectionString; }
        }

        /// <summary>
        /// Why the engine was created (for debugging).
        /// </summary>
        public string CreationReason { get; set; }

        /// <summary>
        /// False: each command runs on a connection of its own, so no transaction stays open
        /// between commands.
        /// </summary>
        public bool IsTransactionActive
        {
            get { return false; }
        }

        /// <summary>
        /// Commands of this engine that ran longer than the threshold, longest first.
        /// </summary>
        public LongQueryList LongQueries
        {
            get { return _longQueries; }
        }

        #endregion

        #region ExecuteReader

        /// <summary>
        /// Runs the command and returns its reader; closing the reader releases the connection.
        /// </summary>
        public SqlDataReader ExecuteReader(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            return ExecuteReader(null, commandType, commandText, parameters);
        }

        /// <summary>
        /// Runs the command and returns its reader; the name is used in the long-query log.
        /// </summary>
        public SqlDataReader ExecuteReader(string name, CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            return executeReader(name, commandType, commandText, prepareParameters(parameters, false));
        }

        /// <summary>
        /// Like ExecuteReader, but each parameter is first given an explicit SQL type (and strings a
        /// fixed size) taken from its value, so the statement is declared the same way each time.
        /// </summary>
        public SqlDataReader ExecuteReaderTypedParams(string name, CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            return executeReader(name, commandType, commandText, prepareParameters(parameters, true));
        }

        /// <summary>
        /// Runs the command asynchronously and returns its reader.
        /// </summary>
        public Task<SqlDataReader> ExecuteReaderAsync(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            return ExecuteReaderAsync(null, commandType, commandText, parameters);
        }

        /// <summary>
        /// Runs the command asynchronously and returns its reader; the name is used in the long-query log.
        /// </summary>
        public async Task<SqlDataReader> ExecuteReaderAsync(string name, CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            checkDisposed();
            SqlParameter[] pars = prepareParameters(parameters, false);
            Stopwatch sw = Stopwatch.StartNew();
            SqlConnection ownConnection = new SqlConnection(_connectionString);
            try
            {
                await ownConnection.OpenAsync().ConfigureAwait(false);
                SqlCommand cmd = createCommand(ownConnection, commandType, commandText, pars);
                SqlDataReader reader = await cmd.ExecuteReaderAsync(CommandBehavior.CloseConnection).ConfigureAwait(false);
                ownConnection = null;
                return reader;
            }
            catch (SqlException ex)
            {
                throw createError(name, commandText, ex);
            }
            finally
            {
                if (ownConnection != null)
                    ownConnection.Dispose();
                recordDuration(name, commandText, sw);
            }
        }

        private SqlDataReader executeReader(string name, CommandType commandType, string commandText, SqlParameter[] pars)
        {
            checkDisposed();
            Stopwatch sw = Stopwatch.StartNew();
            SqlConnection ownConnection = new SqlConnection(_connectionString);
            try
            {
                ownConnection.Open();
                SqlCommand cmd = createCommand(ownConnection, commandType, commandText, pars);
                SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                ownConnection = null;
                return reader;
            }
            catch (SqlException ex)
            {
                throw createError(name, commandText, ex);
            }
            finally
            {
                if (ownConnection != null)
                    ownConnection.Dispose();
                recordDuration(name, commandText, sw);
            }
        }

        #endregion

        #region ExecuteScalar

        /// <summary>
        /// Runs the command and returns the first column of its first row (null when there is no row).
        /// </summary>
        public object ExecuteScalar(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            return ExecuteScalar(null, commandType, commandText, parameters);
        }

        /// <summary>
        /// Runs the command and returns the first column of its first row; the name is used in the
        /// long-query log.
        /// </summary>
        public object ExecuteScalar(string name, CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            SqlParameter[] pars = prepareParameters(parameters, false);
            return execute(name, commandText, cmd => cmd.ExecuteScalar(), commandType, pars);
        }

        /// <summary>
        /// Asynchronous ExecuteScalar.
        /// </summary>
        public Task<object> ExecuteScalarAsync(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            return ExecuteScalarAsync(null, commandType, commandText, parameters);
        }

        /// <summary>
        /// Asynchronous ExecuteScalar; the name is used in the long-query log.
        /// </summary>
        public Task<object> ExecuteScalarAsync(string name, CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            SqlParameter[] pars = prepareParameters(parameters, false);
            return executeAsync(name, commandText, cmd => cmd.ExecuteScalarAsync(), commandType, pars);
        }

        #endregion

        #region ExecuteNonQuery

        /// <summary>
        /// Runs the command and returns the number of rows it affected.
        /// </summary>
        public int ExecuteNonQuery(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            return ExecuteNonQuery(null, commandType, commandText, parameters);
        }

        /// <summary>
        /// Runs the command and returns the number of rows it affected; the name is used in the
        /// long-query log.
        /// </summary>
        public int ExecuteNonQuery(string name, CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            SqlParameter[] pars = prepareParameters(parameters, false);
            return execute(name, commandText, cmd => cmd.ExecuteNonQuery(), commandType, pars);
        }

        /// <summary>
        /// Runs the stored procedure and returns the number of rows it affected.
        /// </summary>
        public int ExecuteProcedureNonQuery(string procedureName, params SqlParameter[] parameters)
        {
            return ExecuteNonQuery(procedureName, CommandType.StoredProcedure, procedureName, parameters);
        }

        /// <summary>
        /// Asynchronous ExecuteNonQuery.
        /// </summary>
        public Task<int> ExecuteNonQueryAsync(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            return ExecuteNonQueryAsync(null, commandType, commandText, parameters);
        }

        /// <summary>
        /// Asynchronous ExecuteNonQuery; the name is used in the long-query log.
        /// </summary>
        public Task<int> ExecuteNonQueryAsync(string name, CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            SqlParameter[] pars = prepareParameters(parameters, false);
            return executeAsync(name, commandText, cmd => cmd.ExecuteNonQueryAsync(), commandType, pars);
        }

        /// <summary>
        /// Runs the stored procedure asynchronously and returns the number of rows it affected.
        /// </summary>
        public Task<int> ExecuteSPAsync(string procedureName, params SqlParameter[] parameters)
        {
            return ExecuteNonQueryAsync(procedureName, CommandType.StoredProcedure, procedureName, parameters);
        }

        #endregion

        #region Page end, dispose

        /// <summary>
        /// Called when the page that used the engine is finished. Each command has closed its own
        /// connection (a reader's with the reader), so nothing of the page is left open here.
        /// </summary>
        public void PageFinished()
        {
        }

        /// <summary>
        /// Marks the engine as disposed; later commands throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }

        #endregion

        #region Helpers

        private void checkDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException("DBEngine", "DBEngine (" + CreationReason + ") is disposed.");
        }

        private static SqlCommand createCommand(SqlConnection conn, CommandType commandType, string commandText, SqlParameter[] pars)
        {
            SqlCommand cmd = new SqlCommand(commandText, conn);
            cmd.CommandType = commandType;
            if (pars != null && pars.Length > 0)
                cmd.Parameters.AddRange(pars);
            return cmd;
        }

        private T execute<T>(string name, string commandText, Func<SqlCommand, T> run, CommandType commandType, SqlParameter[] pars)
        {
            checkDisposed();
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = createCommand(conn, commandType, commandText, pars))
                    {
                        T result = run(cmd);
                        cmd.Parameters.Clear();
                        return result;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw createError(name, commandText, ex);
            }
            finally
            {
                recordDuration(name, commandText, sw);
            }
        }

        private async Task<T> executeAsync<T>(string name, string commandText, Func<SqlCommand, Task<T>> run, CommandType commandType, SqlParameter[] pars)
        {
            checkDisposed();
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    using (SqlCommand cmd = createCommand(conn, commandType, commandText, pars))
                    {
                        T result = await run(cmd).ConfigureAwait(false);
                        cmd.Parameters.Clear();
                        return result;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw createError(name, commandText, ex);
            }
            finally
            {
                recordDuration(name, commandText, sw);
            }
        }

        /// <summary>
        /// Null parameter values become DBNull (SqlClient would otherwise leave the parameter out).
        /// With typed set, each parameter gets an explicit SqlDbType from its value and strings a
        /// fixed size (4000, or -1 for longer values).
        /// </summary>
        private static SqlParameter[] prepareParameters(SqlParameter[] parameters, bool typed)
        {
            if (parameters == null)
                return new SqlParameter[0];
            List<SqlParameter> result = new List<SqlParameter>(parameters.Length);
            foreach (SqlParameter p in parameters)
            {
                if (p == null)
                    continue;
                if (p.Value == null && (p.Direction == ParameterDirection.Input || p.Direction == ParameterDirection.InputOutput))
                    p.Value = DBNull.Value;
                if (typed && p.Value != null && p.Value != DBNull.Value)
                {
                    object v = p.Value;
                    if (v is string)
                    {
                        p.SqlDbType = SqlDbType.NVarChar;
                        p.Size = ((string)v).Length > 4000 ? -1 : 4000;
                    }
                    else if (v is int || v is short || v is byte || v is Enum)
                    {
                        p.SqlDbType = SqlDbType.Int;
                        if (v is Enum)
                            p.Value = Convert.ToInt32(v);
                    }
                    else if (v is long)
                        p.SqlDbType = SqlDbType.BigInt;
                    else if (v is bool)
                        p.SqlDbType = SqlDbType.Bit;
                    else if (v is DateTime)
                        p.SqlDbType = SqlDbType.DateTime;
                    else if (v is double || v is float)
                        p.SqlDbType = SqlDbType.Float;
                    else if (v is decimal)
                        p.SqlDbType = SqlDbType.Decimal;
                }
                result.Add(p);
            }
            return result.ToArray();
        }

        private ESQLError createError(string name, string commandText, SqlException ex)
        {
            string what = string.IsNullOrEmpty(name) ? commandText : name + " (" + commandText + ")";
            ESQLError error = new ESQLError("SQL error in " + what + ": " + ex.Message, ex);
            if (_perfcntProvider != null)
                _perfcntProvider.Increment(COUNTER_ERRORS);
            if (_logObject != null)
            {
                _logObject.WriteMessage(new Misc.Logging.MessageLogRequest(Misc.Logging.LogFileIdentifier.EventsLogFile,
                    ERROR_MESSAGE_PRIORITY, "SQL error (" + CreationReason + "): " + ex.Message, what,
                    DateTime.Now, Misc.Logging.LogRequestType.Error));
            }
            return error;
        }

        private void recordDuration(string name, string commandText, Stopwatch sw)
        {
            sw.Stop();
            if (_perfcntProvider != null)
                _perfcntProvider.Increment(COUNTER_COMMANDS);
            if (sw.ElapsedMilliseconds >= LONG_QUERY_THRESHOLD_MS)
                _longQueries.Add(new LongQueryItem(string.IsNullOrEmpty(name) ? string.Empty : name, commandText, sw.Elapsed));
        }

        #endregion
    }

    /// <summary>
    /// One command that ran longer than the engine's threshold.
    /// </summary>
    public class LongQueryItem
    {
        /// <summary>
        /// Creates the record.
        /// </summary>
        public LongQueryItem(string name, string cmd, TimeSpan duration)
        {
            Name = name;
            Cmd = cmd;
            Duration = duration;
        }

        /// <summary>
        /// Log name the caller gave the command (empty when none).
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Command text.
        /// </summary>
        public string Cmd { get; private set; }

        /// <summary>
        /// How long the command ran.
        /// </summary>
        public TimeSpan Duration { get; private set; }
    }

    /// <summary>
    /// The longest commands of an engine, longest first (at most MaxItems kept), with the count and
    /// total duration of all long commands seen.
    /// </summary>
    public class LongQueryList
    {
        /// <summary>
        /// How many of the longest commands are kept.
        /// </summary>
        public const int MaxItems = 50;

        private readonly object _locker = new object();
        private readonly List<LongQueryItem> _items = new List<LongQueryItem>();
        private int _totalCount;
        private TimeSpan _totalDuration;

        /// <summary>
        /// Number of kept items.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_locker)
                {
                    return _items.Count;
                }
            }
        }

        /// <summary>
        /// Kept item by position (0 = longest).
        /// </summary>
        public LongQueryItem this[int index]
        {
            get
            {
                lock (_locker)
                {
                    return _items[index];
                }
            }
        }

        /// <summary>
        /// Number of all long commands seen.
        /// </summary>
        public int TotalCount
        {
            get
            {
                lock (_locker)
                {
                    return _totalCount;
                }
            }
        }

        /// <summary>
        /// Summed duration of all long commands seen.
        /// </summary>
        public TimeSpan TotalDuration
        {
            get
            {
                lock (_locker)
                {
                    return _totalDuration;
                }
            }
        }

        /// <summary>
        /// Records a long command.
        /// </summary>
        public void Add(LongQueryItem item)
        {
            lock (_locker)
            {
                _totalCount++;
                _totalDuration += item.Duration;
                int idx = 0;
                while (idx < _items.Count && _items[idx].Duration >= item.Duration)
                    idx++;
                if (idx < MaxItems)
                {
                    _items.Insert(idx, item);
                    if (_items.Count > MaxItems)
                        _items.RemoveAt(_items.Count - 1);
                }
            }
        }
    }
}
