namespace Overtime.Logic;

using System;
using System.Globalization;

/// <summary>
/// The highest dialogue id and card photo id Overtime stamps onto a customer, read off the
/// written speakers, so the id tables can be checked against them.
/// </summary>
public static class StampableIds
{
    private static int? _dialogue;
    private static int? _photo;

    public static int HighestDialogueId => _dialogue ??= Highest(spec =>
        int.TryParse(spec.DialogueId, NumberStyles.None, CultureInfo.InvariantCulture, out int id) ? id : -1);

    public static int HighestPhotoId => _photo ??= Highest(DonorPortraits.For);

    private static int Highest(Func<CustomerSpec, int> id)
    {
        int highest = -1;
        foreach (CustomerSpec spec in SpeakerRoster.Written()) highest = Math.Max(highest, id(spec));
        return highest;
    }
}
