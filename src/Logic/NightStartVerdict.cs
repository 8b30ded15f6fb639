/*
 * Lists two verdicts, with Quiet as 0 and so the default.
 */
namespace Overtime.Logic;

public enum NightStartVerdict
{
    Quiet,
    Recover,
}
