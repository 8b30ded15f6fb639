/*
 * Five config value kinds, numbered by order, so Bool is zero.
 */
namespace Overtime.Logic;

public enum ConfigValueKind
{
    Bool,
    Int,
    Float,
    Choice,
    Text,
}
