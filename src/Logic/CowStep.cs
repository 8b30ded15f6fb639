/*
 * Five cow steps, numbered from zero in the order declared, so Wait is the default.
 */
namespace Overtime.Logic;

public enum CowStep
{
    Wait,
    Walk,
    Stop,
    Fade,
    Gone,
}
