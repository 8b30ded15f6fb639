/*
 * Lists six run shapes, with Clean as 0 and so the default.
 */
namespace Overtime.Logic;

public enum RunShape
{
    Clean,
    Steady,
    Mixed,
    Bloody,
    Leaky,
    Wrecked,
}
