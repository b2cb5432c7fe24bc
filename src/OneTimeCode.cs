using System;
using System.Text.RegularExpressions;

namespace Pelravia;

internal static partial class OneTimeCode
{
  [GeneratedRegex(@"\b(code|verification|verify|otp|passcode|pass code|pin|one[- ]time|2fa|security|login|log-in|sign[- ]in|confirm)", RegexOptions.IgnoreCase)] private static partial Regex KeywordRx();
  [GeneratedRegex(@"(?<![\d$.,:/-]|\d[- ])(?:G-)?(\d{3}[- ]\d{3}|\d{4,8})(?!\d|[.,:/]\d)(?!\s*(?:am|pm|%|\$))", RegexOptions.IgnoreCase)] private static partial Regex CodeRx();

  // Heuristic first match - deliberately strict requiring both an auth keyword
  // and an isolated run of digits - so price lists, times and order numbers do
  // not produce a suggested two-factor code where there was none.
  public static string? Find(string text)
  {
    // Empty text, text over 400 characters, or text without an auth keyword never yields a code.
    if (text.Length == 0 || text.Length > 400 || !KeywordRx().IsMatch(text)) { return null; }
    foreach (Match m in CodeRx().Matches(text))
    {
      // Separators are dropped, so "123 456" and "G-123-456" both give "123456".
      string digits = m.Groups[1].Value.Replace("-", "").Replace(" ", "");
      if (digits.Length is >= 4 and <= 8) { return digits; }
    }
    return null;
  }

  private static System.Windows.Forms.Timer? clear;

  public static void Copy(string code)
  {
    try { Clipboard.SetText(code); } catch (Exception) { return; }
    // A one-time code left in the clipboard is a standing invitation to paste a
    // working two-factor credential somewhere inappropriate, so it only stays
    // put long enough to actually use
    clear?.Dispose();
    // The code is cleared after 90 seconds. Any earlier timer was disposed just above so it can't
    // fire.
    clear = new System.Windows.Forms.Timer { Interval = 90_000 };
    clear.Tick += (_, _) =>
    {
      clear?.Stop();
      // The clipboard is cleared only if it still holds this code, so anything copied since
      // survives.
      try { if (Clipboard.ContainsText() && Clipboard.GetText() == code) { Clipboard.Clear(); } } catch (Exception) { }
    };
    clear.Start();
  }
}
