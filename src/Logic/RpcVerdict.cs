/*
 * Lists three verdicts with Allow as 0, so an unset verdict reads as Allow.
 */
namespace Overtime.Logic;

public enum RpcVerdict
{
    Allow,
    Reject,
    Correct,
}
