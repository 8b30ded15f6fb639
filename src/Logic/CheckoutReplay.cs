using System.Globalization;

namespace Overtime.Logic;

/// <summary>
/// Whether a state that is sent should be sent, and what reading one should do when it lands.
/// </summary>
/// <remarks>
/// These are pure answers, no game object consulted, so the whole of it is testable to a degree, and because somebody respawned at the till kept the
/// cashier asleep and the states were being accepted and dropped rather than replayed.
/// </remarks>
public static class CheckoutReplay
{
    /// <summary>
    /// Whether the host should sake the states it will send.
    /// </summary>
    /// <remarks>
    /// The store is saked while the game is open, not while a night runs, so sending from that condition alone sent states for every customer in the
    /// building, as many times a second. This is the whole of the fix: only while a document is actually being scanned, and only while that customer
    /// is still in the building.
    /// </remarks>
    public static bool ShouldSend(bool inProgress, bool customerLive, int items)
    {
        // Negative or oversized baskets are never sent, matching what TryDecode would refuse.
        return inProgress && customerLive && items >= 0 && items <= CheckoutState.MaxItems;
    }

    /// <summary>
    /// What a reader does when a state for a customer lands.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="CheckoutReplayVerdict.NoCustomer"/> is a state kept and answered when that customer spawns, because a late joiner can be sent the states
    /// before they have the customer itself. <see cref="CheckoutReplayVerdict.AlreadyThere"/> is the host who owns the document and has it standing at the
    /// till already. Everything else is somebody who respawned inside the till trigger and is standing at an empty till.
    /// </para>
    /// <para>
    /// <see cref="CheckoutReplayVerdict.WouldThrow"/> is <c>attachCustomer</c> called three parameters short, and it is why every walk to the till threw as
    /// its first statement. <c>GetInterfaceScript(TILL_COMPLETE)</c> is no gate at all: the till carries two scripts implementing the same interface,
    /// and only one of them holds that index. <c>TillCompleteScript</c> holds the <c>PlayerTrigger</c> collider and <c>TillInterfaceScript</c> does not,
    /// so on the great majority of tills the interface is not a till at all.
    /// </para>
    /// </remarks>
    public static CheckoutReplayVerdict Decide(bool isHost, bool tillHasCustomer, bool customerFound, bool tillComplete)
    {
        // The host, or a till that already has a customer, never replays, whatever the other flags
        // are.
        if (isHost || tillHasCustomer)
        {
            return CheckoutReplayVerdict.AlreadyThere;
        }

        // Checked before tillComplete, so a missing customer is kept for later even at a till that
        // is not complete.
        if (!customerFound)
        {
            return CheckoutReplayVerdict.NoCustomer;
        }

        if (!tillComplete)
        {
            return CheckoutReplayVerdict.WouldThrow;
        }

        return CheckoutReplayVerdict.Replay;
    }

    /// <summary>
    /// Whether the till is allowed to let the customer go.
    /// </summary>
    public static bool CanComplete(int scanned, int toScan)
    {
        // Only exact equality lets the customer go; overscanning does not.
        return scanned == toScan;
    }

    /// <summary>
    /// The till's own display, so the replayed UI reads the same as the scanned one.
    /// </summary>
    /// <remarks>
    /// The customer's ledger keeps rounded items, so the sum is read back the way the till prints it: round again, and the English prints "0". The
    /// game's own "insert cash" and thank-you lines are left out, because they sit half under this prompt and a replayed till cannot take cash.
    /// </remarks>
    public static string RegisterText(int revenue)
    {
        // Revenue is whole dollars, so 7 prints as "$7.00"; a negative revenue prints as "$-7.00".
        return "$" + revenue.ToString(CultureInfo.InvariantCulture) + ".00";
    }
}
