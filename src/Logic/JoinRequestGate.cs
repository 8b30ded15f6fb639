namespace Overtime.Logic;

/// <summary>The log line for one join request: what the count said and what was done about it.</summary>
public static class JoinRequestGate
{
    public static string Describe(int members, int limit, bool refreshed, JoinRequestOutcome outcome)
    {
        string count = limit > 0 ? members + " of " + limit : members + " with no limit";
        string source = refreshed ? "the refreshed count" : "the cached count";
        return outcome switch
        {
            JoinRequestOutcome.Refresh => "join request: " + source + " says " + count + ", which looks full, so the lobby data is refreshed before the game decides",
            JoinRequestOutcome.RejectFull => "join request: " + source + " still says " + count + ", the lobby is full and the game says no",
            _ => "join request: " + source + " says " + count + ", there is room",
        };
    }
}
