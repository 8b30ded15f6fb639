/*
 * Holds lobby type values 0, 1 and 2 as plain int constants rather than an enum.
 */
namespace Overtime.Logic;

public static class SteamLobbyType
{
    public const int Private = 0;
    public const int FriendsOnly = 1;
    public const int Public = 2;
}
