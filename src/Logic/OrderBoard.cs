/*
 * Declares two byte-backed enums, each with three members numbered from zero.
 */
namespace Overtime.Logic;

public enum OrderMoment : byte
{
    Nightly,
    Rush,
    Inspection,
}

public enum OrderStatus : byte
{
    Open,
    Done,
    Failed,
}
