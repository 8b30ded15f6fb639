/*
 * Eleven beat actions, numbered by order; moving one renumbers the rest.
 */
namespace Overtime.Logic;

public enum BeatAction
{
    Nuisance,
    Pubert,
    Thief,
    Dumpster,
    ScaryTruck,
    Ambulance,
    BathroomGuy,
    DentistStep,
    DentistInStorage,
    CrawlingDentist,
    PumpsDoppel,
}
