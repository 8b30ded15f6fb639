/*
 * Lists four scare levels, with Off as 0 and so the default.
 */
namespace Overtime.Logic;

public enum ScareLevel
{
    Off,
    Vanilla,
    More,
    MuchMore,
}
