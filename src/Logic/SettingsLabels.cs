using System;

namespace Overtime.Logic;

/// <summary>Display labels for settings, marking the host-only ones.</summary>
public static class SettingsLabels
{
    public const string HostMarker = " (host)";

    /// <summary>The key as shown, with <see cref="HostMarker"/> appended once for host-only settings.</summary>
    public static string Displayed(string key, bool hostOnly)
    {
        // A null key passes through as null, and a key already ending with the marker is not
        // marked twice.
        if (key is null || !hostOnly || key.EndsWith(HostMarker, StringComparison.Ordinal))
        {
            return key;
        }

        return key + HostMarker;
    }
}
