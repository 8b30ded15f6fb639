namespace Overtime.Logic;

/// <summary>
/// Everything needed in order to put a dialogue option on a resident's
/// screen: which line to deliver, which document can open for it, and what it turns out to mean.
/// </summary>
public sealed class RevealFacts
{
    /// <summary>
    /// Every property here is settable and nullable, so a RevealFacts built with no values carries
    /// null strings and false flags. Readers must treat a null as "not known" rather than as empty
    /// text.
    /// </summary>
    public string? DialogueId { get; set; }
    public string? Body { get; set; }
    public string? Record { get; set; }
    public bool FlaggedCopy { get; set; }
    public bool Stamped { get; set; }
    public bool TurnedTonight { get; set; }
    public string? ReportRow { get; set; }
    /// <summary>
    /// Tell and ReportRow are separate strings, so one can be set while the other stays null.
    /// </summary>
    public string? Tell { get; set; }
    /// <summary>What the copy is using for its name today.</summary>
    public string? ShownName { get; set; }
}
