namespace Overtime.Logic;

using System.Globalization;

/// <summary>
/// Writes the countdown label once per whole second, not every frame.
/// </summary>
public sealed class CountdownTicker
{
	/// <summary>Never written, so the first frame always is.</summary>
	const int NothingWrittenYet = int.MinValue;
	/// <summary>
	/// Seeded with int.MinValue, which WholeSeconds never returns, so the first TryAdvance always
	/// writes.
	/// </summary>
	int _writtenSecond = NothingWrittenYet;
	/// <summary>
	/// Kept apart from the second so a language change only owes the font and not the text.
	/// </summary>
	int _writtenLanguage = NothingWrittenYet;

	/// <summary>What the label shows right now.</summary>
	public string? LastText { get; private set; }

	/// <summary>
	/// Counts writes, not frames.
	/// </summary>
	public int TextWrites { get; private set; }
	public int FontWrites { get; private set; }

	/// <summary>
	/// Whether the font has to be written again because the language changed since the last write.
	/// </summary>
	public bool FontIsOwed(int languageIndex)
	{
		if (_writtenLanguage == languageIndex)
		{
			return false;
		}
		// Marks the font as written at the moment of asking, so callers must apply it whenever
		// true is returned.
		_writtenLanguage = languageIndex;
		FontWrites++;
		return true;
	}

	/// <summary>
	/// Writes only on a change of whole second.
	/// </summary>
	public bool TryAdvance(float secondsRemaining, out string text)
	{
		var seconds = WholeSeconds(secondsRemaining);
		if (seconds == _writtenSecond)
		{
			// Before the first write LastText is null, but that branch cannot be reached until a
			// write has set the second.
			text = LastText!;
			return false;
		}
		_writtenSecond = seconds;
		LastText = Format(seconds);
		TextWrites++;
		text = LastText;
		return true;
	}

	/// <summary>Forgets what was written, so the next frame writes text and font again.</summary>
	public void Reset()
	{
		_writtenSecond = NothingWrittenYet;
		_writtenLanguage = NothingWrittenYet;
		// The write counters are left alone; they keep counting across resets.
		LastText = null;
	}

	/// <summary>
	/// Truncates, so 59.9 s shows 59. Negative or zero time shows 0, which stops the ticker once it
	/// lands on 0.
	/// </summary>
	public static int WholeSeconds(float secondsRemaining) => secondsRemaining <= 0f ? 0 : (int)secondsRemaining;

	/// <summary>
	/// mm:ss, minutes not clamped.
	/// </summary>
	public static string Format(int totalSeconds)
	{
		if (totalSeconds < 0)
		{
			totalSeconds = 0;
		}
		// Minutes are not capped at 59: 3725 s formats as "62:05", and 6000 s as "100:00".
		var minutes = totalSeconds / 60;
		var seconds = totalSeconds % 60;
		return minutes.ToString("D2", CultureInfo.InvariantCulture) + ":" + seconds.ToString("D2", CultureInfo.InvariantCulture);
	}
}
