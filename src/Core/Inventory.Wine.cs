using System;
using System.Runtime.InteropServices;
using Overtime.Features.Fixes;

namespace Overtime.Core;

internal static partial class Inventory
{
    /// <summary>
    /// Wine's version and the host it runs on, from the exports only Wine's ntdll has; all three
    /// stay null on Windows, and the call throws where there is no ntdll to ask.
    /// </summary>
    private static void ReadWine(out string wine, out string hostSystem, out string hostRelease)
    {
        wine = hostSystem = hostRelease = null;
        IntPtr ntdll = SplashVideo.GetModuleHandleW("ntdll.dll");
        if (ntdll == IntPtr.Zero) return;
        IntPtr version = SplashVideo.GetProcAddress(ntdll, "wine_get_version");
        if (version == IntPtr.Zero) return;
        wine = Marshal.PtrToStringAnsi(Marshal.GetDelegateForFunctionPointer<WineVersion>(version)());

        IntPtr host = SplashVideo.GetProcAddress(ntdll, "wine_get_host_version");
        if (host == IntPtr.Zero) return;
        Marshal.GetDelegateForFunctionPointer<WineHostVersion>(host)(out IntPtr system, out IntPtr release);
        hostSystem = Marshal.PtrToStringAnsi(system);
        hostRelease = Marshal.PtrToStringAnsi(release);
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr WineVersion();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void WineHostVersion(out IntPtr system, out IntPtr release);
}
