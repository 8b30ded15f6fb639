using System.Globalization;

namespace Overtime.Logic;

/// <summary>
/// One numbered moment of a story night: the occurrence it plays on, what it does, and the
/// argument the game's call takes (-1 for a call without one).
/// </summary>
public sealed class OccurrenceBeat
{
    public OccurrenceBeat(int occurrence, BeatAction action, int argument = -1)
    {
        Occurrence = occurrence;
        Action = action;
        Argument = argument;
    }

    public int Occurrence { get; }
    public BeatAction Action { get; }
    public int Argument { get; }

    public string Name => Argument < 0 ? Action.ToString() : Action + " " + Argument.ToString(CultureInfo.InvariantCulture);

    public override string ToString() => Name + " at " + Occurrence.ToString(CultureInfo.InvariantCulture);
}
