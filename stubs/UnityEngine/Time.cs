// Stand-in for UnityEngine.Time: simulated time that only EngineLoop.Tick advances.
namespace UnityEngine;

public static class Time
{
    private static double _time, _unscaled;

    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static int frameCount { get; private set; }
    public static float time => (float)_time;
    public static double timeAsDouble => _time;
    public static float unscaledTime => (float)_unscaled;
    public static double unscaledTimeAsDouble => _unscaled;
    /// <summary>
    /// This follows simulated unscaled time, unlike Unity, which reads the real clock.
    /// </summary>
    public static float realtimeSinceStartup => (float)_unscaled;
    public static double realtimeSinceStartupAsDouble => _unscaled;

    internal static void Advance(float seconds)
    {
        unscaledDeltaTime = seconds;
        deltaTime = seconds;
        _unscaled += seconds;
        _time += seconds;
        frameCount++;
    }
}
