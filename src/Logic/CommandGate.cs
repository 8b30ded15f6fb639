namespace Overtime.Logic;

/// <summary>
/// Who may carry a command out. No Unity here: the screen is where the console knows whether it is in a
/// session and which one it is in.
/// </summary>
public static class CommandGate
{
    /// <summary>
    /// A host-only command is refused while a session stands and the player is not its host. Between
    /// sessions anybody's settings may be set.
    /// </summary>
    public static bool Allows(bool hostOnly, bool inSession, bool isHost)
    {
        // A command not marked host-only always passes; host-only ones pass outside a session or
        // for the host.
        return !hostOnly || !inSession || isHost;
    }
}
