using System;
using System.Collections;

namespace Quaretix.InShop.Modules
{
  /// <summary>
  /// An expression compiled by the parser to reverse Polish notation: the list of operands and
  /// operators in evaluation order, and whether it calls a shop tag (then the parser evaluates it
  /// in shop-tag mode). Compiled expressions are cached and shared, so the list is not changed
  /// after construction.
  /// </summary>
  [Serializable]
  public class RPNExpression
  {
    private readonly ArrayList _list;
    private readonly bool _isShopTag;

    public RPNExpression(ArrayList list, bool isShopTag)
    {
      this._list = list ?? new ArrayList();
      this._isShopTag = isShopTag;
    }

    /// <summary>
    /// Operands and operators in RPN order.
    /// </summary>
    public ArrayList List
    {
      get { return _list; }
    }

    /// <summary>
    /// The expression contains a shop tag call.
    /// </summary>
    public bool IsShopTag
    {
      get { return _isShopTag; }
    }
  }
}
