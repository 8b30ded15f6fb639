namespace Overtime.Logic;

using System.Globalization;

public readonly struct DayScenery
{
    public const string DateCategory = "UI Text 5";
    public const string EndlessDateKey = "TODAY, 1993";
    public const string StoryDateKey = "<DATE NUMBER> DEC, 1993";
    public const string DateToken = "<DATE NUMBER>";
    public const int LastNightWithLimbs = 6;

    public DayScenery(bool limbsOff, string dateKey, string? dateNumber)
    {
        LimbsOff = limbsOff;
        DateKey = dateKey;
        DateNumber = dateNumber;
    }

    public bool LimbsOff { get; }
    public string DateKey { get; }
    public string? DateNumber { get; }

    /// <summary>
    /// Endless mode always hides limbs and shows no number. A story night hides them only after
    /// night 6, so night 7 gives LimbsOff true with DateNumber "7".
    /// </summary>
    public static DayScenery For(int day, bool endless) =>
        endless ? new DayScenery(true, EndlessDateKey, null)
                : new DayScenery(day > LastNightWithLimbs, StoryDateKey,
                    day.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Resolves the pattern's own token rather than assuming it is where the game puts it, so a row that
    /// stops containing <see cref="DateToken"/> stays as received.
    /// </summary>
    public string? DateText(string? template)
    {
        if (string.IsNullOrEmpty(template)) return null;
        // With no number the template comes back unchanged, so endless mode shows its own key text
        // as received.
        return DateNumber is null ? template : template.Replace(DateToken, DateNumber);
    }
}
