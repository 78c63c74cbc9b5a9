using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.BusinessLayer
{
  /// <summary>
  /// Builds operands from tokens and values for the expression parser, and holds the value
  /// conversions (number, bool, text) the operators share.
  /// </summary>
  public static class OperandProvider
  {
    /// <summary>
    /// A plain number as the tokenizer delivers it: optional sign, digits, optional '.' or ','
    /// decimal part.
    /// </summary>
    private static readonly Regex _numberRegex = new Regex(@"^[+-]?\d+([.,]\d+)?$", RegexOptions.Compiled);

    /// <summary>
    /// Turns a token or a value into an operand.
    /// null/DBNull give NullOperand, bool gives BoolOperand, numeric types give DigitOperand.
    /// A string starting with '$' gives a VariableOperand; "true"/"false" give BoolOperand; a
    /// number written in its plain form ("12", "-3", "1.5", "1,5") gives DigitOperand, while
    /// numbers whose text would change by reformatting ("007", "1.50") stay text. Other strings
    /// give StringOperand and other objects a plain Operand carrying the object.
    /// A pending sign in the context (set by the parser for "-" or "+" in front of a number) is
    /// applied to a number and cleared; in front of a variable only the "+" is cleared, because
    /// the parser negates variables itself.
    /// </summary>
    public static Operand CreateOperand(object value, IBaseShopManager shopManager, ParserContext context)
    {
      if (value == null || value == DBNull.Value)
        return NullOperand.Value;

      if (value is Operand)
        return (Operand)value;

      if (value is bool)
        return new BoolOperand((bool)value);

      if (isNumericType(value))
      {
        bool negate = context != null && context.TokenIsNegative;
        if (context != null)
        {
          context.TokenIsNegative = false;
          context.TokenIsPositive = false;
        }
        if (negate)
          return new DigitOperand(-Convert.ToDouble(value, CultureInfo.InvariantCulture));
        return new DigitOperand((IConvertible)value);
      }

      string text = value as string;
      if (text == null)
        return new Operand(value);

      if (text.Length > 1 && text[0] == '$')
      {
        if (context != null)
          context.TokenIsPositive = false;
        return new VariableOperand(text.Substring(1));
      }

      bool signPending = context != null && (context.TokenIsNegative || context.TokenIsPositive);
      bool negative = context != null && context.TokenIsNegative;

      double parsed;
      if (TryParseNumberText(text, out parsed) && (signPending || isPlainNumber(text, parsed)))
      {
        if (context != null)
        {
          context.TokenIsNegative = false;
          context.TokenIsPositive = false;
        }
        return new DigitOperand(negative ? -parsed : parsed);
      }

      if (signPending)
      {
        context.TokenIsNegative = false;
        context.TokenIsPositive = false;
        if (negative)
          text = "-" + text;
      }

      string trimmed = text.Trim();
      if (trimmed.Equals("true", StringComparison.OrdinalIgnoreCase))
        return new BoolOperand(true);
      if (trimmed.Equals("false", StringComparison.OrdinalIgnoreCase))
        return new BoolOperand(false);

      if (text.Length == 0)
        return StringOperand.EmptyOperand;

      return new StringOperand(text);
    }

    /// <summary>
    /// Operand for text that must pass through evaluation unchanged (for example a shop tag that
    /// is deferred and emitted back as text).
    /// </summary>
    public static Operand CreateNOOPOperand(string text)
    {
      if (string.IsNullOrEmpty(text))
        return StringOperand.EmptyOperand;
      return new StringOperand(text);
    }

    /// <summary>
    /// Joins two operands into one text operand (source texts concatenated, "$name" for
    /// variables).
    /// </summary>
    public static Operand JoinOperands(Operand first, Operand second)
    {
      string left = first == null ? string.Empty : first.StringValue;
      string right = second == null ? string.Empty : second.StringValue;
      return new StringOperand(left + right);
    }

    #region Conversions shared by the operators
    /// <summary>
    /// Reads text as a number: optional sign, digits, '.' or ',' as the decimal separator.
    /// </summary>
    internal static bool TryParseNumberText(string text, out double number)
    {
      number = 0;
      if (text == null)
        return false;
      string trimmed = text.Trim();
      if (!_numberRegex.IsMatch(trimmed))
        return false;
      return double.TryParse(trimmed.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// The operand as a number: DigitOperand, numeric values, or text holding a number.
    /// Bools, null and other text are not numbers.
    /// </summary>
    internal static bool TryGetNumber(Operand operand, out double number)
    {
      number = 0;
      if (operand == null)
        return false;
      if (operand is DigitOperand)
      {
        number = ((DigitOperand)operand).DoubleValue;
        return true;
      }
      if (operand is BoolOperand || operand is VariableOperand)
        return false;
      object value = operand.Value;
      if (value == null)
        return false;
      if (isNumericType(value))
      {
        number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        return true;
      }
      return TryParseNumberText(operand.StringValue, out number);
    }

    /// <summary>
    /// The operand as a bool: a bool as is, a number is true when non-zero, text is true for
    /// "true", "on" or a non-zero number (any letter case); null and other text are false.
    /// </summary>
    internal static bool ToBool(Operand operand)
    {
      if (operand == null || operand.Value == null)
        return false;
      if (operand is BoolOperand)
        return ((BoolOperand)operand).BoolValue;
      object value = operand.Value;
      if (value is bool)
        return (bool)value;
      double number;
      if (TryGetNumber(operand, out number))
        return number != 0;
      string text = operand.StringValue.Trim();
      return text.Equals("true", StringComparison.OrdinalIgnoreCase)
        || text.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsNull(Operand operand)
    {
      return operand == null || operand.Value == null;
    }
    #endregion

    private static bool isNumericType(object value)
    {
      return value is double || value is int || value is long || value is short
        || value is decimal || value is float || value is byte || value is sbyte
        || value is uint || value is ulong || value is ushort;
    }

    /// <summary>
    /// True when the number written back gives the same text (so "007" or "1.50" stay text and
    /// keep their form).
    /// </summary>
    private static bool isPlainNumber(string text, double number)
    {
      string normalized = text.Trim().Replace(',', '.');
      if (normalized.StartsWith("+"))
        return false;
      return number.ToString("R", CultureInfo.InvariantCulture) == normalized;
    }
  }
}
