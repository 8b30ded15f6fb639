/*
 * Lists three error keys, with None as 0 and so the default.
 */
namespace Overtime.Logic;

public enum NetworkErrorKey
{
    None,
    GameInSession,
    LobbyFull,
}
