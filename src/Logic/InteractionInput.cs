namespace Overtime.Logic;

using System;

/// <summary>
/// Which close-up view the local player is still in when a conversation ends, and the action map
/// that view needs back.
/// </summary>
public static class InteractionInput
{
    public const string ComputerMap = "Computer";
    public const string IdCardMap = "IDCard";

    /// <summary>
    /// The computer, when the player looks at it and it is in use; else the ID card, when one is
    /// held up; else null.
    /// </summary>
    public static HeldView? Held(bool lookingAtComputer, bool computerInUse, bool holdingCard)
    {
        if (lookingAtComputer && computerInUse) return HeldView.Computer;
        if (holdingCard) return HeldView.IdCard;
        return null;
    }

    /// <summary>
    /// The map to switch to, or null to leave things: nothing is held, the player is paused or
    /// still in chat, or already on the view's map.
    /// </summary>
    public static string? MapToRestore(HeldView? held, string? currentMap, bool paused, bool inChat)
    {
        if (held == null || paused || inChat) return null;
        string wanted = held == HeldView.Computer ? ComputerMap : IdCardMap;
        return string.Equals(currentMap, wanted, StringComparison.Ordinal) ? null : wanted;
    }
}
