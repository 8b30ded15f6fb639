namespace Overtime.Logic;

/// <summary>
/// How often the host answers one guest's reveal asks: a burst of eight, enough for a computer
/// screen's records, then one every half second. A guest past that is ignored until the allowance
/// refills.
/// </summary>
public sealed class RevealAskGate
{
    public const int Burst = 8;

    public const double SecondsPerAsk = 0.5;

    private readonly SendRate _rate = new(SecondsPerAsk, Burst);

    public bool Allow(int playerId, double nowSeconds) => _rate.Allow(playerId, nowSeconds);

    /// <summary>A new scene: every guest starts with a full allowance.</summary>
    public void Clear() => _rate.Clear();
}
