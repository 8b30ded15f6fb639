namespace Overtime.Logic;

/// <summary>
/// The veteran moments. Speakers use dialogue ids 250 to 259 (ContentIntegrity.People), except
/// Karen Whitfield's second visit, which is the game's own id 30; review echoes use perfect review
/// rows 200 and up, clear of the set piece (130) and door (230) rows.
/// </summary>
public static class VeteranRoster
{
    public static IReadOnlyList<VeteranMoment> All { get; } = new[]
    {
        new VeteranMoment("Craig Comes Back", VeteranKind.ReturnVisit,
            new CustomerSpec("250", "161", 121, "Craig Harrelson"), metSpeaker: "206", aliveName: "Craig Harrelson"),
        new VeteranMoment("Oswald Is Not Oswald", VeteranKind.ReturnVisit,
            new CustomerSpec("251", "171", 92, "Oswald Snoot"), metSpeaker: "220", ridesAHuman: true),
        new VeteranMoment("Crystal Knows The Answer", VeteranKind.SecondTell,
            new CustomerSpec("252", "168", 122, "Crystal Compton"), metSpeaker: "208"),
        new VeteranMoment("Asking After Elise", VeteranKind.FamilyOfTheDead,
            new CustomerSpec("253", "117", 63, "Elise Hart"), killedName: "Elise Hart"),
        new VeteranMoment("Karen Whitfield Returns", VeteranKind.CutReturn,
            new CustomerSpec("30", "29", 15, "Karen Whitfield"), metSpeaker: "29", aliveName: "Karen Whitfield"),
        new VeteranMoment("Ambulance Review", VeteranKind.ReviewEcho,
            propField: VeteranProps.Ambulance, reviewRow: 200),
        new VeteranMoment("Painting Review", VeteranKind.ReviewEcho,
            propField: VeteranProps.CreepyPainting, reviewRow: 201),
    };

    /// <summary>The moment a dialogue id speaks, or null.</summary>
    public static VeteranMoment? FindSpeaker(string? dialogueId)
    {
        if (string.IsNullOrEmpty(dialogueId)) return null;
        foreach (var moment in All)
            if (moment.Speaker != null && string.Equals(moment.Speaker.DialogueId, dialogueId, StringComparison.Ordinal))
                return moment;
        return null;
    }

    /// <summary>A veteran speaker that is a copy wearing a human's name.</summary>
    public static bool IsCopyRidingAHuman(string? dialogueId) => FindSpeaker(dialogueId)?.RidesAHuman == true;

    /// <summary>The perfect review rows the review echoes draw on.</summary>
    public static IEnumerable<int> ReviewRows() =>
        All.Where(moment => moment.Kind == VeteranKind.ReviewEcho && moment.ReviewRow > 0).Select(moment => moment.ReviewRow);
}
