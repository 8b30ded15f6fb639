/*
 * Fifteen epilogue themes, numbered from zero in the order declared, so LastNight is the default
 * value.
 */
namespace Overtime.Logic;

public enum EpilogueTheme
{
    LastNight,
    NobodyShot,
    FewShot,
    ManyShot,
    NoCopyThrough,
    SomeCopiesThrough,
    ManyCopiesThrough,
    CopiesStopped,
    CleanStreak,
    Thieves,
    Regulars,
    LeftWaiting,
    Nervous,
    Deputy,
    ArcEnded,
}
