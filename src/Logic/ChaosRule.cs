/*
 * Four chaos rules, numbered by order, so Switch is the zero default.
 */
namespace Overtime.Logic;

public enum ChaosRule
{
    Switch,
    Ladder,
    Scale,
    ScaleDown,
}
