using System;
using System.Globalization;

namespace Quaretix.InShop.BusinessLayer
{
  /// <summary>
  /// A value in a parsed expression. The base class carries any object (for example a tag result
  /// that is neither text, number nor bool); the subclasses carry typed values. Operands are
  /// immutable, because compiled RPN lists holding them are cached and shared.
  /// Operands are convertible, so a result returned by the parser can go through Convert.ToXxx.
  /// </summary>
  [Serializable]
  public class Operand : IConvertible
  {
    private readonly object _value;

    public Operand(object value)
    {
      this._value = value;
    }

    /// <summary>
    /// The carried value (string, double, bool, null or any object).
    /// </summary>
    public virtual object Value
    {
      get { return _value; }
    }

    /// <summary>
    /// The value as text; null gives an empty string. Numbers use the invariant culture.
    /// </summary>
    public virtual string StringValue
    {
      get
      {
        object value = this.Value;
        if (value == null || value == DBNull.Value)
          return string.Empty;
        if (value is IFormattable)
          return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
        return value.ToString();
      }
    }

    public override string ToString()
    {
      return this.StringValue;
    }

    #region IConvertible
    private IConvertible convertible
    {
      get
      {
        object value = this.Value;
        IConvertible conv = value as IConvertible;
        if (conv != null)
          return conv;
        return this.StringValue;
      }
    }

    public TypeCode GetTypeCode()
    {
      object value = this.Value;
      if (value == null)
        return TypeCode.Empty;
      return Type.GetTypeCode(value.GetType());
    }

    public bool ToBoolean(IFormatProvider provider) { return convertible.ToBoolean(provider); }
    public byte ToByte(IFormatProvider provider) { return convertible.ToByte(provider); }
    public char ToChar(IFormatProvider provider) { return convertible.ToChar(provider); }
    public DateTime ToDateTime(IFormatProvider provider) { return convertible.ToDateTime(provider); }
    public decimal ToDecimal(IFormatProvider provider) { return convertible.ToDecimal(provider); }
    public double ToDouble(IFormatProvider provider) { return convertible.ToDouble(provider); }
    public short ToInt16(IFormatProvider provider) { return convertible.ToInt16(provider); }
    public int ToInt32(IFormatProvider provider) { return convertible.ToInt32(provider); }
    public long ToInt64(IFormatProvider provider) { return convertible.ToInt64(provider); }
    public sbyte ToSByte(IFormatProvider provider) { return convertible.ToSByte(provider); }
    public float ToSingle(IFormatProvider provider) { return convertible.ToSingle(provider); }
    public string ToString(IFormatProvider provider) { return this.StringValue; }
    public ushort ToUInt16(IFormatProvider provider) { return convertible.ToUInt16(provider); }
    public uint ToUInt32(IFormatProvider provider) { return convertible.ToUInt32(provider); }
    public ulong ToUInt64(IFormatProvider provider) { return convertible.ToUInt64(provider); }

    public object ToType(Type conversionType, IFormatProvider provider)
    {
      object value = this.Value;
      if (value != null && conversionType.IsInstanceOfType(value))
        return value;
      return Convert.ChangeType(convertible, conversionType, provider);
    }
    #endregion
  }

  /// <summary>
  /// Text operand.
  /// </summary>
  [Serializable]
  public class StringOperand : Operand
  {
    private static readonly StringOperand _emptyOperand = new StringOperand(string.Empty);

    public StringOperand(string value)
      : base(value ?? string.Empty)
    {
    }

    /// <summary>
    /// Shared operand holding an empty string.
    /// </summary>
    public static StringOperand EmptyOperand
    {
      get { return _emptyOperand; }
    }

    public override string StringValue
    {
      get { return (string)base.Value; }
    }
  }

  /// <summary>
  /// Boolean operand.
  /// </summary>
  [Serializable]
  public class BoolOperand : Operand
  {
    public BoolOperand(bool value)
      : base(value)
    {
    }

    public bool BoolValue
    {
      get { return (bool)base.Value; }
    }
  }

  /// <summary>
  /// Numeric operand. Computed numbers are doubles; a number handed in as another numeric type
  /// (for example an int or decimal tag result) keeps that type as its Value.
  /// </summary>
  [Serializable]
  public class DigitOperand : Operand
  {
    private readonly double _doubleValue;

    public DigitOperand(double value)
      : base(value)
    {
      this._doubleValue = value;
    }

    /// <summary>
    /// Wraps a boxed value of a numeric type (int, long, decimal, ...).
    /// </summary>
    internal DigitOperand(IConvertible numericValue)
      : base(numericValue)
    {
      this._doubleValue = numericValue.ToDouble(CultureInfo.InvariantCulture);
    }

    public double DoubleValue
    {
      get { return _doubleValue; }
    }
  }

  /// <summary>
  /// The null value; use the shared instance NullOperand.Value.
  /// </summary>
  [Serializable]
  public class NullOperand : Operand
  {
    private static readonly NullOperand _instance = new NullOperand();

    private NullOperand()
      : base(null)
    {
    }

    /// <summary>
    /// The shared null operand (its own Operand.Value is null).
    /// </summary>
    public static new NullOperand Value
    {
      get { return _instance; }
    }
  }

  /// <summary>
  /// A "$name" reference. The parser resolves it (template parameter, variable or config value)
  /// at evaluation time; until then its value is its source text "$name".
  /// </summary>
  [Serializable]
  public class VariableOperand : Operand
  {
    private readonly string _name;

    public VariableOperand(string name)
      : base("$" + name)
    {
      this._name = name;
    }

    /// <summary>
    /// The variable name without the leading '$', for example "par.Id".
    /// </summary>
    public string Name
    {
      get { return _name; }
    }
  }
}
