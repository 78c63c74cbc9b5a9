using System;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.LayoutModule
{
    /// <summary>
    /// An ordering request of the presentation: a constraint name (empty = keep the current or
    /// the implicit one), its position among the orderings and an optional direction
    /// (true = descending). Two conditions are equal when constraint (any case), direction and
    /// pre-ordering flag are equal.
    /// </summary>
    public class OrderCondition : InShopItem
    {
        /// <summary>
        /// Creates an ordering request at the given position, without a direction.
        /// </summary>
        public OrderCondition(string constraint, int position)
        {
            Constraint = constraint ?? string.Empty;
            Position = position;
        }

        /// <summary>
        /// Constraint (field) name; empty when not given.
        /// </summary>
        public string Constraint { get; set; }

        /// <summary>
        /// Position among the orderings (0 = first).
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// True = descending, false = ascending, null = not given.
        /// </summary>
        public bool? OrderType { get; set; }

        /// <summary>
        /// A pre-ordering is applied before the visitor's ordering and is not reported as the
        /// actual ordering.
        /// </summary>
        public bool IsPreOrdering { get; set; }

        /// <summary>
        /// Equal constraint (any case), direction and pre-ordering flag.
        /// </summary>
        public override bool Equals(object obj)
        {
            OrderCondition other = obj as OrderCondition;
            if (other == null)
                return false;
            return string.Equals(Constraint, other.Constraint, StringComparison.OrdinalIgnoreCase)
                && OrderType == other.OrderType
                && IsPreOrdering == other.IsPreOrdering;
        }

        /// <summary>
        /// Hash of the compared values.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Constraint ?? string.Empty)
                ^ (OrderType.HasValue ? (OrderType.Value ? 2 : 1) : 0)
                ^ (IsPreOrdering ? 4 : 0);
        }
    }
}
