namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Plans every write to the Steam lobby from what happened, so the lobby always says what the late
/// join mode allows: nothing is written outside a running shift, and Off leaves the lobby as the
/// game made it.
///
/// While a shift runs, Invites keeps the lobby joinable for friends and invites without listing it
/// in the browser, Open lists it as well, and both name the night the shift is on. Each event
/// returns the operations to apply, in order; an empty plan means nothing needs to change.
/// </summary>
public sealed class LobbyKeyStateMachine
{
    private bool _inShift;

    public LobbyKeyStateMachine(LateJoinMode mode)
    {
        Mode = mode;
    }

    public LateJoinMode Mode { get; private set; }

    /// <summary>The night the lobby names; 0 before a shift has named one.</summary>
    public int Night { get; private set; }

    /// <summary>
    /// A new mode. Outside a shift it only waits for the next one; during a shift the lobby is
    /// opened or closed to match it at once.
    /// </summary>
    public IReadOnlyList<LobbyOp> OnModeChanged(LateJoinMode mode)
    {
        if (mode == Mode) return Array.Empty<LobbyOp>();
        Mode = mode;
        if (!_inShift) return Array.Empty<LobbyOp>();
        return mode == LateJoinMode.Off ? Closed() : Opened();
    }

    /// <summary>The shift left the lobby: the lobby is kept open for the mode, on this night.</summary>
    public IReadOnlyList<LobbyOp> OnShiftStarted(int night)
    {
        _inShift = true;
        Night = night;
        // Off is the game's own way: it closes the lobby itself when the shift starts.
        return Mode == LateJoinMode.Off ? Array.Empty<LobbyOp>() : Opened();
    }

    /// <summary>A night is loaded: only the Night key changes, and only when the number does.</summary>
    public IReadOnlyList<LobbyOp> OnNightChanged(int night)
    {
        if (night == Night) return Array.Empty<LobbyOp>();
        Night = night;
        if (!_inShift || Mode == LateJoinMode.Off) return Array.Empty<LobbyOp>();
        return new[] { NightOp() };
    }

    /// <summary>
    /// The game wrote the lobby back from its own snapshot, so during a shift everything the mode
    /// sets is written again.
    /// </summary>
    public IReadOnlyList<LobbyOp> OnLobbyDataRewritten()
    {
        return _inShift && Mode != LateJoinMode.Off ? Opened() : Array.Empty<LobbyOp>();
    }

    /// <summary>
    /// The session is over: there is no lobby to write to, and the next shift names its night
    /// afresh.
    /// </summary>
    public IReadOnlyList<LobbyOp> OnSessionEnded()
    {
        _inShift = false;
        Night = 0;
        return Array.Empty<LobbyOp>();
    }

    private IReadOnlyList<LobbyOp> Opened()
    {
        bool listed = Mode == LateJoinMode.Open;
        return new[]
        {
            LobbyOp.Type(listed ? SteamLobbyType.Public : SteamLobbyType.FriendsOnly),
            LobbyOp.Joinability(true),
            LobbyOp.Data(LobbyKeys.OvertimeStarted, "1"),
            LobbyOp.Data(LobbyKeys.BrowserVisible, listed ? "1" : "0"),
            NightOp(),
        };
    }

    /// <summary>Shut as the game shuts it, with our keys saying so.</summary>
    private static IReadOnlyList<LobbyOp> Closed() => new[]
    {
        LobbyOp.Joinability(false),
        LobbyOp.Data(LobbyKeys.OvertimeStarted, "0"),
        LobbyOp.Data(LobbyKeys.BrowserVisible, "0"),
    };

    private LobbyOp NightOp() => LobbyOp.Data(LobbyKeys.Night, Night.ToString(CultureInfo.InvariantCulture));
}
