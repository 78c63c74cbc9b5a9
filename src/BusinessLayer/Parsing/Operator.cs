using System;

namespace Quaretix.InShop.BusinessLayer
{
  /// <summary>
  /// An operator in a parsed (RPN) expression. Its value and text are its symbol, so a shop tag
  /// evaluation that unwinds the stack can read "=" and ":" markers by ToString().
  /// Operators are stateless, because compiled RPN lists holding them are cached and shared.
  /// </summary>
  [Serializable]
  public abstract class Operator
  {
    private readonly string _symbol;

    protected Operator(string symbol)
    {
      this._symbol = symbol;
    }

    /// <summary>
    /// The operator symbol, for example "+", "&amp;&amp;", "_" (unary minus) or "shop".
    /// </summary>
    public object Value
    {
      get { return _symbol; }
    }

    public string StringValue
    {
      get { return _symbol; }
    }

    public override string ToString()
    {
      return _symbol;
    }

    /// <summary>
    /// Applies a one-operand operator. Returns the resulting Operand.
    /// </summary>
    public virtual object Eval(Operand operand)
    {
      throw new InvalidOperationException("Operator '" + _symbol + "' needs two operands.");
    }

    /// <summary>
    /// Applies a two-operand operator. Returns the resulting Operand.
    /// </summary>
    public virtual object Eval(Operand operand1, Operand operand2)
    {
      throw new InvalidOperationException("Operator '" + _symbol + "' takes one operand.");
    }
  }

  /// <summary>
  /// One-operand operators: "!" (not), "_" (unary minus) and "#" (unary plus).
  /// </summary>
  [Serializable]
  public class MonadicOperator : Operator
  {
    public MonadicOperator(string symbol)
      : base(symbol)
    {
    }

    /// <summary>
    /// "!" gives the negated bool. "_" negates a number; text that is no number gets a leading
    /// "-". "#" turns number text into a number and leaves anything else as it is.
    /// </summary>
    public override object Eval(Operand operand)
    {
      double number;
      switch (this.StringValue)
      {
        case "!":
          return new BoolOperand(!OperandProvider.ToBool(operand));
        case "_":
          if (OperandProvider.TryGetNumber(operand, out number))
            return new DigitOperand(-number);
          if (OperandProvider.IsNull(operand))
            return NullOperand.Value;
          return new StringOperand("-" + operand.StringValue);
        case "#":
          if (OperandProvider.TryGetNumber(operand, out number))
            return new DigitOperand(number);
          return operand ?? NullOperand.Value;
        default:
          throw new InvalidOperationException("Unknown unary operator '" + this.StringValue + "'.");
      }
    }
  }

  /// <summary>
  /// Two-operand operators: arithmetic (+ - * / %), comparison (= == &lt;&gt; != &lt; &gt; &lt;= &gt;=)
  /// and logic (&amp;&amp; ||).
  /// </summary>
  [Serializable]
  public class BinaryOperator : Operator
  {
    public BinaryOperator(string symbol)
      : base(symbol)
    {
    }

    /// <summary>
    /// Numbers (also number text) are computed numerically. "+" joins text when either side is
    /// no number, and null on one side gives the other side. "-", "*", "/", "%" on text that is
    /// no number give the texts joined by the operator symbol. Comparisons compare numbers
    /// numerically, bools as bools, null as empty text and anything else as ordinal text.
    /// Division or modulo by zero throws DivideByZeroException.
    /// </summary>
    public override object Eval(Operand operand1, Operand operand2)
    {
      if (operand1 == null) operand1 = NullOperand.Value;
      if (operand2 == null) operand2 = NullOperand.Value;

      switch (this.StringValue)
      {
        case "+":
          return add(operand1, operand2);
        case "-":
        case "*":
        case "/":
        case "%":
          return arithmetic(operand1, operand2);
        case "=":
        case "==":
          return new BoolOperand(areEqual(operand1, operand2));
        case "<>":
        case "!=":
          return new BoolOperand(!areEqual(operand1, operand2));
        case "<":
          return new BoolOperand(compare(operand1, operand2) < 0);
        case ">":
          return new BoolOperand(compare(operand1, operand2) > 0);
        case "<=":
          return new BoolOperand(compare(operand1, operand2) <= 0);
        case ">=":
          return new BoolOperand(compare(operand1, operand2) >= 0);
        case "&&":
          return new BoolOperand(OperandProvider.ToBool(operand1) && OperandProvider.ToBool(operand2));
        case "||":
          return new BoolOperand(OperandProvider.ToBool(operand1) || OperandProvider.ToBool(operand2));
        default:
          throw new InvalidOperationException("Unknown binary operator '" + this.StringValue + "'.");
      }
    }

    private static Operand add(Operand operand1, Operand operand2)
    {
      if (OperandProvider.IsNull(operand1))
        return operand2;
      if (OperandProvider.IsNull(operand2))
        return operand1;

      double number1, number2;
      if (OperandProvider.TryGetNumber(operand1, out number1)
        && OperandProvider.TryGetNumber(operand2, out number2))
        return new DigitOperand(number1 + number2);

      return new StringOperand(operand1.StringValue + operand2.StringValue);
    }

    private Operand arithmetic(Operand operand1, Operand operand2)
    {
      double number1, number2;
      bool isNumber1 = OperandProvider.TryGetNumber(operand1, out number1);
      bool isNumber2 = OperandProvider.TryGetNumber(operand2, out number2);

      // null counts as zero next to a number
      if (!isNumber1 && isNumber2 && OperandProvider.IsNull(operand1))
        isNumber1 = true;
      if (!isNumber2 && isNumber1 && OperandProvider.IsNull(operand2))
        isNumber2 = true;

      if (!isNumber1 || !isNumber2)
        return new StringOperand(operand1.StringValue + this.StringValue + operand2.StringValue);

      switch (this.StringValue)
      {
        case "-":
          return new DigitOperand(number1 - number2);
        case "*":
          return new DigitOperand(number1 * number2);
        case "/":
          if (number2 == 0)
            throw new DivideByZeroException();
          return new DigitOperand(number1 / number2);
        default:
          if (number2 == 0)
            throw new DivideByZeroException();
          return new DigitOperand(number1 % number2);
      }
    }

    private static bool areEqual(Operand operand1, Operand operand2)
    {
      bool isNull1 = OperandProvider.IsNull(operand1);
      bool isNull2 = OperandProvider.IsNull(operand2);
      if (isNull1 || isNull2)
        return (isNull1 ? operand2.StringValue : operand1.StringValue).Length == 0;

      if (operand1 is BoolOperand || operand2 is BoolOperand)
      {
        Operand other = operand1 is BoolOperand ? operand2 : operand1;
        if (other is BoolOperand || isBoolText(other))
          return OperandProvider.ToBool(operand1) == OperandProvider.ToBool(operand2);
        return false;
      }

      double number1, number2;
      if (OperandProvider.TryGetNumber(operand1, out number1)
        && OperandProvider.TryGetNumber(operand2, out number2))
        return number1 == number2;

      return string.Equals(operand1.StringValue, operand2.StringValue, StringComparison.Ordinal);
    }

    private static int compare(Operand operand1, Operand operand2)
    {
      double number1, number2;
      if (OperandProvider.TryGetNumber(operand1, out number1)
        && OperandProvider.TryGetNumber(operand2, out number2))
        return number1.CompareTo(number2);

      if (operand1 is BoolOperand && operand2 is BoolOperand)
        return ((BoolOperand)operand1).BoolValue.CompareTo(((BoolOperand)operand2).BoolValue);

      return string.CompareOrdinal(operand1.StringValue, operand2.StringValue);
    }

    private static bool isBoolText(Operand operand)
    {
      bool dummy;
      double number;
      return bool.TryParse(operand.StringValue.Trim(), out dummy)
        || OperandProvider.TryGetNumber(operand, out number);
    }
  }

  /// <summary>
  /// The "shop" operator closing a shop tag call in the RPN list. The parser executes the tag
  /// itself when it meets this operator (it unwinds its stack to the ":" marker); creating it
  /// through OperatorProvider marks the parser as evaluating a shop tag.
  /// </summary>
  [Serializable]
  public class ShopOperator : Operator
  {
    public ShopOperator()
      : base("shop")
    {
    }
  }
}
