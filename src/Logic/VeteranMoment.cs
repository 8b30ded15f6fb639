namespace Overtime.Logic;

/// <summary>
/// One veteran moment: who speaks it (null for a review echo), and what the save must hold for it
/// to happen: a customer already met, a person still alive, a person killed, a prop in the scene.
/// </summary>
public sealed class VeteranMoment
{
    public VeteranMoment(string id, VeteranKind kind, CustomerSpec? speaker = null, string? metSpeaker = null,
        string? aliveName = null, string? killedName = null, bool ridesAHuman = false, string? propField = null,
        int reviewRow = 0)
    {
        Id = id;
        Kind = kind;
        Speaker = speaker;
        MetSpeaker = metSpeaker;
        AliveName = aliveName;
        KilledName = killedName;
        RidesAHuman = ridesAHuman;
        PropField = propField;
        ReviewRow = reviewRow;
    }

    public string Id { get; }
    public VeteranKind Kind { get; }

    public CustomerSpec? Speaker { get; }

    /// <summary>The dialogue id the save must already have had in.</summary>
    public string? MetSpeaker { get; }

    /// <summary>A person the save must not have killed.</summary>
    public string? AliveName { get; }

    /// <summary>A person the save must have killed.</summary>
    public string? KilledName { get; }

    /// <summary>The speaker is a copy wearing a human's name.</summary>
    public bool RidesAHuman { get; }

    /// <summary>The day manager's prop a review echo is about (<see cref="VeteranProps"/>).</summary>
    public string? PropField { get; }

    /// <summary>The perfect review row a review echo is drawn on.</summary>
    public int ReviewRow { get; }

    public override string ToString() => Id;
}
