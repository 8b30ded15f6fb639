/*
 * Three chat verdicts; Active is first, so an unset verdict reads Active.
 */
namespace Overtime.Logic;

public enum ChatVerdict
{
    Active,
    TurnedOff,
    AnotherChatIsLoaded,
}
