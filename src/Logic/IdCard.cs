/*
 * Declares two small enums whose members number from zero in declaration order.
 */
namespace Overtime.Logic;

public enum IdKind
{
    Dialogue,
    Photo,
}

public enum IdCardOutcome
{
    AsRecorded,
    NoCard,
}
