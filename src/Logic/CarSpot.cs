/*
 * The result of CarSpots.At and CarSpots.Where; Neither is the zero default.
 */
namespace Overtime.Logic;

public enum CarSpot
{
    Neither,
    Hood,
    Trunk,
}
