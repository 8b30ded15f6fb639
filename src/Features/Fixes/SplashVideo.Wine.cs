namespace Overtime.Features.Fixes;

using System;
using Il2CppInterop.Runtime;
using UnityEngine.Video;

internal static partial class SplashVideo {
    /// <summary>
    /// Wine's ntdll exports wine_get_version and Windows' does not; anywhere kernel32 is not there
    /// to ask, it is not Wine either. Read once.
    /// </summary>
    private static bool IsWine() {
        if (_wine == null) {
            try {
                IntPtr ntdll = GetModuleHandleW("ntdll.dll");
                _wine = ntdll != IntPtr.Zero && GetProcAddress(ntdll, "wine_get_version") != IntPtr.Zero;
            } catch (Exception) {
                _wine = false;
            }
        }

        return _wine.Value;
    }

    /// <summary>
    /// The url setter is reached through the engine's own internal call, which takes the text as a
    /// span of UTF-16 characters.
    /// </summary>
    private static unsafe void SetUrl(VideoPlayer video, string url) {
        _setUrl ??= IL2CPP.ResolveICall<SetUrlInjected>("UnityEngine.Video.VideoPlayer::set_url_Injected");
        fixed (char* chars = url) {
            ManagedSpan span = new ManagedSpan { Begin = (IntPtr)chars, Length = url.Length };
            _setUrl(IL2CPP.Il2CppObjectBaseToPtrNotNull(video), (IntPtr)(&span));
        }
    }
}
