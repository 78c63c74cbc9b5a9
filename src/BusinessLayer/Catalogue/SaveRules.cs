/*
 * Loads stored product save rules and applies them either to one Product in memory or to all
 * products with SQL UPDATE statements. SaveRulesList.Load reads the dbo.ProductSaveRule rows of
 * one object type into ProductSaveRule records and wraps each rule that has a target field in a
 * SaveRule, or in a SwitchCaseSaveRule when it has cases. In memory, ConditionHolds tests the
 * condition against product fields, category membership or parameter values, and SetTarget writes
 * the result through the product's rule-field accessors. For all products, ConditionSql turns the
 * same condition into a WHERE clause with numbered parameters, and UpdateWhereAsync first stamps
 * the change time and then updates only the rows whose target differs. Counts go into
 * ApplySaveRulesResult, and MarkAsUsed records a full application or deletes a rule marked for
 * removal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.Misc.Logging;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Outcome of applying save rules to the products.
    /// </summary>
    public class ApplySaveRulesResult
    {
        /// <summary>
        /// Set to true only after ApplyOnAllAsync has run every update; it stays false when the run
        /// stops on an abort request.
        /// </summary>
        public bool Result { get; set; }

        /// <summary>
        /// True when the run stopped because an abort was requested.
        /// </summary>
        public bool IsAbort { get; set; }

        /// <summary>
        /// The number of products that are not deleted, counted before any update runs; it is not
        /// the number of products that matched the condition.
        /// </summary>
        public int TotalCount { get; set; }

        /// <summary>
        /// The sum of the row counts returned by the dbo.Product UPDATE statements; the ISObject
        /// change-time updates are not counted.
        /// </summary>
        public int UpdatedCount { get; set; }

        public Exception Error { get; set; }

        public override string ToString()
        {
            // For example, 3 updated out of 10 with no abort and no error gives "Result=True,
            // Updated=3/10".
            return string.Format("Result={0}, Updated={1}/{2}{3}{4}", Result, UpdatedCount, TotalCount,
                IsAbort ? ", ABORTED" : string.Empty, Error != null ? ", Error=" + Error.Message : string.Empty);
        }
    }

    /// <summary>
    /// A stored product save rule (dbo.ProductSaveRule): "when the condition holds, set the
    /// target field to the value (else to the else-value, when there is one)". A switch-case rule
    /// sets the target by the value of its condition field (Cases "a=>x;b=>y", else-value as
    /// default). Condition fields are product fields (Code, Name, IDManufacturer, AmountInStore,
    /// Forbidden, Action, Tip, Sale, NewBie), "InLevel" (value = category ID) or
    /// "Property:&lt;ID&gt;" (parameter text value). Operators: =, &lt;&gt;, &gt;, &gt;=, &lt;,
    /// &lt;=, like, empty, notempty; no condition field means every product.
    /// </summary>
    public class ProductSaveRule : BaseBusinessObject
    {
        /// <summary>
        /// The constructor reads these columns by name; SaveRulesList.Load appends its own WHERE
        /// and ORDER BY clauses to this text.
        /// </summary>
        internal const string SelectSql = "SELECT intIDProductSaveRule, strName, bitActive, datChangedOn, intIDISObjectType, intOrder, strConditionField, strConditionOperator, strConditionValue, strTargetField, strTargetValue, strElseValue, strCases, bitIsUsed, bitRemoving FROM dbo.ProductSaveRule";

        /// <summary>
        /// lastFullApply is the time of the last application of the rules to all products, and it
        /// decides IsUsed below.
        /// </summary>
        internal ProductSaveRule(BusinessCore businessCore, IDataRecord r, DateTime lastFullApply) : base(businessCore)
        {
            IDProductSaveRule = ReadInt(r, "intIDProductSaveRule");
            Name = ReadString(r, "strName");
            Active = ReadBool(r, "bitActive");
            ChangedOn = ReadDate(r, "datChangedOn");
            ObjectType = (ISObjectTypeEnum)ReadInt(r, "intIDISObjectType");
            Order = ReadInt(r, "intOrder");
            ConditionField = ReadString(r, "strConditionField");
            ConditionOperator = ReadString(r, "strConditionOperator");
            ConditionValue = ReadString(r, "strConditionValue");
            TargetField = ReadString(r, "strTargetField");
            TargetValue = ReadString(r, "strTargetValue");
            // A null else-value means the rule has no else branch. An empty string is a real
            // else-value that sets the target to "", so DBNull has to be kept apart here.
            ElseValue = r["strElseValue"] is DBNull ? null : ReadString(r, "strElseValue");
            Cases = ReadString(r, "strCases");
            Removing = ReadBool(r, "bitRemoving");
            // a rule changed after the last full application has to be applied again
            IsUsed = ReadBool(r, "bitIsUsed") && ChangedOn <= lastFullApply;
            MarkAsLoaded();
        }

        public override int PrimaryKey
        {
            get { return IDProductSaveRule; }
        }

        public int IDProductSaveRule { get; private set; }
        public string Name { get; private set; }
        public bool Active { get; private set; }
        public DateTime ChangedOn { get; private set; }
        public ISObjectTypeEnum ObjectType { get; private set; }
        public int Order { get; private set; }
        public string ConditionField { get; private set; }
        public string ConditionOperator { get; private set; }
        public string ConditionValue { get; private set; }
        public string TargetField { get; private set; }
        public string TargetValue { get; private set; }
        public string ElseValue { get; private set; }
        public string Cases { get; private set; }
        public bool Removing { get; private set; }

        /// <summary>
        /// True when the rule was applied to all products since its last change.
        /// </summary>
        public bool IsUsed { get; internal set; }

        /// <summary>
        /// Records the rule as applied to all products; a rule marked for removal is deleted.
        /// </summary>
        internal void MarkAsUsed()
        {
            // IsUsed is set in both branches, so a deleted rule object still reports itself as
            // used for the rest of the run.
            if (Removing)
                DB.ExecuteNonQuery(CommandType.Text, "DELETE FROM dbo.ProductSaveRule WHERE intIDProductSaveRule = @id", new SqlParameter("@id", IDProductSaveRule));
            else
                DB.ExecuteNonQuery(CommandType.Text, "UPDATE dbo.ProductSaveRule SET bitIsUsed = 1 WHERE intIDProductSaveRule = @id", new SqlParameter("@id", IDProductSaveRule));
            IsUsed = true;
        }
    }

    /// <summary>
    /// An executable product save rule: applies its stored definition to one product in memory
    /// (ApplyOn) or to all products by SQL (ApplyOnAllAsync).
    /// </summary>
    public class SaveRule
    {
        /// <summary>
        /// When true the SQL of ApplyOnAllAsync is written to the logger.
        /// </summary>
        public static bool DebugEnabled { get; set; }

        /// <summary>
        /// The stored definition; SaveRule only reads it, apart from MarkAsUsed.
        /// </summary>
        private readonly ProductSaveRule _rule;
        /// <summary>
        /// Stays null until ApplyOnAllAsync fetches it for the run. In-memory ApplyOn never
        /// consults it.
        /// </summary>
        private IMaxCountValidator _enabledCountValidator;

        /// <summary>
        /// A null target field is looked up as "", so a rule without a target fails here unless
        /// RuleFields has an empty key. SaveRulesList.Load skips such rules before calling Create.
        /// </summary>
        internal SaveRule(ProductSaveRule rule)
        {
            _rule = rule;
            if (!Product.RuleFields.ContainsKey(rule.TargetField ?? string.Empty))
                throw new ArgumentException("Save rule " + rule.IDProductSaveRule + ": unknown target field '" + rule.TargetField + "'.");
        }

        /// <summary>
        /// A non-empty Cases text selects switch-case behaviour; the plain condition operator and
        /// value are then not used.
        /// </summary>
        internal static SaveRule Create(ProductSaveRule rule)
        {
            if (!string.IsNullOrEmpty(rule.Cases))
                return new SwitchCaseSaveRule(rule);
            return new SaveRule(rule);
        }

        public ProductSaveRule ProductSaveRule
        {
            get { return _rule; }
        }

        /// <summary>
        /// True for a rule marked for removal: it takes back what it set (sets the else-value
        /// where its condition holds) and is deleted once applied.
        /// </summary>
        public bool Removing
        {
            get { return _rule.Removing; }
        }

        /// <summary>
        /// ConditionHolds reads product.Inlevels for this field, so a product must carry its
        /// categories for such a rule to be evaluated in memory.
        /// </summary>
        internal bool UsesInlevels
        {
            get { return string.Equals(_rule.ConditionField, "InLevel", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// ConditionHolds reads product.PropertyValues for "Property:&lt;ID&gt;" fields.
        /// </summary>
        internal bool UsesParams
        {
            get { return (_rule.ConditionField ?? string.Empty).StartsWith("Property:", StringComparison.OrdinalIgnoreCase); }
        }

        internal bool UsesLangAttrs
        {
            get
            {
                // Name counts both as a condition and as a target, unlike the other two checks,
                // which look only at the condition field.
                return string.Equals(_rule.ConditionField, "Name", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(_rule.TargetField, "Name", StringComparison.OrdinalIgnoreCase);
            }
        }

        public void MarkAsUsed()
        {
            _rule.MarkAsUsed();
        }

        #region in memory

        /// <summary>
        /// Applies the rule to the product in memory; true when a value changed.
        /// </summary>
        public virtual bool ApplyOn(Product product)
        {
            // The condition is evaluated in every case. Example: "if Sale = 1 then Tip = 1 else 0"
            // on a product on sale sets Tip to "1"; on any other product it sets Tip to "0".
            bool holds = ConditionHolds(product, _rule.ConditionField, _rule.ConditionOperator, _rule.ConditionValue);
            string value;
            // A removing rule only undoes its effect: where the condition holds it writes the
            // else-value, and without an else-value it changes nothing at all.
            if (Removing)
            {
                if (!holds || _rule.ElseValue == null)
                    return false;
                value = _rule.ElseValue;
            }
            else if (holds)
                value = _rule.TargetValue;
            else if (_rule.ElseValue != null)
                value = _rule.ElseValue;
            else
                return false;

            return SetTarget(product, value);
        }

        protected bool SetTarget(Product product, string value)
        {
            // Before and after are compared with object.Equals on the values read back, so a write
            // that leaves the stored value the same reports no change.
            object before = product.GetRuleField(_rule.TargetField);
            product.SetRuleField(_rule.TargetField, value);
            return !object.Equals(before, product.GetRuleField(_rule.TargetField));
        }

        internal static object FieldValue(Product product, string field)
        {
            // Category membership is not a single value, so it yields null here; ConditionHolds
            // deals with InLevel before it calls this method.
            if (string.Equals(field, "InLevel", StringComparison.OrdinalIgnoreCase))
                return null;
            if (field.StartsWith("Property:", StringComparison.OrdinalIgnoreCase))
            {
                // The text after "Property:" must be an integer ID, or int.Parse throws a
                // FormatException. A product without a value for that parameter yields null.
                int idProperty = int.Parse(field.Substring("Property:".Length), CultureInfo.InvariantCulture);
                string v;
                return product.PropertyValues.TryGetValue(idProperty, out v) ? v : null;
            }
            return product.GetRuleField(field);
        }

        internal static bool ConditionHolds(Product product, string field, string op, string value)
        {
            // No condition field means the condition holds for every product.
            if (string.IsNullOrEmpty(field))
                return true;

            if (string.Equals(field, "InLevel", StringComparison.OrdinalIgnoreCase))
            {
                // The value must be a category ID. Only "<>" negates membership, and any other
                // operator, "like" included, tests membership.
                int idLevel = int.Parse(value, CultureInfo.InvariantCulture);
                bool inLevel = product.Inlevels.Contains(idLevel);
                return (op == "<>") ? !inLevel : inLevel;
            }

            object actual = FieldValue(product, field);
            // A missing operator counts as "=", and operators match with case and surrounding
            // spaces ignored.
            string o = (op ?? "=").Trim().ToLowerInvariant();
            // The empty and notempty tests come before the null check, because null counts as
            // empty.
            if (o == "empty")
                return actual == null || Convert.ToString(actual, CultureInfo.InvariantCulture).Length == 0;
            if (o == "notempty")
                return !(actual == null || Convert.ToString(actual, CultureInfo.InvariantCulture).Length == 0);
            // A missing value satisfies only "<>". For example, a product with no value for
            // Property:5 meets "Property:5 <> red" but fails "=", ">", "like" and the rest.
            if (actual == null)
                return o == "<>";

            int cmp;
            // Booleans are compared with the value read as true only for "1" or "true". false
            // sorts before true, so an actual true against "0" gives cmp 1, and ">" holds.
            if (actual is bool)
                cmp = ((bool)actual).CompareTo(value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase));
            else if (actual is double || actual is int)
                cmp = Convert.ToDouble(actual, CultureInfo.InvariantCulture).CompareTo(double.Parse(value, CultureInfo.InvariantCulture));
            else if (o == "like")
                return likeMatch(Convert.ToString(actual), value);
            else
                cmp = string.Compare(Convert.ToString(actual), value, StringComparison.OrdinalIgnoreCase);

            switch (o)
            {
                case "=": return cmp == 0;
                case "<>": return cmp != 0;
                case ">": return cmp > 0;
                case ">=": return cmp >= 0;
                case "<": return cmp < 0;
                case "<=": return cmp <= 0;
            }
            throw new ArgumentException("Unknown save rule operator '" + op + "'.");
        }

        private static bool likeMatch(string text, string pattern)
        {
            // Regex.Escape leaves % and _ untouched, so they become ".*" and "." while every other
            // character, [ and ] included, stays literal. The ^ and $ anchors make the match cover
            // the whole text, so "A%" matches "apple" but not "a pear".
            string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern ?? string.Empty).Replace("%", ".*").Replace("_", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(text ?? string.Empty, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        #endregion

        #region SQL

        /// <summary>
        /// A parameter value typed by the column's prefix (bit, num, int, str).
        /// </summary>
        internal static object TypedValue(string column, string value)
        {
            // A null value becomes DBNull, which UpdateWhereAsync treats as "set the column to
            // NULL".
            if (value == null)
                return DBNull.Value;
            // For a bit column only "1" or "true" (any case) gives true, and every other text
            // gives false.
            if (column.StartsWith("bit"))
                return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            // num and int values are parsed in the invariant culture; text that does not parse
            // throws a FormatException and stops the statement being built. For example, column
            // intIDManufacturer with "12" gives the int 12.
            if (column.StartsWith("num"))
                return double.Parse(value, CultureInfo.InvariantCulture);
            if (column.StartsWith("int"))
                return int.Parse(value, CultureInfo.InvariantCulture);
            return value;
        }

        /// <summary>
        /// SQL condition on dbo.Product columns for a rule condition; null for "every product".
        /// </summary>
        internal static string ConditionSql(string field, string op, string value, List<SqlParameter> pars)
        {
            // Callers treat null as "no filter", so every non-deleted product is in scope.
            if (string.IsNullOrEmpty(field))
                return null;

            string o = (op ?? "=").Trim().ToLowerInvariant();
            // Parameter names come from the list's current size, so conditions that share one list
            // never reuse a name. An empty list gives @c0.
            string pName = "@c" + pars.Count;

            if (string.Equals(field, "InLevel", StringComparison.OrdinalIgnoreCase))
            {
                pars.Add(new SqlParameter(pName, int.Parse(value, CultureInfo.InvariantCulture)));
                // As in ConditionHolds, every operator except "<>" means membership in the
                // category.
                return (o == "<>" ? "NOT " : string.Empty) + "intIDProduct IN (SELECT intIDProduct FROM dbo.Inlevels WHERE intIDLevel = " + pName + ")";
            }

            string column;
            string prefix = string.Empty;
            string suffix = string.Empty;
            if (field.StartsWith("Property:", StringComparison.OrdinalIgnoreCase))
            {
                int idProperty = int.Parse(field.Substring("Property:".Length), CultureInfo.InvariantCulture);
                // The parameter ID takes the next number, and pName is renumbered after it.
                // Starting from an empty list, this gives @p0 for the property and @c1 for the
                // compared text.
                string propParam = "@p" + pars.Count;
                pars.Add(new SqlParameter(propParam, idProperty));
                pName = "@c" + pars.Count;
                column = "strTextValue";
                // The comparison below runs on the parameter's text value inside this subquery,
                // and the closing parenthesis comes from the suffix.
                prefix = "intIDProduct IN (SELECT intIDProduct FROM dbo.ProductPropertyValue WHERE intIDProperty = " + propParam + " AND ";
                suffix = ")";
            }
            else
            {
                string col;
                // RuleFields maps rule field names to dbo.Product columns, and the column's prefix
                // later decides how TypedValue converts the value.
                if (!Product.RuleFields.TryGetValue(field, out col))
                    throw new ArgumentException("Unknown save rule field '" + field + "'.");
                column = col;
            }

            string cond;
            switch (o)
            {
                case "empty":
                    // empty and notempty take no parameter, so the value is ignored for these
                    // operators.
                    cond = "(" + column + " IS NULL OR " + column + " = '')";
                    break;
                case "notempty":
                    cond = "(" + column + " IS NOT NULL AND " + column + " <> '')";
                    break;
                case "=":
                case "<>":
                case ">":
                case ">=":
                case "<":
                case "<=":
                case "like":
                    // The value is converted by the column's prefix, so a bit column compares
                    // against a boolean and a num column against a double.
                    pars.Add(new SqlParameter(pName, TypedValue(column, value)));
                    cond = column + " " + (o == "like" ? "LIKE" : o) + " " + pName;
                    break;
                default:
                    throw new ArgumentException("Unknown save rule operator '" + op + "'.");
            }
            return prefix + cond + suffix;
        }

        /// <summary>
        /// One UPDATE of the target column to the value for the products meeting the condition
        /// (and not having the value yet); the changed products get a new change time.
        /// </summary>
        protected async Task<int> UpdateWhereAsync(DBEngine db, string condition, List<SqlParameter> conditionPars, string value, ILogger logger)
        {
            // The constructor has already checked that TargetField is a key of RuleFields, so this
            // lookup finds a column.
            string column = Product.RuleFields[_rule.TargetField];
            List<SqlParameter> pars = new List<SqlParameter>();
            // A SqlParameter can belong to only one command's parameter collection, so each
            // statement gets fresh copies and the caller's list can be reused for later
            // statements.
            foreach (SqlParameter p in conditionPars)
                pars.Add(new SqlParameter(p.ParameterName, p.Value));
            object typed = TypedValue(column, value);
            pars.Add(new SqlParameter("@target", typed));

            // Rows that already hold the target are skipped. NULL needs its own test because "<>"
            // against NULL is never true. For example, setting bitForbidden to 1 touches only rows
            // where it is 0 or NULL.
            string where = "(" + column + " <> @target OR " + column + " IS NULL)";
            // Setting NULL selects the rows that are not NULL yet, because "<> NULL" would match
            // no row.
            if (typed == DBNull.Value)
                where = column + " IS NOT NULL";
            where += " AND intIDISObject IN (SELECT intIDISObject FROM dbo.ISObject WHERE bitIsDeleted = 0)";
            // The rule condition is ANDed in front, so the skip and not-deleted tests always apply
            // as well.
            if (!string.IsNullOrEmpty(condition))
                where = condition + " AND " + where;

            // an update enabling products is refused past the licence's count of enabled products,
            // with the message of the validator registered for Product, as a product's own save is
            if (_enabledCountValidator != null && column == "bitForbidden" && false.Equals(typed))
            {
                // The check runs only when bitForbidden is being set to false. It counts the
                // products that this update would actually change and asks CanAdd whether that
                // many more may be enabled.
                _enabledCountValidator.Refresh();
                if (!_enabledCountValidator.CanAdd(Convert.ToInt32(await db.ExecuteScalarAsync(CommandType.Text, "SELECT COUNT(*) FROM dbo.Product WHERE " + where, cloneAll(pars)))))
                    throw new ERestrictionExceeded(_enabledCountValidator.Message);
            }

            // The change time is stamped first, because once the UPDATE has run, the "<> @target"
            // test no longer matches the changed rows.
            string touch = "UPDATE dbo.ISObject SET datChangedOn = GetDate() WHERE intIDISObject IN (SELECT intIDISObject FROM dbo.Product WHERE " + where + ")";
            string update = "UPDATE dbo.Product SET " + column + " = @target WHERE " + where;
            // Only the Product UPDATE is logged, not the ISObject statement.
            if (DebugEnabled && logger != null)
                logger.Write("SaveRule SQL: " + update);

            await db.ExecuteNonQueryAsync(CommandType.Text, touch, cloneAll(pars));
            return await db.ExecuteNonQueryAsync(CommandType.Text, update, cloneAll(pars));
        }

        private static SqlParameter[] cloneAll(List<SqlParameter> pars)
        {
            SqlParameter[] result = new SqlParameter[pars.Count];
            for (int i = 0; i < pars.Count; i++)
                result[i] = new SqlParameter(pars[i].ParameterName, pars[i].Value);
            return result;
        }

        /// <summary>
        /// Counts the products that are not deleted and feeds ApplySaveRulesResult.TotalCount.
        /// </summary>
        internal static async Task<int> CountProductsAsync(DBEngine db)
        {
            object o = await db.ExecuteScalarAsync(CommandType.Text,
                "SELECT COUNT(*) FROM dbo.Product INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0");
            return Convert.ToInt32(o);
        }

        /// <summary>
        /// Applies the rule to all products with SQL updates.
        /// </summary>
        public async Task<ApplySaveRulesResult> ApplyOnAllAsync(BusinessCore businessCore, ILogger logger, IAbortableAction abortable)
        {
            ApplySaveRulesResult result = new ApplySaveRulesResult();
            DBEngine db = businessCore.DBEngineMod;
            // The validator is fetched again on every run and may be null, in which case no count
            // check is made.
            _enabledCountValidator = businessCore.GetMaxCountValidator(typeof(Product));
            result.TotalCount = await CountProductsAsync(db);
            // The abort request is checked once, before any update. Once the updates have started,
            // the run goes on to the end.
            if (abortable != null && abortable.IsAbortRequested())
            {
                result.IsAbort = true;
                return result;
            }

            result.UpdatedCount = await ApplyBySqlAsync(db, logger);
            result.Result = true;
            return result;
        }

        protected virtual async Task<int> ApplyBySqlAsync(DBEngine db, ILogger logger)
        {
            int updated = 0;
            List<SqlParameter> pars = new List<SqlParameter>();
            // The same parameter list serves both updates below; UpdateWhereAsync copies it each
            // time.
            string cond = ConditionSql(_rule.ConditionField, _rule.ConditionOperator, _rule.ConditionValue, pars);

            if (Removing)
            {
                // A removing rule writes the else-value only where its condition holds. With no
                // condition, that means every product.
                if (_rule.ElseValue != null)
                    updated += await UpdateWhereAsync(db, cond, pars, _rule.ElseValue, logger);
                return updated;
            }

            updated += await UpdateWhereAsync(db, cond, pars, _rule.TargetValue, logger);
            // The else branch needs a condition, because without one every product already
            // received the target value.
            if (_rule.ElseValue != null && cond != null)
                updated += await UpdateWhereAsync(db, "NOT (" + cond + ")", pars, _rule.ElseValue, logger);
            return updated;
        }

        #endregion

        /// <summary>
        /// For example, this gives "#7 'Sale tip': if Sale = 1 then Tip = 1 else 0".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('#').Append(_rule.IDProductSaveRule);
            if (!string.IsNullOrEmpty(_rule.Name))
                sb.Append(" '").Append(_rule.Name).Append('\'');
            sb.Append(": ");
            if (!string.IsNullOrEmpty(_rule.ConditionField))
                sb.Append("if ").Append(_rule.ConditionField).Append(' ').Append(_rule.ConditionOperator).Append(' ').Append(_rule.ConditionValue).Append(" then ");
            sb.Append(_rule.TargetField).Append(" = ").Append(_rule.TargetValue);
            if (_rule.ElseValue != null)
                sb.Append(" else ").Append(_rule.ElseValue);
            return sb.ToString();
        }
    }

    /// <summary>
    /// A save rule that sets the target by the value of its condition field: Cases
    /// "a=>x;b=>y" (the else-value is the default for other values).
    /// </summary>
    public class SwitchCaseSaveRule : SaveRule
    {
        /// <summary>
        /// The cases in their written order; in memory the first matching case wins.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _cases = new List<KeyValuePair<string, string>>();

        internal SwitchCaseSaveRule(ProductSaveRule rule) : base(rule)
        {
            // "a=>x;b=>y" gives (a, x) and (b, y) with spaces trimmed. Only the first "=>" splits
            // a case, and empty segments such as "a=>x;;" are skipped.
            foreach (string c in rule.Cases.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int arrow = c.IndexOf("=>", StringComparison.Ordinal);
                if (arrow < 0)
                    throw new ArgumentException("Save rule " + rule.IDProductSaveRule + ": bad case '" + c + "'.");
                _cases.Add(new KeyValuePair<string, string>(c.Substring(0, arrow).Trim(), c.Substring(arrow + 2).Trim()));
            }
            // This check runs after the cases are parsed, so a malformed case is reported before a
            // missing condition field.
            if (string.IsNullOrEmpty(rule.ConditionField))
                throw new ArgumentException("Save rule " + rule.IDProductSaveRule + ": a switch-case rule needs a condition field.");
        }

        public override bool ApplyOn(Product product)
        {
            // A removing switch-case rule changes nothing, both in memory and in SQL.
            if (Removing)
                return false;
            foreach (KeyValuePair<string, string> c in _cases)
            {
                // Each case is tested with "=" through ConditionHolds, so text matches ignoring
                // case and numeric fields parse the key as a number. A non-numeric key on a
                // numeric field throws.
                if (ConditionHolds(product, ProductSaveRule.ConditionField, "=", c.Key))
                    return SetTarget(product, c.Value);
            }
            if (ProductSaveRule.ElseValue != null)
                return SetTarget(product, ProductSaveRule.ElseValue);
            return false;
        }

        protected override async Task<int> ApplyBySqlAsync(DBEngine db, ILogger logger)
        {
            if (Removing)
                return 0;

            int updated = 0;
            List<string> caseConditions = new List<string>();
            List<SqlParameter> allPars = new List<SqlParameter>();
            // Each case runs its own UPDATE with a fresh parameter list that starts at @c0. The
            // same condition is built a second time into allPars, which numbers on, for example
            // @c0 and @c1 for two cases.
            foreach (KeyValuePair<string, string> c in _cases)
            {
                List<SqlParameter> pars = new List<SqlParameter>();
                string cond = ConditionSql(ProductSaveRule.ConditionField, "=", c.Key, pars);
                updated += await UpdateWhereAsync(db, cond, pars, c.Value, logger);
                caseConditions.Add(ConditionSql(ProductSaveRule.ConditionField, "=", c.Key, allPars));
            }

            if (ProductSaveRule.ElseValue != null)
            {
                // Products that match no case get the else-value. For two cases the clause has the
                // form "NOT (x = @c0 OR x = @c1)".
                string notAny = "NOT (" + string.Join(" OR ", caseConditions) + ")";
                // If Cases held only separators such as ";", no cases were parsed, and the
                // else-value goes to every product.
                updated += await UpdateWhereAsync(db, caseConditions.Count > 0 ? notAny : null, allPars, ProductSaveRule.ElseValue, logger);
            }
            return updated;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // For example, this gives "#3: switch Code { a => Tip = x; else => y }".
            sb.Append('#').Append(ProductSaveRule.IDProductSaveRule).Append(": switch ").Append(ProductSaveRule.ConditionField).Append(" { ");
            foreach (KeyValuePair<string, string> c in _cases)
                sb.Append(c.Key).Append(" => ").Append(ProductSaveRule.TargetField).Append(" = ").Append(c.Value).Append("; ");
            if (ProductSaveRule.ElseValue != null)
                sb.Append("else => ").Append(ProductSaveRule.ElseValue).Append(' ');
            sb.Append('}');
            return sb.ToString();
        }
    }

    /// <summary>
    /// The save rules of one object type, in their order.
    /// </summary>
    public class SaveRulesList : IEnumerable<SaveRule>
    {
        private readonly List<SaveRule> _rules = new List<SaveRule>();

        /// <summary>
        /// Rules come back in intOrder order, with the rule ID breaking ties. onlyActive and
        /// includeRemoving filter the rows, and lastFullApply decides each rule's IsUsed.
        /// </summary>
        internal static SaveRulesList Load(BusinessCore businessCore, ISObjectTypeEnum objectType, bool onlyActive, DateTime lastFullApply, bool includeRemoving)
        {
            StringBuilder sql = new StringBuilder(ProductSaveRule.SelectSql);
            sql.Append(" WHERE intIDISObjectType = @type");
            if (onlyActive)
                sql.Append(" AND bitActive = 1");
            if (!includeRemoving)
                sql.Append(" AND bitRemoving = 0");
            sql.Append(" ORDER BY intOrder, intIDProductSaveRule");

            List<ProductSaveRule> stored = new List<ProductSaveRule>();
            // The row filters and the ordering come from the text built above.
            using (SqlDataReader r = businessCore.DBEngineMod.ExecuteReader(CommandType.Text, sql.ToString(), new SqlParameter("@type", (int)objectType)))
            {
                while (r.Read())
                    stored.Add(new ProductSaveRule(businessCore, r, lastFullApply));
            }

            SaveRulesList list = new SaveRulesList();
            foreach (ProductSaveRule rule in stored)
            {
                // a rule whose definition is not finished (no target field) does nothing yet
                if (string.IsNullOrEmpty(rule.TargetField))
                    continue;
                // Create throws an ArgumentException for an unknown target field or a bad case,
                // and that exception ends the whole load.
                list._rules.Add(SaveRule.Create(rule));
            }
            return list;
        }

        public int Count
        {
            get { return _rules.Count; }
        }

        /// <summary>
        /// True when at least one loaded rule tests category membership.
        /// </summary>
        public bool DependsOnInlevels
        {
            get { return _rules.Exists(r => r.UsesInlevels); }
        }

        public bool DependsOnParams
        {
            get { return _rules.Exists(r => r.UsesParams); }
        }

        public bool DependsOnLangAttrs
        {
            get { return _rules.Exists(r => r.UsesLangAttrs); }
        }

        /// <summary>
        /// Applies all rules to the product in memory, in order; true when a value changed.
        /// </summary>
        public bool ApplyOn(Product product)
        {
            bool changed = false;
            foreach (SaveRule rule in _rules)
                changed |= rule.ApplyOn(product);
            return changed;
        }

        public IEnumerator<SaveRule> GetEnumerator()
        {
            return _rules.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
