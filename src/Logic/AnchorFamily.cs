/*
 * Six anchor families, numbered from zero by order, with Wall first.
 */
namespace Overtime.Logic;

public enum AnchorFamily
{
    Wall,
    Board,
    Doorstep,
    Aisle,
    Corner,
    Parking,
}
