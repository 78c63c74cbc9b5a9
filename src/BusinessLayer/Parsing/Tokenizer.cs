using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Quaretix.InShop.BusinessLayer
{
  /// <summary>
  /// Kind of a token.
  /// </summary>
  public enum TokenKind
  {
    /// <summary>Run of letters, digits, '_', '-' or '.'; or text between delimiters.</summary>
    WORD,
    /// <summary>Run of whitespace.</summary>
    WHITESPACE,
    /// <summary>Text in apostrophes or double quotes, quotes included.</summary>
    QUOTED,
    /// <summary>A single other character, or a delimiter.</summary>
    CHAR,
    /// <summary>Input that cannot be tokenized (an unterminated quoted string).</summary>
    ERROR
  }

  /// <summary>
  /// One token: its kind and its exact source text.
  /// </summary>
  public class Token
  {
    public Token(TokenKind kind, string value)
    {
      this.Kind = kind;
      this.Value = value ?? string.Empty;
    }

    public TokenKind Kind { get; private set; }

    public string Value { get; private set; }

    public override string ToString()
    {
      return this.Value;
    }
  }

  /// <summary>
  /// Splits a line into text tokens and delimiter tokens, keeping every character, in the way
  /// Regex.Split does with a capturing pattern: delimiters are tokens of their own, and an empty
  /// token stands between two adjacent delimiters (and at the ends when a delimiter is there).
  /// The delimiters are given as a regex with one capturing group, as a list of strings (longer
  /// ones win), or are the default expression delimiters.
  /// </summary>
  public class Tokenizer : IEnumerable<Token>
  {
    /// <summary>
    /// Default delimiters: whitespace, brackets, ':', ',', quotes, arithmetic, comparison and
    /// logic signs.
    /// </summary>
    private static readonly string[] _defaultDelimiters = new string[] {
      " ", "\t", "\r", "\n", ":", "(", ")", ",", "'", "\"", "+", "-", "*", "/", "%",
      "<>", "<=", ">=", "!=", "==", "=", "<", ">", "!", "&&", "||", "&", "|" };

    private static readonly Regex _defaultRegex = buildRegex(_defaultDelimiters);

    private readonly List<Token> _tokens = new List<Token>();

    public Tokenizer(string line)
      : this(line, _defaultRegex)
    {
    }

    public Tokenizer(string line, string[] delimiters)
      : this(line, buildRegex(delimiters))
    {
    }

    /// <summary>
    /// The regex must hold one capturing group around the delimiter alternatives, so that the
    /// delimiters are kept.
    /// </summary>
    public Tokenizer(string line, Regex delimiterRegex)
    {
      if (string.IsNullOrEmpty(line))
        return;

      string[] parts = delimiterRegex.Split(line);
      foreach (string part in parts)
      {
        TokenKind kind;
        if (part.Length == 0)
          kind = TokenKind.WORD;
        else if (delimiterRegex.Match(part) is Match m && m.Success && m.Index == 0 && m.Length == part.Length)
          kind = part.Trim().Length == 0 ? TokenKind.WHITESPACE : TokenKind.CHAR;
        else
          kind = TokenKind.WORD;

        _tokens.Add(new Token(kind, part));
      }
    }

    public int TokensCount
    {
      get { return _tokens.Count; }
    }

    /// <summary>
    /// The token at index, or null when index is outside the list.
    /// </summary>
    public Token GetToken(int index)
    {
      if (index < 0 || index >= _tokens.Count)
        return null;
      return _tokens[index];
    }

    public IEnumerator<Token> GetEnumerator()
    {
      return _tokens.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return _tokens.GetEnumerator();
    }

    private static Regex buildRegex(string[] delimiters)
    {
      IEnumerable<string> ordered = delimiters
        .Where(d => !string.IsNullOrEmpty(d))
        .Distinct()
        .OrderByDescending(d => d.Length)
        .Select(d => Regex.Escape(d));

      return new Regex("(" + string.Join("|", ordered) + ")");
    }
  }

  /// <summary>
  /// Reads a string token by token (words, whitespace, quoted strings, single characters).
  /// Next() returns null at the end; an unterminated quoted string gives an ERROR token holding
  /// the rest of the text.
  /// </summary>
  public class StringTokenizer
  {
    private readonly string _text;
    private int _position;

    public StringTokenizer(string text)
    {
      this._text = text ?? string.Empty;
      this._position = 0;
    }

    public Token Next()
    {
      if (_position >= _text.Length)
        return null;

      int start = _position;
      char c = _text[_position];

      if (char.IsWhiteSpace(c))
      {
        while (_position < _text.Length && char.IsWhiteSpace(_text[_position]))
          _position++;
        return new Token(TokenKind.WHITESPACE, _text.Substring(start, _position - start));
      }

      if (c == '\'' || c == '"')
      {
        int end = _text.IndexOf(c, start + 1);
        if (end == -1)
        {
          _position = _text.Length;
          return new Token(TokenKind.ERROR, _text.Substring(start));
        }
        _position = end + 1;
        return new Token(TokenKind.QUOTED, _text.Substring(start, _position - start));
      }

      if (isWordChar(c))
      {
        while (_position < _text.Length && isWordChar(_text[_position]))
          _position++;
        return new Token(TokenKind.WORD, _text.Substring(start, _position - start));
      }

      _position++;
      return new Token(TokenKind.CHAR, c.ToString());
    }

    private static bool isWordChar(char c)
    {
      return char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.';
    }
  }
}
