using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;
using Photon.Voice;
using Photon.Voice.Unity;
using POpusCodec;
using POpusCodec.Enums;

namespace Overtime.Features.Voice;

/// <summary>Tunes the local mic recorder, its WebRTC processing and its encoder from the mod's settings.</summary>
internal sealed class VoiceModule : ModuleBase
{
    /// <summary>The config section this feature's keys live in.</summary>
    private const string Section = "55 Voice";

    /// <summary>The Opus signal value for music.</summary>
    private const int OpusSignalMusic = 3002;

    /// <summary>The keys this feature owns in the mod's group, for watching and unwatching together.</summary>
    private static readonly string[] Keys =
    {
        "Studio Mic",
        "Mic Bitrate",
        "Mic Sample Rate",
        "Mic Frame Ms",
        "Mic Always Send",
        "Mic Noise Suppression",
        "Mic High Pass",
        "Mic Auto Gain",
        "Mic Echo Cancel",
    };

    /// <summary>The instance the Harmony hooks read, since a postfix cannot be pointed at one.</summary>
    private static VoiceModule _live;

    private readonly OvertimeConfig _config;
    private readonly Action _reapply;

    /// <summary>The recorder we last tuned, so the same recorder is not read twice.</summary>
    private Recorder _recorder;

    /// <summary>The recorder's settings as the game set them.</summary>
    private MicState _game;

    /// <summary>What the game last asked of voice detection.</summary>
    private bool? _detectionAsked;

    /// <summary>Creates the module with the mod's config.</summary>
    /// <param name="config">The mod's config, read by the key getters and watched for any change.</param>
    public VoiceModule(OvertimeConfig config)
        : base("Voice")
    {
        _config = config;
        _reapply = Reapply;
    }

    protected override IEnumerable<Type> PatchTypes
    {
        get
        {
            yield return typeof(RecorderReadyPatch);
            yield return typeof(InputModePatch);
            yield return typeof(EncoderCreatePatch);
        }
    }

    private bool StudioMic => _config.GetBool(Section, "Studio Mic");

    protected override void Apply()
    {
        // Set before the watches, so hooks that fire from here on reach this instance.
        _live = this;
        foreach (string key in Keys)
        {
            _config.Watch(Section, key, _reapply);
        }
    }

    protected override void Revert()
    {
        foreach (string key in Keys)
        {
            _config.Unwatch(Section, key, _reapply);
        }

        // Puts the game's own settings back on the recorder.
        if (HasRecorder)
        {
            // Default settings with the game's state plan the game's own values, restarting so
            // they take effect.
            Tune(MicPlan.For(default(MicSettings), _game), restart: true);
        }

        // Cleared so that a later Apply retunes the next recorder rather than skipping it as
        // already seen.
        _recorder = null;
        _live = null;
    }

    private bool HasRecorder => _recorder != null && _recorder.WasCollected is false;

    private MicSettings Settings() => new(
        StudioMic,
        _config.GetInt(Section, "Mic Bitrate"),
        _config.GetChoice(Section, "Mic Sample Rate"),
        _config.GetChoice(Section, "Mic Frame Ms"),
        _config.GetBool(Section, "Mic Always Send"),
        _config.GetBool(Section, "Mic Noise Suppression"),
        _config.GetBool(Section, "Mic High Pass"),
        _config.GetBool(Section, "Mic Auto Gain"),
        _config.GetBool(Section, "Mic Echo Cancel"));

    /// <summary>Reads what the recorder is set to.</summary>
    /// <param name="recorder">The recorder to read.</param>
    private static MicState Read(Recorder recorder) => new(
        (int)recorder.SamplingRate,
        (int)recorder.FrameDuration,
        recorder.Bitrate,
        recorder.VoiceDetection);

    /// <summary>Reads what the game set on a recorder, and tunes it.</summary>
    /// <param name="recorder">The recorder the game has just configured.</param>
    private void OnRecorderReady(Recorder recorder)
    {
        // UserData can be set more than once on one recorder, and rereading after tuning would
        // take our values for the game's.
        if (recorder == _recorder)
        {
            return;
        }

        _recorder = recorder;

        MicState game = Read(recorder);

        // The detection the game last asked for wins over what the recorder holds.
        _game = new(game.SampleRateHz, game.FrameDurationUs, game.Bitrate, _detectionAsked ?? game.VoiceDetection);
        Log.Info("mic: game default " + MicPlan.Describe(game, recorder.MicrophoneType.ToString()));
        Tune(MicPlan.For(Settings(), _game), restart: false);
    }

    /// <summary>Records what the player chose, so the recorder can turn with it.</summary>
    /// <param name="voiceDetection">Whether voice detection was asked for.</param>
    private void OnInputMode(bool voiceDetection)
    {
        _detectionAsked = voiceDetection;
        // Only detection changes, and the game's other values are kept.
        _game = new(_game.SampleRateHz, _game.FrameDurationUs, _game.Bitrate, voiceDetection);

        if (HasRecorder)
        {
            // Only detection is set, with no restart.
            _recorder.VoiceDetection = MicPlan.For(Settings(), _game).Recorder.VoiceDetection;
        }
    }

    /// <summary>A setting changed, so put the plan to the recorder we already have.</summary>
    private void Reapply()
    {
        if (HasRecorder)
        {
            Tune(MicPlan.For(Settings(), _game), restart: true);
        }
    }

    /// <summary>Sets the recorder the game built to the plan, restarting the capture if asked.</summary>
    /// <param name="plan">What the recorder is to be.</param>
    /// <param name="restart">Whether to restart the recording so the change takes effect.</param>
    private void Tune(MicPlan plan, bool restart)
    {
        Recorder recorder = _recorder;
        WebRtcAudioDsp dsp = recorder.GetComponent<WebRtcAudioDsp>();

        if (plan.Processing)
        {
            if (dsp == null)
            {
                dsp = recorder.gameObject.AddComponent<WebRtcAudioDsp>();
            }

            dsp.enabled = true;
            dsp.AEC = plan.EchoCancel;
            // Kept off whatever the settings say, as is VAD below.
            dsp.AecHighPass = false;
            dsp.AGC = plan.AutoGain;
            dsp.NoiseSuppression = plan.NoiseSuppression;
            dsp.HighPass = plan.HighPass;
            dsp.VAD = false;
            dsp.Bypass = false;
        }
        else if (dsp != null)
        {
            // Disabled, not removed, so a later plan turns it back on.
            dsp.enabled = false;
        }

        recorder.VoiceDetection = plan.Recorder.VoiceDetection;
        recorder.SamplingRate = (SamplingRate)plan.Recorder.SampleRateHz;
        recorder.FrameDuration = (OpusCodec.FrameDuration)plan.Recorder.FrameDurationUs;
        recorder.Bitrate = plan.Recorder.Bitrate;

        if (restart)
        {
            recorder.RestartRecording();
        }

        Log.Info("mic: now "
            + MicPlan.Describe(Read(recorder), recorder.MicrophoneType.ToString())
            + ", " + plan.DescribeProcessing()
            + (plan.Tuned
                ? ", encoder audio mode"
                : ", encoder as the game builds it"));
    }

    /// <summary>Sets complexity, bandwidth, signal, VBR constraint and in-band FEC on an encoder just opened.</summary>
    /// <param name="handle">The encoder that was opened.</param>
    private void TuneEncoder(nint handle)
    {
        int complexity = Wrapper.opus_encoder_ctl_set(handle, OpusCtlSetRequest.OPUS_SET_COMPLEXITY_REQUEST, 10);
        int band = Wrapper.opus_encoder_ctl_set(handle, OpusCtlSetRequest.OPUS_SET_MAX_BANDWIDTH_REQUEST, 1105);
        int signal = Wrapper.opus_encoder_ctl_set(handle, OpusCtlSetRequest.OPUS_SET_SIGNAL_REQUEST, OpusSignalMusic);
        int constraint = Wrapper.opus_encoder_ctl_set(handle, OpusCtlSetRequest.OPUS_SET_VBR_CONSTRAINT_REQUEST, 0);
        int set = POpusCodec.Wrapper.opus_encoder_ctl_set(handle, OpusCtlSetRequest.OPUS_SET_INBAND_FEC_REQUEST, 1);

        // Any nonzero result logs all five codes together and skips the success line.
        if (complexity != 0 || band != 0 || signal != 0 || constraint != 0 || set != 0)
        {
            Log.Warning("mic: Opus refused part of the tuning (complexity " + complexity + ", bandwidth " + band + ", signal " + signal + ", vbr " + constraint + ", fec " + set + ")");
            return;
        }

        Log.Info("mic: encoder audio mode, complexity 10, full band, unconstrained VBR, FEC on");
    }

    /// <summary>Runs whenever a recorder's UserData is set, after the game has configured it.</summary>
    internal static class RecorderReadyPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Patched as the property setter, which the code treats as the point where the game
            // has finished configuring the recorder.
            yield return AccessTools.PropertySetter(typeof(Recorder), "UserData");
        }

        private static void Postfix(Recorder __instance)
            => _live?.OnRecorderReady(__instance);
    }

    /// <summary>Reads which voice detection the player picked.</summary>
    [HarmonyPatch(typeof(DissonanceInputModeDropdown), "SetRecorder")]
    internal static class InputModePatch
    {
        /// <summary>
        /// Reads the argument only; the dropdown itself is not touched.
        /// </summary>
        private static void Postfix(bool voiceDetection)
            => _live?.OnInputMode(voiceDetection);
    }

    /// <summary>Picks the application an encoder is created with, and tunes it once opened.</summary>
    [HarmonyPatch(typeof(Wrapper), "opus_encoder_create")]
    internal static class EncoderCreatePatch
    {
        private static void Prefix(ref OpusApplicationType application)
        {
            VoiceModule instance = _live;
            if (instance is not null)
            {
                // The game's requested application is passed in, so MicPlan can leave it unchanged
                // when the studio mic is off.
                application = (OpusApplicationType)MicPlan.ApplicationFor(instance.StudioMic, (int)application);
            }
        }

        /// <summary>With the studio mic on, the opened encoder is tuned too.</summary>
        private static void Postfix(nint __result)
        {
            if (_live is { StudioMic: true } instance)
            {
                instance.TuneEncoder(__result);
            }
        }
    }
}
