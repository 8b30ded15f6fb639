using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// The moments chaos mode turns up.
/// </summary>
public static class ChaosDial
{
    /// <summary>Least and most the hunt gains from the night.</summary>
    public const int LeastHuntBonus = 4, MostHuntBonus = 10;

    /// <summary>Most the budget reaches under chaos.</summary>
    public const int MostHuntPoints = 60;

    /// <summary>Chance a chaos night brings in strangers the crew has never seen.</summary>
    public const double StrangerChance = 0.8;

    /// <summary>Most moments a wave has ever held, fuses included.</summary>
    public const int SurpriseBudget = 4;

    /// <summary>
    /// Shortest gap between two moments in a wave.
    /// </summary>
    public const int SurpriseGapSeconds = 60;

    /// <summary>No moments in the first minute of a chaos night.</summary>
    public const int SurpriseWarmupSeconds = 60;

    /// <summary>
    /// The wave number the troublemaker alarm belongs to.
    /// </summary>
    public const int TroublemakerWave = 14;

    /// <summary>Most stalkers a whole chaos night brings, earlier ones included.</summary>
    public const int MostStalkersANight = 3;

    /// <summary>How far through the shift the latest stalker may arrive: late enough to play against the finish.</summary>
    public const double LatestStalkerShare = 0.90;

    /// <summary>What a chaos hunt gains, growing every three nights.</summary>
    public static int HuntBonus(int night) => Math.Min(MostHuntBonus, LeastHuntBonus + Math.Max(0, night - 1) / 3);

    /// <summary>The night's hunt budget under chaos: the endless budget plus the bonus, capped.</summary>
    public static int HuntBudget(int night, int letThrough) =>
        Math.Min(MostHuntPoints, EndlessHunt.Budget(night, letThrough) + HuntBonus(night));

    /// <summary>Chance a stalker shows at all tonight, from however the defaults are set.</summary>
    public static double StalkerChance(int night, bool endless, int firstHuntNight, int multiplierPercent)
    {
        double rolled = Stalkers.Chance(night, endless, firstHuntNight, multiplierPercent);
        // A zero or negative base chance stays zero, so chaos never adds a stalker where the
        // defaults allow none.
        if (rolled <= 0)
            return 0;
        // The multiplier is capped at 300 percent; at 300 the floor is 0.6, at 100 it is 0.2.
        double wanted = Math.Min(multiplierPercent, 300) / 300.0;
        return Math.Max(rolled, 0.6 * wanted);
    }

    /// <summary>When a chaos night brings another stalker, as a share of the shift, or -1 for no.</summary>
    public static double StalkerAgain(ulong nightSeed, int cameSoFar, double nowShare)
    {
        if (cameSoFar >= MostStalkersANight)
            return -1;

        // A fixed stream per stalker rather than a random one, so who knocks tonight never depends on whose clock ticked.
        double step = new SeededRandom(StorySeed.Stream(nightSeed, "chaos stalker " + cameSoFar)).Next(1_000_000) / 1e6;

        // The next one comes 0.08 to 0.18 of the shift later; from 0.80 on, the earliest reaches
        // 0.88 and the latest 0.98, past the 0.90 limit.
        double at = nowShare + 0.08 + 0.10 * step;
        return at < LatestStalkerShare ? at : -1;
    }

    /// <summary>Chance tonight's sightings turn out roadside, from however the defaults are set.</summary>
    public static double TurnChance(int night, bool endless, int firstHuntNight, int multiplierPercent, int mostSightings) =>
        HarmlessTurns.Chance(night, endless, firstHuntNight, multiplierPercent);

    /// <summary>
    /// Indices of the nuisance clips to hide because they are not dressed.
    /// </summary>
    /// <param name="animations">The doorstep set, in the profile's order, Nothing included.</param>
    /// <param name="busy">Indices left out of both hiding and counting.</param>
    /// <returns>Indices to hide, ascending; empty when nothing is dressed yet.</returns>
    public static IReadOnlyList<int> HideEmptyNuisances(IReadOnlyList<string> animations, IReadOnlyCollection<int>? busy)
    {
        var hide = new List<int>(); // Keeps the caller's profile order.

        if (animations == null)
            return hide;

        int dressed = 0;
        for (int i = 0; i < animations.Count; i++)
        {
            // Busy indices are neither hidden nor counted as dressed.
            bool wantedBusy = busy != null && Contains(busy, i);

            if (string.IsNullOrEmpty(animations[i]))
            {
                if (!wantedBusy)
                    hide.Add(i);
            }
            else if (!wantedBusy)
                dressed++;
        }

        // Nothing dressed means the assets are unpatched, so the original profile answers unchanged.
        if (dressed == 0)
            hide.Clear();

        return hide;
    }

    /// <summary>The current nuisance when the one it would swap to is within range, or -1 when not.</summary>
    public static int SafeNuisanceIndex(int current, int browsing, int nuisances)
    {
        // Wraps to 0 past the last browsable index; the current one is kept only if that next
        // index is a valid nuisance.
        int next = current + 1 >= browsing ? 0 : current + 1;
        return next < nuisances ? current : -1;
    }

    private static bool Contains(IReadOnlyCollection<int> list, int value)
    {
        foreach (int candidate in list)
            if (candidate == value)
                return true;
        return false;
    }
}
