using System;

namespace Quaretix.InShop.BusinessLayer
{
  /// <summary>
  /// Options for Parser.SplitSentences.
  /// </summary>
  public class SentenceSplitOptions
  {
    /// <summary>
    /// A separator ends a sentence only when the collected text is longer than this.
    /// </summary>
    public int MinSentenceLen { get; set; }

    /// <summary>
    /// A separator ends a sentence only when whitespace (or the end of the text) follows it.
    /// </summary>
    public bool SpaceBetweenSentencesRequired { get; set; }

    /// <summary>
    /// When false, a dot right after a number (as in "3. place") does not end a sentence.
    /// </summary>
    public bool SplitNumbers { get; set; }
  }
}
