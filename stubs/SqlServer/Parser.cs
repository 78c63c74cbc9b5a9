/*
 * Builds a statement tree from one batch. ParseBatch tokenizes the text, then ParseStatement
 * dispatches on each leading keyword and recurses for IF, WHILE, BEGIN…END and TRY/CATCH. Queries,
 * DDL, EXEC, RAISERROR and SET options are not modelled further. They are kept as raw token runs,
 * which ScanStatement cuts off at a semicolon or at a keyword that starts a new statement.
 */
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    abstract class Stmt { public int Line; }

    sealed class BlockStmt : Stmt { public List<Stmt> Body = new List<Stmt>(); }
    sealed class IfStmt : Stmt { public List<Tok> Cond; public Stmt Then; public Stmt Else; }
    sealed class WhileStmt : Stmt { public List<Tok> Cond; public Stmt Body; }
    sealed class TryStmt : Stmt { public BlockStmt Try; public BlockStmt Catch; }
    sealed class DeclareItem { public string Name; public string Type; public List<Tok> Init; }
    sealed class DeclareStmt : Stmt { public List<DeclareItem> Items = new List<DeclareItem>(); }
    sealed class SetVarStmt : Stmt { public string Name; public string Op; public List<Tok> Expr; }
    sealed class SetOptionStmt : Stmt { public List<Tok> Tokens; }
    /// <summary>A statement run on SQLite after rewriting (SELECT, INSERT, UPDATE, DELETE, DDL).</summary>
    sealed class SqlStmt : Stmt { public string Kind; public List<Tok> Tokens; }
    sealed class ExecStmt : Stmt { public List<Tok> Tokens; }
    sealed class ReturnStmt : Stmt { public List<Tok> Expr; }
    sealed class TranStmt : Stmt { public string Kind; public string Name; }
    sealed class RaiseStmt : Stmt { public bool IsThrow; public List<Tok> Args; }
    sealed class NoopStmt : Stmt { }
    sealed class BreakStmt : Stmt { public bool IsContinue; }
    sealed class ProcParam { public string Name; public string Type; public List<Tok> Default; public bool Output; }
    sealed class CreateProcStmt : Stmt { public string Name; public List<ProcParam> Params = new List<ProcParam>(); public BlockStmt Body; public string Text; public bool Alter; }

    /// <summary>Turns a token list into T-SQL statements (no semicolons needed between them).</summary>
    sealed class Parser
    {
        static readonly HashSet<string> StartWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "BEGIN", "EXEC", "EXECUTE", "RETURN",
            "PRINT", "WHILE", "CREATE", "DROP", "ALTER", "TRUNCATE", "RAISERROR", "THROW", "COMMIT", "ROLLBACK",
            "BREAK", "CONTINUE", "SAVE", "MERGE", "USE", "WITH", "END", "ELSE"
        };

        readonly List<Tok> _t;
        readonly string _text;
        int _p;

        public Parser(List<Tok> tokens, string text)
        {
            _t = tokens;
            _text = text;
        }

        public static BlockStmt ParseBatch(string text)
        {
            var p = new Parser(Lexer.Tokenize(text), text);
            var block = new BlockStmt();
            while (true)
            {
                p.SkipSemis();
                if (p.Cur.Kind == TokKind.Eof) break;
                // a batch may start with a bare procedure name: "proc @a = 1" means EXEC proc
                if (block.Body.Count == 0 && p.Cur.IsName && !StartWords.Contains(p.Cur.Text) && (p.Cur.Kind == TokKind.Quoted || !p.Cur.Is("GO")))
                {
                    int line = p.Cur.Line;
                    block.Body.Add(new ExecStmt { Tokens = p.ScanStatement("EXEC"), Line = line });
                    continue;
                }
                block.Body.Add(p.ParseStatement());
            }
            return block;
        }

        Tok Cur => _t[_p];
        Tok Peek(int k) => _p + k < _t.Count ? _t[_p + k] : _t[_t.Count - 1];

        void SkipSemis()
        {
            while (Cur.Kind == TokKind.Semi) _p++;
        }

        Exception Syntax()
        {
            return new SqlError(102, "Incorrect syntax near '" + Cur + "'.");
        }

        bool IsStart(int pos)
        {
            Tok t = _t[pos];
            if (t.Kind != TokKind.Ident || !StartWords.Contains(t.Text)) return false;
            if (t.Is("WITH"))
            {
                // a CTE: WITH name AS ( / WITH name ( ... ) AS (
                Tok a = pos + 1 < _t.Count ? _t[pos + 1] : null;
                Tok b = pos + 2 < _t.Count ? _t[pos + 2] : null;
                return a != null && a.IsName && b != null && (b.Is("AS") || b.Kind == TokKind.LParen);
            }
            return true;
        }

        public Stmt ParseStatement()
        {
            SkipSemis();
            Tok t = Cur;
            int line = t.Line;
            Stmt s = ParseStatementInner();
            s.Line = line;
            return s;
        }

        Stmt ParseStatementInner()
        {
            Tok t = Cur;
            if (t.Kind != TokKind.Ident) throw Syntax();
            string kw = t.Text.ToUpperInvariant();
            switch (kw)
            {
                case "IF":
                    {
                        _p++;
                        var st = new IfStmt { Cond = ScanCondition() };
                        st.Then = ParseStatement();
                        SkipSemis();
                        if (Cur.Is("ELSE"))
                        {
                            _p++;
                            st.Else = ParseStatement();
                        }
                        return st;
                    }
                case "WHILE":
                    {
                        _p++;
                        var st = new WhileStmt { Cond = ScanCondition() };
                        st.Body = ParseStatement();
                        return st;
                    }
                case "BEGIN":
                    {
                        if (Peek(1).Is("TRAN") || Peek(1).Is("TRANSACTION"))
                        {
                            _p += 2;
                            return new TranStmt { Kind = "BEGIN", Name = ReadTranName() };
                        }
                        if (Peek(1).Is("TRY"))
                        {
                            _p += 2;
                            var tr = new TryStmt { Try = ParseBlockUntilEnd("TRY") };
                            SkipSemis();
                            if (!(Cur.Is("BEGIN") && Peek(1).Is("CATCH"))) throw Syntax();
                            _p += 2;
                            tr.Catch = ParseBlockUntilEnd("CATCH");
                            return tr;
                        }
                        _p++;
                        return ParseBlockUntilEnd(null);
                    }
                case "DECLARE":
                    return ParseDeclare();
                case "SET":
                    return ParseSet();
                case "EXEC":
                case "EXECUTE":
                    _p++;
                    return new ExecStmt { Tokens = ScanStatement("EXEC") };
                case "RETURN":
                    {
                        _p++;
                        var st = new ReturnStmt();
                        if (Cur.Kind == TokKind.Eof || Cur.Kind == TokKind.Semi || IsStart(_p)) st.Expr = null;
                        else st.Expr = ScanStatement("RETURN");
                        return st;
                    }
                case "COMMIT":
                case "ROLLBACK":
                case "SAVE":
                    {
                        _p++;
                        if (Cur.Is("TRAN") || Cur.Is("TRANSACTION") || Cur.Is("WORK")) _p++;
                        return new TranStmt { Kind = kw, Name = ReadTranName() };
                    }
                case "RAISERROR":
                    _p++;
                    return new RaiseStmt { Args = ScanStatement("RAISERROR") };
                case "THROW":
                    _p++;
                    if (Cur.Kind == TokKind.Eof || Cur.Kind == TokKind.Semi || IsStart(_p)) return new RaiseStmt { IsThrow = true, Args = new List<Tok>() };
                    return new RaiseStmt { IsThrow = true, Args = ScanStatement("THROW") };
                // PRINT and USE are parsed and thrown away, so no message reaches the client and
                // the database context does not change, unlike in SQL Server.
                case "PRINT":
                    _p++;
                    ScanStatement("PRINT");
                    return new NoopStmt();
                case "USE":
                    _p++;
                    ScanStatement("USE");
                    return new NoopStmt();
                case "BREAK":
                case "CONTINUE":
                    _p++;
                    return new BreakStmt { IsContinue = kw == "CONTINUE" };
                case "CREATE":
                case "ALTER":
                    {
                        int save = _p;
                        _p++;
                        if (Cur.Is("OR") && Peek(1).Is("ALTER")) _p += 2;
                        // CREATE or ALTER PROCEDURE is accepted anywhere in the batch, while SQL
                        // Server raises error 111 unless it is the first statement of the batch.
                        if (Cur.Is("PROC") || Cur.Is("PROCEDURE"))
                        {
                            _p++;
                            return ParseCreateProc(save, kw == "ALTER");
                        }
                        _p = save + 1;
                        return new SqlStmt { Kind = kw, Tokens = Prepend(t, ScanStatement(kw)) };
                    }
                case "SELECT":
                case "INSERT":
                case "UPDATE":
                case "DELETE":
                case "DROP":
                case "TRUNCATE":
                case "WITH":
                case "MERGE":
                    _p++;
                    return new SqlStmt { Kind = kw, Tokens = Prepend(t, ScanStatement(kw)) };
                // Any other leading keyword, such as GRANT, DBCC, WAITFOR, GOTO, OPEN or FETCH, is
                // a syntax error here, though SQL Server accepts these statements.
                default:
                    throw Syntax();
            }
        }

        static List<Tok> Prepend(Tok first, List<Tok> rest)
        {
            rest.Insert(0, first);
            return rest;
        }

        string ReadTranName()
        {
            if ((Cur.Kind == TokKind.Ident && !IsStart(_p)) || Cur.Kind == TokKind.Var || Cur.Kind == TokKind.Quoted)
            {
                string name = Cur.Text;
                _p++;
                return name;
            }
            return null;
        }

        BlockStmt ParseBlockUntilEnd(string endWord)
        {
            var block = new BlockStmt();
            while (true)
            {
                SkipSemis();
                if (Cur.Kind == TokKind.Eof) throw new SqlError(102, "Incorrect syntax near the end of the batch: END expected.");
                if (Cur.Is("END"))
                {
                    _p++;
                    if (endWord != null)
                    {
                        if (!Cur.Is(endWord)) throw Syntax();
                        _p++;
                    }
                    return block;
                }
                block.Body.Add(ParseStatement());
            }
        }

        /// <summary>Condition of IF/WHILE: tokens up to the first statement start at depth 0.</summary>
        List<Tok> ScanCondition()
        {
            var list = new List<Tok>();
            int depth = 0;
            while (true)
            {
                Tok t = Cur;
                if (t.Kind == TokKind.Eof) break;
                if (depth == 0 && IsStart(_p) && !t.Is("END") && !t.Is("ELSE")) break;
                if (t.Kind == TokKind.LParen) depth++;
                if (t.Kind == TokKind.RParen) depth--;
                list.Add(t);
                _p++;
            }
            if (list.Count == 0) throw Syntax();
            return list;
        }

        /// <summary>
        /// The rest of a statement of the given kind: up to a semicolon, or a statement start at
        /// depth 0 that does not continue this statement (UNION SELECT, INSERT … SELECT,
        /// UPDATE … SET, CASE … ELSE … END).
        /// </summary>
        List<Tok> ScanStatement(string kind)
        {
            var list = new List<Tok>();
            int depth = 0;
            int caseDepth = 0;
            bool sawBody = false;
            bool sawSet = false;
            while (true)
            {
                Tok t = Cur;
                if (t.Kind == TokKind.Eof) break;
                if (depth == 0)
                {
                    if (t.Kind == TokKind.Semi) { _p++; break; }
                    if (t.Is("CASE")) caseDepth++;
                    else if (t.Is("END"))
                    {
                        if (caseDepth > 0) caseDepth--;
                        else break;
                    }
                    else if (t.Is("ELSE"))
                    {
                        if (caseDepth == 0) break;
                    }
                    else if (t.Is("VALUES")) sawBody = true;
                    else if (IsStart(_p))
                    {
                        Tok prev = list.Count > 0 ? list[list.Count - 1] : null;
                        bool cont = false;
                        if (t.Is("SELECT"))
                        {
                            if (prev != null && (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT"))) cont = true;
                            else if ((kind == "INSERT" || kind == "WITH") && !sawBody) { sawBody = true; cont = true; }
                        }
                        else if (t.Is("INSERT") || t.Is("UPDATE") || t.Is("DELETE") || t.Is("MERGE"))
                        {
                            if (kind == "WITH" && !sawBody) { sawBody = true; cont = true; }
                        }
                        else if (t.Is("SET"))
                        {
                            if (kind == "UPDATE" && !sawSet) { sawSet = true; cont = true; }
                        }
                        else if (t.Is("IF"))
                        {
                            if (kind == "DROP" && prev != null && (prev.Is("TABLE") || prev.Is("PROCEDURE") || prev.Is("PROC") || prev.Is("VIEW"))) cont = true;
                        }
                        if (!cont) break;
                    }
                }
                if (t.Kind == TokKind.LParen) depth++;
                if (t.Kind == TokKind.RParen) depth--;
                list.Add(t);
                _p++;
            }
            return list;
        }

        Stmt ParseDeclare()
        {
            _p++;
            var st = new DeclareStmt();
            while (true)
            {
                if (Cur.Kind != TokKind.Var) throw Syntax();
                var item = new DeclareItem { Name = Cur.Text };
                _p++;
                if (Cur.Is("AS")) _p++;
                if (Cur.Is("TABLE") || Cur.Is("CURSOR"))
                    throw new SqlError(50000, "The SQL Server stand-in does not support table variables or cursors.");
                item.Type = ReadType();
                if (Cur.IsOp("="))
                {
                    _p++;
                    item.Init = ScanExpression();
                }
                st.Items.Add(item);
                if (Cur.Kind == TokKind.Comma) { _p++; continue; }
                break;
            }
            if (Cur.Kind == TokKind.Semi) _p++;
            return st;
        }

        /// <summary>A type name with its optional (n), (n,m) or (MAX).</summary>
        string ReadType()
        {
            if (!Cur.IsName) throw Syntax();
            string type = Cur.Text;
            _p++;
            if (Cur.Kind == TokKind.LParen)
            {
                type += "(";
                _p++;
                while (Cur.Kind != TokKind.RParen && Cur.Kind != TokKind.Eof)
                {
                    type += Cur.Text;
                    _p++;
                }
                type += ")";
                _p++;
            }
            return type;
        }

        /// <summary>An expression up to a comma or statement end at depth 0.</summary>
        List<Tok> ScanExpression()
        {
            var list = new List<Tok>();
            int depth = 0;
            int caseDepth = 0;
            while (true)
            {
                Tok t = Cur;
                if (t.Kind == TokKind.Eof) break;
                if (depth == 0)
                {
                    if (t.Kind == TokKind.Semi || t.Kind == TokKind.Comma) break;
                    if (t.Is("CASE")) caseDepth++;
                    else if (t.Is("END")) { if (caseDepth > 0) caseDepth--; else break; }
                    else if (t.Is("ELSE")) { if (caseDepth == 0) break; }
                    else if (IsStart(_p)) break;
                }
                if (t.Kind == TokKind.LParen) depth++;
                if (t.Kind == TokKind.RParen) depth--;
                list.Add(t);
                _p++;
            }
            if (list.Count == 0) throw Syntax();
            return list;
        }

        Stmt ParseSet()
        {
            _p++;
            if (Cur.Kind == TokKind.Var)
            {
                var st = new SetVarStmt { Name = Cur.Text };
                _p++;
                // Only =, +=, -=, *= and /= are accepted; SQL Server also has %=, &=, |= and ^=,
                // which end here with error 102.
                if (Cur.Kind != TokKind.Op || !(Cur.Text == "=" || Cur.Text == "+=" || Cur.Text == "-=" || Cur.Text == "*=" || Cur.Text == "/=")) throw Syntax();
                st.Op = Cur.Text;
                _p++;
                st.Expr = ScanExpression();
                if (Cur.Kind == TokKind.Semi) _p++;
                return st;
            }
            var opt = new SetOptionStmt { Tokens = ScanStatement("SET") };
            return opt;
        }

        Stmt ParseCreateProc(int startPos, bool alter)
        {
            var st = new CreateProcStmt { Alter = alter };
            // name: [schema .] name
            if (!Cur.IsName) throw Syntax();
            string name = Cur.Text;
            _p++;
            // Only the last part of a dotted name is kept, so the schema is lost, whereas SQL
            // Server keeps it as part of the procedure's name.
            while (Cur.Kind == TokKind.Dot)
            {
                _p++;
                name = Cur.Text;
                _p++;
            }
            st.Name = name;
            bool paren = false;
            if (Cur.Kind == TokKind.LParen) { paren = true; _p++; }
            while (Cur.Kind == TokKind.Var)
            {
                var pp = new ProcParam { Name = Cur.Text };
                _p++;
                if (Cur.Is("AS")) _p++;
                pp.Type = ReadType();
                while (true)
                {
                    if (Cur.IsOp("="))
                    {
                        _p++;
                        pp.Default = new List<Tok>();
                        if (Cur.IsOp("-") || Cur.IsOp("+")) { pp.Default.Add(Cur); _p++; }
                        pp.Default.Add(Cur);
                        _p++;
                        continue;
                    }
                    if (Cur.Is("OUTPUT") || Cur.Is("OUT")) { pp.Output = true; _p++; continue; }
                    if (Cur.Is("READONLY")) { _p++; continue; }
                    break;
                }
                st.Params.Add(pp);
                if (Cur.Kind == TokKind.Comma) { _p++; continue; }
                break;
            }
            if (paren)
            {
                if (Cur.Kind != TokKind.RParen) throw Syntax();
                _p++;
            }
            // Procedure options after WITH, such as RECOMPILE or EXECUTE AS, are skipped and have
            // no effect, unlike in SQL Server.
            if (Cur.Is("WITH"))
            {
                while (!Cur.Is("AS") && Cur.Kind != TokKind.Eof) _p++;
            }
            if (!Cur.Is("AS")) throw Syntax();
            _p++;
            var body = new BlockStmt();
            while (true)
            {
                SkipSemis();
                if (Cur.Kind == TokKind.Eof) break;
                body.Body.Add(ParseStatement());
            }
            st.Body = body;
            st.Text = _text;
            return st;
        }
    }
}
