/*
 * Two box kinds numbered by order: Chat is zero, Command one.
 */
namespace Overtime.Logic;

public enum BoxKind
{
    Chat,
    Command,
}
