namespace Overtime.Logic;

/// <summary>What a voice recorder is set to: sample rate in Hz, frame length in microseconds, bits per second, and voice detection.</summary>
public readonly record struct MicState(int SampleRateHz, int FrameDurationUs, int Bitrate, bool VoiceDetection);
