/*
 * Lists four splash steps, with Wait as 0 and so the default.
 */
namespace Overtime.Logic;

public enum SplashStep
{
    Wait,
    FallBackToClip,
    GoOnWithoutVideo,
    Done,
}
