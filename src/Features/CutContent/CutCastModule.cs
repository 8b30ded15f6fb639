using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Content;
using Overtime.Features.Content.Customers;
using Overtime.Logic;
using Overtime.Net;
using UnityEngine;

namespace Overtime.Features.CutContent;

/// <summary>
/// The pack's thieves and drivers.
///
/// The draw is the stock draw; what the module writes is the identity on top of it: which
/// dialogue the body speaks and, for a driver, which plate it carries.
///
/// The host stamps its own copy the instant the spawn returns and sends the identity to the
/// guests. A guest that gets an identity before its object exists holds it and tries again when
/// the next speaker starts.
/// </summary>
internal sealed class CutCastModule : ModuleBase
{
    /// <summary>The chance handed to the roster draw for each body.</summary>
    private const double ThiefChance = 0.5;

    private static CutCastModule? _live;

    private readonly OvertimeConfig _config;
    private readonly PackGate _pack;
    private readonly CustomerStampLedger _ledger = new(capacity: 16);
    private readonly List<CutStamp> _tonight = new();
    private readonly HashSet<string> _loggedProblems = new(StringComparer.Ordinal);

    private ChannelModule? _channel;
    private CutBodyKind? _armed;
    private NetworkObject? _justSpawned;

    public CutCastModule(OvertimeConfig config) : base("CutCast")
    {
        _config = config;
        _pack = new PackGate(Log, "Dialogue", "Misc Text", "Car Database").OnEveryMachine();
    }

    /// <summary>On with the new content unless both the thieves and the drivers are off.</summary>
    public override bool Enabled =>
        _config.GetBool("00 Overtime", "New Content")
        && (Thieves || Drivers);

    private bool Thieves => _config.GetBool("65 Cut Content", "New Thieves");
    private bool Drivers => _config.GetBool("65 Cut Content", "New Drivers");

    protected override IEnumerable<Type> PatchTypes { get; } = new[]
    {
        typeof(ThiefDuePatch),
        typeof(CarDuePatch),
        typeof(ItemSpawnedPatch),
        typeof(SpeakerStartedPatch),
        typeof(SceneReadyPatch),
        typeof(ReportRoomPatch),
    };

    protected override void Apply()
    {
        _channel = ChannelModule.Live
            ?? throw new InvalidOperationException("the channel is not loaded");
        _channel.Handle(WireMessageId.CutIdentity, OnIdentity);
        _channel.GuestGreeted += OnGuestGreeted;
        _live = this;
    }

    protected override void Revert()
    {
        if (_channel is not null)
        {
            _channel.Forget(WireMessageId.CutIdentity);
            _channel.GuestGreeted -= OnGuestGreeted;
        }
        _tonight.Clear();
        _ledger.NewNight();
        _armed = null;
        _justSpawned = null;
        _live = null;
    }

    // ---------------------------------------------------------------- due time, host
    // Prefix/Postfix around the stock method: only the first spawn between them is caught.

    private void Arm(CutBodyKind kind)
    {
        // Both fields are cleared first, so a spawn caught by an earlier call that never reached
        // its postfix cannot leak into this one.
        _armed = null;
        _justSpawned = null;
        if (!GameRefs.IsHost)
        {
            return;
        }
        CurrentDayManager? day = CurrentDayManager.Instance;
        // Only regular nights are stamped: with no day manager or in endless mode nothing is armed
        // and the spawn keeps its stock identity.
        if (day == null || day.endlessMode)
        {
            return;
        }
        // Each kind has its own switch; a disabled kind leaves the spawn alone even though the
        // module itself is on.
        if (kind == CutBodyKind.Thief ? !Thieves : !Drivers)
        {
            return;
        }
        _armed = kind;
    }

    private void CatchTheSpawn(NetworkObject? spawned)
    {
        // Only the first spawn after arming is kept; later spawns inside the same stock call, such
        // as props, cannot replace the body.
        if (_armed is not null && _justSpawned == null)
        {
            _justSpawned = spawned;
        }
    }

    private void StampTheSpawn()
    {
        // The armed state is read and cleared before any early return, so a failed or empty spawn
        // never carries over into the next stock call.
        CutBodyKind? kind = _armed;
        NetworkObject? spawned = _justSpawned;
        _armed = null;
        _justSpawned = null;
        if (kind is null || spawned == null)
        {
            return;
        }
        // With no day manager the night counts as 0 for the roster draw.
        int night = CurrentDayManager.Instance?.curDay ?? 0;
        if (kind == CutBodyKind.Thief)
        {
            StampThief(spawned, night);
        }
        else
        {
            StampDriver(spawned, night);
        }
    }

    /// <summary>The stock dialogue is replaced; the stock pathing, pickup and penalty stand.</summary>
    private void StampThief(NetworkObject spawned, int night)
    {
        DialogueInteractable? speaker = NpcCatalogue.Speaker(spawned.gameObject);
        if (speaker == null)
        {
            return;
        }
        StoreBrowseBehaviour? pathing = speaker.pathfindScript;
        // A thief whose pathing adds to the report is reported by its id, so renaming its dialogue
        // would touch the report. Such bodies are skipped and the problem is logged only once.
        if (pathing != null && pathing.addToReport)
        {
            LogOnce("the thief bodies are reported by id in this build, so the pack's thieves stay out");
            return;
        }
        // The roster draws from the stock dialogue id, the night and a fresh random value in [0,
        // 1); IsSpent keeps a body that was already used in this save slot from coming back.
        CutBodySpec? pick = CutRoster.For(
            CutBodyKind.Thief,
            speaker.dialogueId,
            night,
            IsSpent,
            UnityEngine.Random.value,
            ThiefChance);
        if (pick is null || !Ready(pick))
        {
            return;
        }
        // The host writes its own copy first; guests get the same id through the broadcast below.
        speaker.dialogueId = pick.DialogueId;
        Send(new CutStamp(spawned.Id.Raw, pick.DialogueId, plate: null), pick);
    }

    /// <summary>The stock car drives off unchanged; its driver gets the pack's dialogue and plate.</summary>
    private void StampDriver(NetworkObject spawned, int night)
    {
        // The search includes inactive children, so a car component that is still disabled is
        // found.
        Car? car = spawned.gameObject == null ? null : spawned.gameObject.GetComponentInChildren<Car>(true);
        DialogueInteractable? driver = car == null ? null : car.npc;
        if (driver == null)
        {
            return;
        }
        CutBodySpec? pick = CutRoster.For(
            CutBodyKind.CarDriver,
            driver.dialogueId,
            night,
            IsSpent,
            UnityEngine.Random.value,
            ThiefChance);
        if (pick is null || !Ready(pick))
        {
            return;
        }
        // The driver is written before the send so the host's copy already matches what the guests
        // will receive.
        Write(car, driver, pick.DialogueId, pick.Plate);
        Send(new CutStamp(spawned.Id.Raw, pick.DialogueId, pick.Plate), pick);
    }

    /// <summary>
    /// A body is only worth drawing when the pack is open and its dialogue is in the table.
    /// </summary>
    private bool Ready(CutBodySpec spec)
    {
        // A closed pack means the text the dialogue needs is missing on some machine, so no body
        // is drawn.
        if (!_pack.Open)
        {
            return false;
        }
        if (GameText.HasDialogue(spec.DialogueId))
        {
            return true;
        }
        LogOnce(spec.DialogueId + " is not in the dialogue table, so that body stays the game's own");
        return false;
    }

    private void Send(CutStamp stamp, CutBodySpec spec)
    {
        // The body is marked spent before the broadcast, so a failure further on cannot hand out
        // the same body again in this slot.
        MarkSpent(spec);
        // The stamp is kept for tonight so a guest who joins later can be sent it in
        // OnGuestGreeted.
        _tonight.Add(stamp);
        Diagnostics.Doing("cut stamp " + stamp.ToString());
        // Broadcast assumes Apply has run; the stamp paths only run while _live is set, and Apply
        // sets _live only after _channel.
        _channel!.Broadcast(WireMessageId.CutIdentity, stamp.Encode());
        Log.Info("night " + (CurrentDayManager.Instance?.curDay ?? 0) + ": " + stamp.ToString());
        Night.NightPlanModule.Note(spec.Kind == CutBodyKind.Thief
            ? "a thief of the pack's"
            : "a new driver at the pump (" + spec.Plate + ")");
    }

    /// <summary>
    /// The driver's dialogue id, and with a plate the car's plate, its display name from the car
    /// database (the plate itself when there is none) and the sign.
    /// </summary>
    private static void Write(Car car, DialogueInteractable driver, string dialogueId, string? plate)
    {
        driver.dialogueId = dialogueId;
        if (string.IsNullOrEmpty(plate))
        {
            return;
        }
        car.carLicencePlate = plate;
        JSONAccess? database = JSONAccess.Instance;
        // A missing database, a blank name or a missing-text marker all fall back to the raw
        // plate, so the sign is never empty.
        string? localized = database == null ? plate : database.GetCarDatabaseInnerName(plate);
        if (string.IsNullOrWhiteSpace(localized) || MissingText.IsMissing(localized))
        {
            localized = plate;
        }
        car.localizedCarLicencePlate = localized;
        if (car.licensePlate != null)
        {
            car.licensePlate.text = localized;
        }
    }

    /// <summary>
    /// One flag per body and save slot: <c>"&lt;slot&gt;OvertimeCut.&lt;id&gt;"</c>.
    /// </summary>
    private static string FlagFor(CutBodySpec spec) =>
        SaveManager.CurrentSaveSlot + "OvertimeCut." + spec.DialogueId;

    private static bool IsSpent(string dialogueId)
    {
        CutBodySpec? spec = CutRoster.Find(dialogueId);
        // The flag is 1 once the body is spent and defaults to 0; an id that is not in the roster
        // never counts as spent.
        return spec is not null && PlayerPrefs.GetInt(FlagFor(spec), 0) == 1;
    }

    private static void MarkSpent(CutBodySpec spec) => PlayerPrefs.SetInt(FlagFor(spec), 1);

    /// <summary>A guest walking in gets tonight's stamps.</summary>
    private void OnGuestGreeted(PlayerRef player)
    {
        if (_tonight.Count == 0 || !GameRefs.IsHost)
        {
            return;
        }
        // Each stamp is sent only to the newcomer and in order, so guests that are already here
        // are not written a second time.
        foreach (CutStamp stamp in _tonight)
        {
            _channel!.SendToPlayer(player, WireMessageId.CutIdentity, stamp.Encode());
        }
    }

    // -------------------------------------------------------------- replica side

    private void OnIdentity(int senderPlayerId, byte[] payload)
    {
        if (!CutStamp.TryDecode(payload, out CutStamp got))
        {
            Log.Warning("dropped an identity that did not decode");
            return;
        }
        CustomerStamp carried = new(
            got.ObjectId,
            0,
            got.DialogueId,
            got.Plate.Length == 0 ? "-" : got.Plate);
        // Returning false from TryWrite means the object is not here yet; the ledger holds the
        // stamp, with room for 16, until a later Drain.
        if (_ledger.Accept(carried, TryWrite) == StampOutcome.Deferred)
        {
            Log.Verbose("holding " + got.ToString() + " until that object arrives");
        }
    }

    /// <summary>
    /// Find the object on this machine and say who it is: a car's driver gets the dialogue and,
    /// when one came along, the plate; any other body gets the dialogue alone.
    /// </summary>
    private bool TryWrite(CustomerStamp carried)
    {
        NetworkRunner? runner = GameRefs.Runner;
        if (runner == null)
        {
            return false;
        }
        // A false result defers the stamp; an object that spawns later can still be found when a
        // speaker starts.
        if (!runner.TryFindObject(new NetworkId { Raw = carried.ObjectId }, out NetworkObject found) || found == null)
        {
            return false;
        }
        string? plate = carried.DatabaseName == "-" ? null : carried.DatabaseName;
        // A car is checked before a plain speaker, because the car's npc is the driver that the
        // plate belongs with.
        Car? car = found.gameObject == null ? null : found.gameObject.GetComponentInChildren<Car>(true);
        if (car != null && car.npc != null)
        {
            Write(car, car.npc, carried.DialogueId, plate);
            return true;
        }
        DialogueInteractable? speaker = NpcCatalogue.Speaker(found.gameObject);
        if (speaker == null)
        {
            LogOnce("the object named by " + carried.DialogueId + " has nothing to speak through");
            // True is returned even though nothing was written: the object exists, so keeping the
            // stamp would only retry it for nothing.
            return true;
        }
        speaker.dialogueId = carried.DialogueId;
        return true;
    }

    /// <summary>A speaker starting is the moment a held identity gets its second chance.</summary>
    private void RetryHeldStamps()
    {
        if (_ledger.PendingCount > 0)
        {
            _ledger.Drain(TryWrite);
        }
    }

    private void OnSceneReady()
    {
        // Object ids from the last scene mean nothing now, so held and sent stamps are dropped
        // together with any half-done arming.
        _ledger.NewNight();
        _tonight.Clear();
        _armed = null;
        _justSpawned = null;
    }

    /// <summary>
    /// The report's icon array needs a slot for the id. A slot a pack body owns but that has no
    /// icon borrows the portrait of the body's donor dialogue; a missing slot widens the array,
    /// filling the new pack slots the same way.
    /// </summary>
    private void MakeRoomForTheRow(EndOfDayReport report, int id)
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Sprite>? icons = report == null ? null : report.npcIcons;
        if (icons == null || id < 0)
        {
            return;
        }
        // The id is inside the array: only an empty slot owned by a pack body is filled, and only
        // from a donor index that is also inside the array.
        if (id < icons.Length)
        {
            CutBodySpec? covered = CutRoster.Find(id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (covered != null && icons[id] == null && int.TryParse(covered.DonorDialogueId, out int fellBackTo)
                && fellBackTo >= 0 && fellBackTo < icons.Length)
            {
                icons[id] = icons[fellBackTo];
            }
            return;
        }
        // Length is id + 1 so that icons[id] exists. For example, 40 icons and id 43 give 44
        // slots, where 40 to 43 get donor portraits or stay null.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Sprite> widened = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Sprite>(id + 1);
        for (int i = 0; i < icons.Length; i++)
        {
            widened[i] = icons[i];
        }
        for (int i = icons.Length; i <= id; i++)
        {
            CutBodySpec? body = CutRoster.Find(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Donors are only taken from the old array, so a new slot never copies another new
            // slot.
            if (body != null && int.TryParse(body.DonorDialogueId, out int portrait)
                && portrait >= 0 && portrait < icons.Length)
            {
                widened[i] = icons[portrait];
            }
        }
        // The widened array takes the place of the report's array, so later rows see the added
        // length.
        report.npcIcons = widened;
    }

    private void LogOnce(string message)
    {
        if (_loggedProblems.Add(message))
        {
            Log.Warning(message);
        }
    }

    // ----------------------------------------------------------------- patches

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SpawnThief))]
    internal static class ThiefDuePatch
    {
        /// <summary>
        /// The prefix arms the catch and the postfix stamps it; any spawn inside SpawnThief is
        /// caught between the two.
        /// </summary>
        private static void Prefix() => _live?.Arm(CutBodyKind.Thief);
        private static void Postfix() => _live?.StampTheSpawn();
    }

    [HarmonyPatch(typeof(CurrentDayManager), nameof(CurrentDayManager.SpawnCar))]
    internal static class CarDuePatch
    {
        private static void Prefix() => _live?.Arm(CutBodyKind.CarDriver);
        private static void Postfix() => _live?.StampTheSpawn();
    }

    /// <summary>
    /// The spawn's return is the network object; the catch is armed an instant ago by the calls
    /// above, so ordinary spawns pass through untouched.
    /// </summary>
    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.SpawnItem))]
    internal static class ItemSpawnedPatch
    {
        private static void Postfix(NetworkObject __result)
        {
            // Without an armed catch every other SpawnItem goes through untouched.
            if (_live is { _armed: not null })
            {
                _live.CatchTheSpawn(__result);
            }
        }
    }

    /// <summary>Held identities beat their object; a speaker starting is the second chance.</summary>
    [HarmonyPatch(typeof(DialogueInteractable), nameof(DialogueInteractable.Start))]
    internal static class SpeakerStartedPatch
    {
        /// <summary>
        /// The prefix runs before the speaker's own Start, so a held dialogue id is in place before
        /// the body begins speaking.
        /// </summary>
        private static void Prefix() => _live?.RetryHeldStamps();
    }

    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnSceneLoadDone))]
    internal static class SceneReadyPatch
    {
        private static void Postfix() => _live?.OnSceneReady();
    }

    /// <summary>Room in the icon array for the id, before the report shows the row.</summary>
    [HarmonyPatch(typeof(EndOfDayReport), nameof(EndOfDayReport.Rpc_ShowNextCharacter))]
    internal static class ReportRoomPatch
    {
        private static void Prefix(EndOfDayReport __instance, int id) => _live?.MakeRoomForTheRow(__instance, id);
    }
}
