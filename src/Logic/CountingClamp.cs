namespace Overtime.Logic;

/// <summary>
/// The number on the security stamp's display.
/// </summary>
public static class CountingClamp
{
	/// <summary>The game's own increment.</summary>
	public const int Step = 11;

	/// <summary>
	/// The bound the count stops at.
	/// </summary>
	public const int Ceiling = 124_939;

	/// <summary>Whether the count has reached its bound.</summary>
	public static bool IsFinished(int value) => value >= Ceiling;

	/// <summary>
	/// The count to hand back for this keyed step: +11, at most up to the bound.
	/// </summary>
	public static int Next(int value)
	{
		var next = value + Step;
		// Clamps instead of overflowing past the bound; from 124 930 the next value is 124 939 and
		// stays there.
		return next <= Ceiling ? next : Ceiling;
	}
}
