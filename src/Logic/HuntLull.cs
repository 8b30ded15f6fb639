namespace Overtime.Logic;

/// <summary>
/// The quiet before the hunt: now and then a hunt waits a little longer before it starts. The
/// first start of a night waits half the time, the second a quarter, later ones never.
/// </summary>
public static class HuntLull
{
    public const int ShortestSeconds = 15;
    public const int LongestSeconds = 45;

    /// <summary>Extra seconds before this start of the night's hunt, 0 for none.</summary>
    public static int Extra(ulong nightSeed, int startOfNight)
    {
        int odds = startOfNight switch
        {
            1 => 2,
            2 => 4,
            _ => 0,
        };
        if (odds == 0) return 0;

        var draw = new SeededRandom(StorySeed.Stream(nightSeed, "hunt lull " + startOfNight.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (draw.Next(odds) != 0) return 0;
        return ShortestSeconds + draw.Next(LongestSeconds - ShortestSeconds + 1);
    }
}
