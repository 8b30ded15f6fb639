using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// The signature photo of a customer's card: there is none for a record whose portraits are borrowed, so the index is
/// blanked for it.
/// </summary>
public static class CardSignatures
{
    public const int None = -1;

    /// <summary>False for a record among <see cref="DonorPortraits"/>'s borrowing records.</summary>
    public static bool Signed(string record)
    {
        // A null record counts as signed.
        return record == null || !Borrowed.Value.Contains(record);
    }

    public static int For(string record, int photo)
    {
        return Signed(record) ? photo : None;
    }

    /// <summary>
    /// Built once on first use, so later changes to DonorPortraits' records are not seen.
    /// </summary>
    private static readonly Lazy<HashSet<string>> Borrowed = new(() =>
        new HashSet<string>(DonorPortraits.ForRecords().Keys, StringComparer.Ordinal));
}
