/*
 * When a splash scene starts and IsWine holds, switches its VideoPlayer to a URL source pointing
 * at the VP8 file under the plugin folder. It then starts a SplashWatch with the time and whether
 * the copy is in use. OnTick runs on the driver's slow tick and follows the watch's verdict: go
 * back to the game's clip, carry on to the menu by calling the splash's OnPrepared, or stop once
 * done. The watch reads _prepared, which TakePrepared sets. The kernel32 imports and the
 * SetUrlInjected delegate type give a way to reach a native function by name.
 */
namespace Overtime.Features.Fixes;

using System;
using System.IO;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Overtime.Core;
using Overtime.Features.Polish;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// Points the studio splash at a VP8 copy of its clip under Wine.
/// </summary>
///
/// <remarks>
/// The game's splash clip is 4K H.264; under Wine the 1080p VP8 re-encode at
/// <see cref="FileName"/> plays instead.
/// </remarks>
internal static partial class SplashVideo {
    public const string FileName = "Content/splash/kwalee-splash.webm";

    private static readonly ModuleLog Log = Core.Log.For("Fixes");
    private static readonly SplashWatch Watch = new SplashWatch();
    /// <summary>
    /// One delegate instance is used for both AddSlow and RemoveSlow.
    /// </summary>
    private static readonly Action Tick = OnTick;

    private static SplashScreenScene _splash;
    private static bool _prepared;

    private static bool? _wine;

    private static SetUrlInjected _setUrl;

    /// The plugin folder has to be set before the menus begin, so it is set from the entry.
    internal static string PluginDirectory { get; set; }

    /// <summary>
    /// Returns true only on the first call after a splash starts; every later call returns false
    /// until OnSplashStart clears the flag again.
    /// </summary>
    internal static bool TakePrepared() {
        if (_prepared) {
            return false;
        }

        _prepared = true;
        return true;
    }

    public static void OnSplashStart(SplashScreenScene splash) {
        _splash = splash;
        // Cleared so a new splash waits for its own prepare, not the last one's.
        _prepared = false;

        VideoPlayer video = splash.vp;
        // The swap is attempted only with a player present and IsWine true. Otherwise the watch is
        // told the stock clip is playing.
        bool usingCopy = video != null && IsWine() && TrySwap(video);
        Watch.Begin(Time.realtimeSinceStartup, usingCopy);

        // Removing before adding keeps a repeated OnSplashStart from registering the tick twice.
        OvertimeDriver.RemoveSlow(Tick);
        OvertimeDriver.AddSlow(Tick);
    }

    private static bool TrySwap(VideoPlayer video) {
        // A null PluginDirectory leaves FileName as a relative path.
        string path = Path.Combine(PluginDirectory ?? string.Empty, FileName);
        if (!File.Exists(path)) {
            Log.Warning("splash: running under Wine but " + path + " is missing, so the stock 4K clip plays");
            return false;
        }

        try {
            video.source = VideoSource.Url;
            SetUrl(video, path);

            // In Direct audio mode, one controlled track is set and track 0 enabled for the URL
            // source.
            if (video.audioOutputMode == VideoAudioOutputMode.Direct) {
                video.controlledAudioTrackCount = 1;
                video.EnableAudioTrack(0, true);
            }
        } catch (Exception error) {
            Log.Warning("splash: could not point the player at the VP8 copy, the stock clip plays: " + error.Message);
            // On failure the source goes back to VideoClip. That step has its own guard, so a
            // second error cannot escape.
            try {
                video.source = VideoSource.VideoClip;
            } catch (Exception) {
                // The original stays as it was; nothing else was touched.
            }

            return false;
        }

        Log.Info("splash: running under Wine, playing the 1080p VP8 copy instead of the 4K H.264 clip");
        return true;
    }

    private static void OnTick() {
        SplashScreenScene splash = _splash;
        if (splash == null) {
            Stop();
            return;
        }

        // The watch gets real time since startup, so it does not depend on time scale, along with
        // the prepared flag.
        switch (Watch.Check(Time.realtimeSinceStartup, _prepared)) {
            case SplashStep.FallBackToClip: {
                // The seconds in these messages are literals here; they are not read from the
                // watch.
                float seconds = 4f;
                Log.Warning("splash: the VP8 copy did not prepare in " + seconds + " s, back to the game's clip");

                VideoPlayer candidate = splash.vp;
                try {
                    if (candidate != null) {
                        candidate.source = VideoSource.VideoClip;
                        candidate.Prepare();
                    }
                } catch (Exception error) {
                    Log.Warning("splash: could not switch back to the game's clip: " + error.Message);
                }

                break;
            }

            case SplashStep.GoOnWithoutVideo:
                Log.Warning("splash: no video prepared in " + 10f + " s, going on to the menu without it");
                // Stops the tick first so this step cannot repeat, then lets the splash carry on
                // as if its video had prepared.
                Stop();

                try {
                    splash.OnPrepared(splash.vp);
                } catch (Exception error) {
                    Log.Warning("splash: could not carry on past the splash: " + error.Message);
                }

                break;

            case SplashStep.Done:
                Stop();
                break;
        }
    }

    /// <summary>
    /// Removes the tick and clears _splash; a tick that still arrives sees null and stops again.
    /// </summary>
    private static void Stop() {
        OvertimeDriver.RemoveSlow(Tick);
        _splash = null;
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    internal static extern IntPtr GetModuleHandleW(string moduleName);

    [DllImport("kernel32", CharSet = CharSet.Ansi, BestFitMapping = false)]
    internal static extern IntPtr GetProcAddress(IntPtr module, string procName);

    /// <summary>
    /// Sequential layout keeps the pointer first and the length second, in declared order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ManagedSpan {
        public IntPtr Begin;
        public int Length;
    }

    private delegate void SetUrlInjected(IntPtr self, IntPtr value);
}
