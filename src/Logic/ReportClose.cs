namespace Overtime.Logic;

/// <summary>Whether closing the report may run the game's own body, which destroys the players-list service.</summary>
public static class ReportClose
{
    /// <summary>Only while the service is held and still alive; a gone service is not destroyed again.</summary>
    public static bool RunGameBody(bool held, bool alive) => held && alive;
}
