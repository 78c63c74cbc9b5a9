/*
 * Executes parsed T-SQL statements for one client session. Control flow, variables, TRY/CATCH,
 * RAISERROR/THROW and EXEC run in C#, while other expressions, conditions and data statements are
 * rewritten into SQLite SQL and run through Db. Results with columns are written as result rows
 * whose column types Columns picks from the declared types and the values; other statements send a
 * done record with their row count unless NOCOUNT is on. DDL is translated into SQLite forms, and
 * procedures are kept both in the catalog and in the __procs table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>The T-SQL statement interpreter: control flow and variables here, each SQL statement on SQLite.</summary>
    sealed partial class Session
    {
        void Exec(Stmt s, Scope sc)
        {
            switch (s)
            {
                case BlockStmt b:
                    foreach (Stmt x in b.Body) Exec(x, sc);
                    break;
                case IfStmt st:
                    if (EvalCond(st.Cond, sc)) Exec(st.Then, sc);
                    else if (st.Else != null) Exec(st.Else, sc);
                    break;
                case WhileStmt st:
                    while (EvalCond(st.Cond, sc))
                    {
                        try
                        {
                            Exec(st.Body, sc);
                        }
                        catch (LoopSignal ls)
                        {
                            if (!ls.IsContinue) break;
                        }
                    }
                    break;
                case BreakStmt st:
                    throw new LoopSignal { IsContinue = st.IsContinue };
                case TryStmt st:
                    try
                    {
                        Exec(st.Try, sc);
                    }
                    catch (SqlError e)
                    {
                        LastErrorMessage = e.Message;
                        LastErrorNumber = e.Number;
                        Exec(st.Catch, sc);
                    }
                    break;
                case DeclareStmt st:
                    foreach (DeclareItem item in st.Items)
                    {
                        object v = item.Init != null ? EvalScalar(item.Init, sc) : null;
                        sc.Declare(item.Name, item.Type, v);
                    }
                    break;
                case SetVarStmt st:
                    {
                        List<Tok> expr = st.Expr;
                        if (st.Op != "=")
                        {
                            expr = new List<Tok> { new Tok(TokKind.Var, st.Name, 0), new Tok(TokKind.Op, st.Op.Substring(0, 1), 0), new Tok(TokKind.LParen, "(", 0) };
                            expr.AddRange(st.Expr);
                            expr.Add(new Tok(TokKind.RParen, ")", 0));
                        }
                        sc.Set(st.Name, EvalScalar(expr, sc));
                        RowCount = 1;
                        break;
                    }
                case SetOptionStmt st:
                    if (st.Tokens.Count >= 2 && st.Tokens[0].Is("NOCOUNT")) _noCount = st.Tokens[1].Is("ON");
                    break;
                case SqlStmt st:
                    ExecSql(st, sc);
                    break;
                case ExecStmt st:
                    ExecExec(st.Tokens, sc);
                    break;
                case ReturnStmt st:
                    {
                        long v = 0;
                        if (st.Expr != null) v = Values.ToLong(EvalScalar(st.Expr, sc)) ?? 0;
                        throw new ReturnSignal { Value = v };
                    }
                case TranStmt st:
                    switch (st.Kind)
                    {
                        case "BEGIN": BeginTran(); break;
                        case "COMMIT": CommitTran(); break;
                        case "ROLLBACK": RollbackTran(); break;
                    }
                    break;
                case RaiseStmt st:
                    Raise(st, sc);
                    break;
                case CreateProcStmt st:
                    CreateProc(st);
                    break;
                case NoopStmt _:
                    break;
                default:
                    throw new SqlError(50000, "Unsupported statement.");
            }
        }

        void Raise(RaiseStmt st, Scope sc)
        {
            var args = Rewriter.SplitArgs(st.Args, 0, st.Args.Count);
            if (!st.IsThrow)
            {
                // RAISERROR (msg, severity, state [, args]) [WITH …]
                List<Tok> t = st.Args;
                int end = t.Count;
                if (t.Count > 0 && t[0].Kind == TokKind.LParen) { end = Rewriter.MatchParen(t, 0, t.Count); args = Rewriter.SplitArgs(t, 1, end); }
                if (args.Count < 3) throw new SqlError(102, "Incorrect syntax near 'RAISERROR'.");
                object msg = EvalScalar(t.GetRange(args[0][0], args[0][1] - args[0][0]), sc);
                long sev = Values.ToLong(EvalScalar(t.GetRange(args[1][0], args[1][1] - args[1][0]), sc)) ?? 16;
                var fmtArgs = new List<object>();
                for (int i = 3; i < args.Count; i++) fmtArgs.Add(EvalScalar(t.GetRange(args[i][0], args[i][1] - args[i][0]), sc));
                string text = Format(Values.ToText(msg) ?? "", fmtArgs);
                // A severity of 10 or less returns without sending anything, where SQL Server
                // would send the text as an informational message.
                if (sev <= 10) return;
                // Severities above 16 are reported as 16, unlike SQL Server, which keeps user
                // severities up to 18.
                throw new SqlError(50000, text, (byte)Math.Min(sev, 16));
            }
            if (st.Args.Count == 0)
            {
                if (LastErrorMessage == null) throw new SqlError(10704, "To rethrow an error, a THROW statement must be used inside a CATCH block.");
                throw new SqlError(LastErrorNumber, LastErrorMessage);
            }
            if (args.Count < 3) throw new SqlError(102, "Incorrect syntax near 'THROW'.");
            long num = Values.ToLong(EvalScalar(st.Args.GetRange(args[0][0], args[0][1] - args[0][0]), sc)) ?? 50000;
            string m = Values.ToText(EvalScalar(st.Args.GetRange(args[1][0], args[1][1] - args[1][0]), sc));
            throw new SqlError((int)num, m);
        }

        static string Format(string fmt, List<object> args)
        {
            var sb = new StringBuilder();
            int ai = 0;
            for (int i = 0; i < fmt.Length; i++)
            {
                if (fmt[i] == '%' && i + 1 < fmt.Length)
                {
                    int j = i + 1;
                    while (j < fmt.Length && "-+ #0123456789.".IndexOf(fmt[j]) >= 0) j++;
                    if (j < fmt.Length && "sdiuxXo".IndexOf(fmt[j]) >= 0)
                    {
                        sb.Append(ai < args.Count ? Values.ToText(args[ai]) ?? "(null)" : "");
                        ai++;
                        i = j;
                        continue;
                    }
                    if (fmt[i + 1] == '%') { sb.Append('%'); i++; continue; }
                }
                sb.Append(fmt[i]);
            }
            return sb.ToString();
        }

        void CreateProc(CreateProcStmt st)
        {
            if (!st.Alter && Catalog.Procs.ContainsKey(st.Name))
                throw new SqlError(2714, "There is already an object named '" + st.Name + "' in the database.");
            Catalog.Procs[st.Name] = st;
            var p = new Dictionary<string, object> { { "@n", st.Name }, { "@b", st.Text } };
            _db.Run("INSERT OR REPLACE INTO main.__procs (name, body) VALUES (@n, @b)", p);
        }

        // ---------------- expressions ----------------

        object EvalScalar(List<Tok> expr, Scope sc)
        {
            if (expr.Count == 1)
            {
                Tok t = expr[0];
                switch (t.Kind)
                {
                    case TokKind.Number:
                        {
                            long l;
                            if (long.TryParse(t.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
                            return double.Parse(t.Text, CultureInfo.InvariantCulture);
                        }
                    case TokKind.Str:
                    case TokKind.NStr:
                        return t.Text;
                    case TokKind.Var:
                        {
                            Variable v;
                            if (!sc.Vars.TryGetValue(t.Text, out v)) throw new SqlError(137, "Must declare the scalar variable \"" + t.Text + "\".");
                            return v.Value;
                        }
                    case TokKind.Ident:
                        if (t.Is("NULL")) return null;
                        break;
                }
            }
            var rw = new Rewriter(this, sc);
            string sql = "SELECT " + rw.Rewrite(expr);
            SqlResult r = _db.Run(sql, rw.Params);
            if (r.Rows.Count == 0 || r.Rows[0].Length == 0) return null;
            return r.Rows[0][0];
        }

        bool EvalCond(List<Tok> cond, Scope sc)
        {
            var rw = new Rewriter(this, sc);
            string sql = "SELECT CASE WHEN " + rw.Rewrite(cond) + " THEN 1 ELSE 0 END";
            SqlResult r = _db.Run(sql, rw.Params);
            return r.Rows.Count > 0 && Values.ToLong(r.Rows[0][0]) == 1;
        }

        // ---------------- EXEC ----------------

        void ExecExec(List<Tok> t, Scope sc)
        {
            if (t.Count == 0) throw new SqlError(102, "Incorrect syntax near 'EXEC'.");
            if (t[0].Kind == TokKind.LParen)
            {
                int m = Rewriter.MatchParen(t, 0, t.Count);
                string dyn = Values.ToText(EvalScalar(t.GetRange(1, m - 1), sc));
                bool outerNoCount = _noCount;
                try
                {
                    RunText(dyn ?? "", new Scope());
                }
                finally
                {
                    _noCount = outerNoCount;
                }
                return;
            }
            int i = 0;
            string retVar = null;
            if (t[0].Kind == TokKind.Var && t.Count > 1 && t[1].IsOp("="))
            {
                retVar = t[0].Text;
                i = 2;
            }
            string name;
            if (t[i].Kind == TokKind.Var) name = Values.ToText(EvalScalar(new List<Tok> { t[i] }, sc));
            else name = t[i].Text;
            i++;
            while (i + 1 < t.Count && t[i].Kind == TokKind.Dot)
            {
                if (t[i + 1].Kind == TokKind.Dot) { i++; continue; }
                name = t[i + 1].Text;
                i += 2;
            }
            var args = new List<Arg>();
            foreach (int[] range in Rewriter.SplitArgs(t, i, t.Count))
            {
                var part = t.GetRange(range[0], range[1] - range[0]);
                if (part.Count == 0) continue;
                var a = new Arg();
                if (part.Count >= 2 && part[0].Kind == TokKind.Var && part[1].IsOp("="))
                {
                    a.Name = part[0].Text;
                    part = part.GetRange(2, part.Count - 2);
                }
                if (part.Count > 1 && (part[part.Count - 1].Is("OUTPUT") || part[part.Count - 1].Is("OUT")))
                {
                    a.Output = true;
                    part = part.GetRange(0, part.Count - 1);
                }
                if (part.Count == 1 && part[0].Is("DEFAULT")) a.IsDefault = true;
                else
                {
                    if (a.Output && part.Count == 1 && part[0].Kind == TokKind.Var) a.OutVar = part[0].Text;
                    a.Value = EvalScalar(part, sc);
                }
                args.Add(a);
            }
            long ret = CallByName(name, args);
            foreach (Arg a in args)
                if (a.OutVar != null) sc.Set(a.OutVar, a.Value);
            if (retVar != null) sc.Set(retVar, ret);
        }

        // ---------------- SQL statements ----------------

        void ExecSql(SqlStmt st, Scope sc)
        {
            List<Tok> t = st.Tokens;
            switch (st.Kind)
            {
                case "SELECT":
                    {
                        int into = FindTopLevel(t, "INTO");
                        if (into > 0)
                        {
                            SelectInto(t, into, sc);
                            return;
                        }
                        if (IsAssignSelect(t))
                        {
                            SelectAssign(t, sc);
                            return;
                        }
                        RunAndSend(t, sc, 0xC1);
                        return;
                    }
                case "INSERT":
                    RunAndSend(t, sc, 0xC3);
                    return;
                case "UPDATE":
                    RunAndSend(t, sc, 0xC5);
                    return;
                case "DELETE":
                    RunAndSend(t, sc, 0xC4);
                    return;
                case "WITH":
                    RunAndSend(t, sc, 0xC1);
                    return;
                case "TRUNCATE":
                    {
                        // TRUNCATE becomes a DELETE, which leaves SQLite's AUTOINCREMENT counter
                        // in place, so unlike SQL Server the identity does not restart at its
                        // seed.
                        var del = new List<Tok> { new Tok(TokKind.Ident, "DELETE", 0), new Tok(TokKind.Ident, "FROM", 0) };
                        int k = 1;
                        if (k < t.Count && t[k].Is("TABLE")) k++;
                        del.AddRange(t.Skip(k));
                        RunStatement(del, sc);
                        return;
                    }
                case "CREATE":
                    CreateObject(t, sc);
                    return;
                case "DROP":
                    Drop(t, sc);
                    return;
                case "ALTER":
                    AlterTable(t, sc);
                    return;
                default:
                    throw new SqlError(50000, "The SQL Server stand-in does not support " + st.Kind + " statements.");
            }
        }

        static int FindTopLevel(List<Tok> t, string word)
        {
            int depth = 0;
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Kind == TokKind.LParen) depth++;
                else if (t[i].Kind == TokKind.RParen) depth--;
                else if (depth == 0 && t[i].Is(word)) return i;
            }
            return -1;
        }

        static int SelectListStart(List<Tok> t)
        {
            int j = 1;
            if (j < t.Count && (t[j].Is("DISTINCT") || t[j].Is("ALL"))) j++;
            if (j < t.Count && t[j].Is("TOP"))
            {
                j++;
                if (t[j].Kind == TokKind.LParen) j = Rewriter.MatchParen(t, j, t.Count) + 1;
                else j++;
            }
            return j;
        }

        static bool IsAssignSelect(List<Tok> t)
        {
            int j = SelectListStart(t);
            return j + 1 < t.Count && t[j].Kind == TokKind.Var && t[j + 1].Kind == TokKind.Op
                && (t[j + 1].Text == "=" || t[j + 1].Text == "+=");
        }

        /// <summary>SELECT @a = expr, @b = expr FROM …: runs the plain select and assigns the last row.</summary>
        void SelectAssign(List<Tok> t, Scope sc)
        {
            int j = SelectListStart(t);
            var plain = new List<Tok>(t.GetRange(0, j));
            var targets = new List<string>();
            var ops = new List<string>();
            int depth = 0;
            int k = j;
            int itemStart = j;
            int end = t.Count;
            for (; k < t.Count; k++)
            {
                if (t[k].Kind == TokKind.LParen) depth++;
                else if (t[k].Kind == TokKind.RParen) depth--;
                else if (depth == 0 && (t[k].Is("FROM") || t[k].Is("WHERE") || t[k].Is("GROUP") || t[k].Is("ORDER") || t[k].Is("UNION") || t[k].Is("HAVING")))
                {
                    end = k;
                    break;
                }
            }
            foreach (int[] r in Rewriter.SplitArgs(t, j, end))
            {
                if (r[1] - r[0] < 3 || t[r[0]].Kind != TokKind.Var || t[r[0] + 1].Kind != TokKind.Op)
                    throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
                targets.Add(t[r[0]].Text);
                ops.Add(t[r[0] + 1].Text);
                if (plain.Count > j) plain.Add(new Tok(TokKind.Comma, ",", 0));
                if (t[r[0] + 1].Text == "+=")
                {
                    plain.Add(t[r[0]]);
                    plain.Add(new Tok(TokKind.Op, "+", 0));
                    plain.Add(new Tok(TokKind.LParen, "(", 0));
                    plain.AddRange(t.GetRange(r[0] + 2, r[1] - r[0] - 2));
                    plain.Add(new Tok(TokKind.RParen, ")", 0));
                }
                else plain.AddRange(t.GetRange(r[0] + 2, r[1] - r[0] - 2));
            }
            plain.AddRange(t.Skip(end));
            var rw = new Rewriter(this, sc);
            SqlResult res = _db.Run(rw.Rewrite(plain), rw.Params);
            foreach (object[] row in res.Rows)
                for (int c = 0; c < targets.Count; c++) sc.Set(targets[c], row[c]);
            RowCount = res.Rows.Count;
        }

        void SelectInto(List<Tok> t, int into, Scope sc)
        {
            int k = into + 1;
            string table = t[k].Text;
            k++;
            while (k + 1 < t.Count && t[k].Kind == TokKind.Dot) { table = t[k + 1].Text; k += 2; }
            var sel = new List<Tok>(t.GetRange(0, into));
            sel.AddRange(t.Skip(k));
            var rw = new Rewriter(this, sc);
            string sql = (table.StartsWith("#") ? "CREATE TEMP TABLE " : "CREATE TABLE ") + Rewriter.QuoteIdent(table) + " AS " + rw.Rewrite(sel);
            _db.Run(sql, rw.Params);
            SqlResult cnt = _db.Run("SELECT count(*) FROM " + Rewriter.QuoteIdent(table), null);
            RowCount = (long)cnt.Rows[0][0];
            if (!_noCount) _w.Done(DoneToken, 0x11, 0xC1, RowCount);
        }

        byte DoneToken => (_rpc || _procDepth > 0) ? (byte)0xFF : (byte)0xFD;

        SqlResult RunStatement(List<Tok> t, Scope sc)
        {
            var rw = new Rewriter(this, sc);
            return _db.Run(rw.Rewrite(t), rw.Params);
        }

        void RunAndSend(List<Tok> t, Scope sc, int curCmd)
        {
            SqlResult r = RunStatement(t, sc);
            if (r.HasColumns)
            {
                SendResult(r);
                RowCount = r.Rows.Count;
                return;
            }
            RowCount = r.Changes;
            if (curCmd == 0xC3 && r.Changes > 0) LastIdentity = r.LastRowId;
            if (curCmd == 0xC1) curCmd = 0xC5;
            if (!_noCount) _w.Done(DoneToken, 0x11, curCmd, r.Changes);
        }

        void SendResult(SqlResult r)
        {
            int n = r.Names.Count;
            var types = new ColType[n];
            var scales = new int[n];
            for (int c = 0; c < n; c++) Columns.Decide(r, c, out types[c], out scales[c]);
            _w.Byte(0x81);
            _w.UShort(n);
            for (int c = 0; c < n; c++)
            {
                _w.UInt(0);
                _w.UShort(0x0009);
                _w.TypeInfo(types[c], scales[c]);
                _w.BVarChar(ColumnName(r.Names[c]));
            }
            foreach (object[] row in r.Rows)
            {
                _w.Byte(0xD1);
                for (int c = 0; c < n; c++) _w.Value(types[c], scales[c], Columns.ToWire(types[c], row[c]));
            }
            _w.Done(DoneToken, _noCount ? 0x01 : 0x11, 0xC1, r.Rows.Count);
        }

        /// <summary>SQL Server gives no name to an expression without an alias (SQLite gives its text).</summary>
        static string ColumnName(string name)
        {
            foreach (char ch in name)
                if (!(char.IsLetterOrDigit(ch) || ch == '_' || ch == '#' || ch == '@' || ch == '$')) return "";
            return name;
        }

        // ---------------- DDL ----------------

        void CreateObject(List<Tok> t, Scope sc)
        {
            int k = 1;
            if (t[k].Is("TABLE"))
            {
                CreateTable(t, sc);
                return;
            }
            bool unique = false;
            while (k < t.Count && (t[k].Is("UNIQUE") || t[k].Is("CLUSTERED") || t[k].Is("NONCLUSTERED")))
            {
                if (t[k].Is("UNIQUE")) unique = true;
                k++;
            }
            if (t[k].Is("INDEX"))
            {
                // CREATE [UNIQUE] INDEX name ON table (cols) [INCLUDE (…)] [WITH (…)] [ON …]
                string idx = t[k + 1].Text;
                int on = k + 2;
                if (!t[on].Is("ON")) throw new SqlError(102, "Incorrect syntax near CREATE INDEX.");
                int open = on + 1;
                while (open < t.Count && t[open].Kind != TokKind.LParen) open++;
                int close = Rewriter.MatchParen(t, open, t.Count);
                var rw = new Rewriter(this, sc);
                string table = rw.Rw(t, on + 1, open);
                var cols = new List<string>();
                foreach (int[] r in Rewriter.SplitArgs(t, open + 1, close)) cols.Add(rw.Rw(t, r[0], r[1]));
                _db.Run("CREATE " + (unique ? "UNIQUE " : "") + "INDEX IF NOT EXISTS " + Rewriter.QuoteIdent(idx) + " ON " + table + " (" + string.Join(", ", cols) + ")", null);
                return;
            }
            if (t[k].Is("VIEW"))
            {
                RunStatement(t, sc);
                return;
            }
            throw new SqlError(50000, "The SQL Server stand-in does not support CREATE " + t[k].Text + ".");
        }

        void CreateTable(List<Tok> t, Scope sc)
        {
            int k = 2;
            string table = t[k].Text;
            k++;
            while (k + 1 < t.Count && t[k].Kind == TokKind.Dot) { table = t[k + 1].Text; k += 2; }
            if (t[k].Kind != TokKind.LParen) throw new SqlError(102, "Incorrect syntax near '" + t[k] + "'.");
            int close = Rewriter.MatchParen(t, k, t.Count);
            var items = Rewriter.SplitArgs(t, k + 1, close);
            var rw = new Rewriter(this, sc);
            string identityCol = null;
            var colDefs = new List<string>();
            var constraints = new List<int[]>();
            foreach (int[] r in items)
            {
                Tok first = t[r[0]];
                if (first.Is("CONSTRAINT") || first.Is("PRIMARY") || first.Is("UNIQUE") || first.Is("FOREIGN") || first.Is("CHECK") || first.Is("INDEX"))
                {
                    constraints.Add(r);
                    continue;
                }
                bool isIdentity;
                string cdef = ColumnDef(t, r[0], r[1], rw, out isIdentity);
                colDefs.Add(cdef);
                if (isIdentity)
                {
                    identityCol = first.Text;
                    if (cdef.EndsWith(" integer PRIMARY KEY AUTOINCREMENT")) BigIdentity.Columns[table + "." + first.Text] = true;
                }
            }
            foreach (int[] r in constraints)
            {
                int j = r[0];
                if (t[j].Is("CONSTRAINT")) j += 2;
                // Table-level foreign keys, CHECK constraints and inline INDEX definitions are
                // dropped, so the created table does not enforce them as SQL Server would.
                if (t[j].Is("INDEX") || t[j].Is("FOREIGN") || t[j].Is("CHECK")) continue;
                bool pk = t[j].Is("PRIMARY");
                j += pk ? 2 : 1;
                while (t[j].Is("CLUSTERED") || t[j].Is("NONCLUSTERED")) j++;
                if (t[j].Kind != TokKind.LParen) continue;
                int m = Rewriter.MatchParen(t, j, r[1]);
                var cols = new List<string>();
                foreach (int[] c in Rewriter.SplitArgs(t, j + 1, m))
                {
                    var colName = t[c[0]].Text;
                    cols.Add(Rewriter.QuoteIdent(colName));
                }
                if (pk && identityCol != null && cols.Count == 1 && string.Equals(cols[0], Rewriter.QuoteIdent(identityCol), StringComparison.OrdinalIgnoreCase)) continue;
                colDefs.Add((pk && identityCol == null ? "PRIMARY KEY" : "UNIQUE") + " (" + string.Join(", ", cols) + ")");
            }
            string sql = (table.StartsWith("#") ? "CREATE TEMP TABLE " : "CREATE TABLE ") + Rewriter.QuoteIdent(table) + " (\n  " + string.Join(",\n  ", colDefs) + "\n)";
            _db.Run(sql, rw.Params);
        }

        /// <summary>
        /// One column definition in SQLite form. The declared SQL Server type stays as written
        /// (the result column types follow it); IDENTITY becomes INTEGER PRIMARY KEY AUTOINCREMENT,
        /// written "integer" for BIGINT so that the results still send it as bigint.
        /// </summary>
        static string ColumnDef(List<Tok> t, int s, int e, Rewriter rw, out bool isIdentity)
        {
            isIdentity = false;
            string name = t[s].Text;
            int i = s + 1;
            string type = "";
            if (i < e && t[i].IsName && !t[i].Is("AS"))
            {
                type = t[i].Text;
                i++;
                if (i < e && t[i].Kind == TokKind.LParen)
                {
                    int m = Rewriter.MatchParen(t, i, e);
                    string inner = string.Concat(t.GetRange(i + 1, m - i - 1).Select(x => x.Text));
                    if (string.Equals(inner, "MAX", StringComparison.OrdinalIgnoreCase))
                        type = type.ToUpperInvariant().Contains("BINARY") ? "IMAGE" : "NTEXT";
                    else type += "(" + inner + ")";
                    i = m + 1;
                }
            }
            else if (i < e && t[i].Is("AS"))
            {
                // computed column: kept as a generated column
                return Rewriter.QuoteIdent(name) + " AS (" + rw.Rw(t, i + 1, e) + ") VIRTUAL";
            }
            var parts = new List<string>();
            bool pk = false;
            bool notNull = false;
            string def = null;
            while (i < e)
            {
                Tok k = t[i];
                if (k.Is("IDENTITY"))
                {
                    isIdentity = true;
                    i++;
                    // The seed and increment of IDENTITY(seed, increment) are ignored; the column
                    // numbers as SQLite AUTOINCREMENT does, from 1 in steps of 1.
                    if (i < e && t[i].Kind == TokKind.LParen) i = Rewriter.MatchParen(t, i, e) + 1;
                    continue;
                }
                if (k.Is("NOT") && i + 1 < e && t[i + 1].Is("NULL")) { notNull = true; i += 2; continue; }
                if (k.Is("NULL")) { i++; continue; }
                if (k.Is("PRIMARY") && i + 1 < e && t[i + 1].Is("KEY")) { pk = true; i += 2; continue; }
                if (k.Is("CLUSTERED") || k.Is("NONCLUSTERED") || k.Is("ROWGUIDCOL") || k.Is("SPARSE")) { i++; continue; }
                if (k.Is("CONSTRAINT")) { i += 2; continue; }
                if (k.Is("UNIQUE")) { parts.Add("UNIQUE"); i++; continue; }
                // An explicit collation is ignored; character columns get NOCASE below instead.
                if (k.Is("COLLATE")) { i += 2; continue; }
                if (k.Is("DEFAULT"))
                {
                    i++;
                    int ds = i;
                    if (t[i].Kind == TokKind.LParen) i = Rewriter.MatchParen(t, i, e) + 1;
                    else
                    {
                        if (t[i].IsOp("-") || t[i].IsOp("+")) i++;
                        i++;
                        if (i < e && t[i].Kind == TokKind.LParen) i = Rewriter.MatchParen(t, i, e) + 1;
                    }
                    def = DefaultExpr(t, ds, i, rw);
                    continue;
                }
                if (k.Is("REFERENCES"))
                {
                    // Column-level REFERENCES and CHECK clauses are read past and not enforced.
                    i += 2;
                    while (i < e && t[i].Kind == TokKind.Dot) i += 2;
                    if (i < e && t[i].Kind == TokKind.LParen) i = Rewriter.MatchParen(t, i, e) + 1;
                    while (i < e && t[i].Is("ON")) { i += 2; if (i < e && (t[i].Is("ACTION") || t[i].Is("NULL") || t[i].Is("DEFAULT"))) i++; }
                    continue;
                }
                if (k.Is("CHECK"))
                {
                    i++;
                    if (i < e && t[i].Kind == TokKind.LParen) i = Rewriter.MatchParen(t, i, e) + 1;
                    continue;
                }
                throw new SqlError(102, "Incorrect syntax near '" + k + "' in the definition of column " + name + ".");
            }
            string b = Values.BaseType(type);
            if (isIdentity)
                return Rewriter.QuoteIdent(name) + (b == "BIGINT" ? " integer" : " INTEGER") + " PRIMARY KEY AUTOINCREMENT";
            var sb = new StringBuilder(Rewriter.QuoteIdent(name) + " " + type);
            if (pk) sb.Append(" PRIMARY KEY");
            if (notNull) sb.Append(" NOT NULL");
            foreach (string p in parts) sb.Append(' ').Append(p);
            if (def != null) sb.Append(" DEFAULT ").Append(def);
            if (Values.IsCharType(type))
            {
                sb.Append(" COLLATE NOCASE");
                CharColumns.Names[name] = true;
            }
            return sb.ToString();
        }

        static string DefaultExpr(List<Tok> t, int s, int e, Rewriter rw)
        {
            // strip the redundant parentheses SQL Server scripts put around defaults
            while (e - s >= 2 && t[s].Kind == TokKind.LParen && Rewriter.MatchParen(t, s, e) == e - 1) { s++; e--; }
            if (e - s == 1 && t[s].Is("CURRENT_TIMESTAMP")) return "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))";
            if (e - s == 3 && t[s].Kind == TokKind.Ident && t[s + 1].Kind == TokKind.LParen && t[s + 2].Kind == TokKind.RParen)
            {
                string f = t[s].Text.ToUpperInvariant();
                if (f == "GETDATE" || f == "SYSDATETIME") return "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))";
                if (f == "GETUTCDATE" || f == "SYSUTCDATETIME") return "(strftime('%Y-%m-%d %H:%M:%f','now'))";
                if (f == "NEWID") return "(upper(substr(hex(randomblob(16)),1,8)||'-'||substr(hex(randomblob(16)),1,4)||'-4'||substr(hex(randomblob(16)),1,3)||'-A'||substr(hex(randomblob(16)),1,3)||'-'||substr(hex(randomblob(16)),1,12)))";
            }
            return "(" + rw.Rw(t, s, e) + ")";
        }

        void Drop(List<Tok> t, Scope sc)
        {
            if (t.Count > 1 && (t[1].Is("PROC") || t[1].Is("PROCEDURE")))
            {
                int k = 2;
                bool ifExists = false;
                if (t[k].Is("IF") && t[k + 1].Is("EXISTS")) { ifExists = true; k += 2; }
                string name = t[k].Text;
                k++;
                while (k + 1 < t.Count && t[k].Kind == TokKind.Dot) { name = t[k + 1].Text; k += 2; }
                CreateProcStmt removed;
                if (!Catalog.Procs.TryRemove(name, out removed) && !ifExists)
                    throw new SqlError(3701, "Cannot drop the procedure '" + name + "', because it does not exist or you do not have permission.");
                _db.Run("DELETE FROM main.__procs WHERE name = @n", new Dictionary<string, object> { { "@n", name } });
                return;
            }
            if (t.Count > 1 && t[1].Is("INDEX"))
            {
                _db.Run("DROP INDEX IF EXISTS " + Rewriter.QuoteIdent(t[2].Text), null);
                return;
            }
            RunStatement(t, sc);
        }

        void AlterTable(List<Tok> t, Scope sc)
        {
            if (t.Count < 4 || !t[1].Is("TABLE")) throw new SqlError(50000, "The SQL Server stand-in supports only ALTER TABLE.");
            int k = 2;
            string table = t[k].Text;
            k++;
            while (k + 1 < t.Count && t[k].Kind == TokKind.Dot) { table = t[k + 1].Text; k += 2; }
            var rw = new Rewriter(this, sc);
            if (t[k].Is("ADD"))
            {
                k++;
                if (t[k].Is("CONSTRAINT") || t[k].Is("PRIMARY") || t[k].Is("FOREIGN") || t[k].Is("UNIQUE") || t[k].Is("CHECK") || t[k].Is("DEFAULT"))
                    return; // constraints added later are not enforced by the stand-in
                foreach (int[] r in Rewriter.SplitArgs(t, k, t.Count))
                {
                    bool ident;
                    string def = ColumnDef(t, r[0], r[1], rw, out ident);
                    _db.Run("ALTER TABLE " + Rewriter.QuoteIdent(table) + " ADD COLUMN " + def, rw.Params);
                }
                return;
            }
            if (t[k].Is("DROP") && t[k + 1].Is("COLUMN"))
            {
                foreach (int[] r in Rewriter.SplitArgs(t, k + 2, t.Count))
                    _db.Run("ALTER TABLE " + Rewriter.QuoteIdent(table) + " DROP COLUMN " + Rewriter.QuoteIdent(t[r[0]].Text), null);
                return;
            }
            if (t[k].Is("DROP") || t[k].Is("NOCHECK") || t[k].Is("CHECK") || t[k].Is("WITH")) return;
            throw new SqlError(50000, "The SQL Server stand-in does not support this ALTER TABLE form.");
        }
    }

    /// <summary>Decides the TDS type of a result column from its declared type and its values.</summary>
    static class Columns
    {
        public static void Decide(SqlResult r, int c, out ColType type, out int scale)
        {
            scale = 0;
            string decl = r.DeclTypes[c];
            if (r.Origins[c] != null && BigIdentity.Columns.ContainsKey(r.Origins[c])) decl = "BIGINT";
            ColType? t = FromDecl(decl);
            if (t != null && Fits(t.Value, r, c))
            {
                type = t.Value;
                if (type == ColType.NVarChar && AnyLong(r, c)) type = ColType.NVarCharMax;
                if (type == ColType.Int4 && !AllInt32(r, c)) type = ColType.Int8;
                // The decimal scale comes from the values (at least 2, at most 10), not from the
                // declared scale; e.g. a DECIMAL(18,4) column holding only 1.5 is sent with scale
                // 2.
                if (type == ColType.Decimal) scale = DecimalScale(r, c);
                return;
            }
            type = Infer(r, c);
            if (type == ColType.NVarChar && AnyLong(r, c)) type = ColType.NVarCharMax;
        }

        static ColType? FromDecl(string decl)
        {
            if (string.IsNullOrEmpty(decl)) return null;
            if (decl == "integer") return ColType.Int8;
            string b = Values.BaseType(decl);
            switch (b)
            {
                case "INTEGER":
                case "INT": return ColType.Int4;
                case "BIGINT": return ColType.Int8;
                case "SMALLINT": return ColType.Int2;
                case "TINYINT": return ColType.Int1;
                case "BIT": return ColType.Bit;
                case "FLOAT":
                case "REAL":
                case "DOUBLE": return ColType.Float;
                case "DECIMAL":
                case "NUMERIC":
                case "MONEY":
                // MONEY and SMALLMONEY are sent as decimal columns, not with SQL Server's money
                // types.
                case "SMALLMONEY": return ColType.Decimal;
                case "DATETIME":
                case "DATE":
                case "SMALLDATETIME":
                // DATE, SMALLDATETIME and DATETIME2 all go out with the one DateTime column type,
                // where SQL Server reports each by its own type.
                case "DATETIME2": return ColType.DateTime;
                case "UNIQUEIDENTIFIER": return ColType.Guid;
                case "NTEXT":
                case "TEXT":
                case "XML": return ColType.NVarCharMax;
                case "VARBINARY":
                case "BINARY": return ColType.VarBinary;
                case "IMAGE":
                case "BLOB": return ColType.VarBinaryMax;
            }
            if (b.Contains("CHAR")) return ColType.NVarChar;
            return null;
        }

        static bool Fits(ColType t, SqlResult r, int c)
        {
            foreach (object[] row in r.Rows)
            {
                object v = row[c];
                if (v == null) continue;
                try
                {
                    ToWire(t, v);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        static bool AnyLong(SqlResult r, int c)
        {
            foreach (object[] row in r.Rows)
                if (row[c] is string s && s.Length > 4000) return true;
            return false;
        }

        static bool AllInt32(SqlResult r, int c)
        {
            foreach (object[] row in r.Rows)
            {
                long? l = row[c] == null ? (long?)null : Values.ToLong(row[c]);
                if (l != null && (l < int.MinValue || l > int.MaxValue)) return false;
            }
            return true;
        }

        static int DecimalScale(SqlResult r, int c)
        {
            int scale = 2;
            foreach (object[] row in r.Rows)
            {
                if (row[c] == null) continue;
                decimal d = (decimal)ToWire(ColType.Decimal, row[c]);
                int s = (decimal.GetBits(d)[3] >> 16) & 0xFF;
                if (s > scale) scale = Math.Min(s, 10);
            }
            return scale;
        }

        static ColType Infer(SqlResult r, int c)
        {
            bool any = false, allLong = true, allNum = true, allDate = true, anyBlob = false;
            foreach (object[] row in r.Rows)
            {
                object v = row[c];
                if (v == null) continue;
                any = true;
                if (!(v is long)) allLong = false;
                if (!(v is long || v is double)) allNum = false;
                if (!(v is string s && Values.LooksLikeDate(s))) allDate = false;
                if (v is byte[]) anyBlob = true;
            }
            // A column with no non-null value and no usable declared type is reported as int,
            // whatever type SQL Server would have given.
            if (!any) return ColType.Int4;
            if (allLong) return AllInt32(r, c) ? ColType.Int4 : ColType.Int8;
            if (allNum) return ColType.Float;
            if (allDate) return ColType.DateTime;
            if (anyBlob) return ColType.VarBinaryMax;
            return ColType.NVarChar;
        }

        /// <summary>The CLR value TdsWriter.Value expects for a column type.</summary>
        public static object ToWire(ColType t, object v)
        {
            if (v == null) return null;
            switch (t)
            {
                case ColType.Int1:
                case ColType.Int2:
                case ColType.Int4:
                case ColType.Int8:
                    return Values.ToLong(v).Value;
                case ColType.Bit:
                    return Values.ToLong(v).Value != 0 ? 1L : 0L;
                case ColType.Float:
                    return Values.ToDouble(v).Value;
                case ColType.Decimal:
                    if (v is double d) return (decimal)d;
                    if (v is long l) return (decimal)l;
                    return decimal.Parse(Values.ToText(v), NumberStyles.Float, CultureInfo.InvariantCulture);
                case ColType.DateTime:
                    return Values.ToDate(v).Value;
                case ColType.Guid:
                    if (v is byte[] gb && gb.Length == 16) return new Guid(gb);
                    return Guid.Parse(Values.ToText(v));
                case ColType.VarBinary:
                case ColType.VarBinaryMax:
                    if (v is byte[] b) return b;
                    return Encoding.Unicode.GetBytes(Values.ToText(v));
                default:
                    return Values.ToText(v);
            }
        }
    }
}
