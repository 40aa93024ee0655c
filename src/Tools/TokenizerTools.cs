/*
 * Splits text into word tokens and drops empty pieces. One tokenizer breaks only on spaces and
 * tabs; the other breaks on spaces, double quotes, ampersands and apostrophes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calmebex.ServiceLibrary.Tools
{
  public abstract class Tokenizer
  {
    public abstract IEnumerable<String> tokenize(String text);
  }

  public class WhiteSpaceTokenizer : Tokenizer
  {
    public override IEnumerable<string> tokenize(string text)
    {
      // Line breaks are not separators, so they stay inside tokens; "a  b\tc" yields a, b, c.
      string[] texts = text.Split(new char[] { ' ', '\t' });
      return texts.Where(x => x != "" && x != "\t");
    }
  }

  public class SpecialCharsTokenizer : Tokenizer
  {
    public override IEnumerable<string> tokenize(string text)
    {
      return text.Split(new char[] { ' ', '"', '&', '\'' }).Where(x => x != "" && x != "\"" && x != "&" && x != "'");
    }
  }
}
