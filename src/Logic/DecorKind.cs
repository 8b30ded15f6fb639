/*
 * Decoration kinds numbered from zero in the order declared, with None at zero, so a field left
 * unset reads as no decoration.
 */
namespace Overtime.Logic;

public enum DecorKind
{
    None,
    Plant,
    TrashBin,
    BasketRack,
    Poster,
    Painting,
    PottedPlant,
    Ivy,
    Clock,
    CeilingFans,
    WaterCooler,
    Atm,
    Gumball,
    Mailbox,
    Banner,
    Books,
    Boombox,
    Burger,
    Deer,
    Figurine,
    FloorMat,
    StringLights,
    SunglassesRack,
}
