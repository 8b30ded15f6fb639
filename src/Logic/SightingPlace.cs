/*
 * Lists nine sighting places, with Inside as 0 and so the default.
 */
namespace Overtime.Logic;

public enum SightingPlace
{
    Inside,
    Outside,
    Pumps,
    Road,
    Roof,
    Dumpster,
    Bathroom,
    Storage,
    TreeLine,
}
