/*
 * Declares two enums whose first members, None and Quiet, are 0.
 */
namespace Overtime.Logic;

public enum StallNews
{
    None,
    Stalled,
    StillStalled,
    Recovered,
}

public enum StallVerdict
{
    Quiet,
    Stalled,
    Moved,
}
