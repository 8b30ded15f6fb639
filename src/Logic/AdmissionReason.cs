/*
 * Seven admission reasons; Clear is first, so an unset value reads Clear.
 */
namespace Overtime.Logic;

public enum AdmissionReason
{
    Clear,
    ModeOff,
    SceneIsNotGame,
    LobbyFull,
    DayComplete,
    Cutscene,
    HuntInProgress,
}
