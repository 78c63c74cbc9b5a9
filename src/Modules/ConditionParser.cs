/*
 * Turns a ';'-separated restriction string into constraint, operator and value triples and adds
 * them as filter values to one new bind-operator group of the collection's view filter.
 * ApplyRestrictions trims each part, parseCondition takes the first table operator that has text
 * before it, and unquote strips one matching pair of quotes. Each constraint is looked up before
 * anything is added for it. The group is created only at the first non-empty condition, so blank
 * input leaves the filter unchanged. If a later condition throws, the earlier ones stay added.
 */
using System;
using System.Collections.Generic;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.BusinessConfig;
using Quaretix.InShop.BusinessLayer.DynSql;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// Applies restrictions written as text (e.g. web.config Catalogue.FullTimeFilters) to a
    /// collection's view filter. The text holds conditions separated by ';', each
    /// "Constraint operator value" with the operators =, &lt;&gt;, !=, &lt;, &lt;=, &gt;, &gt;=,
    /// "like" and "contains" (constraint names as in the business layer configuration); the
    /// value may be quoted. The conditions form one group joined by the given operator
    /// ("and" / "or").
    /// </summary>
    public static class ConditionParser
    {
        /// <summary>
        /// The order matters. The two-character operators are tried before '=', '&lt;' and '&gt;',
        /// so "Price &lt;= 10" gives LessEqual with value "10", not LessThan with value "= 10". The
        /// word operators need a space on each side.
        /// </summary>
        private static readonly KeyValuePair<string, EnumCompareOperator>[] _operators = new KeyValuePair<string, EnumCompareOperator>[]
        {
            new KeyValuePair<string, EnumCompareOperator>("<>", EnumCompareOperator.NotEqual),
            new KeyValuePair<string, EnumCompareOperator>("!=", EnumCompareOperator.NotEqual),
            new KeyValuePair<string, EnumCompareOperator>("<=", EnumCompareOperator.LessEqual),
            new KeyValuePair<string, EnumCompareOperator>(">=", EnumCompareOperator.GreaterEqual),
            new KeyValuePair<string, EnumCompareOperator>("=", EnumCompareOperator.Equal),
            new KeyValuePair<string, EnumCompareOperator>("<", EnumCompareOperator.LessThan),
            new KeyValuePair<string, EnumCompareOperator>(">", EnumCompareOperator.GreaterThan),
            new KeyValuePair<string, EnumCompareOperator>(" like ", EnumCompareOperator.Like),
            new KeyValuePair<string, EnumCompareOperator>(" contains ", EnumCompareOperator.Contains)
        };

        /// <summary>
        /// Adds the conditions to the collection's view filter. Throws EConstraintMissing for an
        /// unknown constraint and FormatException for a condition without an operator.
        /// </summary>
        public static void ApplyRestrictions(BusinessCore businessCore, BasicCollection collection, string restrictions, string bindOperator)
        {
            if (string.IsNullOrWhiteSpace(restrictions))
                return;

            EnumBindOperator bind = EnumBindOperator.AND;
            // Enum.Parse ignores case here, so "or" works. An unknown name throws before any
            // condition is added.
            if (!string.IsNullOrWhiteSpace(bindOperator))
                bind = (EnumBindOperator)Enum.Parse(typeof(EnumBindOperator), bindOperator.Trim(), true);

            FilterBindOperator group = null;
            foreach (string part in restrictions.Split(';'))
            {
                string condition = part.Trim();
                if (condition.Length == 0)
                    continue;

                string constraintName;
                EnumCompareOperator compareOperator;
                string value;
                parseCondition(condition, out constraintName, out compareOperator, out value);

                ConstraintDef constraint = businessCore.Config.GetConstraint(constraintName);
                if (constraint == null)
                    throw new EConstraintMissing(string.Format("Constraint {0} not found", constraintName));

                // If the root is a bind operator with a parent, the group goes under that parent,
                // beside the root. Otherwise it goes under the root itself. All later conditions
                // of this call join the same group.
                if (group == null)
                {
                    FilterRoot root = collection.ViewFilter.FilterRoot;
                    FilterBindOperator parent = root is FilterBindOperator ? ((FilterBindOperator)root).Parent : null;
                    group = parent != null ? parent.AddFilterOperator(bind) : root.AddFilterOperator(bind);
                }
                WhereFilterValue filterValue = group.AddFilterValue(constraint);
                filterValue.CompareOperator = compareOperator;
                // The value stays text. For example, "Price >= '10'" gives constraint Price,
                // GreaterEqual and value 10.
                filterValue.Value = value;
            }
        }

        private static void parseCondition(string condition, out string constraintName, out EnumCompareOperator compareOperator, out string value)
        {
            foreach (KeyValuePair<string, EnumCompareOperator> op in _operators)
            {
                int index = condition.IndexOf(op.Key, StringComparison.OrdinalIgnoreCase);
                // An index of -1 means the operator is absent, and 0 means there is no name before
                // it. In both cases the next operator is tried.
                if (index <= 0)
                    continue;
                constraintName = condition.Substring(0, index).Trim();
                compareOperator = op.Value;
                value = unquote(condition.Substring(index + op.Key.Length).Trim());
                if (constraintName.Length > 0)
                    return;
            }
            // This is reached when no operator follows the name, for example "Price 10".
            throw new FormatException(string.Format("Restriction '{0}' has no comparison operator.", condition));
        }

        private static string unquote(string value)
        {
            // Only a matching pair at both ends is removed. "'abc" and a lone quote stay
            // unchanged, and quotes inside the value are kept.
            if (value.Length >= 2
                && ((value[0] == '\'' && value[value.Length - 1] == '\'') || (value[0] == '"' && value[value.Length - 1] == '"')))
                return value.Substring(1, value.Length - 2);
            return value;
        }
    }
}
