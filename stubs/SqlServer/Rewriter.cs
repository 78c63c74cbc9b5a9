/*
 * Rewrites a tokenized T-SQL statement into SQLite SQL instead of planning and running it as SQL
 * Server does, so any T-SQL feature without a rewrite here is handed to SQLite as written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Rewrites one T-SQL statement (tokens) into SQLite SQL: drops dbo. and table hints, turns
    /// TOP into LIMIT, maps the T-SQL functions, and binds variables as SQLite parameters.
    /// </summary>
    sealed class Rewriter
    {
        /// <summary>
        /// These hints are removed from the output and have no effect on locking, isolation or
        /// index choice, whereas SQL Server applies them.
        /// </summary>
        static readonly HashSet<string> Hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NOLOCK", "READUNCOMMITTED", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "READPAST", "TABLOCK", "TABLOCKX", "XLOCK",
            "PAGLOCK", "NOWAIT", "READCOMMITTED", "REPEATABLEREAD", "SERIALIZABLE", "INDEX", "FORCESEEK", "NOEXPAND"
        };

        static readonly HashSet<string> StringFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LTRIM", "RTRIM", "TRIM", "UPPER", "LOWER", "SUBSTRING", "LEFT", "RIGHT", "REPLACE", "REPLICATE", "STR", "NEWID", "CONCAT", "SPACE"
        };

        readonly Session _s;
        readonly Scope _sc;
        public readonly Dictionary<string, object> Params = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public Rewriter(Session s, Scope sc)
        {
            _s = s;
            _sc = sc;
        }

        sealed class Out
        {
            readonly StringBuilder _sb = new StringBuilder();
            bool _noSpace = true;
            public bool LastIsString;

            public void Add(string piece, bool isString = false)
            {
                if (!_noSpace) _sb.Append(' ');
                _sb.Append(piece);
                _noSpace = false;
                LastIsString = isString;
            }

            public void Dot()
            {
                _sb.Append('.');
                _noSpace = true;
                LastIsString = false;
            }

            public override string ToString() { return _sb.ToString(); }
        }

        public static int MatchParen(List<Tok> t, int open, int end)
        {
            int depth = 0;
            for (int i = open; i < end; i++)
            {
                if (t[i].Kind == TokKind.LParen) depth++;
                else if (t[i].Kind == TokKind.RParen)
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            throw new SqlError(102, "Incorrect syntax: missing ')'.");
        }

        /// <summary>Depth-0 comma-separated ranges within [s, e).</summary>
        public static List<int[]> SplitArgs(List<Tok> t, int s, int e)
        {
            var res = new List<int[]>();
            int depth = 0;
            int start = s;
            for (int i = s; i < e; i++)
            {
                if (t[i].Kind == TokKind.LParen) depth++;
                else if (t[i].Kind == TokKind.RParen) depth--;
                else if (t[i].Kind == TokKind.Comma && depth == 0)
                {
                    res.Add(new[] { start, i });
                    start = i + 1;
                }
            }
            if (e > start || res.Count > 0) res.Add(new[] { start, e });
            return res;
        }

        public static string QuoteIdent(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        public static string Literal(string s)
        {
            return "'" + s.Replace("'", "''") + "'";
        }

        public string Rewrite(List<Tok> t)
        {
            return Rw(t, 0, t.Count);
        }

        public string Rw(List<Tok> t, int s, int e)
        {
            var o = new Out();
            string limit = null;
            for (int i = s; i < e; i++)
            {
                Tok k = t[i];
                Tok nx = i + 1 < e ? t[i + 1] : null;
                Tok prev = i > s ? t[i - 1] : null;
                if (k.Kind == TokKind.Eof || k.Kind == TokKind.Semi) continue;

                // schema and database prefixes: dbo.X, shop.dbo.X, tempdb..#t
                if (k.IsName && nx != null && nx.Kind == TokKind.Dot && i + 2 < e)
                {
                    Tok n2 = t[i + 2];
                    if (n2.Kind == TokKind.Dot) { i += 2; continue; }
                    // Only the dbo schema and database names in front of it are stripped. Any
                    // other schema prefix is passed on to SQLite as written.
                    if (string.Equals(k.Text, "dbo", StringComparison.OrdinalIgnoreCase) && n2.IsName) { i++; continue; }
                    if (n2.IsName && string.Equals(n2.Text, "dbo", StringComparison.OrdinalIgnoreCase) && i + 3 < e && t[i + 3].Kind == TokKind.Dot) { i++; continue; }
                }

                // table hints: WITH (NOLOCK), (NOLOCK)
                if (k.Is("WITH") && nx != null && nx.Kind == TokKind.LParen && i + 2 < e && t[i + 2].Kind == TokKind.Ident && Hints.Contains(t[i + 2].Text))
                {
                    i = MatchParen(t, i + 1, e);
                    continue;
                }
                if (k.Kind == TokKind.LParen && nx != null && nx.Kind == TokKind.Ident && Hints.Contains(nx.Text) && prev != null && prev.IsName
                    && i + 2 < e && (t[i + 2].Kind == TokKind.RParen || t[i + 2].Kind == TokKind.Comma))
                {
                    i = MatchParen(t, i, e);
                    continue;
                }

                if (k.Is("SELECT"))
                {
                    o.Add("SELECT");
                    int j = i + 1;
                    if (j < e && (t[j].Is("DISTINCT") || t[j].Is("ALL"))) { o.Add(t[j].Text.ToUpperInvariant()); j++; }
                    if (j < e && t[j].Is("TOP"))
                    {
                        j++;
                        string lim;
                        if (t[j].Kind == TokKind.LParen)
                        {
                            int m = MatchParen(t, j, e);
                            lim = "(" + Rw(t, j + 1, m) + ")";
                            j = m + 1;
                        }
                        else
                        {
                            lim = Rw(t, j, j + 1);
                            j++;
                        }
                        if (j < e && t[j].Is("PERCENT")) throw new SqlError(50000, "TOP … PERCENT is not supported by the SQL Server stand-in.");
                        // WITH TIES is skipped, so only n rows come back, while SQL Server also
                        // returns rows tied with the last one.
                        if (j + 1 < e && t[j].Is("WITH") && t[j + 1].Is("TIES")) j += 2;
                        if (limit == null) limit = lim;
                    }
                    i = j - 1;
                    continue;
                }

                if (k.Kind == TokKind.Ident && nx != null && nx.Kind == TokKind.LParen && !k.Text.StartsWith("#"))
                {
                    int m = MatchParen(t, i + 1, e);
                    bool isStr;
                    string fn = Function(k, t, i + 2, m, out isStr);
                    if (fn != null)
                    {
                        o.Add(fn, isStr);
                        i = m;
                        continue;
                    }
                    o.Add(k.Text);
                    o.Add("(" + Rw(t, i + 2, m) + ")", StringFunctions.Contains(k.Text));
                    i = m;
                    continue;
                }

                if (k.Kind == TokKind.LParen)
                {
                    int m = MatchParen(t, i, e);
                    o.Add("(" + Rw(t, i + 1, m) + ")");
                    i = m;
                    continue;
                }

                switch (k.Kind)
                {
                    case TokKind.Var:
                        o.Add(BindVar(k.Text), VarIsString(k.Text));
                        break;
                    case TokKind.SysVar:
                        o.Add(SysVar(k.Text));
                        break;
                    case TokKind.Str:
                    case TokKind.NStr:
                        o.Add(Literal(k.Text), true);
                        break;
                    case TokKind.Hex:
                        o.Add("X'" + (k.Text.Length % 2 == 1 ? "0" : "") + k.Text + "'");
                        break;
                    case TokKind.Quoted:
                        o.Add(QuoteIdent(k.Text), CharColumns.Names.ContainsKey(k.Text) && !(nx != null && nx.Kind == TokKind.Dot));
                        break;
                    case TokKind.Dot:
                        o.Dot();
                        break;
                    case TokKind.Comma:
                        o.Add(",");
                        break;
                    case TokKind.Op:
                        // SQL Server picks concatenation or addition from the operand data types.
                        // Here a guess from the neighbouring token is used instead, so a column
                        // missing from CharColumns next to a number stays arithmetic.
                        if (k.Text == "+" && (o.LastIsString || NextIsString(t, i + 1, e))) o.Add("||", true);
                        else if (k.Text == "!<") o.Add(">=");
                        else if (k.Text == "!>") o.Add("<=");
                        else o.Add(k.Text);
                        break;
                    case TokKind.Ident:
                        if (k.Text.StartsWith("#")) o.Add(QuoteIdent(k.Text));
                        else if (k.Is("CURRENT_TIMESTAMP")) o.Add("getdate()");
                        else if (k.Is("COLLATE") && nx != null && nx.IsName) { o.Add("COLLATE NOCASE"); i++; }
                        else o.Add(k.Text, CharColumns.Names.ContainsKey(k.Text) && !(nx != null && nx.Kind == TokKind.Dot));
                        break;
                    default:
                        o.Add(k.Text);
                        break;
                }
            }
            if (limit != null) o.Add("LIMIT " + limit);
            return o.ToString();
        }

        bool NextIsString(List<Tok> t, int i, int e)
        {
            if (i >= e) return false;
            Tok k = t[i];
            if (k.Kind == TokKind.Str || k.Kind == TokKind.NStr) return true;
            if (k.Kind == TokKind.Var) return VarIsString(k.Text);
            if (k.IsName && i + 2 < e && t[i + 1].Kind == TokKind.Dot && t[i + 2].IsName) return CharColumns.Names.ContainsKey(t[i + 2].Text);
            if (k.IsName && !(i + 1 < e && t[i + 1].Kind == TokKind.LParen)) return CharColumns.Names.ContainsKey(k.Text);
            if (k.Kind == TokKind.Ident && i + 1 < e && t[i + 1].Kind == TokKind.LParen)
            {
                if (StringFunctions.Contains(k.Text)) return true;
                if (k.Is("CAST") || k.Is("CONVERT"))
                {
                    int m = MatchParen(t, i + 1, e);
                    for (int j = i + 2; j < m; j++)
                        if (t[j].Kind == TokKind.Ident && Values.IsCharType(t[j].Text)) return true;
                }
            }
            return false;
        }

        bool VarIsString(string name)
        {
            Variable v;
            if (!_sc.Vars.TryGetValue(name, out v)) return false;
            if (v.Type != null) return Values.IsCharType(v.Type);
            return v.Value is string;
        }

        string BindVar(string name)
        {
            Variable v;
            if (!_sc.Vars.TryGetValue(name, out v)) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
            Params[name] = v.Value;
            return name;
        }

        string BindValue(string name, object value)
        {
            Params[name] = value;
            return name;
        }

        string SysVar(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "@@ROWCOUNT": return BindValue("@__rowcount", _s.RowCount);
                case "@@IDENTITY": return BindValue("@__identity", _s.LastIdentity);
                case "@@TRANCOUNT": return BindValue("@__trancount", (long)_s.TranCount);
                // These give fixed values, while SQL Server reports the real state. @@ERROR is
                // always 0, @@FETCH_STATUS always -1, and @@DATEFIRST ignores SET DATEFIRST.
                case "@@ERROR": return "0";
                case "@@SPID": return "51";
                case "@@FETCH_STATUS": return "-1";
                case "@@DATEFIRST": return "7";
                case "@@VERSION": return "'Microsoft SQL Server stand-in (SQLite)'";
                case "@@SERVERNAME": return "'SQLSTANDIN'";
                default: throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
            }
        }

        string Function(Tok name, List<Tok> t, int s, int m, out bool isString)
        {
            isString = false;
            string n = name.Text.ToUpperInvariant();
            switch (n)
            {
                case "ISNULL":
                    return "ifnull(" + Rw(t, s, m) + ")";
                case "GETDATE":
                case "SYSDATETIME":
                    return "getdate()";
                case "GETUTCDATE":
                case "SYSUTCDATETIME":
                    return "getutcdate()";
                case "DATEADD":
                case "DATEDIFF":
                case "DATEPART":
                    {
                        var args = SplitArgs(t, s, m);
                        if (args.Count < 2) throw new SqlError(174, "The " + n.ToLowerInvariant() + " function requires more arguments.");
                        var sb = new StringBuilder(n.ToLowerInvariant() + "(");
                        int a0 = args[0][0];
                        if (args[0][1] - a0 == 1 && (t[a0].Kind == TokKind.Ident || t[a0].Kind == TokKind.Str)) sb.Append(Literal(t[a0].Text));
                        else sb.Append(Rw(t, args[0][0], args[0][1]));
                        for (int k = 1; k < args.Count; k++) sb.Append(", ").Append(Rw(t, args[k][0], args[k][1]));
                        return sb.Append(")").ToString();
                    }
                case "OBJECT_ID":
                    {
                        var args = SplitArgs(t, s, m);
                        // Gives 1 or NULL rather than a real object id, and any second (object
                        // type) argument is ignored.
                        return "(SELECT 1 FROM __objects WHERE name = objname(" + Rw(t, args[0][0], args[0][1]) + ") LIMIT 1)";
                    }
                case "CAST":
                case "TRY_CAST":
                    {
                        int depth = 0;
                        for (int k = s; k < m; k++)
                        {
                            if (t[k].Kind == TokKind.LParen) depth++;
                            else if (t[k].Kind == TokKind.RParen) depth--;
                            else if (depth == 0 && t[k].Is("AS"))
                            {
                                string type = TypeText(t, k + 1, m);
                                isString = Values.IsCharType(type);
                                return Cast(type, Rw(t, s, k));
                            }
                        }
                        throw new SqlError(102, "Incorrect syntax near 'CAST'.");
                    }
                case "CONVERT":
                case "TRY_CONVERT":
                    {
                        var args = SplitArgs(t, s, m);
                        if (args.Count < 2) throw new SqlError(102, "Incorrect syntax near 'CONVERT'.");
                        string type = TypeText(t, args[0][0], args[0][1]);
                        isString = Values.IsCharType(type);
                        // A third argument (the style) is ignored, so date and number formatting
                        // styles have no effect. TRY_ forms are rewritten the same as the plain
                        // ones.
                        return Cast(type, Rw(t, args[1][0], args[1][1]));
                    }
                case "SCOPE_IDENTITY":
                    return BindValue("@__identity", _s.LastIdentity);
                case "IDENT_CURRENT":
                    return "(SELECT seq FROM sqlite_sequence WHERE name = objname(" + Rw(t, s, m) + "))";
                case "LEFT":
                    isString = true;
                    return "tsql_left(" + Rw(t, s, m) + ")";
                case "RIGHT":
                    isString = true;
                    return "tsql_right(" + Rw(t, s, m) + ")";
                case "SUBSTRING":
                    isString = true;
                    return "substr(" + Rw(t, s, m) + ")";
                case "CEILING":
                    return "tsql_ceiling(" + Rw(t, s, m) + ")";
                case "FLOOR":
                    return "tsql_floor(" + Rw(t, s, m) + ")";
                case "POWER":
                    return "tsql_power(" + Rw(t, s, m) + ")";
                case "COUNT_BIG":
                    return "count(" + Rw(t, s, m) + ")";
                case "ERROR_MESSAGE":
                    isString = true;
                    return BindValue("@__errmsg", _s.LastErrorMessage);
                case "ERROR_NUMBER":
                    return BindValue("@__errnum", (long)_s.LastErrorNumber);
                case "ERROR_SEVERITY":
                    // Fixed values, not those of the caught error as in SQL Server.
                    return "16";
                case "ERROR_STATE":
                    return "1";
                case "ERROR_LINE":
                    return "0";
                case "ERROR_PROCEDURE":
                    return "NULL";
                case "DB_NAME":
                    isString = true;
                    // Any argument is ignored and the name is always shop.
                    return "'shop'";
                case "SUSER_SNAME":
                case "SUSER_NAME":
                case "USER_NAME":
                    isString = true;
                    return "'sa'";
                case "HOST_NAME":
                    isString = true;
                    return "'localhost'";
                case "APP_NAME":
                    isString = true;
                    return "''";
                case "CONCAT":
                    {
                        isString = true;
                        var args = SplitArgs(t, s, m);
                        var parts = new List<string>();
                        foreach (var a in args) parts.Add("ifnull(" + Rw(t, a[0], a[1]) + ", '')");
                        return "(" + string.Join(" || ", parts) + ")";
                    }
                default:
                    return null;
            }
        }

        static string TypeText(List<Tok> t, int s, int e)
        {
            var sb = new StringBuilder();
            for (int i = s; i < e; i++) sb.Append(t[i].Text);
            return sb.ToString();
        }

        static string Cast(string type, string expr)
        {
            switch (Values.BaseType(type))
            {
                case "DATE": return "todate(" + expr + ")";
                case "DATETIME":
                case "DATETIME2":
                case "SMALLDATETIME": return "todatetime(" + expr + ")";
                case "INT":
                case "BIGINT":
                case "SMALLINT":
                case "TINYINT": return "CAST(" + expr + " AS INTEGER)";
                case "BIT": return "tobit(" + expr + ")";
                case "FLOAT":
                case "REAL":
                case "DECIMAL":
                case "NUMERIC":
                case "MONEY":
                // Exact numeric and money types become floating point here, so scale and exact
                // rounding are not kept as in SQL Server.
                case "SMALLMONEY": return "CAST(" + expr + " AS REAL)";
                default:
                    if (Values.IsCharType(type)) return "CAST(" + expr + " AS TEXT)";
                    return "CAST(" + expr + " AS " + type + ")";
            }
        }
    }
}
