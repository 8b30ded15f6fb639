/*
 * Describes one visitor added to the finale night and converts it into an Echo on the customer
 * channel, taking copy or speaker fields according to Kind.
 */
namespace Overtime.Logic;

/// <summary>One scripted meeting added to the last night, and who it is.</summary>
public sealed class FinaleVisitor
{
    public FinaleVisitorKind Kind { get; init; }
    public CustomerSpec Speaker { get; init; }
    public string CopyId { get; init; }
    public string CopyPerson { get; init; }
    /// <summary>
    /// For CopyBack the person comes from CopyPerson; otherwise it comes from the speaker, and is
    /// null when there is none.
    /// </summary>
    public string Person => Kind == FinaleVisitorKind.CopyBack ? CopyPerson : Speaker?.Person;
    public string Thread { get; init; }

    /// <summary>
    /// The echo id is "finale copy " plus the copy id for CopyBack, and otherwise "finale " plus
    /// the speaker's dialogue id; the thread becomes the summary.
    /// </summary>
    public Echo AsEcho() => new Echo
    {
        Id = "finale " + (Kind == FinaleVisitorKind.CopyBack ? "copy " + CopyId : Speaker?.DialogueId),
        Kind = Kind == FinaleVisitorKind.CopyBack ? EchoKind.CopyBack : EchoKind.Finale,
        Channels = EchoChannel.Customer, Customer = Speaker, CopyId = CopyId, CopyPerson = CopyPerson,
        Summary = Thread,
    };

    public override string ToString() => Kind + " " + (Person ?? "?");
}
