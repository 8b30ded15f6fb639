namespace Overtime.Logic;

/// <summary>How a per-player list is brought to the roster's length: rows added at the end, or dropped from it.</summary>
public readonly struct RosterReshape
{
    public RosterReshape(int rowsToAdd, int rowsToDrop)
    {
        RowsToAdd = rowsToAdd;
        RowsToDrop = rowsToDrop;
    }

    public int RowsToAdd { get; }

    public int RowsToDrop { get; }
}

/// <summary>The save's per-player lists are indexed like its player id roster.</summary>
public static class PlayerIdRoster
{
    /// <summary>
    /// What brings a list of <paramref name="rows"/> to <paramref name="expected"/>; a negative
    /// expectation counts as none.
    /// </summary>
    public static RosterReshape Reshape(int rows, int expected)
    {
        rows = rows < 0 ? 0 : rows;
        expected = expected < 0 ? 0 : expected;
        return rows < expected ? new RosterReshape(expected - rows, 0) : new RosterReshape(0, rows - expected);
    }
}
