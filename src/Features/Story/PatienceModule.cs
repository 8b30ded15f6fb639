/*
 * Gives customers at the counter a patience bar, on the host only, through three Harmony hooks
 * that reach the module through the static _live. When a customer object is enabled, BodyEnabled
 * sets the flag, the bar image and the game's maximum seconds if bars apply tonight, and records
 * the object's pointer. Before the start-patience RPC, Starting checks that pointer again on the
 * state authority: it either replaces the seconds with a per-person value or withdraws the grant
 * and skips the RPC. The postfix then attaches the bar to any customer left waiting without one.
 * Apply and Revert set and clear _live, and a finished scene load clears the recorded pointers.
 */
using System;
using System.Collections.Generic;
using Fusion;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;
using Overtime.Net;
using UnityEngine;
using UnityEngine.UI;

namespace Overtime.Features.Story;

/// <summary>
/// Gives customers at the counter a patience bar from the night the config names. Only the host
/// grants it, and only while every guest runs the mod.
/// </summary>
internal sealed class PatienceModule : ModuleBase
{
    /// <summary>
    /// Static so the static patch classes can reach the instance; it is null outside Apply and
    /// Revert, and every patch checks it before acting.
    /// </summary>
    private static PatienceModule _live;
    private readonly OvertimeConfig _config;
    /// <summary>
    /// Native pointers of the customer objects that were granted a bar by BodyEnabled.
    /// </summary>
    private readonly HashSet<IntPtr> _granted = new();
    /// <summary>
    /// The last night the info line was logged for; -1 ensures that the first night always logs.
    /// </summary>
    private int _toldNight = -1;

    public PatienceModule(OvertimeConfig config)
        : base("Patience")
    {
        _config = config;
    }

    protected override IEnumerable<Type> PatchTypes => new[]
    {
        typeof(GrantPatch), typeof(StartPatch), typeof(SceneReadyPatch),
    };

    protected override void Apply()
    {
        _live = this;
    }

    protected override void Revert()
    {
        _live = null;
        _granted.Clear();
        _toldNight = -1;
    }

    /// <summary>
    /// Read from the config on every access, so a changed choice applies at the next check.
    /// </summary>
    private int FromNight => StoryPatience.ParseFromNight(_config.GetChoice("45 Story Variety", "Patience From Night"));

    private bool BarsTonight(out int night)
    {
        var day = CurrentDayManager.Instance;
        // The night is set before the early return, so a caller gets 0 when there is no day
        // manager.
        night = day == null ? 0 : day.curDay;
        if (day == null || !GameRefs.IsHost || SaveManager.Instance == null)
        {
            return false;
        }

        // Counts as endless when either the day manager says so or the current slot's game mode is
        // 1 or higher.
        var endless = day.endlessMode || SaveManager.GetGameMode(SaveManager.CurrentSaveSlot) >= 1;
        // A bar is only started while every guest runs the mod as well.
        return StoryPatience.GivesBar(night, endless, StoryVarietyModule.LevelTonight, FromNight)
            && (ChannelModule.Live == null || ChannelModule.Live.EveryGuestHasOvertime());
    }

    private static Image BarOf(StoreBrowseBehaviour browse)
    {
        var canvas = browse.patienceCanvas;
        if (canvas == null || canvas.transform.childCount == 0)
        {
            return null;
        }

        return canvas.transform.GetChild(0).GetComponent<Image>();
    }

    private static float VanillaSeconds()
    {
        var reviews = ReviewsManager.Instance;
        var store = StoreManager.Instance;
        // Falls back to one player when the store or its list is missing, and to a rating of 0
        // when there is no reviews manager.
        var players = store == null || store.playerMans == null ? 1 : store.playerMans.Count;
        return PatienceRule.MaxPatience(reviews == null ? 0f : reviews.overallRating, players);
    }

    private void BodyEnabled(StoreBrowseBehaviour browse)
    {
        if (browse == null)
        {
            return;
        }

        if (_granted.Remove(browse.Pointer))
        {
            // A body that comes back after an earlier grant starts over without the flag it was given.
            browse.hasPatience = false;
        }

        // Customers that already have patience from the game, and those without a canvas, are left
        // as they are.
        if (browse.hasPatience || browse.patienceCanvas == null || !BarsTonight(out var night))
        {
            return;
        }

        var bar = BarOf(browse);
        if (bar == null)
        {
            return;
        }

        // The maximum and current values both start at the game's maximum; Starting may later pass
        // different seconds to the RPC.
        var seconds = VanillaSeconds();
        browse.patienceBar = bar;
        browse.hasPatience = true;
        browse.maxPatience = seconds;
        browse.curPatience = seconds;
        _granted.Add(browse.Pointer);
    }

    /// <summary>
    /// True lets the start RPC run, with this customer's own seconds as 'patience' where a bar was granted;
    /// false skips it and takes the grant back.
    /// </summary>
    private bool Starting(StoreBrowseBehaviour browse, ref float patience)
    {
        if (browse == null || browse.InvokeRpc || !_granted.Contains(browse.Pointer))
        {
            return true;
        }

        var obj = browse.Object;
        // Only the state authority reshapes the call, and BarsTonight is checked again because
        // guests may have joined since the object was enabled.
        if (obj == null || !obj.HasStateAuthority || !BarsTonight(out var night))
        {
            return true;
        }

        var customer = browse.dialogueInteractable;
        var dialogueId = customer == null ? string.Empty : customer.dialogueId ?? string.Empty;
        // Falls back to killedIDString when the database name is empty, and to an empty string
        // when that is null too.
        var name = string.IsNullOrEmpty(browse.idDatabaseName) ? browse.killedIDString ?? string.Empty : browse.idDatabaseName;
        var shape = new PatienceCustomer
        {
            Names = new string[] { name, browse.killedIDString, AssetName(browse), CustomerRoster.Find(dialogueId)?.Person },
            IsThief = browse.isThief,
            InCar = browse.inCar,
            ScriptedEnding = browse.hasTransactionCompleteEvent,
            OwnItems = browse.overrideDefaultTransactionItems,
            TalksFirst = browse.forceTalkAtVeryStart,
            StoryLinked = StoryVarietyModule.StoryLeansOn,
        };
        var why = StoryPatience.WhyNot(shape);
        if (why != null)
        {
            // Withdraws the flag and the grant, and returning false makes the prefix skip the RPC,
            // so the postfix does nothing either.
            browse.hasPatience = false;
            _granted.Remove(browse.Pointer);
            Log.Verbose("night " + night + ": " + Describe(name, dialogueId) + " gets no bar, " + why);
            return false;
        }

        var slot = SaveManager.CurrentSaveSlot;
        var save = SaveManager.Instance;
        var seed = StoryVarietyModule.SaveSeed(save);
        var maximum = VanillaSeconds();
        // Two seeds are passed: one derived from the save and slot, and one that also depends on
        // the night.
        patience = StoryPatience.Seconds(maximum, night, StoryPatience.VoiceOf(dialogueId), name, StorySeed.ForSave(seed, slot), StorySeed.For(seed, slot, night));
        // Only the last logged night is remembered, so nights 5, 5, 6, 5 log the info line three
        // times.
        if (_toldNight != night)
        {
            _toldNight = night;
            Log.Info("night " + night + ": customers at the counter have the patience bar tonight (from night " + FromNight + "), " + maximum.ToString("0") + "s on night 13's terms before each person's own");
        }

        Log.Verbose("night " + night + ": " + Describe(name, dialogueId) + " waits " + patience.ToString("0") + "s");
        return true;
    }

    /// <summary>
    /// After the start RPC, a body waiting at the counter without the flag gets its bar and the flag switched on.
    /// </summary>
    private static void Started(StoreBrowseBehaviour browse)
    {
        if (browse == null || browse.hasPatience || !browse.waitingAtCounter)
        {
            return;
        }

        var bar = BarOf(browse);
        if (bar == null)
        {
            return;
        }

        browse.patienceBar = bar;
        browse.hasPatience = true;
    }

    private static string AssetName(StoreBrowseBehaviour browse)
    {
        var name = browse.gameObject == null ? null : browse.gameObject.name;
        // Drops the instantiated-copy suffix, so "Customer (Clone)" becomes "Customer" once the
        // leftover space is trimmed.
        return name?.Replace("(Clone)", string.Empty).Trim();
    }

    private static string Describe(string person, string dialogueId)
    {
        return (string.IsNullOrEmpty(person) ? "somebody" : person) + " (" + dialogueId + ")";
    }

    [HarmonyPatch(typeof(StoreBrowseBehaviour), nameof(StoreBrowseBehaviour.OnEnable))]
    internal static class GrantPatch
    {
        private static void Postfix(StoreBrowseBehaviour __instance)
        {
            _live?.BodyEnabled(__instance);
        }
    }

    [HarmonyPatch(typeof(StoreBrowseBehaviour), nameof(StoreBrowseBehaviour.Rpc_StartPatience))]
    internal static class StartPatch
    {
        /// <summary>
        /// __state carries the prefix's decision to the postfix; with no live module it is true, so
        /// the original RPC runs unchanged.
        /// </summary>
        private static bool Prefix(StoreBrowseBehaviour __instance, ref float patience, out bool __state)
        {
            __state = _live == null || _live.Starting(__instance, ref patience);
            return __state;
        }

        private static void Postfix(StoreBrowseBehaviour __instance, bool __state)
        {
            // The postfix acts only when the prefix let the RPC run and the module is still live.
            if (_live != null && __state)
            {
                Started(__instance);
            }
        }
    }

    /// <summary>A new scene brings new objects, so last scene's pointers mean nothing.</summary>
    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
    internal static class SceneReadyPatch
    {
        private static void Postfix()
        {
            _live?._granted.Clear();
        }
    }
}
