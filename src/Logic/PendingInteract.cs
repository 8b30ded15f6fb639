namespace Overtime.Logic;

/// <summary>
/// A press held back until the presser's own object exists: what was pressed, the network id of
/// the object pressed, the presser, and which of the object's behaviours took the press.
/// </summary>
public sealed class PendingInteract
{
    public PendingInteract(InteractKind kind, uint targetId, int playerId, int behaviourIndex)
    {
        Kind = kind;
        TargetId = targetId;
        PlayerId = playerId;
        BehaviourIndex = behaviourIndex;
    }

    public InteractKind Kind { get; }

    public uint TargetId { get; }

    public int PlayerId { get; }

    /// <summary>The behaviour's place among the object's networked behaviours.</summary>
    public int BehaviourIndex { get; }

    public override string ToString() =>
        Kind + " press by player " + PlayerId + " on object " + TargetId + ", behaviour " + BehaviourIndex;
}
