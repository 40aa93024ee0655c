/*
 * Adds a string Replace overload that matches oldValue under a chosen StringComparison, for
 * example ignoring case.
 */
using System;

namespace Calmebex.ServiceLibrary.Tools
{
  public static class StringExtensions
  {
    public static string Replace(this string originalString, string oldValue, string newValue, StringComparison comparisonType)
    {
      int startIndex = 0;
      while (true)
      {
        startIndex = originalString.IndexOf(oldValue, startIndex, comparisonType);
        if (startIndex == -1)
          break;

        originalString = originalString.Substring(0, startIndex) + newValue + originalString.Substring(startIndex + oldValue.Length);

        // The search resumes after the inserted text. For example, "Hello hello" with "HELLO" →
        // "hi" under OrdinalIgnoreCase becomes "hi hello" (resume at 2), then "hi hi".
        startIndex += newValue.Length;
      }
      return originalString;
    }
  }
}
