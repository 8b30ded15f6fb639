/*
 * Lists three module states, with Disabled as 0 and so the default.
 */
namespace Overtime.Logic;

public enum ModuleState
{
    Disabled,
    Loaded,
    FailedAndStoodDown,
}
