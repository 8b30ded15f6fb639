/*
 * Runs on the host to watch each live night. A coroutine on the network manager samples the night
 * every ten seconds and feeds two watches. One watch reports when the night's counters stop moving
 * and when they move again. The other notices a night that was clocked into but never played its
 * first occurrence, and then calls the game's PlayNextOccurence itself. Start and Stop share a
 * generation number, so a loop left from an earlier Start cannot run alongside a new one. Describe
 * and every log line use the same State dump of the token order and counters.
 */
namespace Overtime.Features.Fixes;

using System;
using System.Collections;
using System.Globalization;
using System.Text;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using Fusion;
using Il2CppSystem.Collections.Generic;
using Overtime.Core;
using Overtime.Features.LateJoin;
using Overtime.Logic;
using UnityEngine;

/// <summary>
/// Has the game given up on spawning more customers?
/// </summary>
internal sealed class NightStallMonitor {
    /// <summary>
    /// Ten seconds between samples, so the stall watch limit of SampleSeconds * 30.0 is 300 s, about thirty
    /// samples, and the start watch waits 60 s.
    /// </summary>
    private const float SampleSeconds = 10f;
    /// <summary>
    /// Passed to IsInvoking. A pending Invoke of this method counts as the first occurrence already
    /// being on its way.
    /// </summary>
    private const string FirstOccurrenceInvoke = "PlayNextOccurence";

    private readonly ModuleLog _log = Log.For("Fixes");
    private readonly NightStallWatch _watch = new NightStallWatch(SampleSeconds * 30.0);
    /// <summary>
    /// The start limit is a plain 60 s, not derived from SampleSeconds, so changing the sample
    /// interval does not move it.
    /// </summary>
    private readonly NightStartWatch _start = new NightStartWatch(60.0);

    private bool _running;
    /// <summary>
    /// Raised by every Start and Stop. A Sample loop keeps going only while the number it was
    /// started with is still current. For example, after Start (1), Stop (2) and Start (3), the
    /// loop holding 1 leaves at its next check.
    /// </summary>
    private int _generation;

    /// <remarks>
    /// Read on demand rather than kept from a sample, so the dump asked
    /// after a stall shows where the counter is now and not ten seconds
    /// old.
    /// </remarks>
    public string Describe() {
        CurrentDayManager day = CurrentDayManager.Instance;
        return day == null ? "no night is running" : State(day);
    }

    /// <summary>
    /// Does nothing while already running. With no FusionNetworkManager it returns with _running
    /// still false, so a later call can try again.
    /// </summary>
    public void Start() {
        if (_running) {
            return;
        }

        FusionNetworkManager network = FusionNetworkManager.Instance;
        if (network == null) {
            return;
        }

        _running = true;
        _watch.Reset();
        _start.Reset();
        // The pre-increment gives the new loop the new generation. WrapToIl2Cpp turns the managed
        // iterator into one the Il2Cpp StartCoroutine accepts.
        network.StartCoroutine(Sample(++_generation).WrapToIl2Cpp());
    }

    /// <summary>
    /// Stop does not end the coroutine directly. The loop leaves once it next checks its condition
    /// and sees the generation has moved on.
    /// </summary>
    public void Stop() {
        this._running = false;
        this._generation++;
        this._watch.Reset();
        this._start.Reset();
    }

    private IEnumerator Sample(int generation) {
        while (_running && generation == _generation) {
            // The wait comes first, so the first sample is taken ten seconds after Start.
            yield return new WaitForSeconds(SampleSeconds);

            // When the option is off or this machine is not the host, the sample is skipped
            // without a reset, so both watches keep their state.
            if (!FixesModule.StallWatchOn || !GameRefs.IsHost) {
                continue;
            }

            CurrentDayManager day = CurrentDayManager.Instance;
            // With no live night, both watches start over, so the next night is never judged on
            // the last one's history.
            if (day == null || !GameRefs.IsLive(day)) {
                this._watch.Reset();
                this._start.Reset();
                continue;
            }

            if (this._start.Observe(ReadStart(day)) == NightStartVerdict.Recover) {
                PlayTheFirstOccurrence(day);
            }

            // Only the Stalled and Moved verdicts are logged; any other verdict passes silently.
            switch (_watch.Observe(Read(day))) {
                case StallVerdict.Stalled:
                    _log.Warning("night " + day.curDay + " has not moved for " + _watch.Stuck.ToString("0", CultureInfo.InvariantCulture) + " s: " + State(day));
                    break;
                case StallVerdict.Moved:
                    this._log.Info("night " + day.curDay + " is moving again: " + State(day));
                    break;
            }
        }
    }

    /// <summary>
    /// Gathers the raw facts and leaves their meaning to NightStallWatch. "Night underway" needs
    /// the Game scene and a started day, and it must not be waiting on a late-join day-complete
    /// report.
    /// </summary>
    private static NightSample Read(CurrentDayManager day) {
        HuntManager hunt = GameRefs.Hunt;
        LateJoinModule lateJoin = LateJoinModule.Live;

        return new NightSample(
            Time.timeAsDouble,
            day.curOccurrence,
            day.occurrencesCompleted,
            day.npcIndex,
            day.carsSpawnedToday,
            GameRefs.ActiveSceneName == "Game" && day.startedDay && (lateJoin == null || !lateJoin.DayCompleteAwaitingReport),
            hunt != null && hunt.huntInProgress,
            EveryoneUp(),
            lateJoin != null && lateJoin.InCutscene);
    }

    /// <summary>
    /// Logs how long the start watch has waited, then calls the game's own PlayNextOccurence.
    /// </summary>
    private void PlayTheFirstOccurrence(CurrentDayManager day) {
        this._log.Warning(
            "night " + day.curDay + " was clocked into " + this._start.Waiting.ToString("0", CultureInfo.InvariantCulture) +
            " s ago and never played its first occurrence, so the host is playing it now: " + State(day));
        Diagnostics.Doing("night " + day.curDay + ": playing the first occurrence the night never started");
        day.PlayNextOccurence();
    }

    /// <summary>
    /// Counts setup from alreadySetUpDay rather than startedDay, so it covers the gap before the
    /// night starts. The card scan runs only while the day has not started and the occurrence index
    /// is still 0. The busy flag is set by a pending invoke, a running queue or queued occurrences,
    /// so a start already on its way is not doubled.
    /// </summary>
    private static NightStartSample ReadStart(CurrentDayManager day) {
        HuntManager hunt = GameRefs.Hunt;
        LateJoinModule lateJoin = LateJoinModule.Live;
        bool inGame = GameRefs.ActiveSceneName == "Game" && day.alreadySetUpDay && (lateJoin == null || !lateJoin.DayCompleteAwaitingReport);
        bool clockedIn = false;
        float delay = 0.0f;

        if (inGame && !day.startedDay && day.curOccurrence == 0) {
            clockedIn = ClockedIn(out delay);
        }

        return new NightStartSample(
            Time.timeAsDouble, inGame, clockedIn, delay,
            day.startedDay,
            day.curOccurrence,
            day.occurrencesCompleted,
            day.IsInvoking(FirstOccurrenceInvoke) || day.processingQueue || day.pendingOccurrences > 0,
            hunt != null && hunt.huntInProgress,
            lateJoin != null && lateJoin.InCutscene);
    }

    /// <summary>
    /// Scans every IDCard. A card counts only if it is live, needs all players to look at it, has
    /// completed, and has spawned its sequence or is the tutorial checkout note. The first match
    /// sets delay to its extraTimeBeforeFirstOccurrence. With no match, it returns false and delay
    /// is 0.
    /// </summary>
    private static bool ClockedIn(out float delay) {
        delay = 0.0f;

        IDCard[] cards = UnityEngine.Object.FindObjectsOfType<IDCard>();
        for (int i = 0; i < cards.Length; i++) {
            IDCard card = cards[i];
            if (!GameRefs.IsLive(card) || !card.RequiresAllPlayersLookAt || !card._hasCompleted) {
                continue;
            }

            if (card._hasSpawnedSequence || card.isTutorialCheckoutNote) {
                delay = card.extraTimeBeforeFirstOccurrence;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// False when there is no store or the player list is null or empty, and false as soon as any
    /// entry is not live, dead or downed.
    /// </summary>
    private static bool EveryoneUp() {
        StoreManager store = StoreManager.Instance;
        List<PlayerManager> players = store == null ? null : store.playerMans;
        if (players == null || players.Count == 0) {
            return false;
        }

        for (int i = 0; i < players.Count; i++) {
            PlayerManager player = players[i];
            if (!GameRefs.IsLive(player) || player.dead || player.downed) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// With curOccurrence 2 and order [A, B, C], this gives 'token 2 "C" of 3, …, order [A, B,
    /// &gt;C]'. An index outside the list drops the quoted name and the &gt; marker.
    /// </summary>
    private static string State(CurrentDayManager day) {
        StringBuilder sb = new StringBuilder();

        Il2CppSystem.Collections.Generic.List<string> order = day.listOfOccurrences;
        int current = day.curOccurrence;
        sb.Append("token ").Append(current);
        if (order != null && current >= 0 && current < order.Count) {
            sb.Append(" \"").Append(order[current]).Append('"');
        }
        sb.Append(" of ").Append(order == null ? 0 : order.Count);
        sb.Append(", ").Append(day.occurrencesCompleted).Append(" completed");
        // Reads as npcIndex over the size of today's NPC list, with 0 when that list is null.
        sb.Append(", customers ").Append(day.npcIndex).Append('/').Append(day.todaysNpcs == null ? 0 : day.todaysNpcs.Count);
        sb.Append(", cars ").Append(day.carsSpawnedToday);
        sb.Append(", queued ").Append(day.pendingOccurrences);
        sb.Append(day.processingQueue ? " (running)" : string.Empty);

        if (order != null) {
            sb.Append(", order [");
            for (int i = 0; i < order.Count; i++) {
                sb.Append(i == 0 ? string.Empty : ", ");
                sb.Append(i == current ? ">" : string.Empty).Append(order[i]);
            }
            sb.Append(']');
        }

        HuntManager hunt = GameRefs.Hunt;
        sb.Append(hunt != null && hunt.huntInProgress ? ", hunt on" : string.Empty);

        return sb.ToString();
    }
}
