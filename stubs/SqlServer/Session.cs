/*
 * Serves one TDS client connection. Serve reads each message, dispatches it by type to login,
 * batch, RPC or transaction-manager handling, and sends the reply tokens collected in _w. Unlike
 * SQL Server, each request runs to completion before the next is read. Nested transactions are
 * only a count over one SQLite transaction, and stored procedures are kept in process memory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A T-SQL variable: declared type and value (long, double, string, byte[] or null).</summary>
    sealed class Variable
    {
        public string Type;
        public object Value;
    }

    /// <summary>Variables of one batch or one procedure call.</summary>
    sealed class Scope
    {
        public readonly Dictionary<string, Variable> Vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);

        public void Declare(string name, string type, object value)
        {
            if (Vars.ContainsKey(name)) throw new SqlError(134, "The variable name '" + name + "' has already been declared. Variable names must be unique within a query batch or stored procedure.");
            Vars[name] = new Variable { Type = type, Value = Values.ConvertTo(type, value) };
        }

        public void Set(string name, object value)
        {
            Variable v;
            if (!Vars.TryGetValue(name, out v)) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
            v.Value = Values.ConvertTo(v.Type, value);
        }
    }

    sealed class ReturnSignal : Exception { public long Value; }
    sealed class LoopSignal : Exception { public bool IsContinue; }

    /// <summary>An argument of a procedure call (RPC or EXEC).</summary>
    sealed class Arg
    {
        public string Name;
        public object Value;
        public bool IsDefault;
        public bool Output;
        public string OutVar;
        public ColType Type = ColType.NVarChar;
        public int Scale;
    }

    /// <summary>Stored procedures created on this server (shared by all sessions).</summary>
    static class Catalog
    {
        /// <summary>
        /// Procedures live only in this in-process dictionary, not in the database as in SQL
        /// Server, so they last only as long as the process.
        /// </summary>
        public static readonly ConcurrentDictionary<string, CreateProcStmt> Procs = new ConcurrentDictionary<string, CreateProcStmt>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>One client connection: TDS protocol plus the T-SQL interpreter over its SQLite connection.</summary>
    sealed partial class Session
    {
        readonly Stream _net;
        readonly Db _db;
        readonly TdsWriter _w = new TdsWriter();
        int _packetSize = 4096;
        bool _noCount;
        bool _rpc;
        int _procDepth;
        long _tranIdCounter;
        byte[] _tranId = new byte[8];
        string _curProc;

        public long RowCount;
        public object LastIdentity;
        public int TranCount;
        public string LastErrorMessage;
        public int LastErrorNumber;

        public Session(Stream net, Db db)
        {
            _net = net;
            _db = db;
        }

        // ================= protocol =================

        public void Serve()
        {
            while (true)
            {
                byte type, status;
                byte[] msg = TdsPackets.ReadMessage(_net, out type, out status);
                if (msg == null) return;
                // A reset here only rolls back an open transaction and clears NOCOUNT. Other
                // session state, such as temporary tables, is kept, unlike SQL Server's connection
                // reset.
                if ((status & 0x08) != 0 || (status & 0x10) != 0) ResetConnection();
                _w.Clear();
                switch (type)
                {
                    case 0x12: Prelogin(); TdsPackets.Send(_net, 0x04, _w.ToArray(), 4096); continue;
                    case 0x10: Login(msg); break;
                    case 0x01: SqlBatch(msg); break;
                    case 0x03: Rpc(msg); break;
                    case 0x0E: TransactionManager(msg); break;
                    // An attention is acknowledged without cancelling anything, since the request
                    // it would interrupt has already finished.
                    case 0x06: _w.Done(0xFD, 0x20, 0, 0); break;
                    default:
                        _w.Error(new SqlError(50000, "Unsupported TDS request type " + type), null, 0);
                        _w.Done(0xFD, 0x02, 0, 0);
                        break;
                }
                TdsPackets.Send(_net, 0x04, _w.ToArray(), _packetSize);
            }
        }

        void ResetConnection()
        {
            if (TranCount > 0)
            {
                try { _db.Run("ROLLBACK", null); } catch (SqlError) { }
                TranCount = 0;
            }
            _noCount = false;
        }

        void Prelogin()
        {
            // options: VERSION, ENCRYPTION, INSTOPT, THREADID, MARS, terminator
            byte[][] data =
            {
                new byte[] { 15, 0, 0x07, 0xD0, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[0],
                new byte[] { 0x00 }
            };
            int headerLen = data.Length * 5 + 1;
            int offset = headerLen;
            var head = new MemoryStream();
            var body = new MemoryStream();
            for (int i = 0; i < data.Length; i++)
            {
                head.WriteByte((byte)i);
                head.WriteByte((byte)(offset >> 8));
                head.WriteByte((byte)offset);
                head.WriteByte((byte)(data[i].Length >> 8));
                head.WriteByte((byte)data[i].Length);
                body.Write(data[i], 0, data[i].Length);
                offset += data[i].Length;
            }
            head.WriteByte(0xFF);
            _w.Bytes(head.ToArray());
            _w.Bytes(body.ToArray());
        }

        /// <summary>
        /// No credentials are checked: every login is accepted, and the session always reports the
        /// database shop and a fixed collation. Only the requested packet size is read.
        /// </summary>
        void Login(byte[] msg)
        {
            var r = new TdsReader(msg);
            r.Pos = 8;
            int requested = r.Int();
            if (requested >= 512 && requested <= 32767) _packetSize = requested;
            // LOGINACK
            var ack = new TdsWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server");
            ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            byte[] a = ack.ToArray();
            _w.Byte(0xAD);
            _w.UShort(a.Length);
            _w.Bytes(a);
            _w.EnvChange(1, "shop", "master");
            _w.EnvChangeBytes(7, TdsWriter.Collation, new byte[0]);
            _w.EnvChange(2, "us_english", "");
            _w.EnvChange(4, _packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            _w.Done(0xFD, 0, 0, 0);
        }

        static int SkipAllHeaders(byte[] msg)
        {
            if (msg.Length < 4) return 0;
            int total = BitConverter.ToInt32(msg, 0);
            if (total < 4 || total > msg.Length) return 0;
            return total;
        }

        void SqlBatch(byte[] msg)
        {
            int pos = SkipAllHeaders(msg);
            string text = Encoding.Unicode.GetString(msg, pos, msg.Length - pos);
            _rpc = false;
            bool error = false;
            try
            {
                RunText(text, new Scope());
            }
            catch (SqlError e)
            {
                _w.Error(e, _curProc, 1);
                error = true;
            }
            catch (Exception e)
            {
                _w.Error(new SqlError(50000, "Stand-in failure: " + e.Message), _curProc, 1);
                error = true;
            }
            _curProc = null;
            _procDepth = 0;
            _w.Done(0xFD, error ? 0x02 : 0, 0, 0);
        }

        /// <summary>Parses and runs a batch text in the given scope (RETURN ends it).</summary>
        void RunText(string text, Scope scope)
        {
            BlockStmt block = Parser.ParseBatch(text);
            try
            {
                Exec(block, scope);
            }
            catch (ReturnSignal)
            {
            }
        }

        void TransactionManager(byte[] msg)
        {
            var r = new TdsReader(msg, SkipAllHeaders(msg));
            int req = r.UShort();
            try
            {
                switch (req)
                {
                    case 5: BeginTran(); break;
                    case 7: CommitTran(); break;
                    case 8: RollbackTran(); break;
                    case 9: break; // save point: nested work is not undone separately
                    case 0: _w.Done(0xFD, 0, 0, 0); return;
                    default: throw new SqlError(50000, "Unsupported transaction manager request " + req);
                }
                _w.Done(0xFD, 0, 0, 0);
            }
            catch (SqlError e)
            {
                _w.Error(e, null, 1);
                _w.Done(0xFD, 0x02, 0, 0);
            }
        }

        public void BeginTran()
        {
            if (TranCount == 0)
            {
                _db.Run("BEGIN IMMEDIATE", null);
                _tranIdCounter++;
                _tranId = BitConverter.GetBytes(_tranIdCounter);
                _w.EnvChangeBytes(8, _tranId, new byte[0]);
            }
            TranCount++;
        }

        public void CommitTran()
        {
            if (TranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            TranCount--;
            if (TranCount == 0)
            {
                if (_db.InTransaction) _db.Run("COMMIT", null);
                _w.EnvChangeBytes(9, new byte[0], _tranId);
            }
        }

        public void RollbackTran()
        {
            if (TranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            TranCount = 0;
            if (_db.InTransaction) _db.Run("ROLLBACK", null);
            _w.EnvChangeBytes(10, new byte[0], _tranId);
        }

        // ================= RPC =================

        void Rpc(byte[] msg)
        {
            var r = new TdsReader(msg, SkipAllHeaders(msg));
            _rpc = true;
            while (!r.Eof)
            {
                string name;
                int nameLen = r.UShort();
                if (nameLen == 0xFFFF)
                {
                    // Only id 10 is mapped. Any other numbered system procedure is looked up under
                    // the made-up name in the procedure catalog instead of being run as SQL Server
                    // would.
                    int id = r.UShort();
                    name = id == 10 ? "sp_executesql" : "#proc" + id;
                }
                else name = r.UString(nameLen);
                r.UShort(); // option flags
                var args = new List<Arg>();
                bool error = false;
                long ret = 0;
                try
                {
                    while (!r.Eof && r.Pos < msg.Length && msg[r.Pos] != 0xFF && msg[r.Pos] != 0x80)
                    {
                        var a = new Arg();
                        a.Name = r.BVarChar();
                        if (a.Name.Length == 0) a.Name = null;
                        else if (!a.Name.StartsWith("@")) a.Name = "@" + a.Name;
                        byte st = r.Byte();
                        a.Output = (st & 0x01) != 0;
                        a.IsDefault = (st & 0x02) != 0;
                        a.Value = ParamValue(r, a);
                        args.Add(a);
                    }
                    if (!r.Eof) r.Byte();
                    ret = CallByName(name, args);
                }
                catch (SqlError e)
                {
                    _w.Error(e, _curProc ?? name, 1);
                    error = true;
                    while (!r.Eof && msg[r.Pos] != 0xFF && msg[r.Pos] != 0x80) r.Pos = msg.Length;
                }
                catch (Exception e)
                {
                    _w.Error(new SqlError(50000, "Stand-in failure: " + e.Message), name, 1);
                    error = true;
                    r.Pos = msg.Length;
                }
                _curProc = null;
                _procDepth = 0;
                if (!error)
                {
                    _w.Byte(0x79);
                    _w.Int((int)ret);
                    for (int i = 0; i < args.Count; i++)
                    {
                        Arg a = args[i];
                        if (!a.Output) continue;
                        _w.Byte(0xAC);
                        _w.UShort(i);
                        _w.BVarChar(a.Name ?? "");
                        _w.Byte(0x01);
                        _w.UInt(0);
                        _w.UShort(0x0009);
                        _w.TypeInfo(a.Type, a.Scale);
                        _w.Value(a.Type, a.Scale, Columns.ToWire(a.Type, a.Value));
                    }
                }
                _w.Done(0xFE, error ? 0x02 : 0, 0, 0);
            }
        }

        /// <summary>Runs sp_executesql or a stored procedure; returns its return status.</summary>
        long CallByName(string name, List<Arg> args)
        {
            string bare = name;
            int dot = bare.LastIndexOf('.');
            if (dot >= 0) bare = bare.Substring(dot + 1);
            bare = bare.Trim('[', ']');
            if (string.Equals(bare, "sp_executesql", StringComparison.OrdinalIgnoreCase)) return ExecuteSql(args);
            return CallProc(bare, args);
        }

        long ExecuteSql(List<Arg> args)
        {
            if (args.Count == 0 || args[0].Value == null) throw new SqlError(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
            string text = Values.ToText(args[0].Value);
            var scope = new Scope();
            if (args.Count > 1 && args[1].Value != null)
            {
                string decl = Values.ToText(args[1].Value);
                var toks = Lexer.Tokenize(decl);
                int i = 0;
                while (toks[i].Kind == TokKind.Var)
                {
                    string pname = toks[i].Text;
                    i++;
                    var tsb = new StringBuilder(toks[i].Text);
                    i++;
                    if (toks[i].Kind == TokKind.LParen)
                    {
                        while (toks[i].Kind != TokKind.RParen && toks[i].Kind != TokKind.Eof) { tsb.Append(toks[i].Text); i++; }
                        tsb.Append(')');
                        i++;
                    }
                    bool output = false;
                    while (toks[i].Is("OUTPUT") || toks[i].Is("OUT") || toks[i].Is("READONLY")) { output |= !toks[i].Is("READONLY"); i++; }
                    // Values are matched to declared parameters by name only. A positional value,
                    // which SQL Server accepts, is not matched and gives error 8178.
                    Arg a = args.Skip(2).FirstOrDefault(x => string.Equals(x.Name, pname, StringComparison.OrdinalIgnoreCase));
                    if (a == null || a.IsDefault)
                        throw new SqlError(8178, "The parameterized query '(" + decl + ")" + Shorten(text) + "' expects the parameter '" + pname + "', which was not supplied.");
                    scope.Declare(pname, tsb.ToString(), a.Value);
                    if (toks[i].Kind == TokKind.Comma) i++;
                }
            }
            bool outerNoCount = _noCount;
            try
            {
                RunText(text, scope);
            }
            finally
            {
                _noCount = outerNoCount;
            }
            foreach (Arg a in args.Skip(2))
            {
                Variable v;
                if (a.Output && a.Name != null && scope.Vars.TryGetValue(a.Name, out v)) a.Value = v.Value;
            }
            return 0;
        }

        static string Shorten(string s)
        {
            return s.Length > 60 ? s.Substring(0, 60) : s;
        }

        long CallProc(string name, List<Arg> args)
        {
            CreateProcStmt def;
            if (!Catalog.Procs.TryGetValue(name, out def)) throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            var scope = new Scope();
            foreach (Arg a in args)
            {
                if (a.Name != null && !def.Params.Any(p => string.Equals(p.Name, a.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlError(8145, a.Name + " is not a parameter for procedure " + def.Name + ".");
            }
            var bound = new Dictionary<string, Arg>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < def.Params.Count; i++)
            {
                ProcParam p = def.Params[i];
                Arg a = args.FirstOrDefault(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
                if (a == null && i < args.Count && args[i].Name == null) a = args[i];
                object value;
                if (a == null || a.IsDefault)
                {
                    if (p.Default == null)
                        throw new SqlError(201, "Procedure or function '" + def.Name + "' expects parameter '" + p.Name + "', which was not supplied.");
                    value = EvalScalar(p.Default, new Scope());
                }
                else value = a.Value;
                scope.Declare(p.Name, p.Type, value);
                if (a != null) bound[p.Name] = a;
            }
            string outerProc = _curProc;
            bool outerNoCount = _noCount;
            _curProc = def.Name;
            _procDepth++;
            long ret = 0;
            try
            {
                Exec(def.Body, scope);
            }
            catch (ReturnSignal rs)
            {
                ret = rs.Value;
            }
            finally
            {
                _procDepth--;
                _noCount = outerNoCount; // SET options made inside a procedure end with it
            }
            _curProc = outerProc;
            foreach (ProcParam p in def.Params)
            {
                Arg a;
                if (p.Output && bound.TryGetValue(p.Name, out a) && a.Output) a.Value = scope.Vars[p.Name].Value;
            }
            return ret;
        }

        /// <summary>Reads one RPC parameter value (TYPE_INFO + value) into the stand-in's value form.</summary>
        static object ParamValue(TdsReader r, Arg a)
        {
            byte type = r.Byte();
            switch (type)
            {
                case 0x1F: a.Type = ColType.Int4; return null;
                case 0x30: a.Type = ColType.Int1; return (long)r.Byte();
                case 0x34: a.Type = ColType.Int2; return (long)(short)r.UShort();
                case 0x38: a.Type = ColType.Int4; return (long)r.Int();
                case 0x7F: a.Type = ColType.Int8; return r.Long();
                case 0x32: a.Type = ColType.Bit; return r.Byte() != 0 ? 1L : 0L;
                case 0x3B: a.Type = ColType.Float; return (double)BitConverter.ToSingle(r.Bytes(4), 0);
                case 0x3E: a.Type = ColType.Float; return BitConverter.ToDouble(r.Bytes(8), 0);
                case 0x3D: a.Type = ColType.DateTime; return DateTimeValue(r, 8);
                case 0x3A: a.Type = ColType.DateTime; return DateTimeValue(r, 4);
                // Money is converted to a double here rather than kept as an exact fixed-point
                // value.
                case 0x3C: a.Type = ColType.Decimal; a.Scale = 4; return MoneyValue(r, 8);
                case 0x7A: a.Type = ColType.Decimal; a.Scale = 4; return MoneyValue(r, 4);
                case 0x26:
                    {
                        int max = r.Byte();
                        a.Type = max == 1 ? ColType.Int1 : max == 2 ? ColType.Int2 : max == 4 ? ColType.Int4 : ColType.Int8;
                        int len = r.Byte();
                        switch (len)
                        {
                            case 0: return null;
                            case 1: return (long)r.Byte();
                            case 2: return (long)(short)r.UShort();
                            case 4: return (long)r.Int();
                            default: return r.Long();
                        }
                    }
                case 0x68:
                    {
                        r.Byte();
                        a.Type = ColType.Bit;
                        int len = r.Byte();
                        if (len == 0) return null;
                        return r.Byte() != 0 ? 1L : 0L;
                    }
                case 0x6D:
                    {
                        r.Byte();
                        a.Type = ColType.Float;
                        int len = r.Byte();
                        if (len == 0) return null;
                        if (len == 4) return (double)BitConverter.ToSingle(r.Bytes(4), 0);
                        return BitConverter.ToDouble(r.Bytes(8), 0);
                    }
                case 0x6F:
                    {
                        r.Byte();
                        a.Type = ColType.DateTime;
                        int len = r.Byte();
                        if (len == 0) return null;
                        return DateTimeValue(r, len);
                    }
                case 0x6E:
                    {
                        r.Byte();
                        a.Type = ColType.Decimal;
                        a.Scale = 4;
                        int len = r.Byte();
                        if (len == 0) return null;
                        return MoneyValue(r, len);
                    }
                case 0x24:
                    {
                        r.Byte();
                        a.Type = ColType.Guid;
                        int len = r.Byte();
                        if (len == 0) return null;
                        return new Guid(r.Bytes(16)).ToString().ToUpperInvariant();
                    }
                case 0x6A:
                case 0x6C:
                    {
                        r.Byte();
                        r.Byte(); // precision
                        int scale = r.Byte();
                        a.Type = ColType.Decimal;
                        a.Scale = scale;
                        int len = r.Byte();
                        if (len == 0) return null;
                        bool positive = r.Byte() == 1;
                        byte[] mag = r.Bytes(len - 1);
                        var full = new byte[16];
                        Array.Copy(mag, full, Math.Min(16, mag.Length));
                        int lo = BitConverter.ToInt32(full, 0), mid = BitConverter.ToInt32(full, 4), hi = BitConverter.ToInt32(full, 8);
                        decimal d = new decimal(lo, mid, hi, !positive, (byte)scale);
                        // The decimal is turned into a double, so digits beyond double precision
                        // are lost.
                        return (double)d;
                    }
                case 0x28:
                    {
                        a.Type = ColType.DateTime;
                        int len = r.Byte();
                        if (len == 0) return null;
                        return Values.FormatDate(DateFromBytes(r.Bytes(3)));
                    }
                case 0x29:
                case 0x2A:
                case 0x2B:
                    {
                        int scale = r.Byte();
                        // A time parameter is kept as text, and its output type is reported as
                        // nvarchar.
                        a.Type = type == 0x29 ? ColType.NVarChar : ColType.DateTime;
                        int len = r.Byte();
                        if (len == 0) return null;
                        int timeLen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        byte[] tb = r.Bytes(timeLen);
                        var full = new byte[8];
                        Array.Copy(tb, full, timeLen);
                        long units = BitConverter.ToInt64(full, 0);
                        for (int i = scale; i < 7; i++) units *= 10;
                        var time = new TimeSpan(units);
                        if (type == 0x29) return time.ToString(@"hh\:mm\:ss\.fffffff", CultureInfo.InvariantCulture);
                        DateTime date = DateFromBytes(r.Bytes(3));
                        DateTime dt = date + time;
                        if (type == 0x2B)
                        {
                            short offset = (short)r.UShort();
                            // Adding the offset gives local clock time, and the offset itself is
                            // dropped, unlike SQL Server's datetimeoffset.
                            dt = dt.AddMinutes(offset);
                        }
                        return Values.FormatDate(dt);
                    }
                case 0xE7:
                case 0xEF:
                case 0xA7:
                case 0xAF:
                    {
                        int max = r.UShort();
                        // The collation bytes are skipped, so non-Unicode text is always decoded
                        // as Latin-1 rather than by its collation's code page.
                        r.Bytes(5);
                        bool unicode = type == 0xE7 || type == 0xEF;
                        a.Type = max == 0xFFFF ? ColType.NVarCharMax : ColType.NVarChar;
                        byte[] b;
                        if (max == 0xFFFF) b = r.Plp();
                        else
                        {
                            int len = r.UShort();
                            b = len == 0xFFFF ? null : r.Bytes(len);
                        }
                        if (b == null) return null;
                        return unicode ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
                    }
                case 0xA5:
                case 0xAD:
                    {
                        int max = r.UShort();
                        a.Type = max == 0xFFFF ? ColType.VarBinaryMax : ColType.VarBinary;
                        if (max == 0xFFFF) return r.Plp();
                        int len = r.UShort();
                        return len == 0xFFFF ? null : r.Bytes(len);
                    }
                case 0x63:
                case 0x23:
                case 0x22:
                    {
                        r.Int();
                        if (type != 0x22) r.Bytes(5);
                        a.Type = type == 0x22 ? ColType.VarBinaryMax : ColType.NVarCharMax;
                        int len = r.Int();
                        if (len == -1) return null;
                        byte[] b = r.Bytes(len);
                        if (type == 0x22) return b;
                        return type == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
                    }
                case 0xF1:
                    {
                        a.Type = ColType.NVarCharMax;
                        if (r.Byte() != 0)
                        {
                            r.BVarChar();
                            r.BVarChar();
                            r.UsVarChar();
                        }
                        byte[] b = r.Plp();
                        return b == null ? null : Encoding.Unicode.GetString(b);
                    }
                default:
                    // Parameter types not listed above are rejected here, while SQL Server accepts
                    // them.
                    throw new SqlError(50000, "The SQL Server stand-in does not support parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        static DateTime DateFromBytes(byte[] b)
        {
            int days = b[0] | (b[1] << 8) | (b[2] << 16);
            return new DateTime(1, 1, 1).AddDays(days);
        }

        static string DateTimeValue(TdsReader r, int len)
        {
            DateTime d;
            if (len == 4)
            {
                int days = r.UShort();
                int minutes = r.UShort();
                d = new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes);
            }
            else
            {
                int days = r.Int();
                uint ticks = r.UInt();
                d = new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 10.0 / 3.0));
            }
            return Values.FormatDate(d);
        }

        static double MoneyValue(TdsReader r, int len)
        {
            if (len == 4) return r.Int() / 10000.0;
            long hi = r.Int();
            long lo = r.UInt();
            return ((hi << 32) | lo) / 10000.0;
        }
    }
}

namespace SqlServerStandIn
{
    sealed partial class Session
    {
        /// <summary>Runs one batch of a db/*.sql file at start; returns the error text or null.</summary>
        public string RunLoadBatch(string sql)
        {
            _w.Clear();
            try
            {
                RunText(sql, new Scope());
                return null;
            }
            catch (SqlError e)
            {
                return e.Message;
            }
            finally
            {
                _w.Clear();
            }
        }
    }
}
