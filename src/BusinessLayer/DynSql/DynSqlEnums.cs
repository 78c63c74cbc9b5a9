namespace Quaretix.InShop.BusinessLayer.DynSql
{
    /// <summary>
    /// How the members of a filter group are joined. Upper- and mixed-case names stand for the
    /// same value (search phrases carry the upper-case names as text).
    /// </summary>
    public enum EnumBindOperator
    {
        /// <summary>A plain group; its members are joined with AND.</summary>
        NONE = 0,
        /// <summary>All members must hold.</summary>
        AND = 1,
        /// <summary>Same as AND.</summary>
        And = AND,
        /// <summary>At least one member must hold.</summary>
        OR = 2,
        /// <summary>The members (joined with AND) must not hold.</summary>
        NOT = 3,
        /// <summary>A group of LIKE phrases; its members are joined with AND.</summary>
        LIKE = 4
    }

    /// <summary>
    /// Comparison of one filter value. The numbers match <see cref="Quaretix.InShop.BusinessLayer.EnumSearchOperator"/>,
    /// so a search operator converts to the compare operator by value.
    /// </summary>
    public enum EnumCompareOperator
    {
        /// <summary>Equal; a comma separated value means "one of".</summary>
        Equal = 0,
        /// <summary>The field has no value (NULL, or an empty text).</summary>
        Empty = 1,
        /// <summary>Greater than.</summary>
        GreaterThan = 2,
        /// <summary>Greater or equal.</summary>
        GreaterEqual = 3,
        /// <summary>Same as GreaterEqual.</summary>
        GE = GreaterEqual,
        /// <summary>Less than.</summary>
        LessThan = 4,
        /// <summary>Same as LessThan.</summary>
        LT = LessThan,
        /// <summary>Less or equal.</summary>
        LessEqual = 5,
        /// <summary>Full-text search expression (terms with AND / OR / NOT, quotes, * wildcards).</summary>
        Contains = 6,
        /// <summary>LIKE pattern.</summary>
        Like = 7,
        /// <summary>Lies in the given node(s) (e.g. levels); a comma separated value means "any of".</summary>
        OnSearchNode = 8,
        /// <summary>Has one of the values of a comma or semicolon separated list.</summary>
        PropertyValueUnionHasOneOf = 9,
        /// <summary>Not equal.</summary>
        NotEqual = 10,
        /// <summary>Same as NotEqual.</summary>
        NE = NotEqual
    }
}
