using System;
using System.Collections.Generic;
using HarmonyLib;
using Overtime.Core;
using Overtime.Features.Polish;
using Overtime.Logic;
using Steamworks;
using UnityEngine;

namespace Overtime.Features.LateJoin;

/// <summary>
/// Lets somebody into a lobby whose cached member count makes it look full.
///
/// The game judges a join request on the lobby's member count as Steam last
/// sent it. Where that count says the lobby is full, the request is held
/// back, the lobby data is refreshed, and the game's own handling is run
/// again once the refresh is answered. Lobbies that still have room cost
/// nothing extra, and where the refresh never comes back the game is called
/// on the cached count after five seconds.
/// </summary>
internal sealed class JoinRequestModule : ModuleBase
{
    private static JoinRequestModule? _live;
    private System.Action? _tick;
    private GameLobbyJoinRequested_t _pending;
    private bool _waiting;
    private readonly HandshakeWatch _refresh = new(5d);
    private readonly JoinRequestState _state = new();

    public JoinRequestModule() : base("JoinRequest")
    {
    }

    protected override IEnumerable<Type> PatchTypes => new[]
    {
        typeof(JoinRequestedPatch), typeof(LobbyDataPatch)
    };

    protected override void Apply()
    {
        _tick = Tick;
        OvertimeDriver.AddSlow(_tick);
        _live = this;
    }

    protected override void Revert()
    {
        if (_tick != null)
        {
            OvertimeDriver.RemoveSlow(_tick);
            _tick = null;
        }

        _waiting = false;
        _state.Reset();
        _live = null;
    }

    /// <returns>false to suppress the game, and everything in it, for now</returns>
    private bool OnJoinRequested(GameLobbyJoinRequested_t callback)
    {
        var lobby = callback.m_steamIDLobby;
        var id = lobby.m_SteamID;
        var members = SteamMatchmaking.GetNumLobbyMembers(lobby);
        var limit = SteamMatchmaking.GetLobbyMemberLimit(lobby);
        // Judge decides whether the lobby only looks full. In that case the request is held and
        // the lobby data is refreshed.
        var outcome = _state.Judge(id, members, limit, out var refreshed);

        // Said every time, so a friend who asked on purpose gets the reason.
        Log.Info(JoinRequestGate.Describe(members, limit, refreshed, outcome) + $" (lobby {id})");

        if (outcome != JoinRequestOutcome.Refresh)
        {
            // Any other verdict drops a held request and lets the game decide at once.
            _waiting = false;
            return true;
        }

        if (!SteamMatchmaking.RequestLobbyData(lobby))
        {
            // Steam has refused the refresh, so the game is left to judge on
            // the count it had.
            Log.Warning("Steam refused to refresh the lobby data, so the game decides on the cached count");
            // The state is reset so that a later request is judged fresh.
            _state.Reset();
            return true;
        }

        // The callback is copied by value, so it can be replayed later.
        _pending = callback;
        _waiting = true;
        _refresh.Sent(Time.realtimeSinceStartup);
        return false;
    }

    private void OnLobbyDataUpdated(LobbyDataUpdate_t callback)
    {
        // Updates for other lobbies, or updates when no request is held, pass through untouched.
        if (!_waiting || callback.m_ulSteamIDLobby != _pending.m_steamIDLobby.m_SteamID)
            return;

        // A failed refresh still reruns the game's handler, but the lobby is not marked as
        // refreshed.
        if (callback.m_bSuccess == 0)
        {
            Log.Info("Steam could not refresh the lobby, it may be gone; the game decides");
        }
        else
        {
            // The count is now what Steam has, so the game's own check is
            // the right one: it still says no to a full lobby.
            _state.Refreshed(callback.m_ulSteamIDLobby);
        }

        _refresh.Answered();
        Rerun();
    }

    /// <summary>
    /// The refresh sometimes does not come back in time; the friend who
    /// asked is then let through on the cached count rather than left waiting.
    /// </summary>
    private void Tick()
    {
        if (_waiting && _refresh.Overdue(Time.realtimeSinceStartup))
        {
            Log.Warning("the lobby data refresh never came back within 5 s, so the join goes ahead on the cached count");
            Rerun();
        }
    }

    /// <summary>
    /// Hands the held join request back to the game's own handler.
    /// </summary>
    private void Rerun()
    {
        var publisher = GameRefs.Steam;
        // The wait is cleared before replaying. Otherwise the rerun prefix, or a late update,
        // could hold the request a second time.
        _waiting = false;

        if (publisher == null)
        {
            Log.Warning("no Steam platform manager to hand the join request back to");
            _state.Reset();
            return;
        }

        // This re-enters the patched method. The prefix then reaches Judge, which sees the
        // refreshed token and lets the request through.
        publisher.OnGameLobbyJoinRequested(_pending);

        // The game can decline for its own reason on the second hearing,
        // and the token must not stay to be carried to the next refresh.
        _state.Reset();
    }

    [HarmonyPatch(typeof(PlatformManager_Steam), nameof(PlatformManager_Steam.OnGameLobbyJoinRequested))]
    internal static class JoinRequestedPatch
    {
        /// <summary>
        /// With the module off, the game always runs its own handler.
        /// </summary>
        private static bool Prefix(GameLobbyJoinRequested_t callback) =>
            _live == null || _live.OnJoinRequested(callback);
    }

    [HarmonyPatch(typeof(PlatformManager_Steam), nameof(PlatformManager_Steam.OnLobbyDataUpdated))]
    internal static class LobbyDataPatch
    {
        private static void Postfix(LobbyDataUpdate_t callback)
        {
            _live?.OnLobbyDataUpdated(callback);
        }
    }
}
