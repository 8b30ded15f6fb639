// Stand-in for Photon Voice (Photon.Voice, Photon.Voice.Unity) and its Opus wrapper (POpusCodec) as the plugin uses
// them: a recorder whose settings hold what is set on them, its WebRTC processing component, and an encoder
// wrapper that keeps each opened encoder's application and requested settings in memory.
using UnityEngine;

namespace Photon.Voice
{
    public static class OpusCodec
    {
        /// <summary>Frame length in microseconds.</summary>
        public enum FrameDuration
        {
            Frame2dot5ms = 2500,
            Frame5ms = 5000,
            Frame10ms = 10000,
            Frame20ms = 20000,
            Frame40ms = 40000,
            Frame60ms = 60000,
        }
    }
}

namespace Photon.Voice.Unity
{
    using POpusCodec.Enums;

    public class VoiceConnection : MonoBehaviour { }

    public class Recorder : MonoBehaviour
    {
        public enum MicType
        {
            Unity,
            Photon,
        }

        public SamplingRate SamplingRate { get; set; } = SamplingRate.Sampling24000;
        public OpusCodec.FrameDuration FrameDuration { get; set; } = OpusCodec.FrameDuration.Frame20ms;
        public int Bitrate { get; set; } = 30000;
        public bool VoiceDetection { get; set; }
        public MicType MicrophoneType { get; set; } = MicType.Unity;

        /// <summary>Set by the game once it has configured the recorder.</summary>
        public object UserData { get; set; }

        public void RestartRecording() { }
    }

    public class WebRtcAudioDsp : MonoBehaviour
    {
        public bool AEC { get; set; }
        public bool AecHighPass { get; set; }
        public bool AGC { get; set; } = true;
        public bool Bypass { get; set; }
        public bool HighPass { get; set; }
        public bool NoiseSuppression { get; set; }
        public bool VAD { get; set; } = true;
    }
}

namespace POpusCodec.Enums
{
    public enum SamplingRate
    {
        Sampling08000 = 8000,
        Sampling12000 = 12000,
        Sampling16000 = 16000,
        Sampling24000 = 24000,
        Sampling48000 = 48000,
    }

    public enum OpusApplicationType
    {
        Voip = 2048,
        Audio = 2049,
        RestrictedLowDelay = 2051,
    }

    public enum OpusCtlSetRequest
    {
        OPUS_SET_MAX_BANDWIDTH_REQUEST = 4004,
        OPUS_SET_COMPLEXITY_REQUEST = 4010,
        OPUS_SET_INBAND_FEC_REQUEST = 4012,
        OPUS_SET_VBR_CONSTRAINT_REQUEST = 4020,
        OPUS_SET_SIGNAL_REQUEST = 4024,
    }
}

namespace POpusCodec
{
    using POpusCodec.Enums;

    /// <summary>An opened encoder as the stand-in keeps it.</summary>
    public sealed class OpusEncoderState
    {
        public OpusApplicationType Application { get; init; }
        public Dictionary<OpusCtlSetRequest, int> Settings { get; } = new();
    }

    public static class Wrapper
    {
        private const int OpusOk = 0, OpusBadArg = -1;
        private static readonly Dictionary<IntPtr, OpusEncoderState> Encoders = new();
        private static long _lastHandle;

        /// <summary>Opens an encoder; managed here (a native call in the real wrapper) so it can be patched.</summary>
        public static IntPtr opus_encoder_create(SamplingRate Fs, int channels, OpusApplicationType application)
        {
            if (!Enum.IsDefined(Fs) || channels is < 1 or > 2 || !Enum.IsDefined(application))
                throw new ArgumentException("opus_encoder_create: bad argument");
            var handle = new IntPtr(Interlocked.Increment(ref _lastHandle));
            lock (Encoders) Encoders[handle] = new OpusEncoderState { Application = application };
            return handle;
        }

        /// <summary>Applies one setting to an open encoder; 0 when taken, -1 for an unknown encoder or request.</summary>
        public static int opus_encoder_ctl_set(IntPtr st, OpusCtlSetRequest request, int value)
        {
            lock (Encoders)
            {
                if (!Encoders.TryGetValue(st, out OpusEncoderState state) || !Enum.IsDefined(request)) return OpusBadArg;
                state.Settings[request] = value;
                return OpusOk;
            }
        }

        /// <summary>Stand-in helper: what an open encoder was created with and has been set to; null when unknown.</summary>
        public static OpusEncoderState StateOf(IntPtr st)
        {
            lock (Encoders) return Encoders.TryGetValue(st, out OpusEncoderState state) ? state : null;
        }
    }
}
