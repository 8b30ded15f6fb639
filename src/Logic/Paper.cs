/*
 * Declares three enums, each with three members numbered from zero in order.
 */
namespace Overtime.Logic;

public enum PaperSlot
{
    Headline,
    Paragraph,
    Brief,
}

public enum PaperArrival
{
    Scene,
    Spawned,
}

public enum PaperGlow
{
    Leave,
    Unlight,
    Light,
}
