/*
 * Wraps one SQLite connection that is opened with a 10-second busy timeout and WAL journaling, and
 * creates a procedure table and a temp view listing every object name. Run executes each statement
 * of a SQL text in turn, binds named parameters from the dictionary, and keeps the rows and column
 * metadata of the last statement that returned columns. SQLite failures become SqlError values
 * with SQL Server error numbers. Scalar functions that imitate T-SQL ones (date arithmetic, string
 * helpers, newid) are registered on the connection. The two static dictionaries record BIGINT
 * IDENTITY columns and character-typed column names as tables are created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    /// <summary>Rows and columns of one executed SQLite statement.</summary>
    sealed class SqlResult
    {
        public List<string> Names = new List<string>();
        public List<string> DeclTypes = new List<string>();
        /// <summary>"table.column" of each result column that is a plain column reference, else null.</summary>
        public List<string> Origins = new List<string>();
        public List<object[]> Rows = new List<object[]>();
        public bool HasColumns;
        public int Changes;
        public long LastRowId;
    }

    /// <summary>Columns declared BIGINT IDENTITY ("table.column"): SQLite reports every rowid alias as INTEGER.</summary>
    static class BigIdentity
    {
        public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> Columns =
            new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Names of columns declared with a character type: "+" next to one of them concatenates.</summary>
    static class CharColumns
    {
        public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> Names =
            new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>One SQLite connection (one per client session) with the T-SQL helper functions.</summary>
    sealed class Db : IDisposable
    {
        readonly SqliteConnection _conn;
        readonly sqlite3 _h;

        public Db(string path)
        {
            _conn = new SqliteConnection("Data Source=" + path + ";Pooling=False");
            _conn.Open();
            _h = _conn.Handle;
            raw.sqlite3_busy_timeout(_h, 10000);
            RegisterFunctions();
            Run("PRAGMA journal_mode=WAL", null);
            Run("CREATE TABLE IF NOT EXISTS main.__procs (name TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, body TEXT)", null);
            Run("CREATE TEMP VIEW IF NOT EXISTS __objects AS SELECT name FROM main.sqlite_master WHERE type IN ('table','view') "
                + "UNION ALL SELECT name FROM temp.sqlite_master WHERE type IN ('table','view') UNION ALL SELECT name FROM main.__procs", null);
        }

        public void Dispose()
        {
            try { _conn.Dispose(); } catch (Exception) { }
        }

        public bool InTransaction => raw.sqlite3_get_autocommit(_h) == 0;

        /// <summary>Runs SQL text (one or more statements); returns the last statement that had columns, else the last.</summary>
        public SqlResult Run(string sql, Dictionary<string, object> prms)
        {
            SqlResult result = null;
            string rest = sql;
            while (!string.IsNullOrWhiteSpace(rest))
            {
                sqlite3_stmt stmt;
                string tail;
                int rc = raw.sqlite3_prepare_v2(_h, rest, out stmt, out tail);
                if (rc != raw.SQLITE_OK) throw MapError(raw.sqlite3_errmsg(_h).utf8_to_string(), rest);
                if (stmt == null || stmt.IsInvalid) { rest = tail; continue; }
                try
                {
                    var r = new SqlResult();
                    int pc = raw.sqlite3_bind_parameter_count(stmt);
                    for (int i = 1; i <= pc; i++)
                    {
                        string name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
                        object v;
                        if (name == null || prms == null || !prms.TryGetValue(name, out v))
                            throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
                        Bind(stmt, i, v);
                    }
                    int cols = raw.sqlite3_column_count(stmt);
                    r.HasColumns = cols > 0;
                    for (int c = 0; c < cols; c++)
                    {
                        r.Names.Add(raw.sqlite3_column_name(stmt, c).utf8_to_string() ?? "");
                        r.DeclTypes.Add(raw.sqlite3_column_decltype(stmt, c).utf8_to_string());
                        string table = raw.sqlite3_column_table_name(stmt, c).utf8_to_string();
                        string origin = raw.sqlite3_column_origin_name(stmt, c).utf8_to_string();
                        r.Origins.Add(table != null && origin != null ? table + "." + origin : null);
                    }
                    while (true)
                    {
                        rc = raw.sqlite3_step(stmt);
                        if (rc == raw.SQLITE_ROW)
                        {
                            var row = new object[cols];
                            for (int c = 0; c < cols; c++) row[c] = ColumnValue(stmt, c);
                            r.Rows.Add(row);
                            continue;
                        }
                        if (rc == raw.SQLITE_DONE) break;
                        throw MapError(raw.sqlite3_errmsg(_h).utf8_to_string(), rest);
                    }
                    r.Changes = raw.sqlite3_changes(_h);
                    r.LastRowId = raw.sqlite3_last_insert_rowid(_h);
                    if (result == null || r.HasColumns || !result.HasColumns) result = r;
                }
                finally
                {
                    raw.sqlite3_finalize(stmt);
                }
                rest = tail;
            }
            return result ?? new SqlResult();
        }

        static void Bind(sqlite3_stmt stmt, int i, object v)
        {
            if (v == null || v is DBNull) raw.sqlite3_bind_null(stmt, i);
            else if (v is long l) raw.sqlite3_bind_int64(stmt, i, l);
            else if (v is int n) raw.sqlite3_bind_int64(stmt, i, n);
            else if (v is double d) raw.sqlite3_bind_double(stmt, i, d);
            else if (v is string s) raw.sqlite3_bind_text(stmt, i, s);
            else if (v is byte[] b) raw.sqlite3_bind_blob(stmt, i, b);
            else if (v is bool bo) raw.sqlite3_bind_int64(stmt, i, bo ? 1 : 0);
            else raw.sqlite3_bind_text(stmt, i, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        static object ColumnValue(sqlite3_stmt stmt, int c)
        {
            switch (raw.sqlite3_column_type(stmt, c))
            {
                case raw.SQLITE_INTEGER: return raw.sqlite3_column_int64(stmt, c);
                case raw.SQLITE_FLOAT: return raw.sqlite3_column_double(stmt, c);
                case raw.SQLITE_TEXT: return raw.sqlite3_column_text(stmt, c).utf8_to_string();
                case raw.SQLITE_BLOB: return raw.sqlite3_column_blob(stmt, c).ToArray();
                default: return null;
            }
        }

        static SqlError MapError(string msg, string sql)
        {
            msg = msg ?? "unknown error";
            if (msg.StartsWith("no such table: ")) return new SqlError(208, "Invalid object name '" + msg.Substring(15) + "'.");
            if (msg.StartsWith("no such column: ")) return new SqlError(207, "Invalid column name '" + msg.Substring(16) + "'.");
            if (msg.StartsWith("UNIQUE constraint failed") || msg.StartsWith("PRIMARY KEY"))
                return new SqlError(2627, "Violation of PRIMARY KEY or UNIQUE constraint: " + msg + ". Cannot insert duplicate key.", 14);
            if (msg.StartsWith("NOT NULL constraint failed"))
                return new SqlError(515, "Cannot insert the value NULL into column: " + msg + ".");
            if (msg.StartsWith("table ") && msg.Contains("already exists"))
                return new SqlError(2714, "There is already an object named " + msg.Substring(6).Replace(" already exists", "") + " in the database.");
            if (msg.Contains("syntax error")) return new SqlError(102, "Incorrect syntax (" + msg + ") in: " + Shorten(sql));
            // Only the SQLite messages matched above get a specific SQL Server error number; any
            // other failure becomes number 50000, which SQL Server uses for user RAISERROR
            // messages, with the shortened SQL appended to the text.
            return new SqlError(50000, msg + " in: " + Shorten(sql));
        }

        static string Shorten(string s)
        {
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length > 300 ? s.Substring(0, 300) + "…" : s;
        }

        // ---- T-SQL functions on SQLite ----

        static object N(object o)
        {
            return o is DBNull ? null : o;
        }

        static DateTime? D(object o)
        {
            o = N(o);
            if (o == null) return null;
            return Values.ToDate(o);
        }

        void RegisterFunctions()
        {
            _conn.CreateFunction("getdate", () => Values.FormatDate(DateTime.Now), false);
            _conn.CreateFunction("getutcdate", () => Values.FormatDate(DateTime.UtcNow), false);
            // Gives the GUID as upper-case text, where SQL Server's NEWID returns a
            // uniqueidentifier value.
            _conn.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
            _conn.CreateFunction<object, object, object, object>("dateadd", (unit, n, d) =>
            {
                DateTime? dt = D(d);
                if (dt == null || N(n) == null) return null;
                return Values.FormatDate(DateAdd(Convert.ToString(unit), Values.ToDouble(N(n)).Value, dt.Value));
            }, true);
            _conn.CreateFunction<object, object, object, object>("datediff", (unit, a, b) =>
            {
                DateTime? x = D(a), y = D(b);
                if (x == null || y == null) return null;
                return DateDiff(Convert.ToString(unit), x.Value, y.Value);
            }, true);
            _conn.CreateFunction<object, object, object>("datepart", (unit, d) =>
            {
                DateTime? x = D(d);
                if (x == null) return null;
                return DatePart(Convert.ToString(unit), x.Value);
            }, true);
            _conn.CreateFunction<object, object>("year", d => { DateTime? x = D(d); return x == null ? null : (object)(long)x.Value.Year; }, true);
            _conn.CreateFunction<object, object>("month", d => { DateTime? x = D(d); return x == null ? null : (object)(long)x.Value.Month; }, true);
            _conn.CreateFunction<object, object>("day", d => { DateTime? x = D(d); return x == null ? null : (object)(long)x.Value.Day; }, true);
            _conn.CreateFunction<object, object>("todate", d => { DateTime? x = D(d); return x == null ? null : Values.FormatDate(x.Value.Date); }, true);
            _conn.CreateFunction<object, object>("todatetime", d => { DateTime? x = D(d); return x == null ? null : Values.FormatDate(x.Value); }, true);
            _conn.CreateFunction<object, object>("tobit", v => { v = N(v); if (v == null) return null; return Values.ToLong(v) != 0 ? 1L : 0L; }, true);
            _conn.CreateFunction<object, object>("len", v => { v = N(v); if (v == null) return null; return (long)Values.ToText(v).TrimEnd(' ').Length; }, true);
            _conn.CreateFunction<object, object>("objname", v =>
            {
                string s = Values.ToText(N(v));
                if (s == null) return null;
                s = s.Replace("[", "").Replace("]", "");
                int dot = s.LastIndexOf('.');
                return dot >= 0 ? s.Substring(dot + 1) : s;
            }, true);
            _conn.CreateFunction<object, object, object>("charindex", (sub, s) => CharIndex(sub, s, null), true);
            _conn.CreateFunction<object, object, object, object>("charindex", (sub, s, start) => CharIndex(sub, s, start), true);
            _conn.CreateFunction<object, object, object>("tsql_left", (s, n) =>
            {
                string t = Values.ToText(N(s));
                if (t == null || N(n) == null) return null;
                // A negative length is clamped to 0 and gives an empty string here, where SQL
                // Server's LEFT and RIGHT raise an error.
                int k = (int)Math.Max(0, Math.Min(t.Length, Values.ToLong(N(n)).Value));
                return t.Substring(0, k);
            }, true);
            _conn.CreateFunction<object, object, object>("tsql_right", (s, n) =>
            {
                string t = Values.ToText(N(s));
                if (t == null || N(n) == null) return null;
                int k = (int)Math.Max(0, Math.Min(t.Length, Values.ToLong(N(n)).Value));
                return t.Substring(t.Length - k);
            }, true);
            _conn.CreateFunction<object, object>("tsql_ceiling", v => { double? d = Values.ToDouble(N(v)); return d == null ? null : (object)Math.Ceiling(d.Value); }, true);
            _conn.CreateFunction<object, object>("tsql_floor", v => { double? d = Values.ToDouble(N(v)); return d == null ? null : (object)Math.Floor(d.Value); }, true);
            _conn.CreateFunction<object, object, object>("tsql_power", (a, b) =>
            {
                double? x = Values.ToDouble(N(a)), y = Values.ToDouble(N(b));
                return x == null || y == null ? null : (object)Math.Pow(x.Value, y.Value);
            }, true);
            _conn.CreateFunction<object, object, object>("replicate", (s, n) =>
            {
                string t = Values.ToText(N(s));
                if (t == null || N(n) == null) return null;
                var sb = new System.Text.StringBuilder();
                // A negative count gives an empty string here, where SQL Server's REPLICATE
                // returns NULL.
                for (long i = 0; i < Values.ToLong(N(n)).Value; i++) sb.Append(t);
                return sb.ToString();
            }, true);
            // A negative count throws here, where SQL Server's SPACE returns NULL.
            _conn.CreateFunction<object, object>("space", n => N(n) == null ? null : new string(' ', (int)Values.ToLong(N(n)).Value), true);
            _conn.CreateFunction<object, object>("isnumeric", v =>
            {
                v = N(v);
                if (v == null) return 0L;
                if (v is long || v is double) return 1L;
                double d;
                // Only text that parses as an invariant-culture double counts, so strings such as
                // a lone currency sign, which SQL Server's ISNUMERIC accepts, give 0 here.
                return double.TryParse(Values.ToText(v), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? 1L : 0L;
            }, true);
        }

        static object CharIndex(object sub, object s, object start)
        {
            string a = Values.ToText(N(sub)), b = Values.ToText(N(s));
            if (a == null || b == null) return null;
            int st = 0;
            if (N(start) != null) st = (int)Math.Max(0, Values.ToLong(N(start)).Value - 1);
            if (st > b.Length) return 0L;
            return (long)(b.IndexOf(a, st, StringComparison.OrdinalIgnoreCase) + 1);
        }

        static string Unit(string u)
        {
            switch ((u ?? "").Trim().ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return "year";
                case "quarter": case "qq": case "q": return "quarter";
                case "month": case "mm": case "m": return "month";
                case "dayofyear": case "dy": case "y": return "dayofyear";
                case "day": case "dd": case "d": return "day";
                case "week": case "wk": case "ww": return "week";
                case "weekday": case "dw": case "w": return "weekday";
                case "hour": case "hh": return "hour";
                case "minute": case "mi": case "n": return "minute";
                case "second": case "ss": case "s": return "second";
                case "millisecond": case "ms": return "millisecond";
                default: throw new SqlError(155, "'" + u + "' is not a recognized datepart option.");
            }
        }

        static DateTime DateAdd(string unit, double n, DateTime d)
        {
            int k = (int)Math.Truncate(n);
            switch (Unit(unit))
            {
                case "year": return d.AddYears(k);
                case "quarter": return d.AddMonths(3 * k);
                case "month": return d.AddMonths(k);
                case "week": return d.AddDays(7 * k);
                case "hour": return d.AddHours(k);
                case "minute": return d.AddMinutes(k);
                case "second": return d.AddSeconds(k);
                case "millisecond": return d.AddMilliseconds(k);
                default: return d.AddDays(k);
            }
        }

        static long DateDiff(string unit, DateTime a, DateTime b)
        {
            switch (Unit(unit))
            {
                case "year": return b.Year - a.Year;
                case "quarter": return (b.Year * 4 + (b.Month - 1) / 3) - (a.Year * 4 + (a.Month - 1) / 3);
                case "month": return (b.Year * 12 + b.Month) - (a.Year * 12 + a.Month);
                case "week": return (long)Math.Floor((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7);
                case "hour": return (long)(Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour;
                case "minute": return (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute;
                case "second": return (long)(Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond;
                case "millisecond": return (long)(b - a).TotalMilliseconds;
                default: return (long)(b.Date - a.Date).TotalDays;
            }
        }

        static long Trunc(DateTime d, long unit)
        {
            return d.Ticks - d.Ticks % unit;
        }

        static long DatePart(string unit, DateTime d)
        {
            switch (Unit(unit))
            {
                case "year": return d.Year;
                case "quarter": return (d.Month - 1) / 3 + 1;
                case "month": return d.Month;
                case "dayofyear": return d.DayOfYear;
                // Weeks and weekdays are always counted from Sunday, as under SQL Server's default
                // DATEFIRST of 7; a SET DATEFIRST has no effect on them here.
                case "week": return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
                case "weekday": return (int)d.DayOfWeek + 1;
                case "hour": return d.Hour;
                case "minute": return d.Minute;
                case "second": return d.Second;
                case "millisecond": return d.Millisecond;
                default: return d.Day;
            }
        }
    }
}
