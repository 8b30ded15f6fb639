/*
 * Harmony postfixes on several game methods turn gameplay moments into a HintMoment and pass it to
 * the live module's Show. Show asks CutHints which hint is due for that moment, night and save
 * slot. Hints that never shipped also need the content pack open and a row in the hint table. Show
 * then sets the hint's flag, queues the key on the store and advances the hint display when it is
 * not on screen. Apply sets the static _live and Revert clears it, so every patch does nothing
 * while the module is reverted.
 */
using System;
using System.Collections.Generic;
using Fusion;
using HarmonyLib;
using HLG.Runtime.Serialisation;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Content;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.CutContent;

/// <summary>
/// Shows hint tips whose triggers never shipped, by listening for the moments they describe.
/// Which hint is due lives in <see cref="CutHints"/>; this class only listens for the
/// moments. Key and flag both come from the same <see cref="CutHint"/> value.
/// </summary>
internal sealed class CutHintsModule : ModuleBase
{
    private const string HintsCategory = "Hints";
    private const int TokenPickup = -5;
    private const int EmotiScopePickup = 11;
    private const string FakeCardName = "Pubert";
    private const string FirstReviewHintPref = "FirstReviewHint";

    /// <summary>
    /// Static so the static patch classes can reach the module; null means each patch returns
    /// without showing anything.
    /// </summary>
    private static CutHintsModule? _live;
    private readonly OvertimeConfig _config;
    private readonly PackGate _pack;
    /// <summary>
    /// Ordinal set of warning texts already written, so a repeating problem is logged once per
    /// module instance.
    /// </summary>
    private readonly HashSet<string> _loggedProblems = new(StringComparer.Ordinal);

    public CutHintsModule(OvertimeConfig config) : base("CutHints")
    {
        _config = config;
        _pack = new PackGate(Log, "Misc Text");
    }

    public override bool Enabled => _config.GetBool("65 Cut Content", "Cut Hints");

    protected override IEnumerable<Type> PatchTypes
    {
        get
        {
            yield return typeof(EntityAnnoyedPatch);
            yield return typeof(PickupPatch);
            yield return typeof(ReviewScorePatch);
            yield return typeof(ScanPatch);
            yield return typeof(RecordPatch);
            yield return typeof(TrashPatch);
            yield return typeof(StockPatch);
        }
    }

    protected override void Apply() => _live = this;
    protected override void Revert() => _live = null;

    private void Show(HintMoment moment)
    {
        StoreManager store = StoreManager.Instance;
        // Outside the scene named "Game", or with no store, the moment is dropped silently and no
        // flag is touched.
        if (store == null || GameRefs.ActiveSceneName != "Game")
        {
            return;
        }

        CurrentDayManager days = CurrentDayManager.Instance;
        // With no day manager the night is taken as 0.
        int day = days == null ? 0 : days.curDay;
        int slot = SaveManager.CurrentSaveSlot;
        // The callback lets CutHints test flags against PlayerPrefs, where a flag counts as set
        // only when its stored value is exactly 1.
        CutHint? hint = CutHints.Due(moment, day, slot, flag => PlayerPrefs.GetInt(flag, 0) == 1);
        if (hint == null)
        {
            return;
        }

        // The tip text lives in the content pack, so nothing below is touched until the
        // pack is confirmed open — and an unopened pack logs nothing either.
        if (!hint.Shipped && !_pack.Open)
        {
            return;
        }
        if (!hint.Shipped && !GameText.HasMiscRow(HintsCategory, hint.Key))
        {
            LogOnce(hint.Key + " is not in the hint table, so it stays quiet");
            return;
        }

        string flag = CutHints.FlagFor(hint, slot);
        // This is the same PlayerPrefs key the callback given to Due reads, so later calls see
        // this hint's flag as set.
        PlayerPrefs.SetInt(flag, 1);
        if (hint.GameFlag != null)
        {
            // The game reads HLG.Runtime.Serialisation.PlayerPrefsManager, not
            // UnityEngine.PlayerPrefs, so the JSON-backed flag is written too.
            PlayerPrefsManager.AddOrReplace(flag, "1");
            SaveSystem.SavePlayerPrefs();
        }

        store.AddHint(hint.Key);
        GameObject canvas = store.hintCanv;
        // NextHint is called only when the canvas is missing or inactive; while a hint is on
        // screen, the key just added stays queued.
        if (canvas == null || !canvas.activeSelf)
        {
            store.NextHint();
        }

        Log.Info("hint for " + moment + " on night " + day + ": " + hint.Key);
    }

    private void LogOnce(string message)
    {
        // HashSet.Add returns false for a duplicate, which is what suppresses the repeat warning.
        if (_loggedProblems.Add(message))
        {
            Log.Warning(message);
        }
    }

    [HarmonyPatch(typeof(Spider), nameof(Spider.Rpc_Annoyed))]
    internal static class EntityAnnoyedPatch
    {
        // The annoyed state is read off the instance rather than assumed.
        private static void Postfix(Spider __instance)
        {
            if (_live != null && __instance != null && __instance.annoyed)
            {
                _live.Show(HintMoment.EntityAnnoyed);
            }
        }
    }

    // Only the holder should see the tip, hence HasInputAuthority.
    [HarmonyPatch(typeof(InventoryManager), nameof(InventoryManager.PickupNewObj))]
    internal static class PickupPatch
    {
        private static void Postfix(InventoryManager __instance, int index)
        {
            // Only the two pickup indices count, and only for a live, not downed inventory whose
            // network object has input authority.
            if (_live == null || (index != TokenPickup && index != EmotiScopePickup)
                || !GameRefs.IsLive(__instance) || __instance.downed
                || !__instance.Object.HasInputAuthority)
            {
                return;
            }

            _live.Show(index == TokenPickup ? HintMoment.TokenPickedUp : HintMoment.EmotiScopePickedUp);
        }
    }

    [HarmonyPatch(typeof(ReviewsManager), nameof(ReviewsManager.CheckReviewScoreHint))]
    internal static class ReviewScorePatch
    {
        /// <summary>
        /// The pref is read before the original runs, so the postfix can hand
        /// RepeatLowReviewBranchRan the value as it was before the check, together with the rating.
        /// </summary>
        private static void Prefix(out int __state) => __state = PlayerPrefs.GetInt(FirstReviewHintPref, 0);

        private static void Postfix(ReviewsManager __instance, int __state)
        {
            if (_live != null && __instance != null
                && CutHints.RepeatLowReviewBranchRan(__instance.overallRating, __state))
            {
                _live.Show(HintMoment.LowReviewRepeated);
            }
        }
    }

    // The argument-less overload.
    [HarmonyPatch(typeof(IDCard), nameof(IDCard.ScanID), new Type[] { })]
    internal static class ScanPatch
    {
        // The card carrying the fake name is recognised by its name and never shows the tip.
        private static void Prefix(IDCard __instance, out string __state)
            => __state = __instance == null ? null : __instance.dbName;

        // Works from the name captured in the prefix; a null card gives a null name, which is
        // skipped along with blank names and the fake name.
        private static void Postfix(string __state)
        {
            if (_live != null && !string.IsNullOrWhiteSpace(__state)
                && !string.Equals(__state, FakeCardName, StringComparison.Ordinal))
            {
                _live.Show(HintMoment.IdScanned);
            }
        }
    }

    [HarmonyPatch(typeof(Computer), nameof(Computer.ClickResult))]
    internal static class RecordPatch
    {
        /// <summary>
        /// Any non-blank result index counts as a record being opened.
        /// </summary>
        private static void Postfix(string index)
        {
            if (_live != null && !string.IsNullOrWhiteSpace(index))
            {
                _live.Show(HintMoment.RecordOpened);
            }
        }
    }

    [HarmonyPatch(typeof(Trash), nameof(Trash.OnEnable))]
    internal static class TrashPatch
    {
        /// <summary>
        /// Fires each time any Trash component is enabled; the null-conditional call makes it a
        /// no-op while the module is reverted.
        /// </summary>
        private static void Postfix() => _live?.Show(HintMoment.TrashAppeared);
    }

    // Only a rise in the stock penalty counts.
    [HarmonyPatch(typeof(ReviewsManager), nameof(ReviewsManager.UpdateStockPenalty))]
    internal static class StockPatch
    {
        /// <summary>
        /// The penalty is captured before the update so the postfix can compare before and after,
        /// for example 0.5 rising to 0.75; a null instance gives 0, but the postfix skips null
        /// instances anyway.
        /// </summary>
        private static void Prefix(ReviewsManager __instance, out float __state)
            => __state = __instance == null ? 0f : __instance.stockPenalty;

        private static void Postfix(ReviewsManager __instance, float __state)
        {
            if (_live != null && __instance != null
                && CutHints.StockPenaltyRose(__state, __instance.stockPenalty))
            {
                _live.Show(HintMoment.StockPenaltyRose);
            }
        }
    }
}
