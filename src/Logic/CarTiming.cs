using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Moves the night's car a beat or two from where the game put it. The car still comes after the
/// first customers and before the hunt and the end of the day; night 4, which teaches the cars,
/// and the finale keep the game's own.
/// </summary>
public static class CarTiming
{
    /// <summary>How far either way the car may move.</summary>
    public const int MostBeats = 2;

    /// <summary>
    /// The new index of the car in the list without it, or -1 to leave it. The list is read, not
    /// changed.
    /// </summary>
    public static int Move(List<string> occurrences, int night, bool endless, ulong nightSeed)
    {
        if (occurrences == null || endless || night == RoadsideNights.CarTutorialNight || night >= RoadsideNights.FinaleNight) return -1;
        int vanilla = occurrences.IndexOf(RoadsideNights.Car);
        if (vanilla < 0) return -1;

        // The list without the car, and the first hunt or end of day in it, which the car stays
        // before.
        var without = new List<string>(occurrences);
        without.RemoveAt(vanilla);
        int stop = without.Count;
        for (int i = 0; i < without.Count; i++)
        {
            if (string.Equals(without[i], RoadsideNights.Hunt, StringComparison.Ordinal)
                || string.Equals(without[i], RoadsideNights.EndDay, StringComparison.Ordinal))
            {
                stop = i;
                break;
            }
        }

        int earliest = Math.Max(1, vanilla - MostBeats);
        int latest = Math.Min(stop, vanilla + MostBeats);
        var beats = new List<int>();
        for (int beat = earliest; beat <= latest; beat++)
            if (beat != vanilla) beats.Add(beat);
        if (beats.Count == 0) return -1;

        return beats[new SeededRandom(StorySeed.Stream(nightSeed, "car timing")).Next(beats.Count)];
    }
}
