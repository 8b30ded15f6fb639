using System.Collections.Generic;
using Overtime.Core;
using Overtime.Logic;
using Steamworks;
using UnityEngine;

namespace Overtime.Features.LateJoin;

/// <summary>
/// Makes a <see cref="LobbyOp"/> plan real on the Steam lobby this process
/// is attached to. Only the lobby owner writes.
/// </summary>
internal sealed class LobbyDoor
{
    private readonly ModuleLog _log;

    // One warning per distinct refused op in a session, verbose after that.
    private readonly HashSet<string> _refused = new();

    public LobbyDoor(ModuleLog log)
    {
        _log = log;
    }

    /// <summary>How many of the ops were accepted.</summary>
    public int Apply(IReadOnlyList<LobbyOp> ops)
    {
        if (ops.Count == 0)
        {
            return 0;
        }

        var steam = GameRefs.Steam;
        if (steam == null)
        {
            _log.Warning("no Steam platform manager, so the lobby is left as the game made it");
            return 0;
        }

        var lobby = steam._currentLobby;
        if (!lobby.IsValid())
        {
            // Solo play, or the lobby isn't made yet: there is no lobby to write to.
            _log.Verbose("no lobby to write to (solo, or not made yet), so nothing is written");
            return 0;
        }

        // Only the owner may change the lobby's data and settings.
        if (SteamMatchmaking.GetLobbyOwner(lobby) != SteamUser.GetSteamID())
        {
            _log.Verbose("not the lobby owner, so nothing is written");
            return 0;
        }

        var applied = 0;
        foreach (var op in ops)
        {
            bool ok;
            switch (op.Kind)
            {
                case LobbyOpKind.SetLobbyType:
                    // The op carries the lobby type as a number that is cast straight to Steam's
                    // enum without any range check.
                    ok = SteamMatchmaking.SetLobbyType(lobby, (ELobbyType)op.LobbyType);
                    break;
                case LobbyOpKind.SetLobbyJoinable:
                    ok = SteamMatchmaking.SetLobbyJoinable(lobby, op.Joinable);
                    break;
                default:
                    // A key that already reads its value is skipped.
                    if (SteamMatchmaking.GetLobbyData(lobby, op.Key) == op.Value)
                    {
                        continue;
                    }

                    ok = SteamMatchmaking.SetLobbyData(lobby, op.Key, op.Value);
                    break;
            }

            if (ok)
            {
                applied++;
                _log.Verbose(op.ToString());
            }
            else if (_refused.Add(op.ToString()))
            {
                _log.Warning($"Steam turned down {op} (said once a session)");
            }
            else
            {
                _log.Verbose($"Steam turned down {op}");
            }
        }

        // Ops already in place, refused ops, and skipped ops all count as not applied.
        return applied;
    }

    /// <summary>
    /// The value a key currently reads, or null outside a lobby.
    /// </summary>
    public string Read(string key)
    {
        var steam = GameRefs.Steam;
        if (steam == null)
        {
            return null;
        }

        var lobby = steam._currentLobby;
        // Without a valid lobby there are no keys to read, so null stands in for any value.
        if (!lobby.IsValid())
        {
            return null;
        }

        return SteamMatchmaking.GetLobbyData(lobby, key);
    }
}
