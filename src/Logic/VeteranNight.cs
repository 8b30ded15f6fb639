namespace Overtime.Logic;

/// <summary>Everything a night's veteran moment is decided from.</summary>
public sealed class VeteranNight
{
    public VeteranNight(int night, bool story, bool endless, VeteranRarity rarity, ulong seed, int momentsSoFar, int lastNight)
    {
        Night = night;
        Story = story;
        Endless = endless;
        Rarity = rarity;
        Seed = seed;
        MomentsSoFar = momentsSoFar;
        LastNight = lastNight;
    }

    public int Night { get; }

    /// <summary>A story run, whose moments are kept in the save.</summary>
    public bool Story { get; }

    public bool Endless { get; }

    public VeteranRarity Rarity { get; }

    /// <summary>The night's seed: the same save replays the same pick.</summary>
    public ulong Seed { get; }

    /// <summary>Moments the save has had so far.</summary>
    public int MomentsSoFar { get; }

    /// <summary>The night of the save's last moment, 0 for none.</summary>
    public int LastNight { get; }
}
