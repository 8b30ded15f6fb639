using System.Globalization;

namespace Overtime.Logic;

/// <summary>The rows a draw can land on, first and last included.</summary>
public readonly struct RollRange
{
    public RollRange(int first, int last) => (First, Last) = (first, last);

    public int First { get; }
    public int Last { get; }

    /// <summary>The upper bound for a draw that leaves its upper bound out.</summary>
    public int UpperExclusive => Last + 1;

    public override string ToString() =>
        First.ToString(CultureInfo.InvariantCulture) + "-" + Last.ToString(CultureInfo.InvariantCulture);
}
