/*
 * Five board deal reasons; NeverSeen is first, so it is the zero default.
 */
namespace Overtime.Logic;

public enum BoardDealReason
{
    NeverSeen,
    Dry,
    GamesOwn,
    InsteadOfEmotiScope,
    ManagerHasSomethingToSay,
}
