using HarmonyLib;
using Overtime.Logic;

namespace Overtime.Features.Fixes;

/// <summary>
/// Things the game itself is wasteful about, whether it happens to a guest or not. Two outcomes
/// were going further wrong for a guest than for a host; the rest are the game's own behaviour.
/// </summary>
internal static class VanillaGuards
{
    /// <summary>
    /// Clears what was remembered from the last session, so the picker's note is logged again
    /// in the next lobby rather than only in the first.
    /// </summary>
    public static void Reset()
    {
        _originalHostGone = false;
        _quietPickers = 0;
    }

    /// <summary>
    /// Every RPC here should run where it was invoked, or it should run on the host. A guest
    /// calling one does both, the host's copy arriving behind it. Returns whether the body
    /// should run.
    /// </summary>
    private static bool AllowSend(Fusion.NetworkBehaviour behaviour, string rpc)
    {
        if (!FixesModule.GuestHostRpcsOn || behaviour == null)
        {
            return true;
        }
        // Object is the behaviour's network object; a behaviour not yet spawned has none, so state
        // authority is only asked when it is there.
        var networkObject = behaviour.Object;
        var inNetwork = networkObject != null;
        if (!GuestRpcSend.ShouldSkip(behaviour.InvokeRpc, inNetwork, inNetwork && networkObject!.HasStateAuthority))
        {
            return true;
        }
        // Each RPC name is logged once per process; Reset does not clear this set, so later
        // sessions skip quietly.
        if (SkippedOnce.Add(rpc))
        {
            // The name logged is the string passed in by the patch, not read from the method, so
            // it must be kept in step with the patched RPC.
            Log.Verbose(rpc + " is the host's to send, the guest's own call was skipped (the host's copy arrives on its own)");
        }
        return false;
    }
    private static readonly ModuleLog Log = Overtime.Core.Log.For("Fixes");
    private static readonly HashSet<string> SkippedOnce = [];

    // ---- A call a client may not make, ignored rather than refused the hard way ----

    [HarmonyPatch(typeof(SpinWheelManager), nameof(SpinWheelManager.Rpc_SpawnToken))]
    internal static class SpawnTokenPatch
    {
        private static bool Prefix(SpinWheelManager __instance) => AllowSend(__instance, "Rpc_SpawnToken");
    }

    [HarmonyPatch(typeof(PlayerManager), nameof(PlayerManager.Rpc_ChangeHuntLight))]
    internal static class HuntLightPatch
    {
        private static bool Prefix(PlayerManager __instance) => AllowSend(__instance, "Rpc_ChangeHuntLight");
    }

    [HarmonyPatch(typeof(EventManager), nameof(EventManager.Rpc_SpawnChasingNathan))]
    internal static class ChasingNathanPatch
    {
        private static bool Prefix(EventManager __instance) => AllowSend(__instance, "Rpc_SpawnChasingNathan");
    }

    // ---- A shot before somebody has shopped, without giving them a line to shout ----

    [HarmonyPatch(typeof(Hittable), nameof(Hittable.Rpc_Hit))]
    internal static class ShotSpeakerPatch
    {
        private static void Prefix(Hittable __instance, out bool __state)
        {
            // False means the postfix leaves the flag alone; it is set true only once the flag has
            // really been pre-spent.
            __state = false;
            if (!FixesModule.ShotSpeakerGuardOn || __instance == null)
            {
                return;
            }
            var speaker = __instance.dialogueScript;
            if (!ShotLines.ShouldHoldBack(speaker != null, __instance.browseScript != null, __instance.alreadySaidShotDialogue))
            {
                return;
            }
            // Pre-spent, so the hit goes on to its dialogue-less branch; restored in the postfix.
            __instance.alreadySaidShotDialogue = true;
            // speaker is non-null here because ShouldHoldBack was given speaker != null and
            // returned true.
            speaker!.faceNearestPlayer = false;
            __state = true;
            Log.Verbose("shot " + __instance.name + ", who talks but has no shopping script, so the lines that need one were stepped over");
        }

        private static void Postfix(Hittable __instance, bool __state)
        {
            if (__state && __instance != null)
            {
                // Restored to false so a later hit, once the customer has a shopping script, can
                // still say its line.
                __instance.alreadySaidShotDialogue = false;
            }
        }
    }

    // ---- The report's list service, when a guest closes it ----

    /// <summary>
    /// Closing the report destroys the players-list service; when that service is already gone,
    /// the game's body is skipped rather than destroying it again. The null is written because a
    /// destroyed object is still held by reference in the field.
    /// </summary>
    [HarmonyPatch(typeof(EndOfDayReport), nameof(EndOfDayReport.OnDestroy))]
    internal static class ReportClosePatch
    {
        private static bool Prefix(EndOfDayReport __instance)
        {
            if (!FixesModule.ReportCloseGuardOn || __instance == null)
            {
                return true;
            }
            // Two checks are needed: "is not null" asks whether the field holds a reference at
            // all, while "!= null" uses Unity's overload, which is also false for a destroyed
            // object.
            var service = UIDService.Instance;
            var held = service is not null;
            var alive = held && service != null;
            if (ReportClose.RunGameBody(held, alive))
            {
                return true;
            }
            if (held)
            {
                // Only written when a reference was held; clearing it keeps later readers from
                // reaching the destroyed object.
                UIDService.Instance = null;
            }
            // The game's body is skipped, so the Destroyed flag it would have set is set here so
            // Fusion still treats this behaviour as destroyed.
            __instance.Flags |= Fusion.SimulationBehaviourRuntimeFlags.Destroyed;
            Log.Verbose("report closed with the player list service already gone, skipped destroying it again");
            return false;
        }
    }

    // ---- A customer leaving, when the host has already torn its conversation down ----

    /// <summary>
    /// When the customer's conversation is no longer on the network, telling it that it was
    /// closed would reach a network object that is gone, so the call is skipped.
    /// </summary>
    [HarmonyPatch(typeof(StoreBrowseBehaviour), nameof(StoreBrowseBehaviour.TurnOffInteractable))]
    internal static class LeavingCustomerPatch
    {
        private static bool Prefix(StoreBrowseBehaviour __instance)
        {
            if (!FixesModule.LeavingCustomerGuardOn || __instance == null)
            {
                return true;
            }
            var interactable = __instance.dialogueInteractable;
            // A null interactable leaves the game's own handling in place; only an interactable
            // whose network object is gone is stepped over.
            if (interactable == null || interactable.Object != null)
            {
                return true;
            }
            Log.Verbose(__instance.name + " left after its conversation was off the network, skipped telling nobody it was closed");
            return false;
        }
    }

    // ---- The "original host left before you" line ----

    /// <summary>
    /// The game posts this line to its steam error handler before ending the session; it is
    /// remembered so the end-of-session reason can say that the host left.
    /// </summary>
    [HarmonyPatch(typeof(PlatformManager_Steam), nameof(PlatformManager_Steam.SteamError))]
    internal static class HostGoneLinePatch
    {
        private const string OriginalHostGone = "Current lobby no longer has original host. Ending session.";

        private static void Prefix(string text)
        {
            // Matched by exact ordinal text, so any change to the game's wording stops this from
            // firing.
            if (FixesModule.HostLeftMessageOn && text == OriginalHostGone)
            {
                _originalHostGone = true;
            }
        }
    }

    private static bool _originalHostGone;
    private static int _quietPickers;

    /// <summary>
    /// Rewrites the end-of-session reason when the original host was gone, so the menu says
    /// the guest was disconnected from the host.
    /// </summary>
    [HarmonyPatch(typeof(PlatformManager_Steam), nameof(PlatformManager_Steam.HandleEndSessionReturn))]
    internal static class HostLeftPatch
    {
        private static void Prefix(ref NetworkErrors __0)
        {
            // The flag is taken and cleared before the setting is checked, so a stale flag never
            // carries into a later session even while the option is off.
            var hostIsGone = _originalHostGone;
            _originalHostGone = false;
            if (!FixesModule.HostLeftMessageOn)
            {
                return;
            }
            // Conversion goes through int so HostLeftMessage can decide without knowing
            // NetworkErrors; the reason is left as it was when hostIsGone is false.
            var corrected = (NetworkErrors)HostLeftMessage.Shown((int)__0, hostIsGone);
            if (corrected != __0)
            {
                Log.Info("the host left, so the menu will say disconnected from host rather than " + __0);
                __0 = corrected;
            }
        }
    }

    // ---- The microphone picker, waking before voice is running ----

    [HarmonyPatch(typeof(MicPickerDropdown), nameof(MicPickerDropdown.Awake))]
    internal static class MicPickerPatch
    {
        private static bool Prefix(MicPickerDropdown __instance)
        {
            if (!FixesModule.MicPickerQuietOn || __instance == null)
            {
                return true;
            }
            // A picker that already holds a voice connection, or has no dropdown at all, is left
            // to the game's own Awake.
            if (__instance.voiceConnection is not null
                || __instance.dropdown == null && __instance.GetComponent<TMPro.TMP_Dropdown>() == null)
            {
                return true;
            }
            // The search includes inactive objects, so a voice connection that exists but is
            // switched off still lets Awake run.
            if (UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.Of<Photon.Voice.Unity.VoiceConnection>(), true) != null)
            {
                return true;
            }
            __instance.enabled = false;
            // Post-increment: only the first quiet picker since Reset is logged; later ones only
            // add to the count.
            if (_quietPickers++ == 0)
            {
                Log.Verbose("mic picker on a player object woke before voice was running, left off the way the game leaves it");
            }
            return false;
        }
    }
}
