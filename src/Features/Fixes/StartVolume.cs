namespace Overtime.Features.Fixes;

using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

/// <summary>
/// Starts the session at the levels the player chose last time.
/// </summary>
///
/// <remarks>
/// The game keeps them in PlayerPrefs the whole time, the sliders read them and
/// the in-game menu writes them back, but nothing reads them into the running
/// mixers until a gameplay scene does it from its Awake. The studio splash and
/// the main menu start at the mixer's own 0 dB default while PlayerPrefs holds
/// the chosen level, so they open louder than the stored setting until the
/// first gameplay scene loads.
///
/// Nothing is written to the shared MusicVolume and SFXVolume prefs; they are
/// only read.
/// </remarks>
internal static class StartVolume {
    private static readonly ModuleLog Log = Core.Log.For("Fixes");

    private static AudioMixer _mixer;
    private static UnityAction<Scene, LoadSceneMode> _listener;

    public static void OnSplash(VideoPlayer video) {
        // If the prefs are missing both default to 1.0.
        float music = PlayerPrefs.GetFloat("MusicVolume", 1.0f);
        float sfx = PlayerPrefs.GetFloat("SFXVolume", 1.0f);

        bool mixed = ApplyMixer(music, sfx);
        string splash = ApplyVideo(video, sfx);

        Log.Info("start volume: music " + music.ToString("0.00") + ", sfx " + sfx.ToString("0.00") +
            (mixed ? ", mixer set" : ", no mixer loaded yet") + ", splash " + splash);

        // The scene listener is added only once, however many times the splash starts.
        if (_listener == null) {
            // The managed handler has to be converted to a Unity delegate before it can go on the
            // native event.
            _listener = DelegateSupport.ConvertDelegate<UnityAction<Scene, LoadSceneMode>>(new Action<Scene, LoadSceneMode>(OnSceneLoaded));
            SceneManager.sceneLoaded += _listener;
        }
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
        string name = scene.name;
        // The first scene after the menu removes the listener for good.
        if (!SavedVolume.IsBeforeMenu(name)) {
            // Every gameplay scene's own Awake reads and rebinds the mixer from then on.
            SceneManager.sceneLoaded -= _listener;
            _listener = null;
            _mixer = null;
            return;
        }

        if (!FixesModule.SavedVolumeOn) {
            return;
        }

        float music = PlayerPrefs.GetFloat("MusicVolume", 1.0f);
        float sfx = PlayerPrefs.GetFloat("SFXVolume", 1.0f);

        if (ApplyMixer(music, sfx)) {
            Log.Verbose("start volume: mixer held at the saved levels on " + name);
        }
    }

    private static bool ApplyMixer(float music, float sfx) {
        AudioMixer mixer = FindMixer();
        if (mixer == null) {
            return false;
        }

        TurnDown(mixer, "Music", music);
        TurnDown(mixer, "SFX", sfx);
        return true;
    }

    /// Only ever quietens: whichever of the level and the stock startup offset is lower.
    private static void TurnDown(AudioMixer mixer, string parameter, float level) {
        float stored = SavedVolume.ToDecibels(level);

        float current;
        // A parameter that cannot be read is set straight to the stored level.
        float value = mixer.GetFloat(parameter, out current) ? SavedVolume.Quieter(current, stored) : stored;
        mixer.SetFloat(parameter, value);
    }

    private static AudioMixer FindMixer() {
        // The cached mixer is kept until the first gameplay scene clears it.
        if (_mixer != null) {
            return _mixer;
        }

        foreach (AudioMixer candidate in Resources.FindObjectsOfTypeAll<AudioMixer>()) {
            // The group is looked up inside the mixer whose name is SFX.
            if (candidate != null && candidate.name == "SFX") {
                _mixer = candidate;
                break;
            }
        }

        return _mixer;
    }

    /// Moves the clip's own SFX slider over, since the player has not sampled the preference yet.
    private static string ApplyVideo(VideoPlayer video, float level) {
        if (video == null) {
            return "has no player";
        }

        VideoAudioOutputMode mode = video.audioOutputMode;
        ushort count = video.controlledAudioTrackCount;

        if (mode == VideoAudioOutputMode.Direct) {
            // Track 0's volume before and after goes in the log.
            float before = count > 0 ? video.GetDirectAudioVolume(0) : 0.0f;

            for (ushort track = 0; track < count; track++) {
                video.SetDirectAudioVolume(track, SavedVolume.ScaleDirect(video.GetDirectAudioVolume(track), level));
            }

            return "direct, " + count + " track(s), " + before.ToString("0.000") + " to " + (count > 0 ? video.GetDirectAudioVolume(0) : 0.0f).ToString("0.000");
        }

        if (mode == VideoAudioOutputMode.AudioSource) {
            AudioMixerGroup group = FindSfxGroup();
            int routed = 0;

            for (ushort track = 0; track < count; track++) {
                AudioSource source = video.GetTargetAudioSource(track);
                // Sources that already have a mixer group are left alone; only unrouted ones are
                // moved to the SFX group.
                if (source == null || source.outputAudioMixerGroup != null) {
                    continue;
                }

                if (group != null) {
                    source.outputAudioMixerGroup = group;
                    routed++;
                }
            }

            return "through an audio source, " + routed + " routed to the SFX group";
        }

        return "has no sound (" + mode + ")";
    }

    private static AudioMixerGroup FindSfxGroup() {
        AudioMixer mixer = FindMixer();
        if (mixer == null) {
            return null;
        }

        Il2CppArrayBase<AudioMixerGroup> groups = mixer.FindMatchingGroups("SFX");
        for (int i = 0; i < groups.Length; i++) {
            AudioMixerGroup group = groups[i];
            if (group != null && group.name == "SFX") {
                return group;
            }
        }

        return null;
    }
}
