namespace Overtime.Logic;

/// <summary>Where <see cref="WaitLinePlacement"/> put a hanging line: its side, its box and its scale.</summary>
public readonly struct LinePlacement
{
    private readonly UiBox _box;

    public LinePlacement(LineSide side, UiBox box, float scale)
    {
        Side = side;
        _box = box;
        Scale = scale;
    }

    public LineSide Side { get; }
    public float Scale { get; }
    public float CenterY => _box.CenterY;
}
