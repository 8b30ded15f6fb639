namespace Overtime.Logic;

using System;

/// <summary>
/// The player's saved volume levels (0 to 1, as the sliders store them) as the mixer and the
/// splash video take them, and the scenes that open before any gameplay scene sets the mixer.
/// </summary>
public static class SavedVolume
{
    /// <summary>The mixer's floor, where a level of zero lands.</summary>
    public const float SilentDecibels = -80f;

    /// <summary>The splash screens and the main menu; the first other scene ends the watch.</summary>
    public static bool IsBeforeMenu(string sceneName) =>
        sceneName != null
        && (sceneName.IndexOf("Splash", StringComparison.OrdinalIgnoreCase) >= 0
            || string.Equals(sceneName, "MainMenu", StringComparison.OrdinalIgnoreCase));

    /// <summary>A slider level as mixer decibels: 1 is 0 dB, 0.5 about -6 dB, 0 the floor.</summary>
    public static float ToDecibels(float level)
    {
        if (float.IsNaN(level) || level <= 0.0001f) return SilentDecibels;
        return Math.Max(SilentDecibels, 20f * (float)Math.Log10(Math.Min(level, 1f)));
    }

    /// <summary>The quieter of two decibel values; the saved level only ever turns things down.</summary>
    public static float Quieter(float current, float stored) => Math.Min(current, stored);

    /// <summary>A video track's own volume scaled by the saved level.</summary>
    public static float ScaleDirect(float trackVolume, float level) =>
        trackVolume * Math.Clamp(float.IsNaN(level) ? 1f : level, 0f, 1f);
}
