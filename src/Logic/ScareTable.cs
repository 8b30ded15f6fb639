namespace Overtime.Logic;

/// <summary>
/// The night scare pool. Ids are the sighting ids of <see cref="HarmlessSightings"/>; a moment is
/// in the pool from the story night that first shows it, and every moment is in an endless night's.
/// </summary>
public static class ScareTable
{
    private static readonly ScareEntry[] All =
    {
        new("the ambulance", 3, 3),
        new("the dentist by the dumpster", 4, 2),
        new("the creepy painting", 6, 1),
        new("the doppelganger at the pumps", 7, 2),
        new("the camouflaged monster", 7, 1),
        new("the dentist in storage", 8, 2),
        new("the dentist on the bus", 9, 2),
        new("the ten antlers", 10, 1),
        new("the antlers in the forest", 10, 1),
        new("the dentist on the roof", 11, 1),
        new("the crawling dentist", 11, 1),
        new("the bathroom guy", 11, 2),
    };

    public static IEnumerable<ScareEntry> EligibleOn(int night, bool endless) =>
        All.Where(entry => endless || night >= entry.FromNight);
}
