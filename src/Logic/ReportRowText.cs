namespace Overtime.Logic;

using System;

/// <summary>
/// What a blank row of the end-of-day report reads instead: a name row names the customer by its
/// row, a description row says nothing is on file. A row with words is left as it is.
/// </summary>
public static class ReportRowText
{
    public const string NamesEntry = "EOD Report Names";
    public const string DescriptionsEntry = "EOD Report Descs";

    /// <summary>
    /// The words to show for a row: <paramref name="shown"/> itself unless it is missing, so the
    /// caller can tell a replaced row by reference.
    /// </summary>
    public static string Resolve(string entry, string row, string shown)
    {
        if (!MissingText.IsMissing(shown)) return shown;
        if (string.Equals(entry, NamesEntry, StringComparison.Ordinal)) return "Customer " + row;
        if (string.Equals(entry, DescriptionsEntry, StringComparison.Ordinal)) return "Nothing on file.";
        return shown;
    }
}
