/*
 * Four content table states; Waiting is first, so it is the zero default.
 */
namespace Overtime.Logic;

public enum ContentTableState
{
    Waiting,
    Merged,
    Held,
    Failed,
}
