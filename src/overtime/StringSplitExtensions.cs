using System;

namespace overtime {
  /// <summary>
  /// .NET Framework has no string.Split(string), which the month report uses on the driver combo's
  /// "ID name" text.
  /// </summary>
  static class StringSplitExtensions {
    internal static string[] Split(this string s, string separator) => s.Split(new[] { separator }, StringSplitOptions.None);
  }
}
