/*
 * Splits T-SQL text into a flat token list that ends in an Eof token. It counts newlines for line
 * numbers and drops comments. Strings and bracketed or double-quoted names lose their quotes, and
 * doubled closing quotes are unescaped.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>Kinds of T-SQL tokens.</summary>
    enum TokKind { Ident, Quoted, Var, SysVar, Str, NStr, Number, Hex, Op, LParen, RParen, Comma, Semi, Dot, Eof }

    /// <summary>One T-SQL token.</summary>
    sealed class Tok
    {
        public TokKind Kind;
        public string Text;   // identifier name without quotes, string value without quotes, operator text
        public int Line;

        public Tok(TokKind kind, string text, int line)
        {
            Kind = kind;
            Text = text;
            Line = line;
        }

        /// <summary>True for an unquoted identifier equal (ignoring case) to the keyword.</summary>
        public bool Is(string keyword)
        {
            return Kind == TokKind.Ident && string.Equals(Text, keyword, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsOp(string op)
        {
            return Kind == TokKind.Op && Text == op;
        }

        /// <summary>A table/column name: plain or quoted identifier.</summary>
        public bool IsName => Kind == TokKind.Ident || Kind == TokKind.Quoted;

        public override string ToString()
        {
            switch (Kind)
            {
                case TokKind.Quoted: return "[" + Text + "]";
                case TokKind.Str: return "'" + Text.Replace("'", "''") + "'";
                case TokKind.NStr: return "N'" + Text.Replace("'", "''") + "'";
                case TokKind.Eof: return "<end>";
                default: return Text;
            }
        }
    }

    /// <summary>Splits T-SQL text into tokens (comments dropped).</summary>
    static class Lexer
    {
        public static List<Tok> Tokenize(string s)
        {
            var list = new List<Tok>();
            int i = 0;
            int line = 1;
            int n = s.Length;
            while (i < n)
            {
                char c = s[i];
                if (c == '\n') { line++; i++; continue; }
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && s[i + 1] == '-')
                {
                    while (i < n && s[i] != '\n') i++;
                    continue;
                }
                // An unclosed block comment runs silently to the end of the text here, whereas SQL
                // Server raises error 113 for a missing end comment mark.
                if (c == '/' && i + 1 < n && s[i + 1] == '*')
                {
                    int depth = 0;
                    while (i < n)
                    {
                        if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; continue; }
                        if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { depth--; i += 2; if (depth == 0) break; continue; }
                        if (s[i] == '\n') line++;
                        i++;
                    }
                    continue;
                }
                if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'')
                {
                    i++;
                    list.Add(new Tok(TokKind.NStr, ReadQuoted(s, ref i, '\'', '\'', ref line), line));
                    continue;
                }
                if (c == '\'')
                {
                    list.Add(new Tok(TokKind.Str, ReadQuoted(s, ref i, '\'', '\'', ref line), line));
                    continue;
                }
                if (c == '[')
                {
                    list.Add(new Tok(TokKind.Quoted, ReadQuoted(s, ref i, '[', ']', ref line), line));
                    continue;
                }
                // Double-quoted text is always a quoted identifier here; SQL Server reads it that
                // way only with QUOTED_IDENTIFIER ON, and with it OFF reads it as a string.
                if (c == '"')
                {
                    list.Add(new Tok(TokKind.Quoted, ReadQuoted(s, ref i, '"', '"', ref line), line));
                    continue;
                }
                if (c == '@')
                {
                    int start = i;
                    bool sys = i + 1 < n && s[i + 1] == '@';
                    i += sys ? 2 : 1;
                    while (i < n && IsIdentChar(s[i])) i++;
                    list.Add(new Tok(sys ? TokKind.SysVar : TokKind.Var, s.Substring(start, i - start), line));
                    continue;
                }
                if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
                {
                    int start = i + 2;
                    i += 2;
                    while (i < n && Uri.IsHexDigit(s[i])) i++;
                    list.Add(new Tok(TokKind.Hex, s.Substring(start, i - start), line));
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
                {
                    int start = i;
                    while (i < n && char.IsDigit(s[i])) i++;
                    if (i < n && s[i] == '.') { i++; while (i < n && char.IsDigit(s[i])) i++; }
                    if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || s[i + 1] == '-' || s[i + 1] == '+'))
                    {
                        i += 2;
                        while (i < n && char.IsDigit(s[i])) i++;
                    }
                    list.Add(new Tok(TokKind.Number, s.Substring(start, i - start), line));
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    int start = i;
                    while (i < n && (IsIdentChar(s[i]) || s[i] == '#')) i++;
                    list.Add(new Tok(TokKind.Ident, s.Substring(start, i - start), line));
                    continue;
                }
                switch (c)
                {
                    case '(': list.Add(new Tok(TokKind.LParen, "(", line)); i++; continue;
                    case ')': list.Add(new Tok(TokKind.RParen, ")", line)); i++; continue;
                    case ',': list.Add(new Tok(TokKind.Comma, ",", line)); i++; continue;
                    case ';': list.Add(new Tok(TokKind.Semi, ";", line)); i++; continue;
                    case '.': list.Add(new Tok(TokKind.Dot, ".", line)); i++; continue;
                }
                if (i + 1 < n)
                {
                    string two = s.Substring(i, 2);
                    if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "!<" || two == "!>" || two == "||"
                        || two == "+=" || two == "-=" || two == "*=" || two == "/=")
                    {
                        list.Add(new Tok(TokKind.Op, two, line));
                        i += 2;
                        continue;
                    }
                }
                if ("+-*/%=<>&|^~!".IndexOf(c) >= 0)
                {
                    list.Add(new Tok(TokKind.Op, c.ToString(), line));
                    i++;
                    continue;
                }
                // A money constant such as $12.50 ends here with error 102, though SQL Server
                // accepts a currency sign before a numeric constant.
                throw new SqlError(102, "Incorrect syntax near '" + c + "'.");
            }
            list.Add(new Tok(TokKind.Eof, "", line));
            return list;
        }

        static bool IsIdentChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '$';
        }

        static string ReadQuoted(string s, ref int i, char open, char close, ref int line)
        {
            var sb = new StringBuilder();
            i++; // opening char
            while (true)
            {
                if (i >= s.Length) throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                char c = s[i];
                if (c == close)
                {
                    if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                    i++;
                    break;
                }
                if (c == '\n') line++;
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }
    }

    /// <summary>A SQL Server error sent back to the client as an ERROR token.</summary>
    sealed class SqlError : Exception
    {
        public int Number;
        public byte Class;

        public SqlError(int number, string message, byte cls = 16) : base(message)
        {
            Number = number;
            Class = cls;
        }
    }
}
