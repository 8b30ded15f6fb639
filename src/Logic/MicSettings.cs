namespace Overtime.Logic;

/// <summary>
/// The player's 55 Voice settings as read: the Studio Mic master switch, the bitrate, the sample
/// rate and frame length choices as their text, and the send and WebRTC switches.
/// </summary>
public sealed record MicSettings(
    bool StudioMic,
    int Bitrate,
    string SampleRate,
    string FrameMs,
    bool AlwaysSend,
    bool NoiseSuppression,
    bool HighPass,
    bool AutoGain,
    bool EchoCancel);
