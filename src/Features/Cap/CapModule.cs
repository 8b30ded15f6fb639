using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Story;
using Overtime.Features.Unpredict;
using Overtime.Logic;
using Steamworks;
using TMPro;
using UnityEngine;

namespace Overtime.Features.Cap;

/// <summary>
/// Raises the lobby's player limit past the game's own ceiling: the
/// settings dropdown, the pending lobby settings, the Steam host and
/// Fusion's player count all take the configured count. Optionally scales
/// the night hunt with the size of the crew.
///
/// Patch bodies hold no logic; the slot count and its clamp are pure
/// functions in PlayerCap.
/// </summary>
internal sealed class CapModule : ModuleBase
{
    private static CapModule _live;

    private readonly OvertimeConfig _config;

    public CapModule(OvertimeConfig config) : base("Cap")
    {
        _config = config;
    }

    /// <summary>The player count the setting asks for, clamped; 3 while the module is off.</summary>
    internal static int Wanted
        => _live != null ? PlayerCap.Clamp(_live._config.GetInt("10 Late Join", "Max Players"))
                         : 3;

    /// <summary>
    /// Whether the host budget scales the night hunt by the count.
    /// </summary>
    internal static bool ScaleDifficulty
        => _live != null && _live._config.GetBool("40 Scares", "Scale Difficulty With Players");

    internal static ModuleLog Line => _live?.Log;

    protected override IEnumerable<System.Type> PatchTypes
    {
        get
        {
            yield return typeof(DropdownRowPatch);
            yield return typeof(DropdownRebuildPatch);
            yield return typeof(PendingLobbyPatch);
            yield return typeof(SteamLobbyPatch);
            yield return typeof(LobbyCreatedPatch);
            yield return typeof(HuntBudgetPatch);
        }
    }

    protected override void Apply()
    {
        _live = this;
        _config.Watch("10 Late Join", "Max Players", OnCapChanged);
    }

    protected override void Revert()
    {
        _config.Unwatch("10 Late Join", "Max Players", OnCapChanged);
        _live = null;
    }

    private void OnCapChanged()
        => Log.Info($"the lobby holds {Wanted} from the next one you start");

    /// <summary>
    /// Picking from the dropdown goes through ChangeMaxPlayers. The
    /// index is the player's choice, so the count comes from it.
    /// </summary>
    [HarmonyPatch(typeof(CreateLobbySettings), nameof(CreateLobbySettings.ChangeMaxPlayers))]
    internal static class DropdownRowPatch
    {
        /// <summary>
        /// Returning false skips the game's own ChangeMaxPlayers, so the game's handling of the
        /// index never runs while the module is live.
        /// </summary>
        private static bool Prefix(CreateLobbySettings __instance, int players)
        {
            if (_live == null) return true;
            __instance.maxPlayers = PlayerCap.CountForDropdownIndex(players);
            return false;
        }
    }

    /// <summary>
    /// The dropdown is rebuilt from PlayerCap.DropdownCounts and set to
    /// the wanted count, which is written to maxPlayers as well.
    /// </summary>
    [HarmonyPatch(typeof(CreateLobbySettings), nameof(CreateLobbySettings.OnEnable))]
    internal static class DropdownRebuildPatch
    {
        private static void Postfix(CreateLobbySettings __instance)
        {
            if (_live == null) return;
            TMP_Dropdown dropdown = __instance.maxPlayersDropdown;
            if (dropdown == null) return;

            // The list is an Il2Cpp one because TMP_Dropdown.AddOptions takes the game-side
            // collection type.
            var items = new Il2CppSystem.Collections.Generic.List<string>();
            foreach (int count in PlayerCap.DropdownCounts) items.Add(count.ToString());
            dropdown.ClearOptions();
            dropdown.AddOptions(items);
            // The dropdown shows an index while maxPlayers holds a count; both are set so the
            // lobby starts at the wanted count even if the player never touches the dropdown.
            dropdown.value = PlayerCap.DropdownIndexForCount(Wanted);
            __instance.maxPlayers = Wanted;
        }
    }

    /// <summary>
    /// StartLobby copies the dropdown's count into the global the Steam
    /// host reads back as its limit; it is raised there.
    /// </summary>
    [HarmonyPatch(typeof(CreateLobbySettings), nameof(CreateLobbySettings.StartLobby))]
    internal static class PendingLobbyPatch
    {
        private static void Postfix()
        {
            if (_live == null) return;
            // RaiseOnly leaves a higher value alone, so this only ever lifts the limit StartLobby
            // wrote.
            PendingLobbySettings.maxPlayers = PlayerCap.RaiseOnly(PendingLobbySettings.maxPlayers, Wanted);
        }
    }

    /// <summary>
    /// HostLobby is the readback's other end. Both the global limit and
    /// Fusion's player count are raised here.
    /// </summary>
    [HarmonyPatch(typeof(PlatformManager_Steam), nameof(PlatformManager_Steam.HostLobby))]
    internal static class SteamLobbyPatch
    {
        private static void Postfix()
        {
            if (_live == null) return;
            int wanted = Wanted;
            PlatformManager.s_MAXPLAYERS = PlayerCap.RaiseOnly(PlatformManager.s_MAXPLAYERS, wanted);

            SimulationConfig simulation = NetworkProjectConfig.Global?.Simulation;
            // Fusion's player count is raised too, or the Steam lobby could admit more players
            // than Fusion's simulation accepts.
            if (simulation != null) simulation.PlayerCount = PlayerCap.RaiseOnly(simulation.PlayerCount, wanted);
        }
    }

    /// <summary>
    /// The member limit has to reach the Steam lobby itself.
    /// </summary>
    [HarmonyPatch(typeof(PlatformManager_Steam), nameof(PlatformManager_Steam.OnLobbyCreated))]
    internal static class LobbyCreatedPatch
    {
        private static void Postfix(PlatformManager_Steam __instance)
        {
            if (_live == null) return;
            var lobby = __instance._currentLobby;
            // A lobby that failed to create has no valid id, and the member limit has nowhere to
            // go.
            if (!lobby.IsValid()) return;
            SteamMatchmaking.SetLobbyMemberLimit(lobby, Wanted);
            Line?.Info($"the lobby holds {Wanted}");
        }
    }

    /// <summary>
    /// Scales what the night sends with the crew.
    ///
    /// The story hunt's roster is grown into the force-spawn queue first,
    /// then monsterDifficultyPoints is scaled for the hunt and restored in
    /// the postfix. With ScaleDifficulty off, or as a client, the prefix
    /// returns at once.
    /// </summary>
    [HarmonyPatch(typeof(HuntManager), nameof(HuntManager.SpawnEnemies))]
    internal static class HuntBudgetPatch
    {
        // Set between the prefix that grows the queue and the postfix that
        // clears it. The postfix clears forceSpawnQueue only when this patch
        // added to it.
        private static bool _queued;

        private static void Prefix(HuntManager __instance, out int[] __state)
        {
            // __state stays null unless the costs were really scaled, which tells the postfix
            // whether to restore anything.
            __state = null;
            // Cleared on every call so a hunt that skips scaling never inherits the flag from an
            // earlier one.
            _queued = false;
            // Only the host decides what spawns, so clients leave the queue and the costs
            // untouched.
            if (_live == null || !ScaleDifficulty || !GameRefs.IsHost) return;

            // The crew is taken from both the Fusion session and the store's player list; a
            // missing or invalid source counts as 0.
            int crew = HuntBudget.Crew(
                GameRefs.Runner?.SessionInfo is { IsValid: true } session ? session.PlayerCount : 0,
                StoreManager.Instance == null || StoreManager.Instance.playerMans == null ? 0 : StoreManager.Instance.playerMans.Count);
            // A multiplier of 1 or less means there is nothing to scale for this crew, so neither
            // the roster nor the costs change.
            if (HuntBudget.Multiplier(crew) <= 1) return;

            // The roster grows against the unscaled costs, because the costs are only scaled after
            // this returns.
            GrowStoryHunt(__instance, crew);

            Il2CppStructArray<int> costs = __instance.monsterDifficultyPoints;
            if (costs == null || costs.Length == 0) return;

            // The original costs are copied out of the game array so the postfix can write them
            // back after the hunt.
            var original = new int[costs.Length];
            for (int i = 0; i < original.Length; i++) original[i] = costs[i];
            int[] scaled = HuntBudget.ScaleCosts(original, crew);
            for (int i = 0; i < scaled.Length; i++) costs[i] = scaled[i];
            __state = original;
            Line?.Verbose($"the hunt is scaled for {crew} players");
        }

        private static void GrowStoryHunt(HuntManager hunt, int players)
        {
            CurrentDayManager day = CurrentDayManager.Instance;
            StoreManager store = StoreManager.Instance;
            SaveManager save = SaveManager.Instance;
            Il2CppSystem.Collections.Generic.List<int> queue = store == null ? null : store.forceSpawnQueue;
            Il2CppStructArray<int> costs = hunt.monsterDifficultyPoints;
            if (day == null || save == null || queue == null || costs == null || store.playerMans == null)
                return;

            // Whether the queue already holds this hunt's roster (see UnpredictHuntModule).
            bool own = UnpredictHuntModule.QueuedThisHunt;
            // PlayerPrefs keys for this slot start with the slot number written in invariant
            // culture, e.g. slot 2 reads "2SpawnedDemented".
            int slot = SaveManager.CurrentSaveSlot;
            string key = slot.ToString(CultureInfo.InvariantCulture);
            var situation = new HuntSituation(
                day.curDay,
                day.endlessMode || SaveManager.GetGameMode(slot) >= 1,
                store.playerMans.Count == 1,
                save.huntsDone,
                PlayerPrefs.GetInt(key + "SpawnedDemented", 0) == 1,
                PlayerPrefs.GetInt(key + "SpawnedJackInTheBox", 0) == 1,
                own ? 0 : queue.Count);
            // A non-null reason means the story hunt stays as the night sends it; null lets it
            // grow.
            string declined = HuntBudget.WhyStoryHuntStays(situation, players);
            if (declined != null)
            {
                // Endless nights are declined every time, so their reason is not logged.
                if (!situation.Endless)
                    Line?.Verbose($"night {day.curDay} hunt left as the night sends it ({declined})");
                return;
            }

            var vanilla = new List<int>();
            if (own)
                for (int i = 0; i < queue.Count; i++) vanilla.Add(queue[i]);
            else
                vanilla.AddRange(HuntMix.Vanilla(situation.Night, situation.Solo));

            var currentCosts = new int[costs.Length];
            for (int i = 0; i < currentCosts.Length; i++) currentCosts[i] = costs[i];
            // The stream is fixed by save seed, slot, night and hunts done, so replaying the same
            // hunt grows the same roster.
            ulong stream = StorySeed.Stream(
                StorySeed.For(StoryVarietyModule.SaveSeed(save), slot, day.curDay),
                "hunt growth " + save.huntsDone.ToString(CultureInfo.InvariantCulture));
            IReadOnlyList<int> grown = HuntBudget.GrowStoryRoster(
                vanilla, currentCosts, UnpredictHuntModule.MetTonight(save, day), players, stream);
            // Growth appends to the vanilla roster, so no extra entries means nothing to queue.
            if (grown.Count <= vanilla.Count) return;

            // When the queue already holds the roster, only the growth is
            // appended; otherwise the whole grown roster goes in.
            for (int i = own ? vanilla.Count : 0; i < grown.Count; i++) queue.Add(grown[i]);
            _queued = true;
            Line?.Info($"night {day.curDay} hunt grown for {players} players: {HuntMix.Describe(grown)} instead of {HuntMix.Describe(vanilla)}");
        }

        private static void Postfix(HuntManager __instance, int[] __state)
        {
            if (_queued)
            {
                // The whole queue is cleared, including entries UnpredictHuntModule had queued,
                // once this patch has added to it.
                StoreManager.Instance?.forceSpawnQueue?.Clear();
                _queued = false;
            }
            if (__state == null) return;
            Il2CppStructArray<int> costs = __instance.monsterDifficultyPoints;
            // A cost array resized during the hunt no longer matches the saved copy, so it is left
            // as it is.
            if (costs == null || costs.Length != __state.Length) return;
            for (int i = 0; i < __state.Length; i++) costs[i] = __state[i];
        }
    }
}
