/*
 * Lists three ways, with None as 0 and so the default value.
 */
namespace Overtime.Logic;

public enum IntruderWay
{
    None,
    BringHunt,
    CauseHunt,
}
