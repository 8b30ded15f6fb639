namespace Overtime.Features.Fixes;

using System.Diagnostics;
using System.Threading;
using HarmonyLib;
using Overtime.Core;

/// <summary>
/// Guarantees the game ends once you confirm quit to desktop.
/// </summary>
///
/// <remarks>
/// The watchdog arms on whichever handler fired so its diagnostics say where
/// you were when you quit.
/// </remarks>
internal static class QuitWatchdog {
    /// <summary>
    /// Twelve seconds for the game to close on its own before the process is ended.
    /// </summary>
    private const int GraceMilliseconds = 12000;
    private static int _armed;

    public static void Arm(string from) {
        // The exchange lets only the first quit start a thread; any later presses return here.
        if (!FixesModule.QuitWatchdogOn || Interlocked.Exchange(ref _armed, 1) == 1) {
            return;
        }

        Diagnostics.Marker("quit pressed from the " + from + ", watchdog armed");

        var watchdog = new Thread(() => {
            Thread.Sleep(GraceMilliseconds);

            try {
                Diagnostics.Marker("still running " + (GraceMilliseconds / 1000) + " s after quit, ending the process");
            } catch {
                // The log is already closed or the disk is gone. Ending the
                // process is the whole point, so this cannot be allowed to stop it.
            }

            Process.GetCurrentProcess().Kill();
        }) {
            // As a background thread the watchdog never keeps the process alive once it closes
            // normally.
            IsBackground = true,
            Name = "Overtime quit watchdog"
        };

        watchdog.Start();
    }

    [HarmonyPatch(typeof(MainMenu), nameof(MainMenu.QuitGame))]
    internal static class MenuQuitPatch {
        private static void Prefix() {
            Arm("main menu");
        }
    }

    /// <summary>
    /// The end menu's StartGame is also hooked as a quit.
    /// </summary>
    [HarmonyPatch(typeof(EndMenu), nameof(EndMenu.StartGame))]
    internal static class EndQuitPatch {
        private static void Prefix() {
            Arm("end menu");
        }
    }
}
