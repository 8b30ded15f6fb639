/*
 * Four board paper kinds; None is first, so an unset kind is None.
 */
namespace Overtime.Logic;

public enum BoardPaperKind
{
    None,
    FrontPage,
    ManagerNote,
    EmotiScope,
}
