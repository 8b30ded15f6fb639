/*
 * Four admission outcomes; Vanilla is first, so it is the zero default.
 */
namespace Overtime.Logic;

public enum AdmissionOutcome
{
    Vanilla,
    Admit,
    AdmitAsSpectator,
    Refuse,
}
