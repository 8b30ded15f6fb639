namespace Overtime.Logic;

/// <summary>Where a laid out control's centre goes, and how wide it is, in its parent's units.</summary>
public sealed record PlacedControl(float X, float Y, float Width);
