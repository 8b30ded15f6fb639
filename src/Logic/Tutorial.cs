/*
 * Declares two enums; TutorialSkipMode fixes Off, ReturningPlayers and Always at 0, 1 and 2.
 */
namespace Overtime.Logic;

public enum TutorialSkipMode
{
    Off = 0,
    ReturningPlayers = 1,
    Always = 2,
}

public enum TutorialKind
{
    NightOne,
    Car,
}
