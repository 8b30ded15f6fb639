using HarmonyLib;
using Il2CppInterop.Runtime;
using Overtime.Integration;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Overtime.Features.Fixes;

/// <summary>
/// The video menu's back button calls the pause menu's BackButtonPressed, the address that
/// ModSettingsMenu patches. Where ModSettingsMenu is installed, those persistent calls are
/// switched off and replaced by a listener that calls the pause menu's own back body directly.
/// </summary>
internal static class VideoBackRewire
{
    private static readonly ModuleLog Log = Overtime.Core.Log.For("Fixes");

    [HarmonyPatch(typeof(MainMenu), nameof(MainMenu.Start))]
    internal static class MainMenuStartPatch
    {
        private static void Postfix() => OnMainMenuStart();
    }

    public static void OnMainMenuStart()
    {
        // Without ModSettingsMenu the back button's original call works, so nothing is touched.
        if (!FixesModule.VideoBackOn || !ModSettingsMenuBridge.IsInstalled())
        {
            return;
        }
        var rewired = 0;
        // Inactive buttons are included, since the video menu may be hidden when the main menu
        // starts.
        foreach (var button in UnityEngine.Object.FindObjectsOfType<Button>(true))
        {
            rewired += Rewire(button);
        }
        if (rewired > 0)
        {
            Log.Info("video back button calls the menu's own back body directly, " + rewired + " call(s) moved off the address ModSettingsMenu patches");
            return;
        }
        // Say what was found rather than nothing, in case the game's wiring changes.
        Log.Verbose("video back button: nothing on this menu calls BackButtonPressed");
    }

    private static int Rewire(Button button)
    {
        var clicked = button == null ? null : button.onClick;
        var count = clicked is null ? 0 : clicked.GetPersistentEventCount();
        if (count == 0)
        {
            return 0;
        }
        // Snapshot every target first, before any call is switched off or added.
        var snapshot = new List<(string? Type, string Method)>(count);
        for (var i = 0; i < count; i++)
        {
            var target = clicked!.GetPersistentTarget(i);
            snapshot.Add((target == null ? null : target.GetIl2CppType().Name, clicked.GetPersistentMethodName(i)));
        }
        var rewired = 0;
        foreach (var index in PersistentCallRewire.ToDisable(snapshot))
        {
            var target = clicked!.GetPersistentTarget(index);
            // ToDisable works on type names only; the cast confirms the target really is a
            // PauseMenu before its call is switched off.
            var pause = target == null ? null : target.TryCast<PauseMenu>();
            if (pause == null)
            {
                continue;
            }
            // The persistent call stays in place, only switched off, so later indices on this
            // button are not shifted.
            clicked.SetPersistentListenerState(index, UnityEventCallState.Off);
            clicked.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new System.Action(() =>
            {
                // The captured menu may be destroyed by the time the button is clicked; Unity's
                // null check skips the call then.
                if (pause != null)
                {
                    pause.BackPressed_Internal();
                }
            })));
            rewired++;
        }
        return rewired;
    }
}
