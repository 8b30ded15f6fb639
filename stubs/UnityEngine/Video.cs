// Stand-in for UnityEngine.Video (VideoPlayer, VideoClip and their enums). Nothing is decoded: Prepare raises
// prepareCompleted. The url setter is also reachable as the internal call
// "UnityEngine.Video.VideoPlayer::set_url_Injected" (through IL2CPP.ResolveICall), taking a span of UTF-16 characters.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine.Video;

public enum VideoSource { VideoClip = 0, Url = 1 }

public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }

public class VideoClip : Object
{
    public double length { get; set; }
}

public class VideoPlayer : Behaviour
{
    private readonly Dictionary<ushort, float> _volumes = new();

    public delegate void EventHandler(VideoPlayer source);

    public event EventHandler prepareCompleted;

    private delegate void SetUrlCall(IntPtr self, IntPtr span);

    static VideoPlayer()
    {
        IL2CPP.RegisterICall("UnityEngine.Video.VideoPlayer::set_url_Injected", new SetUrlCall(SetUrlInjected));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Utf16Span
    {
        public IntPtr Begin;
        public int Length;
    }

    private static unsafe void SetUrlInjected(IntPtr self, IntPtr span)
    {
        var player = Il2CppObjectBase.FromPointer<VideoPlayer>(self) ?? throw new NullReferenceException("no VideoPlayer at that pointer");
        var text = (Utf16Span*)span;
        player.url = text->Begin == IntPtr.Zero ? string.Empty : new string((char*)text->Begin, 0, text->Length);
    }

    public VideoSource source { get; set; }
    public string url { get; set; } = string.Empty;
    public VideoClip clip { get; set; }
    public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
    public ushort controlledAudioTrackCount { get; set; } = 1;
    public double length => clip?.length ?? 0d;

    /// <summary>
    /// The completion event fires at once inside this call, whereas Unity prepares asynchronously
    /// and raises it later.
    /// </summary>
    public void Prepare() => prepareCompleted?.Invoke(this);

    public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
    public float GetDirectAudioVolume(ushort trackIndex) => _volumes.TryGetValue(trackIndex, out float v) ? v : 1f;
    public void SetDirectAudioVolume(ushort trackIndex, float volume) => _volumes[trackIndex] = volume;
    /// <summary>
    /// Always null here, whereas Unity returns the AudioSource set for that track.
    /// </summary>
    public AudioSource GetTargetAudioSource(ushort trackIndex) => null;
}
