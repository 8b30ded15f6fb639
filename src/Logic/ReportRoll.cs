namespace Overtime.Logic;

/// <summary>Whether the night report's player count must go out again.</summary>
public static class ReportRoll
{
    /// <summary>
    /// True when the report still waits (fewer completions than its count) on more players than
    /// are connected, with somebody still connected to count.
    /// </summary>
    public static bool ShouldResend(int reportCount, int connected, int completions) =>
        connected > 0 && reportCount > connected && completions < reportCount;
}
