using System;

namespace Quaretix.InShop.BusinessLayer
{
  /// <summary>
  /// State shared by one parser run: a pending sign read in front of the next operand. The parser
  /// sets it for a unary "-" or "+"; OperandProvider applies it to a number and clears it.
  /// </summary>
  public class ParserContext
  {
    /// <summary>
    /// A unary minus waits for the next operand.
    /// </summary>
    public bool TokenIsNegative { get; set; }

    /// <summary>
    /// A unary plus waits for the next operand.
    /// </summary>
    public bool TokenIsPositive { get; set; }
  }
}
