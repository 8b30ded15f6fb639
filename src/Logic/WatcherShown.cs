/*
 * Immutable record of one watcher's door, stage, body, variant, position and yaw, as
 * DoorWatcherState writes and reads it; a null door becomes empty.
 */
namespace Overtime.Logic;

/// <summary>One watcher as it stands outside a door.</summary>
public sealed class WatcherShown
{
    public WatcherShown(string door, int stage, WatcherBody body, int variant, DoorPoint at, float yaw)
    {
        Door = door ?? string.Empty;
        Stage = stage;
        Body = body;
        Variant = variant;
        At = at;
        Yaw = yaw;
    }

    public string Door { get; }
    public int Stage { get; }
    public WatcherBody Body { get; }
    public int Variant { get; }
    public DoorPoint At { get; }
    public float Yaw { get; }
}
