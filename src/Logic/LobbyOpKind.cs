/*
 * Lists three lobby operation kinds, numbered 0 to 2 in declaration order.
 */
namespace Overtime.Logic;

public enum LobbyOpKind
{
    SetLobbyType,
    SetLobbyJoinable,
    SetLobbyData,
}
