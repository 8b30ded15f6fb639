/*
 * Lists three item calls, with Nothing as 0 and so the default.
 */
namespace Overtime.Logic;

public enum MissionItemCall
{
    Nothing,
    PutBack,
    Respawn,
}
