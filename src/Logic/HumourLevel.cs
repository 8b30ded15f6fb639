namespace Overtime.Logic;

/// <summary>Off is zero; the names are ConfigSchema's Humour choices.</summary>
public enum HumourLevel
{
    Off,
    Vanilla,
    More,
}
