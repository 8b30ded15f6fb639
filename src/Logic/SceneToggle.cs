namespace Overtime.Logic;

/// <summary>
/// One scene toggle of <see cref="SceneToggleCatalog"/>: its wire id, the game class and RPC that
/// fire it, the shape of its arguments, what it does, and why it is never replayed (null when it
/// is). <see cref="Supersedes"/> names the toggle this one undoes, 0 for none.
/// </summary>
public sealed class SceneToggle
{
    public SceneToggle(int id, SceneToggleOwner owner, string method, SceneToggleArgs args, string effect,
        string? notReplayedBecause = null, int supersedes = 0)
    {
        Id = checked((byte)id);
        Owner = owner;
        Method = method;
        Args = args;
        NotReplayedBecause = notReplayedBecause;
        Supersedes = checked((byte)supersedes);
    }

    public byte Id { get; }
    public SceneToggleOwner Owner { get; }
    public string Method { get; }
    public SceneToggleArgs Args { get; }
    public string? NotReplayedBecause { get; }
    public byte Supersedes { get; }

    public bool Replayable => NotReplayedBecause == null;

    public override string ToString() => Owner + "." + Method;
}
