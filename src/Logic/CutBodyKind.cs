namespace Overtime.Logic;

public enum CutBodyKind
{
    Thief,
    CarDriver,

    /// <summary>The name the content check reads for a <see cref="Thief"/>, who comes by car.</summary>
    CarThief = Thief,
}
