/*
 * Lists log levels whose values rise from 0 for Off to 4 for Verbose.
 */
namespace Overtime.Logic;

public enum OvertimeLogLevel
{
    Off,
    Error,
    Warning,
    Info,
    Verbose,
}
