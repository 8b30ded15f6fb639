namespace Overtime.Logic;

/// <summary>An axis-aligned box on the screen, Y growing upward. Edges that only touch do not overlap.</summary>
public readonly struct UiBox
{
    public UiBox(float xMin, float yMin, float xMax, float yMax) => (XMin, YMin, XMax, YMax) = (xMin, yMin, xMax, yMax);

    public float XMin { get; }
    public float YMin { get; }
    public float XMax { get; }
    public float YMax { get; }

    public float CenterX => (XMin + XMax) / 2f;
    public float CenterY => (YMin + YMax) / 2f;

    public bool Overlaps(UiBox other) =>
        XMin < other.XMax && other.XMin < XMax && YMin < other.YMax && other.YMin < YMax;

    /// <summary>Wholly within <paramref name="room"/>, its edges included.</summary>
    public bool Inside(UiBox room) =>
        XMin >= room.XMin && XMax <= room.XMax && YMin >= room.YMin && YMax <= room.YMax;

    public bool Contains(float x, float y) => x >= XMin && x <= XMax && y >= YMin && y <= YMax;
}
