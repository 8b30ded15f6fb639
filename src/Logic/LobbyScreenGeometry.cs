namespace Overtime.Logic;

/// <summary>
/// The create lobby screen as measured, in the column parent's units with y up: the board's width,
/// the screen's bottom, the max players row's centre, how far a row reaches above and below its
/// centre, the Start and Back buttons' centres, half a button's height and a button's width, and
/// the width of the dropdown the rows are copied from.
/// </summary>
public sealed class LobbyScreenGeometry
{
    public float StripWidth { get; init; }
    public float ScreenBottom { get; init; }
    public float MaxPlayersY { get; init; }
    public float RowTop { get; init; }
    public float RowBottom { get; init; }
    public float StartX { get; init; }
    public float StartY { get; init; }
    public float BackX { get; init; }
    public float BackY { get; init; }
    public float ButtonHalfHeight { get; init; }
    public float ButtonWidth { get; init; }
    public float TemplateWidth { get; init; }
}
