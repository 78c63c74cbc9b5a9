/*
 * Turns one filter condition, a constraint's field SQL compared with a value, into a SQL fragment;
 * every value goes into the SqlBuildContext as a parameter. BuildSql first builds the comparison
 * through buildCompare, which picks a form by CompareOperator. It then appends that comparison as
 * it is, or wraps it in an EXISTS over the constraint's ExistsSQL with a {uid} placeholder bound
 * to ParamUID. Lists of values are normalised by valueList, and node searches are widened through
 * ChildrenSQL in appendSubtree. Contains texts, and Like texts with several terms, are split into
 * tokens and parsed by the nested TermParser into LIKE conditions. A false result means the
 * condition adds nothing, and the enclosing group leaves it out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Quaretix.InShop.BusinessLayer.BusinessConfig;

namespace Quaretix.InShop.BusinessLayer.DynSql
{
    /// <summary>
    /// One condition of a filter: a constraint (configured field) compared with a value. The value
    /// always goes to the statement as SqlParameters. Full-text expressions (Contains) are
    /// evaluated term by term with LIKE.
    /// </summary>
    public class WhereFilterValue : FilterNode
    {
        /// <summary>
        /// Unwraps FORMSOF(kind, word): group 1 captures an optional opening quote that the
        /// backreference requires again at the end. The replacement keeps group 2 as a quoted
        /// phrase, so it stays one token.
        /// </summary>
        private static readonly Regex _formsOf = new Regex(@"FORMSOF\s*\(\s*\w+\s*,\s*(""?)([^)""]+)\1\s*\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Each token is a quoted phrase, a single parenthesis, a single operator character (&amp;
        /// | ! ~) or a run of other non-space characters. For example, red &amp; "dark blue" gives
        /// red, &amp;, "dark blue".
        /// </summary>
        private static readonly Regex _token = new Regex(@"""[^""]*""|\(|\)|[&|!~]|[^\s()""&|!~]+",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// How many levels below a searched node are searched too.
        /// </summary>
        public const int SUBTREE_DEPTH = 6;

        /// <summary>
        /// Creates a condition on the constraint (Equal, no value yet).
        /// </summary>
        public WhereFilterValue(ConstraintDef constraint)
        {
            Constraint = constraint;
            // With Equal and no Value set, buildCompare writes "field IS NULL".
            CompareOperator = EnumCompareOperator.Equal;
        }

        /// <summary>
        /// The field compared.
        /// </summary>
        public ConstraintDef Constraint { get; private set; }

        /// <summary>
        /// How the field is compared with the value.
        /// </summary>
        public EnumCompareOperator CompareOperator { get; set; }

        /// <summary>
        /// The value (text from a template is converted to the field's type); a list (or a comma
        /// separated text for non-text fields) means "one of".
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// The value must be sent as a statement parameter rather than written into the SQL text.
        /// Every value of this filter is sent as a parameter, so the flag asks for nothing more.
        /// </summary>
        public bool ValueAsParameter { get; set; }

        /// <summary>
        /// Picks the related row (e.g. which product parameter) for constraints whose sub-query
        /// has a {uid} placeholder.
        /// </summary>
        public string ParamUID { get; set; }

        /// <summary>
        /// Language of the text searched.
        /// </summary>
        public EnumLanguageTerm CurrentLanguageTerm { get; set; }

        /// <summary>
        /// Appends the condition.
        /// </summary>
        public override bool BuildSql(StringBuilder sql, SqlBuildContext context)
        {
            // The comparison goes into its own buffer, so that nothing reaches sql when it adds
            // nothing, and so that it can be wrapped in EXISTS afterwards.
            StringBuilder cond = new StringBuilder();
            if (!buildCompare(cond, context))
                return false;

            string exists = Constraint.ExistsSQL;
            if (exists == null)
            {
                sql.Append(cond);
                return true;
            }

            // The placeholder is found without regard to case, and it is replaced the same way two
            // lines below.
            if (exists.IndexOf("{uid}", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (string.IsNullOrEmpty(ParamUID))
                    throw new InvalidOperationException("Constraint " + Constraint.Name + " needs a ParamUID.");
                int uidNumber;
                // A numeric ParamUID is sent as an int, so it compares as a number. For example,
                // "12" becomes 12, while "abc" stays text.
                object uid = int.TryParse(ParamUID, NumberStyles.Integer, CultureInfo.InvariantCulture, out uidNumber)
                    ? (object)uidNumber : ParamUID;
                // "$" is doubled because Regex.Replace reads it as a group reference in the
                // replacement. Every {uid} occurrence gets the same parameter name.
                exists = Regex.Replace(exists, @"\{uid\}", context.AddParameter(uid).Replace("$", "$$"), RegexOptions.IgnoreCase);
            }
            // The text becomes EXISTS (sub-query AND cond), so ExistsSQL has to end where an AND
            // can continue its WHERE clause.
            sql.Append("EXISTS (").Append(exists).Append(" AND ").Append(cond).Append(')');
            return true;
        }

        private bool buildCompare(StringBuilder sql, SqlBuildContext context)
        {
            string field = Constraint.FieldSQL;
            object raw = Value;
            switch (CompareOperator)
            {
                case EnumCompareOperator.Equal:
                case EnumCompareOperator.OnSearchNode:
                case EnumCompareOperator.PropertyValueUnionHasOneOf:
                    {
                        // For Equal on a text field the value is not split, so "a,b" is matched as
                        // one text. Other field types and the two list operators split on commas.
                        bool split = CompareOperator != EnumCompareOperator.Equal || !Constraint.IsTextConstraint();
                        // The last argument adds ';' and '|' as separators, and only for
                        // PropertyValueUnionHasOneOf.
                        List<object> values = valueList(raw, split, CompareOperator == EnumCompareOperator.PropertyValueUnionHasOneOf);
                        // With no usable value (null, DBNull, an empty list or only separators),
                        // all three operators produce IS NULL.
                        if (values.Count == 0)
                        {
                            sql.Append(field).Append(" IS NULL");
                            return true;
                        }
                        // OnSearchNode without ChildrenSQL falls through to the plain = or IN
                        // below.
                        if (CompareOperator == EnumCompareOperator.OnSearchNode && Constraint.ChildrenSQL != null)
                        {
                            appendSubtree(sql, context, field, values);
                            return true;
                        }
                        // For example, Value "3,5" on an int field gives field IN (@p0, @p1), with
                        // 3 and 5 converted by ConvertValue.
                        if (values.Count == 1)
                        {
                            sql.Append(field).Append(" = ").Append(context.AddParameter(values[0]));
                            return true;
                        }
                        sql.Append(field).Append(" IN (");
                        for (int i = 0; i < values.Count; i++)
                        {
                            if (i > 0)
                                sql.Append(", ");
                            sql.Append(context.AddParameter(values[i]));
                        }
                        sql.Append(')');
                        return true;
                    }
                case EnumCompareOperator.NotEqual:
                    // A null value asks for any value at all. Otherwise rows where the field is
                    // NULL also count as different, because SQL's <> is never true against NULL.
                    if (isNull(raw))
                        sql.Append(field).Append(" IS NOT NULL");
                    else
                        sql.Append("(").Append(field).Append(" <> ").Append(context.AddParameter(Constraint.ConvertValue(raw)))
                            .Append(" OR ").Append(field).Append(" IS NULL)");
                    return true;
                case EnumCompareOperator.Empty:
                    {
                        // Null or empty text asks for an empty field, and a bool decides directly.
                        // Trimmed text "0", "false" or "no", in any case, asks for a filled field;
                        // any other text asks for an empty one.
                        bool wantEmpty = true;
                        string text = raw as string;
                        if (raw is bool)
                            wantEmpty = (bool)raw;
                        else if (!string.IsNullOrEmpty(text))
                        {
                            string t = text.Trim().ToLowerInvariant();
                            wantEmpty = !(t == "0" || t == "false" || t == "no");
                        }
                        // For text fields an empty string counts as empty, the same as NULL.
                        string empty = Constraint.IsTextConstraint()
                            ? "(" + field + " IS NULL OR " + field + " = '')"
                            : field + " IS NULL";
                        if (wantEmpty)
                            sql.Append(empty);
                        else
                            sql.Append("NOT ").Append(empty);
                        return true;
                    }
                // The range operators convert one value and never split it.
                case EnumCompareOperator.GreaterThan:
                    return appendComparison(sql, context, field, ">", raw);
                case EnumCompareOperator.GreaterEqual:
                    return appendComparison(sql, context, field, ">=", raw);
                case EnumCompareOperator.LessThan:
                    return appendComparison(sql, context, field, "<", raw);
                case EnumCompareOperator.LessEqual:
                    return appendComparison(sql, context, field, "<=", raw);
                case EnumCompareOperator.Like:
                    {
                        string text = Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
                        // A Like text with OR or AND between whitespace is parsed as a term
                        // expression. Otherwise the text is the pattern as given, so the caller
                        // writes any % wildcards.
                        if (Regex.IsMatch(text, @"\s(OR|AND)\s", RegexOptions.IgnoreCase))
                            return buildTermExpression(sql, context, field, text, false);
                        sql.Append(field).Append(" LIKE ").Append(context.AddParameter(text));
                        return true;
                    }
                case EnumCompareOperator.Contains:
                    {
                        // Contains always goes through the term parser. A text without terms
                        // returns false, so the condition is left out.
                        string text = Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
                        return buildTermExpression(sql, context, field, text, true);
                    }
            }
            // The switch has a case for each named value of the enum, so only a number cast to the
            // enum outside those values gets here.
            throw new NotSupportedException("Compare operator " + CompareOperator + " is not supported (constraint " + Constraint.Name + ").");
        }

        /// <summary>
        /// field IN (nodes) OR field IN (children of nodes) OR ... down to SUBTREE_DEPTH levels.
        /// </summary>
        private void appendSubtree(StringBuilder sql, SqlBuildContext context, string field, List<object> values)
        {
            // The node ids become parameters once, and the same names are reused at every level.
            StringBuilder ids = new StringBuilder();
            for (int i = 0; i < values.Count; i++)
            {
                if (i > 0)
                    ids.Append(", ");
                ids.Append(context.AddParameter(values[i]));
            }
            string level = ids.ToString();
            sql.Append('(').Append(field).Append(" IN (").Append(level).Append(')');
            for (int depth = 0; depth < SUBTREE_DEPTH; depth++)
            {
                // ChildrenSQL is a format string whose {0} receives the previous level, so each
                // level nests the one before. For example, level 1 is ChildrenSQL around "@p0,
                // @p1", and level 2 is ChildrenSQL around level 1. The result holds SUBTREE_DEPTH
                // + 1 IN tests joined by OR.
                level = string.Format(CultureInfo.InvariantCulture, Constraint.ChildrenSQL, level);
                sql.Append(" OR ").Append(field).Append(" IN (").Append(level).Append(')');
            }
            sql.Append(')');
        }

        private bool appendComparison(StringBuilder sql, SqlBuildContext context, string field, string op, object raw)
        {
            // The value is converted by the constraint and is not split, so a list or comma text
            // is passed on whole.
            sql.Append(field).Append(' ').Append(op).Append(' ').Append(context.AddParameter(Constraint.ConvertValue(raw)));
            return true;
        }

        private List<object> valueList(object raw, bool split, bool splitSemicolon)
        {
            List<object> result = new List<object>();
            if (isNull(raw))
                return result;
            string text = raw as string;
            // A string is also an IEnumerable of chars, so text is ruled out first. Any other
            // enumerable gives one converted value per non-null item, with no further splitting.
            if (text == null && raw is IEnumerable)
            {
                foreach (object item in (IEnumerable)raw)
                {
                    if (!isNull(item))
                        result.Add(Constraint.ConvertValue(item));
                }
                return result;
            }
            if (text != null && split)
            {
                char[] separators = splitSemicolon ? new char[] { ',', ';', '|' } : new char[] { ',' };
                // Empty and blank pieces are dropped, so " 1, ,2 " gives 1 and 2.
                foreach (string part in text.Split(separators, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (part.Trim().Length > 0)
                        result.Add(Constraint.ConvertValue(part.Trim()));
                }
                return result;
            }
            // Text that is not split, or a single non-text object, becomes one converted value.
            result.Add(Constraint.ConvertValue(raw));
            return result;
        }

        private static bool isNull(object value)
        {
            return value == null || value == DBNull.Value;
        }

        private static string escapeLike(string text)
        {
            // The backslash is doubled first, so the escapes added after it are not doubled again.
            // This pairs with ESCAPE '\' in term.
            return text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");
        }

        #region Search expression

        /// <summary>
        /// A recursive-descent parser over the tokens, sharing one cursor _pos. OR binds loosest,
        /// then AND (written, or implied by neighbouring terms), then NOT and parentheses. Each
        /// term becomes a LIKE with a new parameter.
        /// </summary>
        private sealed class TermParser
        {
            private readonly List<string> _tokens;
            private readonly SqlBuildContext _context;
            private readonly string _field;
            private readonly bool _fullText;
            private int _pos;

            public TermParser(List<string> tokens, SqlBuildContext context, string field, bool fullText)
            {
                _tokens = tokens;
                _context = context;
                _field = field;
                _fullText = fullText;
            }

            public string ParseAll()
            {
                string result = null;
                // After parseOr stops on a token it cannot use, that token is skipped and the rest
                // is parsed again, and the pieces are joined with AND.
                while (_pos < _tokens.Count)
                {
                    string part = parseOr();
                    result = combine(result, part, "AND");
                    if (_pos < _tokens.Count)
                        _pos++; // an unmatched ')' or a stray operator
                }
                return result;
            }

            private string peek()
            {
                return _pos < _tokens.Count ? _tokens[_pos] : null;
            }

            private static bool isOp(string token, string op)
            {
                return token != null && string.Equals(token, op, StringComparison.OrdinalIgnoreCase);
            }

            private static bool isOr(string t)
            {
                return isOp(t, "OR") || t == "|";
            }

            private static bool isAnd(string t)
            {
                // '~' and NEAR are read as AND.
                return isOp(t, "AND") || t == "&" || t == "~" || isOp(t, "NEAR");
            }

            private static bool isNot(string t)
            {
                return isOp(t, "NOT") || t == "!";
            }

            private string parseOr()
            {
                string left = parseAnd();
                while (isOr(peek()))
                {
                    _pos++;
                    left = combine(left, parseAnd(), "OR");
                }
                return left;
            }

            private string parseAnd()
            {
                string left = parseUnary();
                while (true)
                {
                    string t = peek();
                    if (isAnd(t))
                    {
                        _pos++;
                        left = combine(left, parseUnary(), "AND");
                    }
                    else if (t != null && t != ")" && !isOr(t))
                    {
                        // neighbouring terms without an operator must both hold
                        left = combine(left, parseUnary(), "AND");
                    }
                    else
                        return left;
                }
            }

            private string parseUnary()
            {
                string t = peek();
                if (t == null)
                    return null;
                // NOT applies to the next unary term. A NOT with nothing after it disappears.
                if (isNot(t))
                {
                    _pos++;
                    string operand = parseUnary();
                    return operand == null ? null : "NOT " + operand;
                }
                if (t == "(")
                {
                    _pos++;
                    string inner = parseOr();
                    // A missing closing parenthesis is accepted.
                    if (peek() == ")")
                        _pos++;
                    return inner == null ? null : "(" + inner + ")";
                }
                // An operator where a term was expected is consumed and gives null, which combine
                // drops. For example, "OR red" becomes just the LIKE for red.
                if (t == ")" || isOr(t) || isAnd(t))
                {
                    _pos++;
                    return null;
                }
                _pos++;
                return term(t);
            }

            private string term(string token)
            {
                // Quotes are stripped, so a quoted phrase such as "dark blue" is searched as one
                // substring.
                string word = token.Trim('"').Trim();
                if (_fullText)
                    word = word.Replace("*", string.Empty).Trim();
                if (word.Length == 0)
                    return null;
                string pattern;
                // In full-text mode asterisks were removed and the word is escaped, so % and _
                // match literally. In Like mode a word holding % is used as given, and any other
                // word is wrapped in %.
                if (_fullText)
                    pattern = "%" + escapeLike(word) + "%";
                else
                    pattern = word.IndexOf('%') >= 0 ? word : "%" + word + "%";
                string name = _context.AddParameter(pattern);
                return _fullText
                    ? _field + " LIKE " + name + " ESCAPE '\\'"
                    : _field + " LIKE " + name;
            }

            /// <summary>
            /// Null stands for no condition, and a null side is dropped, so no operator is left
            /// hanging. Each real join is parenthesised, which keeps the grouping whatever the
            /// nesting.
            /// </summary>
            private static string combine(string left, string right, string op)
            {
                if (left == null)
                    return right;
                if (right == null)
                    return left;
                return "(" + left + " " + op + " " + right + ")";
            }
        }

        private static bool buildTermExpression(StringBuilder sql, SqlBuildContext context, string field, string text, bool fullText)
        {
            if (fullText)
                text = _formsOf.Replace(text, "\"$2\"");
            List<string> tokens = new List<string>();
            foreach (Match m in _token.Matches(text))
                tokens.Add(m.Value);
            string condition = new TermParser(tokens, context, field, fullText).ParseAll();
            // When no token gives a term, the filter adds nothing.
            if (condition == null)
                return false;
            sql.Append(condition);
            return true;
        }

        #endregion
    }
}
