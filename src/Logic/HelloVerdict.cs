/*
 * Four hello verdicts with Match at zero, so a verdict left unset reads as Match.
 */
namespace Overtime.Logic;

public enum HelloVerdict
{
    Match,
    VersionMismatch,
    SettingsDiffer,
    ContentMismatch,
}
