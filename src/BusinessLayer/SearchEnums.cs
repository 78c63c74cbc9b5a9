namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// Operator of a search condition. The numbers match
    /// <see cref="Quaretix.InShop.BusinessLayer.DynSql.EnumCompareOperator"/>.
    /// </summary>
    public enum EnumSearchOperator
    {
        /// <summary>Equal (a comma separated value means "one of").</summary>
        Equal = 0,
        /// <summary>No value.</summary>
        Empty = 1,
        /// <summary>Greater than.</summary>
        GreaterThan = 2,
        /// <summary>Greater or equal.</summary>
        GreaterEqual = 3,
        /// <summary>Less than.</summary>
        LessThan = 4,
        /// <summary>Less or equal.</summary>
        LessEqual = 5,
        /// <summary>Full-text expression.</summary>
        Contains = 6,
        /// <summary>LIKE pattern.</summary>
        Like = 7,
        /// <summary>Lies in the given search node(s), e.g. levels.</summary>
        OnSearchNode = 8,
        /// <summary>Has one of the listed values.</summary>
        PropertyValueUnionHasOneOf = 9
    }

    /// <summary>
    /// How a search phrase is turned into a search expression (see Parser.Parse).
    /// </summary>
    public enum SearchType
    {
        /// <summary>The phrase as typed.</summary>
        None = 0,
        /// <summary>Any word, the last one as a prefix.</summary>
        Any,
        /// <summary>All words.</summary>
        All,
        /// <summary>The exact phrase.</summary>
        Exact,
        /// <summary>Words starting with the phrase.</summary>
        StartWith,
        /// <summary>Inflectional forms of the phrase.</summary>
        Inflectional,
        /// <summary>Thesaurus forms of the phrase.</summary>
        Thesaurus,
        /// <summary>Words near each other.</summary>
        Near,
        /// <summary>All words, each as a prefix.</summary>
        ANDAll,
        /// <summary>Any word, each as a prefix.</summary>
        ORAll,
        /// <summary>Words ending with the phrase.</summary>
        EndWith,
        /// <summary>Words anywhere (LIKE %word%).</summary>
        Anywhere,
        /// <summary>Words joined with AND, operators typed by the user honoured.</summary>
        OperatorAND,
        /// <summary>Words joined with OR, operators typed by the user honoured.</summary>
        OperatorOR,
        /// <summary>LIKE search.</summary>
        Like,
        /// <summary>A custom expression.</summary>
        Custom
    }
}
