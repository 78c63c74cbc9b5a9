/*
 * Evaluates text expressions that may contain shop: tags, and also builds full-text search strings
 * and splits text into sentences. Parse compiles a string into a reverse Polish list with
 * ParseToRPN, a shunting-yard pass over regex tokens whose result is cached per page and in the
 * shop manager cache. EvaluateFromRPN then reduces that list on a stack and runs tags through the
 * shop manager when the instance flag IsShopTag is set, so the two calls must run in that order on
 * one instance. ParseText and ParseRegText first cut mixed text into plain and tag pieces, send
 * each tag piece back through Parse and join the results. Settings come from app settings, read
 * once per process into static flags or once per instance into lazy properties, and compiled
 * regexes are shared through static fields.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DynSql;
using Quaretix.InShop.Misc.General;
using System.Collections;
using System.Text;
using System.Web.Configuration;
using Quaretix.InShop.Misc;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.ShopManager
{
  /// <summary>
  /// Parser - implementuje překladač základních výrazů včetně InShop kódů. 
  /// </summary>
  public class Parser :
    Quaretix.InShop.Modules.IInshopParser
  {
    /// <summary>
    /// Shop manager used for caching, tag execution and variable lookups; the parameterless
    /// constructor leaves it null, and ParseToRPN and the list caches dereference it directly, so
    /// those paths need it set.
    /// </summary>
    private IBaseShopManager shopManager;
    /// <summary>
    /// Set only by the infrastructure constructor; TryParse reports caught exceptions through its
    /// BaseShopManager, and ParseRegText prefers its page cache.
    /// </summary>
    private InShopModuleInfrastructure infrastructure;
    /// <summary>
    /// Static and nullable, so the first constructor that takes a ShopManager reads the app setting
    /// and every later instance in the process shares the value; ParseRegText treats null or false
    /// as the balancing-group regex split and true as splitByShopTag.
    /// </summary>
    private static bool? fastParsingEnabled;
    /// <summary>
    /// Also static and read once; when true, ParseText splits on tag marks only outside parentheses
    /// and cross-checks against a plain split. Null, as left when only the parameterless or
    /// infrastructure constructors ran, counts as false.
    /// </summary>
    private static bool? tagNestingEnabled;
    /// <summary>
    /// Page-level map from expression hash to compiled RPN expression; supplied by a constructor or
    /// fetched lazily from the page cache on the first cache lookup.
    /// </summary>
    private Dictionary<int, RPNExpression> _RPNTable;
    /// <summary>
    /// Filled from app settings on first use by QuotingEnabled and VariableOperandCascading, once
    /// per instance.
    /// </summary>
    private bool? _quotingEnabled;
    private bool? _variableCascading;

    /// <summary>
    /// Selects tag mode in EvaluateFromRPN; ParseToRPN resets it to false before tokenizing and
    /// restores it from a cached tag expression, and EvalStack clears it, so it must be read right
    /// after the ParseToRPN call it belongs to.
    /// </summary>
    public bool IsShopTag = false;
    /// <summary>
    /// When true, EvaluateFromRPN asks the shop manager whether each tag may run now and otherwise
    /// writes the tag back as text in a NOOP operand for a later pass.
    /// </summary>
    private bool checkTagPrecompilability = false;
    /// <summary>
    /// Search-builder options handed to ParseForContains; only this one is part of the
    /// ParseSpecialPhrases cache key.
    /// </summary>
    private bool _splitNumbersByDots = false;
    private bool _numbersAlwaysWithStar = false;

    /// <summary>
    /// Builds a parser without a shop manager; the static flags are not read here, so they stay
    /// null unless another constructor already set them.
    /// </summary>
    public Parser()
    {
      Context = new ParserContext();
    }

    /// <summary>
    /// Takes the shop manager from the infrastructure and keeps the infrastructure for error
    /// reporting and page-cache access; the static flags are not read.
    /// </summary>
    public Parser(InShopModuleInfrastructure infrastructure)
    {
      this.infrastructure = infrastructure;
      this.shopManager = infrastructure.BaseShopManager;
      Context = new ParserContext();
    }

    /// <summary>
    /// Delegates with no RPN table, so the page-level table is looked up lazily on the first cache
    /// access.
    /// </summary>
    public Parser(ShopManager shopManager)
      : this(shopManager, (Dictionary<int, RPNExpression>)null)
    {
      if (!fastParsingEnabled.HasValue)
        fastParsingEnabled = asBool(WebConfigurationManager.AppSettings["Parser.FastParsingEnabled"], true);
    }

    /// <summary>
    /// A table passed in lets several parsers share compiled expressions without going through the
    /// page cache.
    /// </summary>
    public Parser(ShopManager shopManager, Dictionary<int, RPNExpression> rpnTable)
    {
      this._RPNTable = rpnTable;
      Context = new ParserContext();
      this.shopManager = shopManager;

      // A missing setting gives true; '1', '0' and bool text are read by asBool.
      if (!fastParsingEnabled.HasValue)
        fastParsingEnabled = asBool(WebConfigurationManager.AppSettings["Parser.FastParsingEnabled"], true);

      // Defaults to false when the setting is missing or unreadable.
      if (!tagNestingEnabled.HasValue)
        tagNestingEnabled = asBool(WebConfigurationManager.AppSettings["Parser.TagNestingEnabled"], false);
    }

    /// <summary>
    /// Same setup as the table constructor without a table, and turns on the precompilability
    /// checks in EvaluateFromRPN.
    /// </summary>
    public Parser(ShopManager shopManager, bool checkPreComp)
    {
      Context = new ParserContext();
      this.shopManager = shopManager;
      this.checkTagPrecompilability = checkPreComp;

      if (!fastParsingEnabled.HasValue)
        fastParsingEnabled = asBool(WebConfigurationManager.AppSettings["Parser.FastParsingEnabled"], true);

      if (!tagNestingEnabled.HasValue)
        tagNestingEnabled = asBool(WebConfigurationManager.AppSettings["Parser.TagNestingEnabled"], false);
    }

    /// <summary>
    /// Emulation of IParser.Evaluate(expression)
    /// Performs comparison between two operands connected with a operator.
    /// If at least one of operands contains a INshop Tag,
    /// default Parse engine is used.
    /// </summary>
    /// <param name="expression">string with two operands and one operator connecting operands</param>
    /// <returns>result of comparison (boolean) or string of expression</returns>
    public object Evaluate(object expression)
    {
      string strExpression;

      // A null expression throws here, because ToString is called on it.
      if (expression is string)
        strExpression = (string)expression;
      else
        strExpression = expression.ToString();

      // Regex.Split keeps the matched operator because the pattern captures it, so 'x = 5' yields
      // 'x ', '=', ' 5'; the OPERATORS regex is kept in a static field after first use.
      Regex operatorsRegex = GetRegEx("OPERATORS", this.shopManager); //"(<>|=|<|<=|>|>=)";
      string[] arrTemp = null;

      arrTemp = operatorsRegex.Split(strExpression);

      // Exactly three parts means one comparison was found; no operator or several operators send
      // the whole string to Parse.
      if (arrTemp.Length == 3)
      {
        // An operand holding a tag needs the full tag engine, so only plain comparisons are
        // evaluated directly; the check ignores case.
        bool shopTagFound = (arrTemp[0].ToLower().Contains("shop:") 
                          || arrTemp[2].ToLower().Contains("shop:"));

        if(!shopTagFound)
        {
          // Operands are trimmed, so the spaces around the operator never reach OperandProvider.
          Operand op1 = OperandProvider.CreateOperand(arrTemp[0].Trim(), this.shopManager, this.Context);
          Operand op2 = OperandProvider.CreateOperand(arrTemp[2].Trim(), this.shopManager, this.Context);
          Operator o = OperatorProvider.CreateOperator(arrTemp[1], this);

          return o.Eval(op1, op2);
        }
      }

      // Fallback for text without a single comparison or with a tag operand: full RPN parse and
      // evaluation.
      return Parse(strExpression);
    }

    /// <summary>
    /// Vyhodnocuje dva operandy na základě zadaného operátoru.
    /// </summary>
    /// <param name="operand1">1. operand</param>
    /// <param name="operand2">2. operand</param>
    /// <param name="objOperator">operátor, pomocí kterého se porovnávají dva operandy</param>
    /// <returns>výsledek porovnání dvou operandů (řetězec, resp. boolean)</returns>
    public object Evaluate(object operand1, object operand2, object objOperator)
    {
      // No splitting or tag check here: each argument is wrapped as an operand directly and the
      // operator is created with this parser passed in.
      Operand op1 = OperandProvider.CreateOperand(operand1, this.shopManager, Context);
      Operand op2 = OperandProvider.CreateOperand(operand2, this.shopManager, Context);
      Operator o = OperatorProvider.CreateOperator(objOperator, this);

      return o.Eval(op1, op2);
    }

    /// <summary>
    /// Vyhodnocuje zadaný řetězec nebo jeho kontext. 
    /// Může v něm parser vyhodnotit i InShop kódy.
    /// </summary>
    /// <param name="expression">vyhodnocovaný výraz</param>
    /// <returns>výsledek vyhodnocení výrazu</returns>
    public object Parse(object expression)
    {
      string strExpression;
      if (expression is string)
        strExpression = (string)expression;
      else
        strExpression = expression.ToString();

      // Every double quote becomes a space before tokenizing, so on this path only an apostrophe
      // can open a quoted literal in ParseToRPN.
      strExpression = strExpression.Replace('\"', ' ').Trim();

      // ParseToRPN sets IsShopTag, which EvaluateFromRPN reads, so the two calls must stay in this
      // order.
      ArrayList arrRPN = ParseToRPN(strExpression);
      return EvaluateFromRPN(arrRPN);
    }

    /// <summary>
    /// Same pipeline as Parse, but any exception gives false and a null result; the error is
    /// recorded only when the parser was built from infrastructure, otherwise it is dropped.
    /// </summary>
    public bool TryParse(object expression, out object result)
    {
      try
      {
        result = EvaluateFromRPN(ParseToRPN(expression.ToString().Replace('\"', ' ').Trim()));
        return true;
      }
      catch (Exception ex)
      {
        result = null;
        if (this.infrastructure != null && this.infrastructure.BaseShopManager != null)
          this.infrastructure.BaseShopManager.SetLastError(ex);
      }

      return false;
    }

    /// <summary>
    /// Goes through the type-based Parse, so the text, HTML and comparison paths can also fail
    /// softly here.
    /// </summary>
    public bool TryParse(object expression, ParseType parseType, out object result)
    {
      try
      {
        result = Parse(expression, parseType);
        return true;
      }
      catch (Exception ex)
      {
        result = null;
        if (this.infrastructure != null && this.infrastructure.BaseShopManager != null)
          this.infrastructure.BaseShopManager.SetLastError(ex);
      }

      return false;
    }
    
    /// <summary>
    /// Analyzuje zaslaný výraz v závislosti na zaslaném typu.
    /// </summary>
    /// <param name="expression">Řetězec výrazu v RPN notaci</param>
    /// <param name="parseType">Typ výrazu</param>
    /// <returns>Výsledek vyhodnocení výrazu</returns>
    public object Parse(object expression, ParseType parseType)
    {
      // Logical goes to the comparison evaluator, LogExpression and unknown types to the RPN
      // parser; Text, RegText and the two HTML types have their own handlers.
      switch (parseType)
      {
        case ParseType.Text:
          return ParseText(expression);
        case ParseType.RegText:
          return ParseRegText(expression);
        case ParseType.Logical:
          return Evaluate(expression);
        case ParseType.LogExpression:
          return Parse(expression);
        case ParseType.Html:
          return ParseHtml(expression);
        case ParseType.HtmlHead:
          return ParseHtmlHead(expression);
        default:
          return Parse(expression);
      }
    }

    /// <summary>
    /// 	Analyzuje zaslaný výraz v závislosti na zaslaném typu.
    ///   Z prohledávacího výrazu generuje CONTAINS nebo LIKE výraz
    ///   (v závislosti na zaslaném typu).
    /// </summary>
    /// <param name="expression">výraz</param>
    /// <param name="searchType">Typ analýzy prohledávacího výrazu</param>
    /// <returns>ArrayList se dvěmi hodnotami(pokud je to Contains nebo Like</returns>
    public object Parse(object expression, SearchType searchType)
    {
      // Caching is on unless the three-argument overload is used.
      return Parse(expression, searchType, true);
    }

    public object Parse(object expression, SearchType searchType, bool CacheEnabled)
    {
      // The first group honours CacheEnabled; OperatorAND, OperatorOR and Like call the
      // three-argument ParseSpecialPhrases, which always caches. Custom and unknown types build
      // the reversed operator list instead of a phrase string.
      switch (searchType)
      {
        case SearchType.Any:
        case SearchType.All:
        case SearchType.Exact:
        case SearchType.StartWith:
        case SearchType.Inflectional:
        case SearchType.Thesaurus:
        case SearchType.Near:
        case SearchType.ANDAll:
        case SearchType.ORAll:
        case SearchType.EndWith:
        case SearchType.Anywhere:
          return ParseSpecialPhrases(expression, searchType, EnumBindOperator.AND, CacheEnabled);
        case SearchType.OperatorAND:
          return ParseSpecialPhrases(expression, searchType, EnumBindOperator.AND);
        case SearchType.OperatorOR:
          return ParseSpecialPhrases(expression, searchType, EnumBindOperator.AND);
        case SearchType.Like:
          return ParseSpecialPhrases(expression, searchType, EnumBindOperator.LIKE);
        case SearchType.Custom:
          return ParseSearchPhrase(expression, "{0}", CacheEnabled);
        default:
          return ParseSearchPhrase(expression, CacheEnabled);
      }
    }

    /// <summary>
    /// funkce vyhodnocuje retezec nebo jeho kontext
    /// vyhodnocuje vyrazy ve tvaru ($(x + 1))
    /// nebo ({0, x+1}) nebo ({0, ({0,x}+1)})
    /// v pripade chyby se makro nereklamuje
    /// </summary>
    /// <param name="expression"></param>
    /// <returns></returns>
    private object ParseText(object expression)
    {      
      // Key is the first five characters plus the string hash with no prefix, which keeps it apart
      // from the 'osp#' and 'splt#' keys stored under the same ArrayList cache key.
      string strHashCode = getExpressionHashCode(expression);

      // Only the splitting is cached; each tag piece is still parsed on every call.
      ArrayList result = LoadArrayListFromCache(strHashCode);

      StringBuilder sb = new StringBuilder();

      if (result == null)
      {
        result = new ArrayList();

        // Splitting on 'shop:' first and '&' second leaves '&' as its own text piece between tags.
        // Example: 'shop:A()&shop:B()' becomes '', 'shop:A()&', 'shop:B()' after the first mark
        // and '', 'shop:A()', '&', 'shop:B()' after the second.
        string[] specialMarks = new string[] { "shop:", "&" };

        // The first pass sees only the whole text, and an item that does not split on 'shop:'
        // clears this flag, so '&' splitting happens only when the text contains 'shop:' as
        // written.
        bool exitLoop = true;
        result.Add(expression.ToString());

        object[] arrTemp2;

        // for string.Split method
        string[] splitMark = new string[1];
        ArrayList arrJoinTemp = new ArrayList();

        foreach (string specialMark in specialMarks)
        {
          splitMark[0] = specialMark;

          arrJoinTemp.Clear();

          foreach (string item in result)
          {
            bool respectBracketing = false;
            // Read per item; a null flag counts as false.
            if (tagNestingEnabled.HasValue)
              respectBracketing = tagNestingEnabled.Value;

            // With bracket respect on, the bracket-aware result is checked against a plain split
            // of the same item.
            object[] arrTemp = splitBy(item, specialMark, respectBracketing);
            string[] arrTempString;

            arrTemp2 = arrTemp;

            arrTempString = (string[])arrTemp;

            if (respectBracketing)
            {
              arrTempString = splitBy(item, specialMark, false);
              System.Diagnostics.Debug.Assert(arrTemp.Length == arrTempString.Length, "selhala kontrola parseru: " + item);
            }

            // The two splits differ only when a mark sits inside parentheses. That is accepted
            // when the plain split has more pieces and one of them has unbalanced brackets,
            // keeping the bracket-aware pieces; any other mismatch throws ArgumentException.
            if (arrTemp.Length != arrTempString.Length)
            {
              bool hasShortBrackets = false;
              if (arrTempString.Length > arrTemp.Length)
              {
                hasShortBrackets = !checkBrackets(arrTempString);
              }

              if (!hasShortBrackets)
              {
                throw new ArgumentException("Selhala kontrola parseru pro výraz: " + item);
              }

            }
            else if (respectBracketing)
            {
              // Equal counts: the plain pieces are used, and the loop below still compares them
              // one by one and throws on any difference.
              arrTemp = arrTempString;
              arrTemp2 = arrTemp;
            }

            if (arrTemp2.Length > 1)
            {
              string newSplitMark = string.Empty;
              for (int intTemp = 0; intTemp < arrTemp2.Length; intTemp++)
              {
                if (respectBracketing && arrTemp2.Length == arrTempString.Length)
                {
                  System.Diagnostics.Debug.Assert(arrTemp2[intTemp].Equals(arrTempString[intTemp]), "selhala kontrola parseru");
                  if (!arrTemp2[intTemp].Equals(arrTempString[intTemp]))
                  {
                    throw new ArgumentException("Selhala kontrola parseru pro výraz: " + item);
                  }
                }
                // The first piece is added bare and each later one gets the mark back in front, so
                // the pieces joined again equal the original item.
                arrJoinTemp.Add(newSplitMark + arrTemp2[intTemp].ToString());
                if (intTemp < (arrTemp2.Length - 1))
                  newSplitMark = specialMark;
              }
            }
            else
            {
              // Items without the mark pass through unchanged.
              arrJoinTemp.Add(item);

              if (specialMark.CompareTo("shop:") == 0)
                exitLoop = false;

            }
          }

          // This pass's pieces become the input of the next mark's pass.
          result.Clear();
          result.AddRange(arrJoinTemp);

          if (!exitLoop)
          {
            break;
          }

        } // foreach (string specialMark in specialMarks)

        SaveArrayListToCache(strHashCode, result);
      }

      object objValue = null;
      foreach (string strValue in result)
      {
        // Pieces starting with 'shop:' in any case are evaluated as RPN expressions and replaced
        // by their result text, null adding nothing; all other pieces are copied verbatim.
        if (strValue.StartsWith("shop:", StringComparison.OrdinalIgnoreCase))
        {
          objValue = Parse(strValue, ParseType.LogExpression);
          if (objValue != null)
            sb.Append(objValue.ToString());
          else
            sb.Append(string.Empty);
        }
        else
          sb.Append(strValue);
      }

      return sb.ToString();
    }

    /// <summary>
    /// Builds a cache key from the first five characters and String.GetHashCode; null maps to '0'.
    /// Example: 'abcdefg' gives 'abcde' followed by its hash, 'abc' gives 'abc' followed by its
    /// hash, so two texts share a key only when both prefix and hash match.
    /// </summary>
    private string getExpressionHashCode(object expression)
    {
      if (expression == null)
        return "0";
      else
      {
        string strHashCode = expression.ToString();
        if (strHashCode.Length > 5)
          return (strHashCode.Substring(0, 5) + strHashCode.GetHashCode().ToString());
        else
          return (strHashCode + strHashCode.GetHashCode());
      }
    }

    /// <summary>
    /// True only if every item has balanced brackets; an empty array is true.
    /// </summary>
    private bool checkBrackets(string[] items)
    {
      foreach (string item in items)
      {
        if (!checkBrackets(item))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Counts nesting depth; a ')' at depth zero is ignored rather than counted, so '(a))' counts
    /// as balanced while '((a)' does not. Null or empty text counts as balanced.
    /// </summary>
    private bool checkBrackets(string line)
    {
      if (string.IsNullOrEmpty(line))
        return true;

      int level = 0;

      for (int i = 0; i < line.Length; i++)
      {
        char c = line[i];
        switch (c)
        {
          case '(':
            level++;
            break;

          case ')':
            if (level > 0)
              level--;
            break;
        }
      }

      return (level == 0);
    }


    /// <summary>
    /// Without bracket respect this is String.Split, which keeps empty pieces including a trailing
    /// one. With it, Tokenizer tokens are regrouped and the separator counts only at bracket depth
    /// zero, compared case-insensitively; a leading empty piece is kept but a trailing empty one is
    /// dropped.
    /// </summary>
    private static string[] splitBy(string line, string separator, bool respectBracketing)
    {
      string[] result;

      // The line must not be null: null also takes this branch and Split throws. An empty line
      // gives one empty piece.
      if (!respectBracketing || string.IsNullOrEmpty(line))
      {
        string[] arrSplitMark = new string[] { separator };
        result = line.Split(arrSplitMark, StringSplitOptions.None);
      }
      else
      {
        var items = new List<string>();
        int level = 0;

        Tokenizer t = new Tokenizer(line);
        string item = string.Empty;
        Token previousToken = null;
        bool isShopTagSeparator = separator == "shop:";

        foreach (Token token in t)
        {
          string tokenValue = token.Value;

          // Joining the previous token catches a separator that arrives as two tokens, such as
          // 'shop' followed by ':'.
          if (previousToken != null)
            tokenValue = previousToken.Value + tokenValue;

          // Parentheses are always copied into the current piece; they only change the depth that
          // decides whether a separator counts.
          if (token.Value == "(")
          {
            level++;
            item += token.Value;
          }
          else if (token.Value == ")" && level > 0)
          {
            level--;
            item += token.Value;
          }
          else if (token.Value.ToLower() == separator && level == 0)
          {
            items.Add(item);
            item = string.Empty;
          }
          else if (isShopTagSeparator
                && tokenValue.ToLower() == separator && level == 0)
          {
            // The 'shop' half was already appended as its own token, so it is cut off before the
            // piece is closed.
            if (item.EndsWith("shop"))
            {
              item = item.Substring(0, item.Length - 4);
            }

            items.Add(item);
            item = string.Empty;
          }
          else if (isShopTagSeparator
            && token.Value == ":" && tokenValue.EndsWith("shop:") && level == 0)
          {
            if (item.EndsWith("shop"))
            {
              item = item.Substring(0, item.Length - 4);
            }

            items.Add(item);
            item = string.Empty;
          }
          else
            item += token.Value;

          previousToken = token;
        }

        // Trailing text is added only when non-empty.
        if (!string.IsNullOrEmpty(item)) items.Add(item);
        result = items.ToArray();
      }

      return result;
    }

    /// <summary>
    /// Splits text into sentences at '.', '?', '!' and the ellipsis forms listed in
    /// isSentenceSeparator, ignoring a separator that follows an academic title, a listed shorthand
    /// or, unless options.SplitNumbers is set, an integer. Once maxCount sentences are collected
    /// with more than ten characters left, it stops, sets shortened and drops the remainder.
    /// </summary>
    public static string[] SplitSentences(string line, int maxCount, SentenceSplitOptions options, out bool shortened)
    {
      shortened = false;
      string[] result;

      List<string> items = new List<string>();

      string sentenceSep = ".";
      string[] delimiters = new string[] { " ", ":", "(", ")", ",", "+", "-", "*", "/", "%", "<>", "<=", ">=", "=", "<",
         ">", "!", "&&", "||", "&","_",".","?","[","]" ,"…"};
      Tokenizer t = new Tokenizer(line, delimiters);
      string item = string.Empty;
      Token t1 = null;
      Token t2 = null;
      Token t3 = null;
      int charCnt = 0;
      string tt2 = string.Empty;
      bool titlePartFollows = false;
      bool numberFollows = false;
      bool shorthandFollows = false;

      for (int i = 0; i < t.TokensCount; i++)
      {
        Token token = t.GetToken(i);
        if (String.IsNullOrEmpty(token.Value))
          continue;

        string tokenValue = token.Value;
        // tokenValue joins the previous and current token and tokenValue2 the previous two and the
        // current one, so separators spread over two or three tokens, such as an ellipsis followed
        // by ']', are recognised.
        if (t1 != null)
          tokenValue = t1.Value + tokenValue;

        string tokenValue2 = tokenValue;
        if (t2 != null)
          tokenValue2 = t2.Value + tokenValue2;

        string tokenValue3 = tokenValue2;
        if (t3 != null)
          tokenValue3 = t3.Value + tokenValue3;

        string nextToken = token.Value;

        // A separator ends a sentence only once the trimmed text so far is longer than
        // options.MinSentenceLen; shorter runs simply absorb it.
        if ((isSentenceSeparator(nextToken) || isSentenceSeparator(tokenValue)
          || isSentenceSeparator(tokenValue2))
          && item.Trim().Length > options.MinSentenceLen)
        {
          item += token.Value;

          // After a title part or shorthand the separator belongs to the abbreviation and the
          // sentence continues; titlePartFollows is cleared at every separator, shorthandFollows
          // is recomputed at the next word token.
          if (!titlePartFollows && !shorthandFollows)
          {
            // The following token decides whether whitespace comes next; one empty token is
            // skipped to reach it.
            Token nextToken2 = t.GetToken(i+1);
            if (nextToken2 != null && nextToken2.Value == string.Empty)
              nextToken2 = t.GetToken(i+2);

            // A split happens when no space is required, when the next token starts with
            // whitespace, or at the end of the text.
            bool appendItem = (!options.SpaceBetweenSentencesRequired 
                              || (nextToken2 != null 
                                  && startsWithWhiteSpace(nextToken2.Value))
                              ) || nextToken2 == null;

            if (appendItem)
            {
              // Keeps numbering such as '3.' inside the sentence: when the last word token was an
              // integer, no split happens unless SplitNumbers is set.
              if (!options.SplitNumbers && numberFollows)
                appendItem = false;
            }

            if (appendItem)
            {
              items.Add(item);
              charCnt += item.Length;
              charCnt += 1; // separator length, not necessarly 1
              item = string.Empty;

              // With maxCount sentences collected the split stops only if more than ten characters
              // remain; otherwise it carries on and the result can hold more than maxCount items.
              // Example: for a 100-character line, charCnt 85 stops, charCnt 95 continues.
              if (items.Count == maxCount)
              {
                //remander must be long enough for trncation
                if (charCnt < line.Length - 10)
                {
                  shortened = true;
                  break;
                }
              }
            }
          }

          titlePartFollows = false;
        }
        else
        {
          item += token.Value;

          // Title detection also checks the two- and three-token joins and stays on until the next
          // separator.
          if (!titlePartFollows
            && ((isAcademicTitlePart(token.Value) || isAcademicTitlePart(tokenValue))
             || isAcademicTitlePart(tokenValue2)))
            titlePartFollows = true;

          // Both flags describe only the most recent word token.
          numberFollows = isNumber(token.Value);
          shorthandFollows = isShorthand(token.Value);
        }

        // Shifts the history of the last three tokens used for multi-token matches.
        t3 = t2;
        t2 = t1;
        t1 = token;

      }

      // Text after the last separator becomes a final sentence; after an early stop it is empty.
      if (!string.IsNullOrEmpty(item)) items.Add(item);
      result = items.ToArray();

      return result;
    }

    /// <summary>
    /// False for null or empty text; otherwise only the first character is tested against space,
    /// CR, LF and tab.
    /// </summary>
    private static bool startsWithWhiteSpace(string p)
    {
      if (!String.IsNullOrEmpty(p))
      {
        bool result = isWhiteSpace(p[0]);
        return result;
      }
      else
        return false;
    }

    private static bool isWhiteSpace(char c)
    {
      return (c == ' '
            || c == '\r'
            || c == '\n'
            || c == '\t'
            );
    }

    /// <summary>
    /// True for an empty string, since no character fails the test.
    /// </summary>
    private static bool isWhiteSpace(string text)
    {
      for (int i = 0; i < text.Length; i++)
      {
        char c = text[i];
        if (!(c == ' '
            || c == '\r'
            || c == '\n'
            || c == '\t'))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Exact matches only; callers pass single tokens and joins of two or three tokens.
    /// </summary>
    private static bool isSentenceSeparator(string word)
    {
      return (word == "." || word == "?" || word == "!"
        || word == "…]" || word == "…" || word == "&#8230;" || word == "&#8230;]");
    }

    /// <summary>
    /// Case-insensitive lookup in titleParts.
    /// </summary>
    private static bool isAcademicTitlePart(string word)
    {
      int i = Array.IndexOf(titleParts, word.ToLower());

      return (i != -1);
    }

    private static bool isShorthand(string word)
    {
      int i = Array.IndexOf(shortHands, word.ToLower());

      return (i != -1);
    }

    /// <summary>
    /// Int32.TryParse, so decimals and values beyond int range do not count as numbers.
    /// </summary>
    private static bool isNumber(string word)
    {
      int temp;
      if (Int32.TryParse(word, out temp))
        return true;
      else
        return false;
    }

    /// <summary>
    /// Accepts only what bool.TryParse accepts, 'true' or 'false' in any case; '1' and '0' are not
    /// booleans here.
    /// </summary>
    private static bool isBool(string word)
    {
      bool temp;
      if (bool.TryParse(word, out temp))
        return true;
      else
        return false;
    }

    /// <summary>
    /// Lower-case title fragments, compared with lower-cased tokens and token joins.
    /// </summary>
    private static string[] titleParts = {
      "ph", "ph.d", "ph.d.", "rndr", "judr", "pharmdr", "rsdr", "ing", "arch"
      , "mudr", "mddr", "msdr", "mvdr", "mga", "mgr", "thdr", "paeddr", "rcdr", "dr"
      , "ak", "arch", "soch", "akad", "mal", "msc", "bc", "doc", "prof", "csc", "brig", "gen"
                                         };

    /// <summary>
    /// Lower-case abbreviations after which a dot does not end a sentence.
    /// </summary>
    private static string[] shortHands = {
      "svob", "des", "mjr", "gen", "pplk", "rtn", "por", "ppor", "plk", "tit", "zkr",
      "str", "atd", "apod", "etc", "aj", "stř", "chem", "mn", "ž", "m", "bud", "násl", "jm", "mj",
      "os", "odb", "podst", "příd", "příjm", "příč", "srov", "viz", "s", "st", "tj", "tzv", "vl", "zn", "spis", "zvl"
                                          };

    #region RTF Split
    /// <summary>
    /// Matches 'shop:', a word and one balanced parenthesised argument list, using a .NET balancing
    /// group to track depth; the outer capturing group makes Regex.Split keep each matched tag as
    /// its own piece. Used only when fast parsing is off.
    /// </summary>
    private static Regex _RegTextSplitRegex = new Regex(@"(
                     shop:  \w+                                         
                     \(                                                
                           (?> [^()]+                               # Atomic matching, no backtracking
                                | \( (?<DEPTH>)                    # On opening, set position onto stack named DEPTH
                                | \) (?<-DEPTH>)                 #  On closing, erase position from stack named DEPTH                         
                              )*
                     (?(DEPTH)(?!))                                #  Ensure stack named DEPTH is at top level 
                   \)                                                  
                   )", RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
    #endregion

    /// <summary>
    /// ASCII digit table for isCharDigit, narrower than Char.IsDigit.
    /// </summary>
    private static char[] digits = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

    /// <summary>
    /// Vyhodnocuje regulární výraz obsahující shop tagy a dynamické části. 
    /// </summary>
    /// <param name="expr">Výraz obsahující shop tagy</param>
    /// <returns>Vyhodnocený výraz v daném kontextu.</returns>
    private object ParseRegText(object expr)
    {
      StringBuilder sb = new StringBuilder();
      string strTemp;

      if (expr is string)
        strTemp = (string)expr;
      else
        strTemp = expr.ToString();

      // Text containing '||' or '&&' is never split: it is one piece, evaluated if it looks like a
      // tag and copied as text otherwise.
      string[] splittedArr = null;

      // pokud obsahuje shopTag, obsalujici jeden ze symbolu OR nebo AND, vzdy je reseno SHOP enginem
      // v opacnem pripade je parsovan jak pokud by obsahoval RegEx

      if (strTemp.IndexOf("||") > -1 || strTemp.IndexOf("&&") > -1)
        splittedArr = new string[] { strTemp };
      else
      {
        // A single call such as 'shop:Name(a=1)', whose name has no space and whose arguments hold
        // no further tag, is evaluated whole and bypasses the split cache.
        bool isFuncExpression = false;
        if (strTemp.StartsWith("shop:", StringComparison.OrdinalIgnoreCase))
        {
          int pos = strTemp.IndexOf('(');
          if (pos > 0)
          {
            string funcName = strTemp.Substring(0, pos);
            if (funcName.IndexOf(' ') == -1)
            {
              string strParams = strTemp.Substring(pos);
              if (strParams.EndsWith(")") && strParams.IndexOf("shop:", StringComparison.OrdinalIgnoreCase) == -1)
              {
                isFuncExpression = true;
                splittedArr = new string[] { strTemp };
              }
            }
          }
        }

        bool doSplit = !isFuncExpression;
        Dictionary<string, string[]> splitArrayCache = null;

        if (!isFuncExpression)
        {
          // Split results are cached per page under a fixed key and looked up by the exact text;
          // the infrastructure's page cache is used when the parser has one.
          if (this.infrastructure != null)
            splitArrayCache = this.infrastructure.BaseShopManager.PageCache["Parser.rxShopSplitCache"] as Dictionary<string, string[]>;
          else if (this.shopManager != null)
            splitArrayCache = this.shopManager.PageCache["Parser.rxShopSplitCache"] as Dictionary<string, string[]>;

          if (splitArrayCache == null)
          {
            splitArrayCache = new Dictionary<string, string[]>();

            if (this.infrastructure != null)
              this.infrastructure.BaseShopManager.PageCache.Add("Parser.rxShopSplitCache", splitArrayCache);
            else if (this.shopManager != null)
              this.shopManager.PageCache.Add("Parser.rxShopSplitCache", splitArrayCache);
          }

          // A hit reuses the stored pieces, so each distinct text is split once per page.
          if (splitArrayCache.ContainsKey(strTemp))
          {
            splittedArr = splitArrayCache[strTemp];
            doSplit = false;
          }
        }

        if (doSplit)
        {
          Regex regEx = _RegTextSplitRegex;

          // A null fast-parsing flag means the regex split.
          if (!fastParsingEnabled.HasValue || !fastParsingEnabled.Value)
          {
            splittedArr = regEx.Split(strTemp);
          }
          else
          {
            // The fast split keeps empty pieces and allows a space between the tag name and its
            // bracket.
            splittedArr = splitByShopTag(strTemp, true, true);
          }

          if (splitArrayCache != null)
            splitArrayCache.Add(strTemp, splittedArr);
        }
      }


      object objValue = null;
      bool singleItemIsEmpty = false;

      // A lone tag, or a tag followed only by an empty piece, returns the tag's raw result, so a
      // number or bool keeps its type instead of becoming text. Example: 'shop:Name' without
      // brackets splits into one piece.
      if (splittedArr.Length == 1 || (splittedArr.Length == 2 && string.IsNullOrEmpty(splittedArr[1])))
      {
        singleItemIsEmpty = true;
      }

      // Empty pieces carry no text and are skipped.
      foreach (string strValue in splittedArr)
      {
        if (strValue == string.Empty)
        {
          continue;
        }

        // Tag pieces are parsed as RPN and replaced by their result text; a null result adds
        // nothing.
        if (getIsShopTag(strValue))
        {
          objValue = Parse(strValue, ParseType.LogExpression);

          if (singleItemIsEmpty)
            return objValue;

          if (objValue != null)
          {
            sb.Append(objValue.ToString());
          }
        }
        else if (this.shopManager.Precompilling && getIsClosedShopTag(strValue))
        {
          // During precompilation a closed '<shop:... />' piece is first rewritten into call
          // syntax, then evaluated like any other tag.
          string tagStr = GetParseableSyntax(strValue);
          objValue = Parse(tagStr, ParseType.LogExpression);

          if (singleItemIsEmpty)
            return objValue;

          if (objValue != null)
          {
            sb.Append(objValue.ToString());
          }
        }
        else
          sb.Append(strValue);

      }

      return sb.ToString();
    }

    /// <summary>
    /// Turns a closed tag into call syntax: the leading '&lt;' and trailing '/&gt;' are stripped,
    /// the first whitespace-separated chunk becomes the tag name and the others become
    /// comma-separated arguments, skipping any runat= chunk. Example: '&lt;shop:Tag a=1 /&gt;'
    /// becomes 'shop:Tag(a=1)'. Text not starting with 'shop:' after stripping is returned
    /// unchanged.
    /// </summary>
    private string GetParseableSyntax(string source)
    {
      string result = source;
      StringBuilder sb = new StringBuilder();

      if (result.StartsWith("<shop:"))
        result = result.Substring(1);

      if (result.EndsWith("/>"))
        result = result.Substring(0, result.Length - 3);

      if (result.EndsWith("/"))
        result = result.Substring(0, result.Length - 2);

      if (!result.StartsWith("shop:"))
        return source;

      result = result.Trim();
      String[] chunks = result.Split();

      sb.Append(chunks[0] + "(");
      for (int i = 1; i < chunks.Length; i++)
      {
        if (!chunks[i].ToLower().StartsWith("runat="))
        {
          if (!sb.ToString().EndsWith("("))
            sb.Append(", ");

          sb.Append(chunks[i]);
        }
      }

      sb.Append(")");

      return sb.ToString();

    }

    /// <summary>
    /// A piece counts as a tag if it has at least six characters and a ':' and either starts with
    /// 'shop:' in any case and does not split further, or matches ISSHOPTAG, which allows leading
    /// '(' but is case-sensitive.
    /// </summary>
    private bool getIsShopTag(string str)
    {
      const int minTagLength = 6; // 'shop: ' is minimum
      if (string.IsNullOrEmpty(str))
        return false;
      else if (str.Length < minTagLength)
        return false;
      else if (str.IndexOf(':') == -1)
        return false;
      else
      {
        if(str.StartsWith("shop:", StringComparison.OrdinalIgnoreCase))
        {
          // One piece confirms a lone tag quickly; otherwise the regex decides, and it matches any
          // text beginning with 'shop:' after optional '('.
          string[] arrTemp = splitByShopTag(str, false, true);
          if (arrTemp.Length == 1)
            return true;
        }

        Regex isShopTagRx = GetRegEx("ISSHOPTAG", this.shopManager);
        return isShopTagRx.IsMatch(str);
      }
    }

    /// <summary>
    /// Recognises '&lt;shop:' text, in any case, whose first '&gt;' is its last character, as
    /// produced by splitByClosedShopTag; anything under eight characters is rejected.
    /// </summary>
    private bool getIsClosedShopTag(string str)
    {
      const int minTagLength = 8; //'<shop: />'
      if (string.IsNullOrEmpty(str))
        return false;
      else if (str.Length < minTagLength)
        return false;
      else if (str.IndexOf(':') == -1)
        return false;
      else
      {
        if (str.StartsWith("<shop:", StringComparison.OrdinalIgnoreCase))
        {
          int pos = str.IndexOf('>');
          if (pos == str.Length - 1)
            return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Compares two arrays element by element, allowing arr1 one extra leading empty element when
    /// arr2 does not start empty. Example: '', 'a' against 'a' is equal; 'a', 'b' against 'a' is
    /// not.
    /// </summary>
    private static bool IsEqualArray(string[] arr1, string[] arr2)
    {
      // pokud se obsah 1shop: promennou zacina, vznikne prvni prvek jako ''
      int startIndex = 0;
      if (arr1.Length != 0 && (arr1.Length == (arr2.Length+1)))
      {
        if (arr1[0] == "")
        {
          if(arr2[0] != string.Empty)
          {
            startIndex = 1;
          }
        }
      }
      
      if (startIndex == 0 && (arr1.Length != arr2.Length))
          return false;

      for (int i = startIndex; i < arr1.Length; i++)
      {
        if (arr1[i] != arr2[i - startIndex])
          return false;
      }

      return true;
    }

    private bool asBool(object value)
    {
      return asBool(value, false);
    }

    /// <summary>
    /// Null gives defValue, a bool is returned as is, '1' and '0' map to true and false, other text
    /// goes through bool.TryParse, and anything unparseable gives defValue.
    /// </summary>
    private bool asBool(object value, bool defValue)
    {
      if (value == null)
        return defValue;
      else if (value is bool)
        return (bool)value;
      else
      {
        bool boolVal;
        string strVal = value.ToString();
        if (strVal == "1")
          return true;
        else if (strVal == "0")
          return false;
        else if (bool.TryParse(strVal, out boolVal))
          return boolVal;
        else
          return defValue;
      }                    
    }

    /// <summary>
    /// Vyhodnocuje HMTL text. 
    /// Předpokládá se, že text je uzavřen v tagu
    /// HTML nebo v jednom z tagů dané skupiny.
    /// Pokud HTML tag obsahuje speciální znaky, je pro
    /// korektní naparsování použita funkce WhiteSpacesToSeparator,
    /// která zajišťuje vložení separátorů.
    /// (Pozn. Parser neumožňuje výraznou identifikaci všech tagů.
    /// Pokud je zadáno, že se jedná o HTML, jsou rozpoznány
    /// tagy: HTML, BODY, TABLE, TD, TR, DIV, A, FORM, IMG, DIV
    /// </summary>
    /// <param name="expression"></param>
    /// <returns></returns>
    private object ParseHtml(object expression)
    {      
      int strHashCode = ("html" + expression.ToString()).GetHashCode();

      Hashtable hsResult = null;

        // The markup is wrapped and escaped so SafeHtml can read it as a document, and SafeHtml's
        // Hashtable is returned as is.
        string strTemp = PrepareHtmlForLoadXml(expression);

        hsResult = SafeHtml.ParseHtml(strTemp);

      return hsResult;
    }

    /// <summary>
    /// Vyhodnocuje HTML HEAD element. 
    /// </summary>
    /// <param name="expression">Text obsahující HTML HEAD element.</param>
    /// <returns>Hashtable obsahující rozparsovaný HTML HEAD element.</returns>
    private object ParseHtmlHead(object expression)
    {
      int strHashCode = ("html" + expression.ToString()).GetHashCode();

      Hashtable hsResult = null;

      // Same flow as ParseHtml, with the text wrapped as a HEAD element first.
      string strTemp = PrepareHtmlHeadForLoadXml(expression);
      hsResult = SafeHtml.ParseHtmlHead(strTemp);

      return hsResult;
    }

    /// <summary>
    /// Příprava html pro parsování v System.XML.XmlDocument
    /// Vloží kořenový element HTML, převede "&";"&amp;" a odstraní
    /// \" z konce atributu.
    /// </summary>
    /// <param name="expression"></param>
    /// <returns></returns>
    private static string PrepareHtmlForLoadXml(object expression)
    {      
      string strTemp = expression.ToString();
      // Removes a double quote directly after a digit or '*'. Example: 'width=100"' becomes
      // 'width=100'.
      Regex rxPulishRegex = new Regex("(?<=[\\d*])\"");
      strTemp = rxPulishRegex.Replace(strTemp, string.Empty);
      // Every '&' is escaped so the text can load as XML.
      strTemp = strTemp.Replace("&", "&amp;");
      StringBuilder sb = new StringBuilder();

      sb.Append("<HTML>");
      sb.Append(strTemp);
      sb.Append("</HTML>");

      return sb.ToString();
    }

    /// <summary>
    /// Příprava HTML HEAD elementu pro parsování.
    /// </summary>
    /// <param name="expression">Text HTML HEAD elementu.</param>
    /// <returns>Zpracovaný text HEAD elementu vyhovující parserům.</returns>
    private static string PrepareHtmlHeadForLoadXml(object expression)
    {
      // Same escaping as PrepareHtmlForLoadXml but without removing quotes, and the text is
      // wrapped in both HTML and HEAD elements.
      string strTemp = expression.ToString();
      Regex rxPulishRegex = new Regex("(?<=[\\d*])\"");
      strTemp = strTemp.Replace("&", "&amp;");
      StringBuilder sb = new StringBuilder();

      sb.Append("<HTML>");
      sb.Append("<HEAD>");
      sb.Append(strTemp);
      sb.Append("</HEAD>");
      sb.Append("</HTML>");

      return sb.ToString();
    }


    /// <summary>
    /// Funkce slouží k analýze prohledávacího výrazu z VBManagera,
    /// který je zastán v infixové formě. Po zpracování této funkce
    /// dostáváme tentýž vstup ovšem již ve formě pro SQL.
    /// </summary>
    /// <param name="objSearchPhrase">Výraz v infixové formě</param>
    /// <returns>ArrayList se dvěmi hodnotami (pro CONTAINS a LIKE)</returns>
    private ArrayList ParseSearchPhrase(object objSearchPhrase, bool CacheEnabled)
    {
      return ParseSearchPhrase(objSearchPhrase, "{0}", CacheEnabled);
    }

    /// <summary>
    /// Converts an infix search phrase into an operator list: TokenizeSearchPhrase tokens go
    /// through a shunting-yard pass where all bind operators share one priority, and the output is
    /// reversed so operators precede operands. Example, with AND a bind operator: 'red car'
    /// tokenizes to RED, AND, CAR, becomes RED, CAR, AND and returns as AND, CAR, RED.
    /// </summary>
    private ArrayList ParseSearchPhrase(object objSearchPhrase, string exprFormat, bool CacheEnabled)
    {
      // The key leaves out exprFormat; both callers pass '{0}'.
      string hashCode = "osp#" + getExpressionHashCode(objSearchPhrase);
      ArrayList result = null;

      if(CacheEnabled)
        result = LoadArrayListFromCache(hashCode);

      if (result == null)
      {
        Stack stackOper = new Stack();
        ArrayList arrExpr = new ArrayList();
        ArrayList arrTokens = TokenizeSearchPhrase(objSearchPhrase.ToString());

        foreach (string strToken in arrTokens)
        {
          string token = strToken.Trim();

          if (token.Length == 0)
          {
            //NOOP
          }
          else if (!BINDOperatorProvider.IsBINDOperator(token))
          {
            // Plain terms go straight to output, formatted with exprFormat.
            arrExpr.Add(string.Format(exprFormat, token));
          }
          else if (token == "(")
          {
            // The '(' and ')' branches are reached only when the bind-operator provider reports
            // brackets as operators.
            stackOper.Push(token);
          }
          else if (token == ")")
          {
            // Pops operators to output until the matching '('; without one the loop ends in an
            // exception.
            string item;
            while ((item = (string)stackOper.Pop()) != "(")
            {
              arrExpr.Add(item);
              if (stackOper.Count == 0)
                throw new Exception("Unmatched braces!");
            }
          }
          else
          {
            if (stackOper.Count == 0 || ((string)stackOper.Peek()) == "(")
            {
              //operation
              stackOper.Push(token);
            }
            else
            {
              // A repeat of the operator on top is dropped, so 'a AND b AND c' yields a, b, c,
              // AND: one operator over all three terms.
              if (((string)stackOper.Peek()).Equals(token, StringComparison.OrdinalIgnoreCase))
              {
                continue;
              }

              // A different operator first flushes everything down to the nearest '('.
              while (stackOper.Count != 0)
              {
                string opLow = (string)stackOper.Peek();
                if (opLow == "(")
                {
                  break;
                }

                opLow = (string)stackOper.Pop();
                arrExpr.Add(opLow);
              }

              //operation
              stackOper.Push(token);
            }
          }
        }

        // A '(' left over means an unclosed bracket and throws.
        while (stackOper.Count != 0)
        {
          string op = (string)stackOper.Pop();
          if (op == "(")
            throw new Exception("Unmatched braces");
          arrExpr.Add(op);
        }

        // The reversed copy is what gets cached and returned.
        result = ReverseArrayList(arrExpr);

        if(CacheEnabled)
          SaveArrayListToCache(hashCode, result);
      }

      return result;
    }

    private ArrayList ParseSpecialPhrases(object objSearchPhrase, SearchType searchType, EnumBindOperator bindOperator)
    {
      return ParseSpecialPhrases(objSearchPhrase, searchType, bindOperator, true);
    }

    /// <summary>
    /// Builds a two-item list: the bind operator name, then the search text for the given type.
    /// Examples for 'red car': All gives 'red AND car', ANDAll gives '"red*" AND "car*"', Any gives
    /// 'red OR car*', StartWith gives '"red car*"', Near gives 'red ~ car', Anywhere gives
    /// '%red%%car%'.
    /// </summary>
    private ArrayList ParseSpecialPhrases(object objSearchPhrase, SearchType searchType, EnumBindOperator bindOperator, bool Cache)
    {
      string strTemp = objSearchPhrase.ToString().Trim();
      string binder = bindOperator.ToString().Trim();

      string hashCode = "0";
      ArrayList result = null;

      if (Cache)
      {

        // Search type, binder and the dots option each change the output, so all are part of the
        // key; with caching off the key is unused.
        hashCode = getExpressionHashCode(strTemp) + searchType.ToString() + binder + _splitNumbersByDots.ToString();

        result = LoadArrayListFromCache(hashCode);
      }

      if (result == null)
      {
        result = new ArrayList();

        result.Add(binder);

        switch (searchType)
        {
          case (SearchType.None):
          case (SearchType.Custom):
            result.Add(strTemp);
            break;
          case (SearchType.Exact):
            result.Add(string.Format("\"{0}\"", strTemp));
            break;
          case (SearchType.All):
            result.Add(strTemp.Replace(" ", " AND "));
            break;
          case (SearchType.ANDAll):
            result.Add("\"" + strTemp.Trim().Replace(" ", "*\" AND \"") + "*\"");
            break;
          case (SearchType.OperatorAND):
            result.Add(ParseForContains(strTemp, "AND", _splitNumbersByDots, _numbersAlwaysWithStar));
            break;
          case (SearchType.OperatorOR):
            result.Add(ParseForContains(strTemp, "OR", _splitNumbersByDots, _numbersAlwaysWithStar));
            break;
          case (SearchType.Any):
            result.Add(strTemp.Replace(" ", " OR ") + "*");
            break;
          case (SearchType.ORAll):
            result.Add("\"" + strTemp.Trim().Replace(" ", "*\" OR \"") + "*\"");
            break;
          case (SearchType.Like):
            result.Add(strTemp.Replace(" ", " OR "));
            break;
          case (SearchType.StartWith):
            result.Add(string.Format("\"{0}*\"", strTemp));
            break;
          case (SearchType.Inflectional):
            result.Add(string.Format("FORMSOF (INFLECTIONAL,\"{0}\")", strTemp));
            break;
          case (SearchType.Thesaurus):
            result.Add(string.Format("FORMSOF (THESAURUS,\"{0}\")", strTemp));
            break;
          case (SearchType.Near):
            result.Add(strTemp.Replace(" ", " ~ "));
            break;
          case (SearchType.Anywhere):
            result.Add(ParseForLike(strTemp));
            break;
          default:
            result.Add(strTemp);
            break;
        }

        if (Cache)
          SaveArrayListToCache(hashCode, result);
      }

      return result;
    }

    /// <summary>
    /// Short words that ParseForContains drops unless they are the only word; compared in lower
    /// case.
    /// </summary>
    private bool IgnoreList(string word)
    {
      string[] arrWords = new string[] { "do", "na", "po", "z", "za", "o", "i", "co", "a", "ni", "ma", "ta", "to", "já", "ty", "je" };
      return (Array.IndexOf(arrWords, word.ToLower()) > -1);
    }

    /// <summary>
    /// True if any ASCII digit occurs in the word.
    /// </summary>
    private bool NumberInWord(string word)
    {
      string numbers = "0123456789";
      return (word.IndexOfAny(numbers.ToCharArray()) >= 0);
    }

    private bool IsNumber(char c)
    {
      string numbers = "0123456789";

      return (numbers.IndexOf(c) >= 0);
    }

    /// <summary>
    /// Words ParseForContains treats as joiners rather than terms, in any case.
    /// </summary>
    private bool IsOperator(string word)
    {
      string[] arrWords = new string[] { "and", "or", "not" };
      return (Array.IndexOf(arrWords, word.ToLower()) > -1);
    }

    /// <summary>
    /// Builds a full-text condition by joining each kept word with op. Words with digits become
    /// quoted terms; words with '.' or '/' become lower, upper and cleaned variants; other words
    /// become an inflectional form or a prefix term. Example with AND for 'red car': '
    /// (FORMSOF(INFLECTIONAL,red) or "red*") AND (FORMSOF(INFLECTIONAL,car) or "car*") '.
    /// </summary>
    private string ParseForContains(string expression, string op, 
      bool splitNumbersByDots, 
      bool numbersAlwaysWithStar)
    {
      bool numberFollows = false;
      string str1 = string.Empty;
      string str2 = string.Empty;

      // Spaces, brackets, quotes and some punctuation split words; commas are handled next so
      // decimal commas survive.
      string[] splitMark = { " ", ";", "(", ")", "\"", "!", "&", "[", "]", "{", "}", ":" };
      string[] arrTemp = expression.Split(splitMark, StringSplitOptions.RemoveEmptyEntries);

      List<string> words = new List<string>();

      foreach (string s in arrTemp)
      {
        List<string> temp = splitWordsByComma(s);
        words.AddRange(temp);
      }

      #region dots
      // Optionally splits dotted numbers into their parts before terms are built.
      if (splitNumbersByDots)
      {
        List<string> words2 = new List<string>();
        foreach (string s in words)
        {
          List<string> temp = splitWordsByDot(s, true);
          words2.AddRange(temp);
        }

        words = words2;
      }
      #endregion

      bool containsNumberInWord = false;
      string[] words3 = words.ToArray();
      // False only when numbersAlwaysWithStar is off and there are more than three words, since
      // the conditional applies after &&. Example: four words without the option give unstarred
      // number terms.
      bool numberWithStar = (!numbersAlwaysWithStar && (words3.Length > 3) ? false : true);

      foreach (string word in words3)
      {
        // A single word is always kept; otherwise one-character words and listed short words are
        // dropped.
        if (words3.Length == 1 || (word.Length > 1 && !IgnoreList(word)))
        {
          // An and/or/not word is not a term: it goes into str2 and replaces op as the joiner
          // before the next term, then is cleared.
          if (!IsOperator(word))
          {
            containsNumberInWord = NumberInWord(word);
            if (containsNumberInWord)
            {
              if (numberWithStar)
              {
                // The first term gets no joiner; later terms start with op, or with the pending
                // operator word when there is one.
                if (string.IsNullOrEmpty(str1))
                  str1 += string.Format(" (\"{1}*\") ", op, word.ToLower());
                else if (string.IsNullOrEmpty(str2))
                  str1 += string.Format("{0} (\"{1}*\") ", op, word.ToLower());
                else
                {
                  str1 += string.Format("{0} (\"{1}*\") ", str2, word.ToLower());
                  str2 = string.Empty;
                }
              }
              else
              {
                if (string.IsNullOrEmpty(str1))
                  str1 += string.Format(" (\"{1}\") ", op, word.ToLower());
                else if (string.IsNullOrEmpty(str2))
                  str1 += string.Format("{0} (\"{1}\") ", op, word.ToLower());
                else
                {
                  str1 += string.Format("{0} (\"{1}\") ", str2, word.ToLower());
                  str2 = string.Empty;
                }
              }
            }
            else if (word.Contains(".") || word.Contains("/"))
            {
              // SEO: 1.7
              string clean = word.Replace(".", " ").Replace("/", " ").Trim();
              // Such words also get a prefix variant when longer than two characters and not
              // already ending in '*'. Example: 'a/b' gives ' ("a/b" or "A/B" or "a b" or "a b*")
              // '.
              string more = string.Empty;
              if (word.Length > 2 && !word.EndsWith("*"))
                more = string.Format(" or \"{0}*\"", clean);

              if (string.IsNullOrEmpty(str1))
                str1 += string.Format(" (\"{1}\" or \"{2}\" or \"{3}\"{4}) ", op, word.ToLower(), word.ToUpper(), clean, more);
              else if (string.IsNullOrEmpty(str2))
                str1 += string.Format("{0} (\"{1}\" or \"{2}\" or \"{3}\"{4}) ", op, word.ToLower(), word.ToUpper(), clean, more);
              else
              {
                str1 += string.Format("{0} (\"{1}\" or \"{2}\" or \"{3}\"{4}) ", str2, word.ToLower(), word.ToUpper(), clean, more);
                str2 = string.Empty;
              }
            }
            else
            {
              // A plain word matches either any inflected form or the word as a prefix.
              if (string.IsNullOrEmpty(str1))
                str1 += string.Format(" (FORMSOF(INFLECTIONAL,{1}) or \"{1}*\") ", op, word.ToLower());
              else if (string.IsNullOrEmpty(str2))
                str1 += string.Format("{0} (FORMSOF(INFLECTIONAL,{1}) or \"{1}*\") ", op, word.ToLower());
              else
              {
                str1 += string.Format("{0} (FORMSOF(INFLECTIONAL,{1}) or \"{1}*\") ", str2, word.ToLower());
                str2 = string.Empty;
              }
            }
          }
          else
          {
            str2 = word;
          }
        }
      }

      // Empty when no word survives; otherwise the text keeps its leading and trailing spaces.
      return str1;
    }

    /// <summary>
    /// Splits at the first comma and recurses on the rest; when that comma has a digit on both
    /// sides the whole line is kept, later commas included. Example: 'red,blue' gives red and blue,
    /// '3,5' stays whole. Blank input gives an empty list.
    /// </summary>
    private List<string> splitWordsByComma(string line)
    {
      List<string> result = new List<string>();

      if (string.IsNullOrEmpty(line.Trim()))
        return result;

      int start = 0;
      int pos = line.IndexOf(',', start);

      if (pos != -1)
      {
        int charBeforeIndex = pos - 1;
        int charAfterIndex = pos + 1;

        // keep comma in numeric values together
        if (charBeforeIndex > -1 && charAfterIndex < line.Length
          && IsNumber(line[charBeforeIndex])
          && IsNumber(line[charAfterIndex]))
        {
          result.Add(line);
        }
        else
        {
          string temp = line.Substring(0, pos);
          temp = temp.Trim();
          if (!String.IsNullOrEmpty(temp))
            result.Add(temp);

          string temp2 = line.Substring(pos + 1, line.Length - pos - 1);
          List<string> list2 = splitWordsByComma(temp2.Trim());

          if (list2.Count > 0)
            result.AddRange(list2);
        }
      }
      else
        result.Add(line);

      return result;
    }

    /// <summary>
    /// Splits at a dot only when a digit precedes it and the part after it starts with a digit and
    /// is longer than one character; other dots stay. Example: '1.25' gives 1 and 25, '1.5' stays
    /// whole, '10.20.30' gives 10, 20 and 30.
    /// </summary>
    private List<string> splitWordsByDot(string line, bool onlyNumeric)
    {
      List<string> result = new List<string>();

      if (string.IsNullOrEmpty(line.Trim()))
        return result;

      int start = 0;
      int pos = (line.IndexOf('.', start));

      if (pos != -1)
      {
        string[] arr = line.Split(new char[] { '.' });
        string item = string.Empty;

        for (int i = 0; i < arr.Length; i++)
        {
          item += arr[i];

          if (i < arr.Length - 1)
          {
            string next = arr[i + 1];
            // not empty, some number before, number set next and it is not next IP part
            // (empty item may be when number alone)
            if (next != string.Empty && item != string.Empty && IsNumber(item[item.Length-1])
              && IsNumber(next[0]) && next.Length > 1)
            {
              result.Add(item);
              item = string.Empty;
            }
            else
              item += ".";
          }
        }

        if (!String.IsNullOrEmpty(item))
          result.Add(item);
      }
      else
        result.Add(line);

      return result;
    }

    /// <summary>
    /// Wraps each space- or quote-separated word in '%' and concatenates them. Example: 'red car'
    /// gives '%red%%car%'; empty input gives an empty string.
    /// </summary>
    private string ParseForLike(string expression)
    {
      string str1 = string.Empty;
      string[] str2 = { " ", "\"" };
      string[] arrTemp = expression.Split(str2, StringSplitOptions.RemoveEmptyEntries);
      foreach (string item in arrTemp)
      {
        if (!string.IsNullOrEmpty(item))
        {
          str1 += string.Format("%{0}%", item.Trim());
        }
      }
      return str1;
    }

    /// <summary>
    /// Do arraylistu mezi IN array operátory vkládá INclude operátor
    /// </summary>
    /// <param name="arrObj">ArrayList, ve kterém vkládáme ncl. operátorů </param>
    /// <param name="oper">operátor, který se bude vkládat do ArrayListu</param>
    private ArrayList InsOperBtwTerms(object[] arrObj, string oper)
    {
      // Adds oper between neighbours when neither is already that operator, compared
      // case-insensitively. Example: a, b, AND, c with AND gives a, AND, b, AND, c.
      ArrayList arrList = new ArrayList();

      for (int i = 0; i < arrObj.Length; i++)
      {
        arrList.Add(arrObj[i]);
        //pokud pred vstupovanym prvkem neni operator AND
        if ((i < (arrObj.Length - 1)) && (arrObj[i].ToString().ToLower().CompareTo(oper.ToLower()) != 0) && (arrObj[i + 1].ToString().ToLower().CompareTo(oper.ToLower()) != 0))
          arrList.Add(oper);
      }
      return arrList;
    }

    /// <summary>
    /// převede prvky na prvek oddělený mezerou
    /// </summary>
    /// <param name="arrObj"></param>
    /// <returns></returns>
    private string ArrayToString(ArrayList arrObj)
    {
      // Joins item texts with single spaces and no trailing space.
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < arrObj.Count; i++)
      {
        sb.Append(arrObj[i].ToString());
        if (i < (arrObj.Count - 1))
          sb.Append(" ");
      }
      return sb.ToString();
    }

    /// <summary>
    /// funkce otoci znaky retezce (obracene poradi)
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    private string ReverseString(string str)
    {
      string result = "";
      for (int j = (str.Length - 1); j >= 0; j--)
        result += str[j].ToString();
      return result;
    }

    /// <summary>
    /// otoci poradi prvku v ArrayListu
    /// </summary>
    /// <param name="arrList">arrayList obracene hodnoty</param>
    /// <returns></returns>
    private ArrayList ReverseArrayList(ArrayList arrList)
    {
      // Reverses a copy, so the input list keeps its order.
      ArrayList arrResult = new ArrayList(arrList);
      arrResult.Reverse();
      return arrResult;
    }

    /// <summary>
    /// funkce rozdeli vstup podle mezery, rozpozna EnumOperatoru
    /// </summary>
    /// <param name="strSplit"></param>
    /// <returns></returns>
    private ArrayList TokenizeSearchPhrase(string strSplit)
    {
      // Upper-cases the phrase, splits it on spaces, merges a piece starting with a double quote
      // with the following pieces up to one ending with a quote, and inserts AND between
      // neighbours that are not bind operator names. Example: 'red "big car" blue' gives RED, AND,
      // ' "BIG CAR"', AND, BLUE.
      string hashCode = "splt#" + getExpressionHashCode(strSplit);
      ArrayList toks = LoadArrayListFromCache(hashCode);

      if (toks == null)
      {
        toks = new ArrayList();

        char[] delitak = new char[] { ' ' };

        toks.Add(strSplit.ToUpper());

        // for string.Split method
        char[] delitak2 = new char[1];
        ArrayList arrJoinTemp = new ArrayList();

        foreach (char splitMark in delitak)
        {
          delitak2[0] = splitMark;

          arrJoinTemp.Clear();

          foreach (string strValue in toks)
          {
            object[] arrTemp = strValue.Split(delitak2);

            if (arrTemp.Length > 1)
            {
              for (int intTemp = 0; intTemp < arrTemp.Length; intTemp++)
              {
                if (arrTemp[intTemp].ToString().Trim().StartsWith("\""))
                {
                  int quoteStarted = intTemp - 1;
                  string quotedPart = string.Empty;
                  do
                  {
                    quoteStarted++;
                    // Joining with an empty first part leaves a leading space on the merged
                    // phrase, which ParseSearchPhrase later trims.
                    quotedPart = String.Join(" ", new string[] { quotedPart, arrTemp[quoteStarted].ToString() });
                  }
                  while (quoteStarted < arrTemp.Length - 1 && !arrTemp[quoteStarted].ToString().Trim().EndsWith("\""));

                  intTemp = quoteStarted;
                  arrTemp[intTemp] = quotedPart;
                }

                arrJoinTemp.Add(arrTemp[intTemp]);
                // Enum.IsDefined with a string compares member names case-sensitively against the
                // upper-cased text.
                if ((intTemp < (arrTemp.Length - 1)) && (!Enum.IsDefined(typeof(EnumBindOperator), arrTemp[intTemp])) && (!Enum.IsDefined(typeof(EnumBindOperator), arrTemp[intTemp + 1])))
                  arrJoinTemp.Add("AND");
              }
            }
            else
            {
              arrJoinTemp.Add(strValue);
            }
          }

          toks.Clear();
          toks.AddRange(arrJoinTemp);
        }

        SaveArrayListToCache(hashCode, toks);
      }

      return toks;
    }

    /// <summary>
    /// Určuje, zda se má operátor ignorovat (znak '|' následující po '=').
    /// </summary>
    /// <returns></returns>
    private static bool IgnoreOperator(string token, string previousToken)
    {
      // A '|' right after '=' is kept as an operand instead of acting as an operator.
      bool result = false;

      switch (token)
      {
        case "|":
          result = previousToken == "=";
          break;
      }

      return result;
    }


    /// <summary>
    /// Rozdělí vstupní řetězec na pole RPNobjektu (na polynomy a operátory)
    /// </summary>
    /// <param name="strExpression"></param>
    /// <returns></returns>
    private ArrayList ParseToRPN(string strExpression)
    {
      // Numbers, booleans and one-character strings skip the cache; everything else is looked up
      // by string hash in the page table, then the shop manager cache, and compiled on a miss by a
      // shunting-yard pass over TOKENIZE tokens.
      int hashCode = ("rpn" + strExpression).GetHashCode();
      RPNExpression finalExpression = null;

      double doubleNumber;
      // A numeric or boolean string becomes one operand and returns before IsShopTag is reset;
      // EvaluateFromRPN handles one-item lists before it reads that flag.
      bool trySucceded = double.TryParse(strExpression, out doubleNumber);
      bool boolExpression = isBool(strExpression);

      bool saveCacheFinalExpression = strExpression.Length > 1 && !trySucceded && !boolExpression;

      if (saveCacheFinalExpression)
        finalExpression = getFinalExpressionFromCache(hashCode);

      if (finalExpression == null)
      {
        ArrayList arrExpr = new ArrayList();

        //check if it's not singlevalue
        if (trySucceded)
        {
          arrExpr.Add(OperandProvider.CreateOperand(doubleNumber, this.shopManager, Context));
          return arrExpr;
        }

        if (boolExpression)
        {
          arrExpr.Add(OperandProvider.CreateOperand(asBool(strExpression), this.shopManager, Context));
          return arrExpr;
        }

        // Reset before tokenizing; the compiled RPNExpression records the final value so a cache
        // hit can restore it.
        IsShopTag = false;

        Stack stackOper = new Stack();
        StringBuilder sb = new StringBuilder();

        string lastToken = "";

        bool tokenIsNeg = false;
        bool followingBracket = false;

        // TOKENIZE matches one arithmetic, bracket, colon, comma, quote or backslash character,
        // one or two of = < > !, or a doubled & or |.
        Regex tokenizeRegex = GetRegEx("TOKENIZE", this.shopManager);
        Tokenizer tok = new Tokenizer(strExpression, tokenizeRegex);
        string lastComparisonOperator = string.Empty;
        bool evaluateBinaryOperator = false;
        bool ignoreOperator = false;
        int tokenIndex = -1;
        bool insideQuotes = false;
        char insideQuotesChar = Char.MinValue;
        string literal = string.Empty;

        foreach (Token tT in tok)
        {
          tokenIndex++;
          string strToken = tT.Value.ToString();

          // With quoting on, an apostrophe or double quote token opens a literal: later tokens are
          // appended untrimmed until the same quote appears without a backslash token before it,
          // and the literal becomes one operand.
          if (this.QuotingEnabled)
          {
            if (!insideQuotes && (strToken == "'" || strToken == "\""))
            {
              insideQuotes = true;
              insideQuotesChar = strToken[0];
              continue;
            }
            else if (insideQuotes)
            {
              // Closing quote: the collected literal becomes a single operand and the quoting
              // state is cleared.
              if (strToken.Length > 0 && strToken[0] == insideQuotesChar && lastToken != "\\")
              {
                Operand operand = OperandProvider.CreateOperand(literal, this.shopManager, Context);

                arrExpr.Add(operand);
                sb.Append(strToken);
                lastToken = string.Empty;
                insideQuotes = false;
                insideQuotesChar = Char.MinValue;
                literal = string.Empty;
                continue;
              }

              if (strToken != string.Empty)
              {
                // An escaped quote removes the backslash already in the literal and appends the
                // quote itself.
                if (strToken == insideQuotesChar.ToString() && lastToken == "\\")
                  literal = literal.Substring(0, literal.Length - 1);

                literal += strToken;
                lastToken = strToken;
              }

              continue;
            }
          }

          // Outside literals tokens are trimmed and whitespace-only tokens dropped.
          strToken = strToken.Trim();
          if (strToken.Length == 0)
          {
            continue;
          }

          bool isOperand = true;
          if (OperatorProvider.IsOperator(strToken))
          {
            // An operator the provider marks as ignored after the last comparison is treated as
            // operand text and glued onto the previous operand.
            evaluateBinaryOperator = OperatorProvider.IsIgnoredOperator(lastComparisonOperator, strToken);
            if (!evaluateBinaryOperator)
            {
              // Otherwise only '|' after '=' becomes an operand; every other operator goes to the
              // operator branch.
              ignoreOperator = IgnoreOperator(strToken, lastToken);
              isOperand = ignoreOperator;
            }
          }

          if (isOperand)
          {
            Operand value = OperandProvider.CreateOperand(strToken, this.shopManager, Context);

            // A glued token extends the last operand through JoinOperands instead of adding a new
            // one.
            if (!evaluateBinaryOperator || ignoreOperator)
              arrExpr.Add(value);
            else
              arrExpr[arrExpr.Count - 1] = OperandProvider.JoinOperands((Operand)arrExpr[arrExpr.Count - 1], value);

            sb.Append(strToken);

            // A pending unary minus before a variable becomes a negation operator right after it;
            // for other operands the flag stays in Context, which CreateOperand receives.
            if ((value is VariableOperand) && TokenIsNegative)
            {
              arrExpr.Add(new MonadicOperator("_"));
              TokenIsNegative = false;
              sb.Append("_");
            }

            lastToken = strToken;
          }
          else
          {
            // Remembers the token before '=' so IsIgnoredOperator can judge the operators that
            // follow the comparison.
            if (strToken == "=")
              lastComparisonOperator = lastToken;

            switch (strToken)
            {
              case "(":
                // A minus before '(' pushes the negation marker '_' beneath the bracket, so it is
                // emitted after the bracket's contents; a plus sets followingBracket, which adds
                // the '#' operator at the matching ')'.
                if (TokenIsNegative)
                {
                  stackOper.Push("_");
                  TokenIsNegative = false;
                }

                if (TokenIsPositive)
                {
                  followingBracket = true;
                  TokenIsPositive = false;
                }

                stackOper.Push(strToken);
                break;
              case ")":
                if (evaluateBinaryOperator) evaluateBinaryOperator = false;

                string item;
                // Pops operators to output until '('; running out before finding it throws.
                while ((item = (string)stackOper.Pop()) != "(")
                {
                  Operator strTemp = OperatorProvider.CreateOperator(item, this);
                  arrExpr.Add(strTemp);
                  sb.Append(item);
                  if (stackOper.Count == 0)
                    throw new Exception("CS:Nebyla nalezena odpovidajici ukoncovaci zavorka! - EN:Unmatched braces!");
                }
                if (tokenIsNeg)
                {
                  Operator negOp = OperatorProvider.CreateOperator("_", this);
                  arrExpr.Add(negOp);
                  sb.Append("_");
                  tokenIsNeg = false;
                }

                if (followingBracket)
                {
                  Operator tempOp = OperatorProvider.CreateOperator("#", this);
                  arrExpr.Add(tempOp);
                  sb.Append("#");
                  followingBracket = false;
                }
                break;
              case ",":
                if (evaluateBinaryOperator) evaluateBinaryOperator = false;

                // A comma flushes the current argument's operators but keeps the '(' for the rest
                // of the call.
                while (stackOper.Count > 0 && ((string)stackOper.Peek()) != "(")
                {
                  string opr1 = (string)stackOper.Pop();
                  Operator op1 = OperatorProvider.CreateOperator(opr1, this);
                  arrExpr.Add(op1);
                  sb.Append(opr1);
                }
                break;
              default:
                // A minus before a tag name pushes a negation marker applied to the tag's result.
                if (TokenIsNegative && strToken.ToLower() == "shop") // není číslo
                {
                  stackOper.Push("_");
                  TokenIsNegative = false;
                }

                if (strToken == "+" || strToken == "-")
                {
                  // '+' or '-' is unary when no token precedes it, as at the start or right after
                  // a quoted literal, or when it follows a token with an operator character other
                  // than ')' and precedes a digit, '(', 'shop' or a $ variable; it then only sets
                  // the sign flag. Example: in '2 * -3' the '-' follows '*' and precedes '3'.
                  if (lastToken == ""
                    || (lastToken != ")"
                      && tokenizeRegex.IsMatch(lastToken)
                      && (
                           IsNextTokenDigit(tok, tokenIndex, this.shopManager)
                            || GetNextTokenValue(tok, tokenIndex) == "("
                            || GetNextTokenValue(tok, tokenIndex) == "shop"
                            || TokenIsVariable(GetNextTokenValue(tok, tokenIndex))
                         )
                       )
                     )
                  {
                    if (strToken == "+")
                      TokenIsPositive = true;
                    else
                      TokenIsNegative = true;

                    continue;
                  }
                }

                // A higher-priority operator, or any operator above '(' or an empty stack, is
                // pushed; otherwise lower- or equal-priority operators are popped first, which
                // makes equal priorities left-associative.
                if (stackOper.Count == 0 || ((string)stackOper.Peek()) == "(" ||
                    OperatorProvider.IsHigherPriority(strToken, (string)stackOper.Peek()))
                {
                  stackOper.Push(strToken);
                }
                else
                {
                  while (stackOper.Count != 0)
                  {
                    if (OperatorProvider.IsLowerPriority(strToken, (string)stackOper.Peek())
                       || OperatorProvider.IsEqualPriority(strToken, (string)stackOper.Peek()))
                    {
                      string opLow = (string)stackOper.Peek();
                      if (opLow == "(")
                      {
                        break;
                      }
                      opLow = (string)stackOper.Pop();
                      Operator op = OperatorProvider.CreateOperator(opLow, this);
                      arrExpr.Add(op);
                      sb.Append(opLow);
                    }
                    else
                    {
                      break;
                    }
                  }

                  stackOper.Push(strToken);
                }
                break;
            }

            lastToken = strToken;
          }
        }

        // Remaining operators are emitted; a '(' left over means an unclosed bracket and throws.
        while (stackOper.Count != 0)
        {
          string op = (string)stackOper.Pop();
          if (op == "(")
            throw new Exception("Unmatched braces");
          Operator strTemp = OperatorProvider.CreateOperator(op, this);
          arrExpr.Add(strTemp);
          sb.Append(op);
        }

        // The compiled expression stores IsShopTag so a cache hit can restore tag mode.
        finalExpression = new RPNExpression(arrExpr, IsShopTag);

        if (saveCacheFinalExpression)
          saveFinalExpressionToCache(hashCode, finalExpression);
      }
      else
      {
        // A cached tag expression switches this instance into tag mode.
        if (finalExpression != null && finalExpression.IsShopTag)
          IsShopTag = true;
      }

      return finalExpression.List;
    }

    /// <summary>
    /// Stores in the shop manager cache and, if not already present, in the page table.
    /// </summary>
    private void saveFinalExpressionToCache(int hash, RPNExpression FinalExpression)
    {
      shopManager.SaveDataToCache(hash, FinalExpression);

      if (this._RPNTable != null && !this._RPNTable.ContainsKey(hash))
        this._RPNTable.Add(hash, FinalExpression);
    }

    /// <summary>
    /// Checks the page table first, loading it from the page cache or creating and registering it
    /// on first use; a miss falls back to the shop manager cache, and a hit there is copied into
    /// the table. Keys are string hashes, so two expressions with equal hashes share an entry.
    /// </summary>
    private RPNExpression getFinalExpressionFromCache(int hash)
    {
      RPNExpression finalExpression = null;

      if (this._RPNTable == null)
      {
        this._RPNTable = this.shopManager.LoadDataFromPageCache("ShopManager.Parser.RPNTable") as Dictionary<int, RPNExpression>;
        if (this._RPNTable == null)
        {
          this._RPNTable = new Dictionary<int, RPNExpression>();
          this.shopManager.SaveDataToPageCache("ShopManager.Parser.RPNTable", this._RPNTable);
        }
      }

      if (this._RPNTable != null 
        && this._RPNTable.TryGetValue(hash, out finalExpression))
        return finalExpression;
      else
      {
        finalExpression = (RPNExpression)this.shopManager.LoadDataFromCache(typeof(RPNExpression), hash);
        
        if (finalExpression != null)
          this._RPNTable.Add(hash, finalExpression);

        return finalExpression;
      }
    }

    /// <summary>
    /// A token starting with '$' names a variable.
    /// </summary>
    private bool TokenIsVariable(string token)
    {
      if (!String.IsNullOrEmpty(token) && token[0] == '$')
        return true;
      else
        return false;
    }

    /// <summary>
    /// Looks at the very next token without skipping whitespace, unlike GetNextTokenValue.
    /// </summary>
    private static bool IsNextTokenDigit(Tokenizer tokenizer, int index, IBaseShopManager shopManager)
    {
      Token token = tokenizer.GetToken(index + 1);

      if (token == null)
        return false;

      bool result = isDigit(token.Value.Trim(), shopManager);

      return result;
    }

    /// <summary>
    /// Skips one whitespace-only token; returns an empty string at the end of the tokens.
    /// </summary>
    private static string GetNextTokenValue(Tokenizer tokenizer, int index)
    {
      Token token = tokenizer.GetToken(index + 1);

      if (token != null && token.Value.Trim() == string.Empty)
        token = tokenizer.GetToken(index + 2);

      if (token == null)
        return "";
      else
        return token.Value;
    }

    /// <summary>
    /// Turns a popped stack item into an operand: an operator gives its value as a string operand,
    /// an empty value the shared empty operand, and a null value or any other object the null
    /// operand.
    /// </summary>
    private static Operand ToOperand(object value)
    {
      Operand result;

      if (value is Operand)
        result = value as Operand;
      else if (value is Operator)
      {
        object opValue = (value as Operator).Value;
        if (opValue != null)
        {
          if (opValue.ToString() == string.Empty)
            result = StringOperand.EmptyOperand;
          else
            result = new StringOperand(opValue.ToString());
        }
        else
          result = NullOperand.Value;
      }
      else
        result = NullOperand.Value;

      return result;
    }

    /// <summary>
    /// Vyhodnocuje arrayList z funkce ParseToRPN
    /// </summary>
    /// <param name="arrExpr">arrayList obsahujici polynomy a operátory</param>
    /// <returns>vrací vyhodnocený výsledek</returns>
    private object EvaluateFromRPN(ArrayList arrExpr)
    {
      // An empty list gives an empty string and a single item is unwrapped directly. Otherwise, in
      // normal mode operands are pushed and operators applied; in tag mode everything but tag
      // operators is pushed, and each tag operator collects its parameters from the stack and runs
      // the tag.
      if (arrExpr.Count == 0)
        return string.Empty;

      if (arrExpr.Count == 1)
      {
        object returnValue = string.Empty;
        object value = arrExpr[0];

        if (value != null)
        {
          if (value is StringOperand)
          {
            StringOperand operand = (StringOperand)value;
            returnValue = operand.StringValue;
          }
          else if (value is BoolOperand)
          {
            BoolOperand operand = (BoolOperand)value;
            returnValue = operand.BoolValue;
          }
          else if (value is DigitOperand)
          {
            DigitOperand dg = value as DigitOperand;
            // Whole values within int range come back as int, others as double. Example: 3.0 gives
            // 3, 2.5 gives 2.5.
            if (Math.Round(dg.DoubleValue) == dg.DoubleValue
              && dg.DoubleValue >= int.MinValue && dg.DoubleValue <= int.MaxValue)
              returnValue = Convert.ToInt32(dg.DoubleValue);
            else
              returnValue = dg.DoubleValue;
          }
          else if (value is Operator)
            returnValue = value;
          else if (value is VariableOperand)
            returnValue = evaluateVariableOperand((VariableOperand)value);
          else
            returnValue = string.Empty;
        }

        return returnValue;
      }

      Operand value1 = null;
      Operand value2 = null;
      Operator curOperator;
      string currParValue = null;
      Stack stack = new Stack();

      InShopModuleParametersTable curTagParameters;
      InShopModuleParametersTable tagParameters;

      Type type;

      foreach (object obj in arrExpr)
      {
        if (obj == null)
        {
          //NOOP
        }
        else if (IsShopTag)
        {
          //pokud obsahuje výraz shop:...
          if (obj is ShopOperator)
          {
            // Each tag operator starts with fresh parameter state; tagParameters collects quoted
            // forms used when the tag text is rebuilt.
            value1 = null;
            value2 = null;
            currParValue = null;
            string strParValue = string.Empty;
            curTagParameters = new InShopModuleParametersTable();
            tagParameters = null;
            bool deferredResult = false;

            // Pops items back to the ':' marker, which is consumed; items beneath it stay for the
            // enclosing expression.
            while (stack.Count != 0)
            {
              string strParam = stack.Pop().ToString();

              if (strParam.CompareTo(":") == 0)
                break;

              // '=' marks a named parameter: the value lies directly below it and the name below
              // that.
              if (strParam.CompareTo("=") == 0)
              {
                value2 = ToOperand(stack.Pop());
                // With more than two items still on the stack the next one is taken as the name;
                // otherwise the name defaults to 'parameter'.
                if (stack.Count > 2)
                  value1 = ToOperand(stack.Pop());
                else
                  value1 = new Operand("parameter");

                string name = value1.Value.ToString();

                string txtVal = null;
                object valObj = null;
                if (value2 != null && value2.Value != null)
                {
                  txtVal = value2.Value.ToString();
                  valObj = value2.Value;
                }

                // While precompilability is checked, a quoted string or number holding operator
                // characters or braces and no apostrophe is remembered in apostrophes, so the
                // rebuilt tag text splits the same way.
                if (checkTagPrecompilability && (value2 is StringOperand || value2 is DigitOperand)
                  && this.QuotingEnabled)
                {
                  //send all parameters that were quoted

                  if (txtVal.IndexOfAny(_operatorChars) != -1
                      || txtVal.IndexOfAny(_bracesChars) != -1)
                  {
                    if (txtVal.IndexOf('\'') == -1)
                    {
                      if (tagParameters == null)
                        tagParameters = new InShopModuleParametersTable();

                      tagParameters.Add(name, "'" + (txtVal.Replace("'", "\\'")) + "'");
                    }
                  }
                }

                // A value that still holds a tag defers this tag, so it is written back as text
                // instead of running now.
                if (checkTagPrecompilability && value2 != null && value2.Value != null
                  && value2.StringValue.IndexOf("shop:", StringComparison.OrdinalIgnoreCase) != -1)
                  deferredResult = true;

                curTagParameters.Add(name, valObj);

                continue;
              }

              // Each further unnamed item moves the previous one into strParValue; after the loop
              // currParValue holds the deepest item above ':', used as the tag name, and
              // strParValue the others in pop order.
              if (currParValue != null)
              {
                strParValue += currParValue;
              }

              currParValue = strParam;
            }

            // Without named parameters, leftover text becomes the tag's default parameter, named
            // by the shop manager or 'parameter'; with named parameters it is appended to the
            // result instead.
            if (curTagParameters.Count == 0
              && !String.IsNullOrEmpty(strParValue)
              && !String.IsNullOrEmpty(currParValue))
            {
              string defParam = this.shopManager.GetTagDefaultParameter(currParValue);
              if (String.IsNullOrEmpty(defParam))
                defParam = "parameter";

              curTagParameters.Add(defParam, strParValue);
              strParValue = string.Empty;
            }

            if (this.QuotingEnabled && !String.IsNullOrEmpty(currParValue))
            {
              // Keys are copied first because values are replaced inside the loop.
              string[] keys = new string[curTagParameters.Count];
              curTagParameters.Keys.CopyTo(keys, 0);
              foreach (string key in keys)
              {
                string curValueStr = null;

                object paramValue = curTagParameters[key];

                if (paramValue != null)
                {
                  curValueStr = paramValue.ToString();

                  if (!String.IsNullOrEmpty(curValueStr))
                  {
                    // A value is parsed again when the tag declares the parameter Logical and it
                    // is not already a bool, int or double, or when it contains a nested 'shop:'
                    // tag.
                    ParseType valueParsingType = getTagParameterParsingType(currParValue, key);
                    bool allowParse = (valueParsingType == ParseType.Logical);

                    if (allowParse)
                    {
                      if (paramValue is bool || paramValue is int || paramValue is double)
                        allowParse = false;
                      //Není nutné parser znovu volat (hodnota je již typu bool nebo číslo)
                    }
                    else
                    {
                      if (curValueStr.Length > 5
                        && curValueStr.IndexOf(':') != -1
                        && curValueStr.IndexOf("shop:", StringComparison.CurrentCultureIgnoreCase) != -1)
                        allowParse = true;
                    }

                    if (allowParse)
                    {
                      paramValue = Parse(curValueStr, valueParsingType);
                      curTagParameters[key] = paramValue;
                    }
                  }
                }
              }
            }


            // The current control's BindingContainer is passed to every tag.
            if (this.shopManager.CurrentControl != null)
              curTagParameters.Add("BindingContainer", this.shopManager.CurrentControl.BindingContainer);

            InShopModulePrecompilableType precompType = InShopModulePrecompilableType.NonPrecompilable;
            bool returnResult = false;

            // The tag runs unless precompilability is being checked and either the shop manager
            // reports it as not precompilable or a parameter deferred it.
            if (!checkTagPrecompilability
                || (checkTagPrecompilability
                    && this.shopManager.CheckTagPreCompilableType(currParValue, out precompType)
                    && !deferredResult))
            {
              object tagResult = ProcessTag(currParValue, curTagParameters);

              returnResult = true;

              // A tag precompilable only off the control whose result reports it not precompilable
              // is replaced by its rebuilt text, with the quoted parameter forms restored.
              if (checkTagPrecompilability && precompType == InShopModulePrecompilableType.PrecompilableNotOnControl)
              {
                if (this.shopManager.TagPrecompilationResult != null
                  && !this.shopManager.TagPrecompilationResult.IsPrecompilable)
                {
                  returnResult = false;

                  if(tagParameters != null)
                  {
                    foreach (string key in tagParameters.Keys)
                      curTagParameters[key] = tagParameters[key];
                  }

                  stack.Push(OperandProvider.CreateNOOPOperand(CreateShopTag(currParValue, curTagParameters) + strParValue));
                }
              }

              // When post-processing is required and the result still contains a tag, the result
              // text is kept as a NOOP operand for a later pass.
              if (this.shopManager.TagCachingContext != null
                && this.shopManager.TagCachingContext.PostProcessingRequired)
              {
                if (tagResult != null && tagResult.ToString().ToLower().Contains("shop:"))
                {
                  deferredResult = true;
                  returnResult = false;
                  stack.Push(OperandProvider.CreateNOOPOperand(tagResult.ToString() + strParValue));
                }
              }

              // Usual case: the result, plus any trailing text, becomes the operand left for the
              // rest of the expression.
              if (returnResult)
              {
                if (!string.IsNullOrEmpty(strParValue))
                {
                  if (tagResult != null)
                    stack.Push(OperandProvider.CreateOperand(tagResult.ToString() + strParValue, this.shopManager, Context));
                  else
                    stack.Push(OperandProvider.CreateOperand(tagResult, this.shopManager, Context));
                }
                else
                  stack.Push(OperandProvider.CreateOperand(tagResult, this.shopManager, Context));
              }
            }
            else
            {
              // A tag that may not run now is written back as tag text for a later pass.
              if (tagParameters != null)
              {
                foreach (string key in tagParameters.Keys)
                  curTagParameters[key] = tagParameters[key];
              }

              stack.Push(OperandProvider.CreateNOOPOperand(CreateShopTag(currParValue, curTagParameters) + strParValue));
            }          
          }
          else
            stack.Push(obj);
        }
        //pokud je výraz normální
        else
        {
          if (obj is Operand)
          {
            Operand operand = obj as Operand;

            // Variables are looked up each time the list is evaluated, so a cached RPN list sees
            // current values.
            if (obj is VariableOperand)
            {
              object objVal = evaluateVariableOperand((VariableOperand)obj);
              operand = OperandProvider.CreateOperand(objVal, this.shopManager, Context);
            }

            stack.Push(operand);
          }
          else if (obj is Operator)
          {
            Operand operand = null;

            // A monadic operator replaces the top operand with its result.
            if (obj is MonadicOperator)
            {
              value1 = (Operand)stack.Pop();
              curOperator = (MonadicOperator)obj;
              operand = (Operand)curOperator.Eval(value1);
            }
            else if (obj is BinaryOperator)
            {
              // pokud je počet výrazů v zásobníku větší než 1,
              // vyhodnotí se binární operátor
              if (stack.Count > 1)
              {
                // The right operand is popped first, then the left. With one item on the stack the
                // operator passes it through; an operator where the left operand should be throws
                // with the expression and stack text.
                value2 = (Operand)stack.Pop();
                Object objValue = stack.Pop();

                if (objValue is BinaryOperator)
                {
                  object[] arrObj = stack.ToArray();
                  StringBuilder sb = new StringBuilder();

                  foreach (object o in arrObj)
                  {
                    if (o != null)
                    {
                      if (o is Operand)
                      {
                        sb.Append(((Operand)o).StringValue);
                      }
                      else if (obj is Operator)
                      {
                        sb.Append(((Operator)o).StringValue);
                      }
                      else
                        sb.Append(o.ToString());
                    }
                  }
                  StringBuilder exprString = getExpressionAsString(arrExpr);

                  throw new Exception(String.Format("expr:{0}, stack:{1}, op1:{2},op2:{3}",
                    exprString, sb.ToString(), ((BinaryOperator)objValue).Value, value2.Value));
                }

                value1 = (Operand)objValue;

                curOperator = (BinaryOperator)obj;
                operand = (Operand)curOperator.Eval(value1, value2);
              }
              else if (stack.Count == 1)
                operand = (Operand)stack.Pop();
            }

            stack.Push(operand);

          } //else if (obj is Operator)
        }
      } //foreach (object obj in arrExpr)

      // A null top item, as left by a binary operator with an empty stack, gives null.
      if (stack.Peek() == null)
        return null;

      // Plain values are returned as they are; an operator on top means an unevaluated sequence
      // remains, which EvalStack re-evaluates; an operand is unwrapped to its value.
      type = stack.Peek().GetType();
      //všechny uvedené typy nepotřbujeme převádět na operand...
      if (type == typeof(string) ||
          type == typeof(bool) ||
          type == typeof(double) ||
          type == typeof(int) ||
          type == typeof(short))
      {
        return stack.Pop();
      }
      else if (type.IsSubclassOf(typeof(Operator)))
      {
        return EvalStack(stack);
      }
      else
        return ((Operand)stack.Pop()).Value;
    }

    /// <summary>
    /// 'par.' and 'cfg.' in any case read a template parameter or config value, 'var.' in lower
    /// case reads a variable. Without a prefix and with cascading on, template parameter, variable
    /// and config value are tried in turn until one is non-empty; with cascading off only the
    /// variable is read.
    /// </summary>
    private object evaluateVariableOperand(VariableOperand variableOperand)
    {
      InShopModuleParametersTable varParameters = new InShopModuleParametersTable();

      object varTagResult;
      string varName = variableOperand.Name;
      if (varName.ToLower().StartsWith("par."))
      {
        string parName = varName.Substring(4);
        varTagResult = getTemplateParameter(parName);
      }
      else if (varName.ToLower().StartsWith("cfg."))
      {
        string configName = varName.Substring(4);
        varTagResult = getConfigValue(configName);
      }
      else
      {
        if (varName.StartsWith("var."))
        {
          varName = varName.Substring(4);
          varTagResult = getVarValue(varName);
        }
        else
        {
          bool cascading = this.VariableOperandCascading;
          if (cascading)
          {
            varTagResult = getTemplateParameter(varName);
            if (varTagResult != null && varTagResult.ToString() != string.Empty)
              return varTagResult;
          }

          varTagResult = getVarValue(varName);

          // variable was not found - config value is used
          if (cascading
            && (varTagResult == null || varTagResult.ToString() == string.Empty))
          {
            varTagResult = getConfigValue(varName);
          }
        }
      }

      return varTagResult;
    }

    /// <summary>
    /// Runs the GetTemplateParameter tag with the name in 'Parameter'.
    /// </summary>
    private object getTemplateParameter(string parName)
    {
      object varTagResult;
      InShopModuleParametersTable varParameters = new InShopModuleParametersTable();
      varParameters.Add("Parameter", parName);
      varTagResult = this.shopManager.ProcessTag("GetTemplateParameter", varParameters);
      return varTagResult;
    }

    /// <summary>
    /// Runs the GetVarValue tag with the name in 'Name'.
    /// </summary>
    private object getVarValue(string varName)
    {
      object varTagResult;
      InShopModuleParametersTable varParameters = new InShopModuleParametersTable();
      varParameters.Add("Name", varName);
      varTagResult = this.shopManager.ProcessTag("GetVarValue", varParameters);
      return varTagResult;
    }

    /// <summary>
    /// Runs the Config tag with the name in 'config'.
    /// </summary>
    private object getConfigValue(string config)
    {
      object result;
      InShopModuleParametersTable parameters = new InShopModuleParametersTable();
      parameters.Add("config", config);
      result = this.shopManager.ProcessTag("Config", parameters);
      return result;
    }

    /// <summary>
    /// Prefers the direct shop manager, then the infrastructure's; with neither, LogExpression.
    /// </summary>
    private ParseType getTagParameterParsingType(string tagName, string paramName)
    {
      if (this.shopManager != null)
        return this.shopManager.GetTagParameterParsingType(tagName, paramName);
      else if (this.infrastructure != null && this.infrastructure.BaseShopManager != null)
        return this.infrastructure.BaseShopManager.GetTagParameterParsingType(tagName, paramName);
      else
        return ParseType.LogExpression;
    }

    /// <summary>
    /// Requires a '.' or ',' and a leading digit after an optional sign before running ISFLOAT.
    /// Example: '1.5' and '-2,' are floats, '.5' and '12' are not.
    /// </summary>
    internal static bool isFloat(string token, IBaseShopManager shopManager)
    {
      if (String.IsNullOrEmpty(token))
        return false;

      int floatPointPos = token.IndexOfAny(new char[] { '.', ',' });

      if (floatPointPos == -1)
        return false;

      char tokenStart = token[0];
      if ((tokenStart == '+' || tokenStart == '-') && token.Length > 1)
      {
        tokenStart = token[1];
      }

      if (!Char.IsDigit(tokenStart))
        return false;

      Regex isFloatRegEx = getIsFloatRegEx(shopManager);
      return isFloatRegEx.IsMatch(token);
    }

    private static bool isCharDigit(char c)
    {
      return (Array.IndexOf(digits, c) != -1);
    }

    /// <summary>
    /// Up to two digits, with or without a sign, are decided without a regex; longer tokens use
    /// ISDIGIT, which also allows one decimal separator. Example: '7', '-7' and '42' pass at once,
    /// '12,5' passes the regex, '+' alone fails.
    /// </summary>
    internal static bool isDigit(string token, IBaseShopManager shopManager)
    {
      if (String.IsNullOrEmpty(token))
        return false;

      char tokenStart = token[0];

      int tokOffset = 1;
      if (token.Length > 1 && (tokenStart == '+' || tokenStart == '-'))
      {
        tokenStart = token[1];
        tokOffset = 2;
      }

      if (!isCharDigit(tokenStart))
        return false;

      if (token.Length == tokOffset)
        return true;
      else if (token.Length == tokOffset + 1)
      {
        return isCharDigit(token[tokOffset]);
      }
      else
      {
        Regex isDigitRegEx = getIsDigitRegEx(shopManager);
        return isDigitRegEx.IsMatch(token);
      }
    }

    /// <summary>
    /// Lock object for the static regex fields and dictionary.
    /// </summary>
    static object _locker = new object();

    /// <summary>
    /// Memoised in a static field after the first GetRegEx lookup.
    /// </summary>
    private static Regex getIsFloatRegEx(IBaseShopManager shopManager)
    {
      if (_isFloatRegex != null)
        return _isFloatRegex;

      Regex regEx = GetRegEx("ISFLOAT", shopManager);

      lock (_locker)
      {
        _isFloatRegex = regEx;
      }

      return regEx;
    }

    /// <summary>
    /// Memoised like the float regex.
    /// </summary>
    private static Regex getIsDigitRegEx(IBaseShopManager shopManager)
    {
      if (_isDigitRegex != null)
        return _isDigitRegex;

      Regex regEx = GetRegEx("ISDIGIT", shopManager);

      lock (_locker)
      {
        _isDigitRegex = regEx;
      }

      return regEx;
    }

    private static Regex _isFloatRegex = null;
    private static Regex _isDigitRegex = null;

    /// <summary>
    /// Renders an RPN list as text for error messages, skipping null values.
    /// </summary>
    private static StringBuilder getExpressionAsString(ArrayList arrExpr)
    {
      StringBuilder sb = new StringBuilder();
      foreach (object obj in arrExpr)
      {
        if (obj != null)
        {
          if (obj is Operand)
          {
            if (((Operand)obj).Value != null)
              sb.Append(((Operand)obj).StringValue);
          }
          else if (obj is Operator)
          {
            if (((Operator)obj).Value != null)
              sb.Append(((Operator)obj).StringValue);
          }
          else
          {
            if (obj != null)
              sb.Append(obj.ToString());
          }
        }
      }
      return sb;
    }

    /// <summary>
    /// Pops everything, wraps non-operand, non-operator values as operands, drops nulls and
    /// reverses the list back to bottom-to-top order before evaluating it in normal mode.
    /// </summary>
    private object EvalStack(Stack stack)
    {
      IsShopTag = false;

      ArrayList arrValues = new ArrayList();
      object myObject = null;

      while (stack.Count != 0)
      {
        myObject = stack.Pop();

        if (myObject != null)
        {
          Type type = myObject.GetType();

          if (!type.IsSubclassOf(typeof(Operator))
            && !type.IsSubclassOf(typeof(Operand)))
            myObject = OperandProvider.CreateOperand(myObject, this.shopManager, Context);

          arrValues.Add(myObject);
        }

      }

      return EvaluateFromRPN(ReverseArrayList(arrValues));
    }

    /// <summary>
    /// Uses the collection overload when the tag has a collection identity. JSON output is switched
    /// off for the call and restored in finally, even when the tag throws; a null result becomes an
    /// empty string.
    /// </summary>
    private object ProcessTag(string tagName, InShopModuleParametersTable parameters)
    {
      object tagResult = null;
      string strTagID = this.shopManager.GetCollectionIdentity(tagName);
      bool backupJSONResult = this.shopManager.JSONResult;
      this.shopManager.JSONResult = false;

      try
      {
        if (strTagID == string.Empty)
          tagResult = this.shopManager.ProcessTag(tagName, parameters);
        else
          tagResult = this.shopManager.ProcessTag(strTagID, tagName, parameters);
      }
      finally
      {
        this.shopManager.JSONResult = backupJSONResult;
      }

      if (tagResult == null)
        tagResult = string.Empty;

      return tagResult;
    }

    /// <summary>
    /// Concatenates each item's ToString.
    /// </summary>
    private string ConvertToString(ArrayList arrExpr)
    {
      string strTemp = "";

      foreach (object obj in arrExpr)
      {
        strTemp += obj.ToString();
      }
      return strTemp;
    }

    /// <summary>
    /// True when the text before index has as many '(' as ')'; their order is not checked.
    /// </summary>
    private bool IsNotInsidePar(int index, string exp)
    {
      string strTemp = exp.Substring(0, index);

      return (Count(strTemp, '(') == Count(strTemp, ')') ? true : false);
    }

    private int Count(string str, char chr)
    {
      int count = 0;
      string strTemp = str;

      for (int k = 0; k < strTemp.Length; k++)
      {
        char strBool = strTemp[k];
        if (strBool == chr)
          count++;
      }

      return count;
    }

    /// <summary>
    /// Rebuilds tag text from a name and parameters, values written with ToString and the trailing
    /// ', ' removed. Example: name 'Tag' with expression 'a &gt; 1' gives "shop:Tag(expression='a
    /// &gt; 1')", since the space forces apostrophes.
    /// </summary>
    private string CreateShopTag(string tagName, InShopModuleParametersTable parameters)
    {
      StringBuilder sb = new StringBuilder();

      sb.Append("shop:" + tagName);
      if (parameters.Count > 0)
      {
        sb.Append("(");
        foreach (DictionaryEntry entry in parameters)
        {
          string key = entry.Key.ToString();
          string value = entry.Value.ToString();

          if (key.ToLower() == "expression" && !value.StartsWith("'"))
          {
            if (value.IndexOfAny(_operatorChars) != -1)
              value = "'" + value + "'";
          }

          sb.Append(key + "=" + value);

          sb.Append(", ");
        }

        sb.Remove(sb.Length - 2, 2);
        sb.Append(")");
      }

      return sb.ToString();
    }

    /// <summary>
    /// Uloží najffové parsovaní do cache
    /// </summary>
    /// <param name="HashCode">hash hodnota vhodná pro uložení</param>
    /// <param name="Data">hash data chcené uložit do cache</param>
    private void SavePETDataToCache(int HashCode, object Data)
    {
      // Entries are keyed by the upper-cased type name in a fixed pattern plus the hash, and
      // handed a time twenty minutes ahead.
      string key = typeof(InShopPETProcessTagItem).ToString().ToUpper();
      key = String.Format("$$__{0}_&_", key);
      this.shopManager.CacheManager.Add(key, HashCode.ToString(), Data, 0, 0, 0, 0, 0, 3, DateTime.Now.AddMinutes(20));
    }

    /// <summary>
    /// Načte najfoovou hodnotu z cache
    /// </summary>
    /// <param name="HashCode">Hash hodnota určující klíč do cache</param>
    /// <returns></returns>
    private InShopPETProcessTagItem LoadPETDataFromCache(int HashCode)
    {
      // Returns null unless the cached object has the expected type.
      string key = typeof(InShopPETProcessTagItem).ToString().ToUpper();
      key = String.Format("$$__{0}_&_", key);
      object obj = this.shopManager.CacheManager.Get(key, HashCode.ToString(), 0, 0, 0, 0, 0);

      if ((obj != null) && (obj is InShopPETProcessTagItem))
        return (InShopPETProcessTagItem)obj;

      return null;
    }

    /// <summary>
    /// Uloží ArrayList do najfoovou hodnotu do cache
    /// </summary>
    /// <param name="HashCode">hash hodnota vhodná pro uložení</param>
    /// <param name="Data">hash data chcené uložit do cache</param>
    private void SaveArrayListToCache(string HashCode, object Data)
    {
      // All list caches share this key; the text prefixes in the hash strings keep the kinds
      // apart.
      string key = typeof(ArrayList).ToString().ToUpper();
      key = String.Format("$$__{0}_&_", key);
      this.shopManager.CacheManager.Add(key, HashCode, Data, 0, 0, 0, 0, 0, 3,DateTime.Now.AddMinutes(20));
    }

    /// <summary>
    /// Načte najffovoz hodnotu z cache
    /// </summary>
    /// <param name="HashCode">Hash hodnota určující klíč do cache</param>
    /// <returns></returns>
    private ArrayList LoadArrayListFromCache(string HashCode)
    {
      // Returns null unless the cached object is an ArrayList.
      string key = typeof(ArrayList).ToString().ToUpper();
      key = String.Format("$$__{0}_&_", key);
      object obj = this.shopManager.CacheManager.Get(key, HashCode, 0, 0, 0, 0, 0);

      if ((obj != null) && (obj is ArrayList))
        return (ArrayList)obj;

      return null;
    }

    /// <summary>
    /// OPERATORS lives in its own static field; other names are looked up in a process-wide
    /// dictionary, then the shop manager cache, and built from the named pattern on a miss. A newly
    /// built regex goes to the shop manager cache with a one-day time span and to the dictionary.
    /// </summary>
    public static Regex GetRegEx(string regExName, IBaseShopManager shopManager)
    {
      if (regExName == "OPERATORS" && _operatorsRegex != null)
        return _operatorsRegex;

      Regex regEx;
      // The dictionary is static and shared by all instances, so access is locked.
      lock (_locker)
      {
        if(_regExCache.TryGetValue(regExName, out regEx) == true)
          return regEx;
      }

      // Hashing the upper-cased name makes the shop manager cache lookup ignore case, while the
      // dictionary key keeps the name as passed.
      int hash = regExName.ToUpper().GetHashCode();
      regEx = null;

      if(shopManager != null)
        regEx = (Regex)shopManager.LoadDataFromCache(typeof(Regex), hash);

      bool cacheExpDirectly = false;

      if (regEx == null)
      {
        string pattern;

        #region PatternSelect
        switch (regExName.ToUpper())
        {
          case "ISDIGIT":
            pattern = @"^[+-]{0,1}\d+[.,]{0,1}\d*$";
            break;
          case "ISSTTRING":
            pattern = @"^\w*[\s*|\w*|.|,|:|;|?|!|""|'|\-|_]*$";
            break;
          case "ISEMAIL":
            pattern = @"([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})";
            break;
          case "ISWEBADDRESS":
            pattern = @"(?<Protocol>\w+):\/\/(?<Domain>[\w.]+\/?)\S*";
            break;
          case "TOKENIZE":
            pattern = @"([+\-*\/%():,""'\\]{1}|[=<>!]{1,2}|[&|]{2})";
            break;
          case "OPERATORS":
            if (_operatorsRegex != null)
              return _operatorsRegex;

            cacheExpDirectly = true;
            pattern = OPERATORS_PATTERN;
            break;
          case "ISSHOPTAG":
            pattern = @"^\(*shop:.*";
            break;
          case "ISFLOAT":
            pattern = @"^[+-]{0,1}\d+[.,]{1}\d*$";
            break;
          default:
            // An unknown name yields an empty pattern, whose regex matches any input.
            pattern = String.Empty;
            break;
        }
        #endregion PatternSelect

        regEx = new Regex(pattern, RegexOptions.Compiled);

        // OPERATORS bypasses both caches and is kept only in its static field.
        if (cacheExpDirectly)
        {
          _operatorsRegex = regEx;
          return regEx;
        }

        if (shopManager != null)
          shopManager.SaveDataToCache(hash, regEx, 0, 0, TimeSpan.FromDays(1));
      }

      lock (_locker)
      {
        if (!_regExCache.ContainsKey(regExName))
          _regExCache.Add(regExName, regEx);
      }

      return regEx;
    }

    private static Dictionary<string, Regex> _regExCache = new Dictionary<string, Regex>();

    /// <summary>
    /// Matches one comparison operator after a '/&gt;' tag end, a double quote not preceded by '=',
    /// or a leading word, and before '&lt;shop', a quoted word or a word. Example: in 'x = 5' it
    /// matches '='.
    /// </summary>
    private const string OPERATORS_PATTERN = @"(?<=.*/>\s*|[^=]""\s*|^\w+\s*)(<>|=|<|<=|>|>=)(?=\s*<shop|\s*""\w+""|\s*\w+)";
    private static Regex _operatorsRegex = null;

    /// <summary>
    /// Scans for 'shop:' case-insensitively and emits plain and tag pieces. A tag ends at the ')'
    /// closing its first bracket, at a depth-zero space kept in the tag piece unless
    /// spaceBeforeBracketEnabled is set and '(' follows, or just before other depth-zero
    /// punctuation, symbols or whitespace. Example: 'Total: shop:Sum(a) items' gives 'Total: ',
    /// 'shop:Sum(a)', ' items'.
    /// </summary>
    private string[] splitByShopTag(string expression, 
      bool includeEmpty, 
      bool spaceBeforeBracketEnabled)
    {
      List<string> list = new List<string>();

      int lastEOI = -1;
      int level = 0;

      string lowerCaseExpr = expression.ToLower();

      // The lower-case copy only locates tags; pieces are cut from the original text.
      int pos = getNextShopPos(lowerCaseExpr, 0, true);

      // During precompilation a '<' right before the first tag switches to closed-tag splitting
      // for the whole text.
      if (pos >= 1
        && shopManager.Precompilling)
      {
        char prevChar = expression[pos - 1];
        if (prevChar == '<')
        {
          return splitByClosedShopTag(expression, true);
        }
      }

      while (true)
      {
        string substr = string.Empty;

        // text before tag exists
        if (pos > lastEOI + 1)
        {
          // lastEOI is the index of the last character already emitted.
          substr = expression.Substring(lastEOI + 1, pos - lastEOI - 1);
          lastEOI = pos - 1;

          if (includeEmpty || !string.IsNullOrEmpty(substr))
            list.Add(substr);
        }

        // no further 'shop:' tag exists
        if (pos == -1)
        {
          break;
        }
        // tag found has already been handled
        else if (pos <= lastEOI)
        {
          break;
        }

        // tag is found, searching for its end now
        bool posFound = false;

        // tag starts after tag identifier
        int start = pos + 5;

        // Scanning starts after 'shop:'; letters, digits and characters not handled below just
        // extend the tag.
        for (int i = start; i < expression.Length; i++)
        {
          char c = expression[i];

          // processing letter (1)
          if (Char.IsLetter(c))
          {
            // continue
          }
          // processing ')'
          else if (c == ')')
          {
            //end reached?
            if (level > 0)
            {
              level--;

              if (level == 0)
              {
                substr = expression.Substring(pos, i - pos + 1);
                list.Add(substr);
                lastEOI = i;
                pos = getNextShopPos(lowerCaseExpr, lastEOI + 1, true);
                posFound = true;

                break;
              }
            }
          }
          // processing '('
          else if (c == '(')
          {
            // Nesting depth; only the ')' returning to depth zero ends the tag.
            level++;
          }
          // processing space before '(' when allowed
          else if (level == 0 && c == ' '
            && i < expression.Length - 1)
          {
            char nextChar = expression[i + 1];

            // end of tag name reached
            if (!spaceBeforeBracketEnabled || nextChar != '(')
            {
              substr = expression.Substring(pos, i - pos + 1);
              list.Add(substr);
              lastEOI = i;
              pos = getNextShopPos(lowerCaseExpr, lastEOI + 1, true);
              posFound = true;

              break;
            }
          }
          // processing end of tag (word ends with space)
          else if (level == 0
            && (Char.IsPunctuation(c) || Char.IsSeparator(c) || Char.IsSymbol(c) || Char.IsWhiteSpace(c)))
          {
            substr = expression.Substring(pos, i - pos);
            list.Add(substr);
            lastEOI = i - 1;
            pos = getNextShopPos(lowerCaseExpr, lastEOI + 1, true);
            posFound = true;

            break;
          }
        }

        // tag is unclosed
        if (!posFound)
        {
          // No end was found: the rest of the text, tag included, becomes the tail piece.
          pos = -1;
        }

      } // while (true)

      // With includeEmpty, a tag that ends the text is followed by an empty piece, which
      // ParseRegText uses to detect a lone tag.
      if (lastEOI < expression.Length - 1)
      {
        string tailStr = expression.Substring(lastEOI + 1, expression.Length - lastEOI - 1);
        list.Add(tailStr);
      }
      else
      {
        if (includeEmpty)
          list.Add(string.Empty);
      }

      return list.ToArray();
    }

    /// <summary>
    /// Splits text around closed '&lt;shop:' tags, each running to the first '&gt;' outside
    /// apostrophe or double-quote pairs. Example: 'a &lt;shop:T x="1&gt;2" /&gt; b' gives 'a ',
    /// '&lt;shop:T x="1&gt;2" /&gt;' and ' b'.
    /// </summary>
    private static string[] splitByClosedShopTag(string expression,
      bool includeEmpty)
    {
      List<string> list = new List<string>();

      int lastEOI = -1;
      // Quote state carries over from one tag to the next within a call.
      bool isApostropheQuoted = false;
      bool isQuoted = false;

      string lowerCaseExpr = expression.ToLower();

      int pos = getNextClosedShopPos(lowerCaseExpr, 0);

      while (true)
      {
        string substr = string.Empty;

        // text before tag exists
        if (pos > lastEOI + 1)
        {
          substr = expression.Substring(lastEOI + 1, pos - lastEOI - 1);
          lastEOI = pos - 1;

          if (includeEmpty || !string.IsNullOrEmpty(substr))
            list.Add(substr);
        }

        // no further 'shop:' tag exists
        if (pos == -1)
        {
          break;
        }
        // tag found has already been handled
        else if (pos <= lastEOI)
        {
          break;
        }

        // tag is found, searching for its end now
        bool posFound = false;
        int end = -1;

        int start = pos + 5;

        while (true)
        {
          // Searches from one past start for the next quote or '>'; quotes toggle their state and
          // '>' counts only outside both.
          int checkPos = expression.IndexOfAny(new char[] { '\'', '"', '>' }, start + 1);
          bool quoteCharFound = (checkPos > pos);

          if (quoteCharFound)
          {
            switch (expression[checkPos])
            {
              case '\'':
                isApostropheQuoted = !isApostropheQuoted;
                break;
              case '"':
                isQuoted = !isQuoted;
                break;
              case '>':
                if (!isApostropheQuoted && !isQuoted)
                {
                  posFound = true;
                  end = checkPos;
                }
                break;
            }

            if (posFound)
            {
              break;
            }
            else
            {
              start = checkPos;
            }
          }
          else
            break;
        }

        // correctly closed tag has been found
        if (end > 0)
        {
          substr = expression.Substring(pos, end - pos + 1);
          if (!String.IsNullOrEmpty(substr) || includeEmpty)
            list.Add(substr);

          lastEOI = end;
          pos = getNextClosedShopPos(lowerCaseExpr, lastEOI);
        }
        else
        {
          // No closing '>': the rest of the text, tag included, becomes the tail piece.
          break;
        }

      } // while (true)

      if (lastEOI < expression.Length - 1)
      {
        string tailStr = expression.Substring(lastEOI + 1, expression.Length - lastEOI - 1);
        list.Add(tailStr);
      }
      else
      {
        if (includeEmpty)
          list.Add(string.Empty);
      }

      return list.ToArray();
    }

    /// <summary>
    /// Finds the next 'shop:' in a lower-cased line. With inBracketsEnabled the first occurrence is
    /// returned; without it, an occurrence after an earlier '(' is searched again past that group's
    /// matching ')', so tags inside brackets are skipped, and an unclosed group gives -1.
    /// </summary>
    private static int getNextShopPos(string line, int startIndex, 
      bool inBracketsEnabled)
    {
      int pos = -1;
      int index = startIndex;

      while (true)
      {
        pos = line.IndexOf("shop:", index);
        if (pos == -1)
          return pos;

        if (inBracketsEnabled)
          return pos;

        int braceStart = line.IndexOf('(', index);
        if (braceStart >= 0
          && braceStart < pos)
        {
          int level = 1;
          bool nextPosFound = false;
          for (int i = braceStart + 1; i < line.Length; i++)
          {
            char c = line[i];
            if (c == ')')
            {
              level--;
              if (level == 0)
              {
                index = i + 1;
                nextPosFound = true;
                break;
              }
            }
            else if (c == '(')
            {
              level++;
            }
          }

          if (!nextPosFound)
          {
            pos = -1;
            break;
          }
        }
        else
        {
          break;
        }
      }

      return pos;
    }

    /// <summary>
    /// Returns the first '&lt;shop:' at or after startIndex; the line must already be lower-cased.
    /// </summary>
    private static int getNextClosedShopPos(string line, int startIndex)
    {
      int pos = -1;
      int index = startIndex;

      pos = line.IndexOf("<shop:", index);
      if (pos == -1)
        return pos;

      return pos;
    }

    /// <summary>
    /// Holds the sign flags and is passed to every OperandProvider call.
    /// </summary>
    internal ParserContext Context { get; set; }

    /// <summary>
    /// Affects the OperatorAND and OperatorOR phrase builders and their cache key.
    /// </summary>
    public bool SplitNumbersByDots
    {
      get
      {
        return _splitNumbersByDots;
      }
      set
      {
        this._splitNumbersByDots = value;
      }
    }

    /// <summary>
    /// When true, numbers in those phrases always get '*'; when false, only phrases of three words
    /// or fewer do.
    /// </summary>
    public bool NumbersAlwaysWithStar
    {
      get
      {
        return _numbersAlwaysWithStar;
      }
      set
      {
        this._numbersAlwaysWithStar = value;
      }
    }

    /// <summary>
    /// Stored in Context, which OperandProvider also receives, so a pending unary minus is visible
    /// there.
    /// </summary>
    private bool TokenIsNegative
    {
      get
      {
        return this.Context.TokenIsNegative;
      }
      set
      {
        this.Context.TokenIsNegative = value;
      }
    }
    
    private bool TokenIsPositive
    {
      get
      {
        return this.Context.TokenIsPositive;
      }
      set
      {
        this.Context.TokenIsPositive = value;
      }
    }

    /// <summary>
    /// Characters that make a parameter value need apostrophes when tag text is rebuilt, space and
    /// comma included.
    /// </summary>
    static char[] _operatorChars = new char[] { ' ', ',', '=', '|', '&', '<', '>', '!', '+', '-', '*' };
    /// <summary>
    /// Braces also force apostrophes on parameter values kept during precompilability checks.
    /// </summary>
    static char[] _bracesChars = new char[] { '{', '}' };
  
    /// <summary>
    /// Read once per instance on first access; a missing or unreadable setting gives true.
    /// </summary>
    public bool QuotingEnabled 
    {
      get
      {
        if (this._quotingEnabled.HasValue)
          return this._quotingEnabled.Value;
        else
        {
          this._quotingEnabled = getWebConfigAsBool("Parser.QuotingEnabled", true);
          return this._quotingEnabled.Value;
        }
      }
    }

    /// <summary>
    /// A string value of "1" or "true" returns true, "0" or "false" returns false; any other value
    /// returns defValue.
    /// </summary>
    private static bool getWebConfigAsBool(string name, bool defValue)
    {
      // A missing or non-string setting gives defValue, and 'true' and 'false' match in any case.
      object value = WebConfigurationManager.AppSettings[name];
      if (value != null)
      {
        if (value is string)
        {
          string sVal = value.ToString();
          if (sVal == "1" || sVal.ToLower() == "true")
            return true;
          if (sVal == "0" || sVal.ToLower() == "false")
            return false;
        }
      }

      return defValue;
    }

    /// <summary>
    /// Read once per instance and true by default, which lets unprefixed variables fall back to
    /// template parameters and config values.
    /// </summary>
    public bool VariableOperandCascading
    {
      get
      {
        if (this._variableCascading.HasValue)
          return this._variableCascading.Value;
        else
        {
          this._variableCascading = getWebConfigAsBool("Parser.VariableOperandCascading", true);
          return this._variableCascading.Value;
        }
      }
    }
  }
}
