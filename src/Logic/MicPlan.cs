using System.Globalization;

namespace Overtime.Logic;

/// <summary>
/// What the voice recorder is set to: the game's own values while Studio Mic is off, the chosen
/// ones while it is on, and which WebRTC processing runs.
/// </summary>
public sealed class MicPlan
{
    /// <summary>Sample rates in Hz that Opus takes.</summary>
    public static readonly IReadOnlyList<string> SampleRateChoices = new[] { "8000", "12000", "16000", "24000", "48000" };

    /// <summary>Frame lengths in milliseconds that Opus takes.</summary>
    public static readonly IReadOnlyList<string> FrameMsChoices = new[] { "10", "20", "40", "60" };

    /// <summary>Opus's audio application (2049); the game's own with Studio Mic off.</summary>
    private const int AudioApplication = 2049;

    public static int ApplicationFor(bool studioMic, int asked) => studioMic ? AudioApplication : asked;

    private MicPlan(MicState recorder, bool tuned, bool noiseSuppression, bool highPass, bool autoGain, bool echoCancel)
    {
        Recorder = recorder;
        Tuned = tuned;
        NoiseSuppression = noiseSuppression;
        HighPass = highPass;
        AutoGain = autoGain;
        EchoCancel = echoCancel;
    }

    /// <summary>What the recorder is set to.</summary>
    public MicState Recorder { get; }

    /// <summary>Studio Mic is on, so the chosen values stand in for the game's.</summary>
    public bool Tuned { get; }

    public bool NoiseSuppression { get; }
    public bool HighPass { get; }
    public bool AutoGain { get; }
    public bool EchoCancel { get; }

    /// <summary>Any WebRTC processing runs.</summary>
    public bool Processing => NoiseSuppression || HighPass || AutoGain || EchoCancel;

    /// <summary>
    /// The game's own values with no settings or Studio Mic off. On, the chosen sample rate and
    /// frame length (the game's where the text is not a choice), the bitrate kept within what Opus
    /// takes, and voice detection off while Always Send is on.
    /// </summary>
    public static MicPlan For(MicSettings? settings, MicState game)
    {
        if (settings == null || !settings.StudioMic)
            return new MicPlan(game, false, false, false, false, false);

        int rate = Choice(SampleRateChoices, settings.SampleRate, out int hz) ? hz : game.SampleRateHz;
        int frame = Choice(FrameMsChoices, settings.FrameMs, out int ms) ? ms * 1000 : game.FrameDurationUs;
        int bitrate = Math.Clamp(settings.Bitrate, MinBitrate, MaxBitrate);
        var recorder = new MicState(rate, frame, bitrate, !settings.AlwaysSend && game.VoiceDetection);
        return new MicPlan(recorder, true, settings.NoiseSuppression, settings.HighPass, settings.AutoGain, settings.EchoCancel);
    }

    public static string Describe(MicState state, string microphone) =>
        state.SampleRateHz.ToString(CultureInfo.InvariantCulture) + " Hz, "
        + (state.FrameDurationUs / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " ms frames, "
        + state.Bitrate.ToString(CultureInfo.InvariantCulture) + " bps, voice detection "
        + (state.VoiceDetection ? "on" : "off") + ", " + microphone + " microphone";

    public string DescribeProcessing()
    {
        if (!Processing) return "no WebRTC processing";
        var parts = new List<string>();
        if (NoiseSuppression) parts.Add("noise suppression");
        if (HighPass) parts.Add("high pass");
        if (AutoGain) parts.Add("auto gain");
        if (EchoCancel) parts.Add("echo cancel");
        return "WebRTC " + string.Join(", ", parts);
    }

    private const int MinBitrate = 6000;
    private const int MaxBitrate = 510000;

    private static bool Choice(IReadOnlyList<string> choices, string? text, out int value)
    {
        value = 0;
        var chosen = text?.Trim();
        return chosen != null && choices.Contains(chosen)
            && int.TryParse(chosen, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
