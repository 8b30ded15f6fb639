/*
 * Declares three enums, each numbered from zero in declaration order.
 */
namespace Overtime.Logic;

public enum SpectateView
{
    Playing,
    Watching,
}

public enum SpectateCommand
{
    None,
    StartWatching,
    StopWatching,
}

public enum SpectateTransition
{
    None,
    Begin,
    End,
}
