/*
 * Four board visit states; None is first, so it is the zero default.
 */
namespace Overtime.Logic;

public enum BoardVisit
{
    None,
    Nobody,
    FirstTime,
    Again,
}
