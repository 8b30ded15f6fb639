/*
 * Three barricade fixes; None is first, so it is the zero default.
 */
namespace Overtime.Logic;

public enum BarricadeFix
{
    None,
    Build,
    Clear,
}
