/*
 * Sends three presentation fields from host to client as a fixed layout of two bools then a float;
 * Encode writes them and TryDecode reads them back in the same order.
 */
using System;

namespace Overtime.Logic;

/// <summary>Host → client snapshot of presentation-relevant fields.</summary>
public readonly struct HuntPresentation : IEquatable<HuntPresentation>
{
    public HuntPresentation(bool spectating, bool huntInProgress, float maxHuntLength)
    {
        Spectating = spectating; HuntInProgress = huntInProgress; MaxHuntLength = maxHuntLength;
    }

    public bool Spectating { get; }

    public bool HuntInProgress { get; }

    /// <summary>The hunt's clock ceiling.</summary>
    public float MaxHuntLength { get; }

    public byte[] Encode() => new WireWriter()
        .WriteBool(Spectating).WriteBool(HuntInProgress).WriteSingle(MaxHuntLength).ToArray();

    public static bool TryDecode(byte[] payload, out HuntPresentation message)
    {
        // Set before any check, so every false return leaves a defined default value.
        message = default;
        if (payload is null) return false;
        WireReader r = new(payload);
        // Fails on a short payload, and AtEnd also rejects trailing bytes, so only the exact
        // layout decodes.
        if (!r.TryReadBool(out bool spectating) || !r.TryReadBool(out bool inProgress) ||
            !r.TryReadSingle(out float max) || !r.AtEnd) return false;
        message = new HuntPresentation(spectating, inProgress, max);
        return true;
    }

    public bool Equals(HuntPresentation other) =>
        Spectating == other.Spectating && HuntInProgress == other.HuntInProgress && MaxHuntLength.Equals(other.MaxHuntLength);
    public override bool Equals(object obj) => obj is HuntPresentation other && Equals(other);
    public override int GetHashCode() =>
        ((Spectating ? 1 : 0) * 397 ^ (HuntInProgress ? 1 : 0)) * 397 ^ MaxHuntLength.GetHashCode();
}
