/*
 * Lists three session endings, with Unknown as 0 and so the default.
 */
namespace Overtime.Logic;

public enum SessionEnd
{
    Unknown,
    Clean,
    Crashed,
}
