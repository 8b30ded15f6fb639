/*
 * Five kinds of finale visitor, and Farewell is zero, the default for unset fields.
 */
namespace Overtime.Logic;

public enum FinaleVisitorKind
{
    Farewell,
    Arc,
    CopyBack,
    Relative,
    LeftWaiting,
}
