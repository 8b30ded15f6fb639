/*
 * Lists six night variants, with None as 0 and so the default.
 */
namespace Overtime.Logic;

public enum NightVariant
{
    None,
    Rush,
    DeadQuiet,
    PowerTrouble,
    Regulars,
    DoubleShift,
}
