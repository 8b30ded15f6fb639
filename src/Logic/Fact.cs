/*
 * Four kinds of fact, and None is zero, the value an unset field holds.
 */
namespace Overtime.Logic;

public enum Fact
{
    None,
    Seen,
    Habit,
    Kin,
}
