/*
 * Seven arc surfaces, numbered by order, so Customer is zero.
 */
namespace Overtime.Logic;

public enum ArcSurface
{
    Customer,
    Call,
    Email,
    Note,
    Paper,
    Review,
    Human,
}
