using System.Globalization;

namespace Overtime.Logic;

/// <summary>
/// Which of a night's beats play on another occurrence: a moved beat fires on its new occurrence
/// and its own action is held on its old one.
/// </summary>
public sealed class BeatLayout
{
    private readonly int _night;
    private readonly IReadOnlyList<(OccurrenceBeat Beat, int To)> _moves;
    private readonly string? _why;

    public BeatLayout(int night, IReadOnlyList<(OccurrenceBeat Beat, int To)> moves, string? why)
    {
        _night = night;
        _moves = moves ?? Array.Empty<(OccurrenceBeat, int)>();
        _why = why;
    }

    /// <summary>A night played on the game's own beats, and why.</summary>
    public static BeatLayout Vanilla(int night, string why) => new(night, Array.Empty<(OccurrenceBeat, int)>(), why);

    public int MovedCount => _moves.Count;

    /// <summary>The moved beats that fire on this occurrence.</summary>
    public IEnumerable<OccurrenceBeat> FireAt(int occurrence) => _moves.Where(m => m.To == occurrence).Select(m => m.Beat);

    /// <summary>The moved beats whose own action is held on this occurrence.</summary>
    public IEnumerable<OccurrenceBeat> HoldAt(int occurrence) => _moves.Where(m => m.Beat.Occurrence == occurrence).Select(m => m.Beat);

    public string Describe()
    {
        if (_moves.Count == 0)
            return "night " + _night.ToString(CultureInfo.InvariantCulture) + " on its own beats" + (_why == null ? string.Empty : " (" + _why + ")");
        return string.Join(", ", _moves.Select(m => m.Beat.Name + " from beat " + m.Beat.Occurrence.ToString(CultureInfo.InvariantCulture)
            + " to " + m.To.ToString(CultureInfo.InvariantCulture)));
    }
}
