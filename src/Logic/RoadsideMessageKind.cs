/*
 * Byte-backed message kinds with explicit values 0 to 7, where None is 0.
 */
namespace Overtime.Logic;

public enum RoadsideMessageKind : byte
{
    None = 0,
    Live = 1,
    Checked = 2,
    Resolved = 3,
    Pushed = 4,
    Read = 5,
    Ring = 6,
    Look = 7,
}
