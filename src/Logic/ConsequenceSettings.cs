namespace Overtime.Logic;

/// <summary>
/// The things the Settings screen asks about, carried as one value.
/// </summary>
public sealed class ConsequenceSettings
{
    public const int DefaultPerNight = 2;

    public const int DefaultCleanStreak = 3;

    public const int DefaultNervousAfter = 3;

    /// <summary>
    /// A value left out of an initializer falls back to its default.
    /// </summary>
    public bool On { get; init; } = true;

    public int PerNight { get; init; } = DefaultPerNight;
    public int CleanStreak { get; init; } = DefaultCleanStreak;
    public int NervousAfter { get; init; } = DefaultNervousAfter;
}
