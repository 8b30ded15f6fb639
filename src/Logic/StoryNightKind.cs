/*
 * Lists six story night kinds, with Guest as 0 and so the default.
 */
namespace Overtime.Logic;

public enum StoryNightKind
{
    Guest,
    Endless,
    NoNight,
    Off,
    NightOne,
    StoryNight,
}
