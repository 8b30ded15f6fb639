/*
 * Byte-backed body kinds in which None is 0 and the rest count up to Closet at 5.
 */
namespace Overtime.Logic;

public enum WatcherBody : byte
{
    None = 0,
    Figure,
    Crawler,
    Demented,
    Jack,
    Closet,
}
