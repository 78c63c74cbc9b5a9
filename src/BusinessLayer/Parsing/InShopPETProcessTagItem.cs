using System;

namespace Quaretix.InShop.BusinessLayer
{
  /// <summary>
  /// Cache entry type of the parser's processed-tag cache; its type name forms the cache key
  /// prefix (see Parser.SavePETDataToCache / LoadPETDataFromCache).
  /// </summary>
  [Serializable]
  public class InShopPETProcessTagItem
  {
  }
}
