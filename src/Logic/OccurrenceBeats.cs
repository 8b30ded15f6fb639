namespace Overtime.Logic;

/// <summary>
/// The numbered moments each story night plays, by occurrence, and the seeded shuffle of them
/// onto other beats. A beat never moves onto occurrence 0, past the window, or onto another
/// beat's place, old or new.
/// </summary>
public static class OccurrenceBeats
{
    /// <summary>How far a moved beat may go either way.</summary>
    public const int Reach = 3;

    private static readonly Dictionary<int, OccurrenceBeat[]> Nights = new()
    {
        [2] = new[] { new OccurrenceBeat(3, BeatAction.Dumpster, 0) },
        [3] = new[] { new OccurrenceBeat(4, BeatAction.Ambulance) },
        [4] = new[] { new OccurrenceBeat(5, BeatAction.Pubert, 0) },
        [5] = new[] { new OccurrenceBeat(6, BeatAction.Thief), new OccurrenceBeat(8, BeatAction.Nuisance) },
        [6] = new[] { new OccurrenceBeat(4, BeatAction.Pubert, 1), new OccurrenceBeat(7, BeatAction.BathroomGuy) },
        [7] = new[] { new OccurrenceBeat(3, BeatAction.DentistStep, 0), new OccurrenceBeat(6, BeatAction.DentistStep, 1) },
        [8] = new[] { new OccurrenceBeat(5, BeatAction.ScaryTruck), new OccurrenceBeat(8, BeatAction.PumpsDoppel) },
        [9] = new[] { new OccurrenceBeat(3, BeatAction.Pubert, 2), new OccurrenceBeat(6, BeatAction.CrawlingDentist) },
        [10] = new[] { new OccurrenceBeat(5, BeatAction.DentistInStorage), new OccurrenceBeat(8, BeatAction.Thief) },
        [11] = new[] { new OccurrenceBeat(4, BeatAction.Nuisance), new OccurrenceBeat(7, BeatAction.Dumpster, 1) },
        [12] = new[] { new OccurrenceBeat(6, BeatAction.ScaryTruck) },
    };

    public static IReadOnlyList<OccurrenceBeat> On(int night) =>
        Nights.TryGetValue(night, out var beats) ? beats : Array.Empty<OccurrenceBeat>();

    /// <summary>
    /// Tonight's beats inside the first <paramref name="window"/> occurrences, each moved with an
    /// even chance by 1 to <see cref="Reach"/> either way. Deterministic over <paramref name="seed"/>.
    /// </summary>
    public static BeatLayout Plan(int night, int window, ulong seed)
    {
        var random = new SeededRandom(StorySeed.Stream(seed, "shifted beats"));
        var beats = On(night).Where(beat => beat.Occurrence > 0 && beat.Occurrence < window).ToList();
        var taken = new HashSet<int>(beats.Select(beat => beat.Occurrence));
        var moves = new List<(OccurrenceBeat Beat, int To)>();
        foreach (var beat in beats)
        {
            // Both draws are made for every beat, so one beat's fate does not shift the next's.
            bool move = random.Next(2) == 1;
            int step = random.Next(Reach) + 1;
            int to = beat.Occurrence + (random.Next(2) == 0 ? -step : step);
            if (!move || to < 1 || to >= window || taken.Contains(to)) continue;
            taken.Add(to);
            moves.Add((beat, to));
        }
        return new BeatLayout(night, moves, null);
    }
}
