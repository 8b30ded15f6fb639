/*
 * Four checkout replay verdicts; Replay is first, so it is the zero default.
 */
namespace Overtime.Logic;

public enum CheckoutReplayVerdict
{
    Replay,
    NoCustomer,
    AlreadyThere,
    WouldThrow,
}
