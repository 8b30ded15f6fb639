namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// The Crawler's own voice to a player who has sprayed it.
/// </summary>
public sealed class SprayTalk
{
    /// <summary>How long before the same person is reacted to again.</summary>
    public const double PersonCooldown = 20.0;

    /// <summary>The category everything here is recorded under.</summary>
    public const string Category = "UI Text 4";

    /// <summary>How many lines there are.</summary>
    public const int LineCount = 12;

    /// <summary>The name key of the <paramref name="line"/>th one.</summary>
    public static string LineKey(int line) => "Overtime Sprayed " + (line + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether this person may be reacted to now: not during a hunt, at the till, while
    /// talking or scripted, nor within the cooldown.
    /// </summary>
    public bool MayReact(uint person, double now, bool hunt, bool atTheTill, bool talking, bool scripted)
    {
        if (hunt || atTheTill || talking || scripted)
            return false;

        // Only a reaction that is let through restarts the person's 20 second cooldown.
        if (_lastSprayed.TryGetValue(person, out double last) && now - last < PersonCooldown)
            return false;

        _lastSprayed[person] = now;
        return true;
    }

    /// <summary>
    /// Picks a line for this person, seeded by how often they have been picked for, and
    /// stepped on past the last line they heard and the last line anyone heard.
    /// </summary>
    public int Pick(string person, int count)
    {
        if (count <= 0)
            return -1;

        // A null person shares its count and last line with the empty name.
        string who = person ?? string.Empty;
        _times.TryGetValue(who, out int times);
        _times[who] = times + 1;
        // The seed comes from how many times this person was picked before, so the same order of
        // picks repeats the same lines.
        SeededRandom random = new SeededRandom(StorySeed.Stream((ulong)times, "sprayed " + who));
        int pick = random.Next(count);
        {
            int last = _lastLine.TryGetValue(who, out int heard) ? heard : -1;
            // With more than one line, the pick steps on until it differs from both this person's
            // last line and anyone's last; with two lines both may be taken, and after count tries
            // the last step is kept.
            for (int tried = 0; tried < count && (pick == last || pick == _lastAny) && count > 1; tried++)
                pick = (pick + 1) % count;
        }

        _lastLine[who] = pick;
        _lastAny = pick;
        return pick;
    }

    /// <summary>
    /// Cooldowns and the last line anyone heard are cleared; each person's pick count and last
    /// heard line carry on.
    /// </summary>
    public void Clear()
    {
        _lastSprayed.Clear();
        _lastAny = -1;
    }

    private readonly Dictionary<uint, double> _lastSprayed = new();
    private readonly Dictionary<string, int> _lastLine = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _times = new(StringComparer.Ordinal);
    private int _lastAny = -1;
}
