using Fusion;
using Overtime.Core;
using Overtime.Features.Polish;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Fixes;

// A player joining or leaving partway through the ID-check tutorial changes how many
// checks the tutorial expects, so the host sends the missing counts through the game's
// own RPCs. Plus an unrelated join fix: the store's player list is rebuilt the way it is
// after somebody leaves.
internal sealed class JoinCatchUp
{
    private const float RosterDelaySeconds = 1.0f;
    private const string LoadPlayerMans = "LoadAllPlayerMansServer";

    private readonly ModuleLog _log = Log.For("Fixes");

    public void OnGuestReady(PlayerRef guest)
    {
        if (!GameRefs.IsHost)
        {
            return;
        }

        // Runs on the host only. Each of the two fixes has its own switch.
        if (FixesModule.PlayerListOnJoinOn)
        {
            RebuildPlayerList($"player {guest.PlayerId} joined");
        }
        if (FixesModule.TutorialGateOn)
        {
            // joined tells TicksOwed which way the player count changed.
            SendTicks(joined: true, why: $"player {guest.PlayerId} joined partway through the ID check");
        }
    }

    public void OnPlayerLeft(int playerId)
    {
        if (GameRefs.IsHost && FixesModule.TutorialGateOn)
        {
            SendTicks(joined: false, why: $"player {playerId} left partway through the ID check");
        }
    }

    private void RebuildPlayerList(string why)
    {
        // Run a second later, so the joiner's objects exist when the list is read.
        StoreManager? store = StoreManager.Instance;
        if (store == null || GameRefs.ActiveSceneName != "Game")
        {
            return;
        }

        // Cancelled first, so several joins close together end in one rebuild a second after the
        // last join, not one rebuild per join.
        store.CancelInvoke(LoadPlayerMans);
        store.Invoke(LoadPlayerMans, RosterDelaySeconds);
        _log.Info($"{why}, so the store's player list is being rebuilt the way it is after somebody leaves");
    }

    private void SendTicks(bool joined, string why)
    {
        DialogueTutorialManager? dialogue = DialogueTutorialManager.Instance;
        if (!GameRefs.IsLive(dialogue) || dialogue.alreadyDone)
        {
            return;
        }

        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject>? players = GameObject.FindGameObjectsWithTag("Player");
        // The players are counted by their "Player" tag. A null array counts as zero.
        int owed = TutorialGate.TicksOwed(
            players == null ? 0 : players.Length, dialogue.amountOfObjectivesDone, joined);
        if (owed <= 0)
        {
            return;
        }

        for (int i = 0; i < owed; i++)
        {
            // The three objective RPCs go out in turn. For example, 4 owed sends ScannedID,
            // Occupation, Appearance, ScannedID.
            switch (i % 3)
            {
                case 0:
                    dialogue.Rpc_CMD_ScannedID();
                    break;
                case 1:
                    dialogue.Rpc_CMD_QuestionedOccupation();
                    break;
                default:
                    dialogue.Rpc_CMD_QuestionedAppearance();
                    break;
            }
        }
        _log.Info($"{why}, so the ID check's count went out {owed} more times through the game's own RPCs");
    }
}
