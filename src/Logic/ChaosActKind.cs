/*
 * Eight chaos act kinds, numbered by order, so Thief is zero.
 */
namespace Overtime.Logic;

public enum ChaosActKind
{
    Thief,
    Nuisance,
    Troublemakers,
    Rats,
    Roach,
    Browser,
    PubertBike,
    PubertAll,
}
