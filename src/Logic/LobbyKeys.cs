/*
 * Holds four string constants, each equal to its own name.
 */
namespace Overtime.Logic;

public static class LobbyKeys
{
    public const string GameStarted = "GameStarted";
    public const string BrowserVisible = "BrowserVisible";
    public const string Night = "Night";
    public const string OvertimeStarted = "OvertimeStarted";
}
