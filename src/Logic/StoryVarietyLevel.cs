/*
 * Lists four variety levels, with Off as 0 and so the default.
 */
namespace Overtime.Logic;

public enum StoryVarietyLevel
{
    Off,
    Light,
    Full,
    Auto,
}
