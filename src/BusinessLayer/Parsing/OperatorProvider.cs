using System;
using System.Collections.Generic;

namespace Quaretix.InShop.BusinessLayer
{
  /// <summary>
  /// Knows the expression operators: which tokens are operators, their priorities for the
  /// shunting-yard conversion to RPN, and creates operator objects. Creating the "shop" operator
  /// marks the parser as evaluating a shop tag.
  /// </summary>
  public static class OperatorProvider
  {
    /// <summary>
    /// Priorities, higher binds tighter. "shop" binds tightest, so a tag call is closed by any
    /// operator that follows it; "_" (unary minus), "#" (unary plus) and "!" come next.
    /// </summary>
    private static readonly Dictionary<string, int> _priorities = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
      { "(", 0 },
      { ")", 0 },
      { ",", 0 },
      { "||", 1 },
      { "&&", 2 },
      { "=", 3 },
      { "==", 3 },
      { "<>", 3 },
      { "!=", 3 },
      { "<", 4 },
      { ">", 4 },
      { "<=", 4 },
      { ">=", 4 },
      { "+", 5 },
      { "-", 5 },
      { "*", 6 },
      { "/", 6 },
      { "%", 6 },
      { "!", 7 },
      { "_", 7 },
      { "#", 7 },
      { "shop", 8 },
    };

    private static readonly HashSet<string> _comparisons = new HashSet<string>
    {
      "=", "==", "<>", "!=", "<", ">", "<=", ">="
    };

    /// <summary>
    /// True for a token the parser treats as an operator: brackets, comma, arithmetic,
    /// comparison, logic operators and "shop" (any letter case). The internal unary markers
    /// "_" and "#" are not tokens.
    /// </summary>
    public static bool IsOperator(string token)
    {
      if (string.IsNullOrEmpty(token))
        return false;
      if (token == "_" || token == "#")
        return false;
      return _priorities.ContainsKey(token);
    }

    /// <summary>
    /// True when a comparison operator follows a comparison whose left-hand token was itself a
    /// comparison sign (a comparison written in parts, such as "&lt; ="): the second sign is then
    /// not an operator but text joined onto the operand before it.
    /// </summary>
    public static bool IsIgnoredOperator(string lastComparisonOperand, string token)
    {
      if (string.IsNullOrEmpty(lastComparisonOperand) || string.IsNullOrEmpty(token))
        return false;
      return _comparisons.Contains(lastComparisonOperand.Trim()) && _comparisons.Contains(token);
    }

    public static bool IsHigherPriority(string operator1, string operator2)
    {
      return getPriority(operator1) > getPriority(operator2);
    }

    public static bool IsLowerPriority(string operator1, string operator2)
    {
      return getPriority(operator1) < getPriority(operator2);
    }

    public static bool IsEqualPriority(string operator1, string operator2)
    {
      return getPriority(operator1) == getPriority(operator2);
    }

    /// <summary>
    /// Creates the operator object for a symbol. "shop" gives a ShopOperator and sets the
    /// parser's IsShopTag; "!", "_" and "#" give MonadicOperator; the other operators give
    /// BinaryOperator.
    /// </summary>
    public static Operator CreateOperator(object op, global::Quaretix.InShop.ShopManager.Parser parser)
    {
      string symbol = op.ToString().Trim();

      if (symbol.Equals("shop", StringComparison.OrdinalIgnoreCase))
      {
        if (parser != null)
          parser.IsShopTag = true;
        return new ShopOperator();
      }

      switch (symbol)
      {
        case "!":
        case "_":
        case "#":
          return new MonadicOperator(symbol);
        case "+":
        case "-":
        case "*":
        case "/":
        case "%":
        case "=":
        case "==":
        case "<>":
        case "!=":
        case "<":
        case ">":
        case "<=":
        case ">=":
        case "&&":
        case "||":
          return new BinaryOperator(symbol);
        default:
          throw new ArgumentException("Unknown operator '" + symbol + "'.");
      }
    }

    /// <summary>
    /// Unknown tokens get the lowest priority.
    /// </summary>
    private static int getPriority(string op)
    {
      int priority;
      if (op != null && _priorities.TryGetValue(op.Trim(), out priority))
        return priority;
      return -1;
    }
  }

  /// <summary>
  /// Operators of search phrases: brackets and the bind words AND, OR and LIKE (as named by
  /// EnumBindOperator).
  /// </summary>
  public static class BINDOperatorProvider
  {
    public static bool IsBINDOperator(string token)
    {
      if (string.IsNullOrEmpty(token))
        return false;
      switch (token.Trim().ToUpperInvariant())
      {
        case "(":
        case ")":
        case "AND":
        case "OR":
        case "LIKE":
          return true;
        default:
          return false;
      }
    }
  }
}
