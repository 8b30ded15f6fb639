using System.Linq;

namespace Overtime.Logic;

/// <summary>
/// How a shared store-life state is read against the one already shown.
/// </summary>
public static class StoreLifeSync
{
    /// <summary>
    /// What a state means against what is already shown. Newer wins, so a late
    /// packet cannot undo a newer night; a player's own state is taken without
    /// that check.
    /// </summary>
    public static StoreLifeUpdate Compare(
        StoreLifeState current,
        StoreLifeState incoming,
        bool own = false)
    {
        if (incoming == null)
        {
            return StoreLifeUpdate.Ignore;
        }
        if (current == null)
        {
            return StoreLifeUpdate.Rebuild;
        }
        // A player's own state skips the age check, so it applies even when its revision is lower
        // than the one shown.
        if (!own && (incoming.Night < current.Night
            || (incoming.Night == current.Night && incoming.Revision < current.Revision)))
        {
            return StoreLifeUpdate.Ignore;
        }

        // The shop is rebuilt only when the night or the dressing changed.
        // Orders alone are updated without a rebuild.
        if (incoming.Night != current.Night
            || !incoming.Pieces.SequenceEqual(current.Pieces))
        {
            return StoreLifeUpdate.Rebuild;
        }
        // Same night, same pieces and same orders means Nothing; an equal revision with identical
        // content does no work.
        return incoming.Orders.SequenceEqual(current.Orders)
            ? StoreLifeUpdate.Nothing
            : StoreLifeUpdate.Orders;
    }

    /// <summary>
    /// The rows of the orders that are still open, in order.
    /// </summary>
    public static IReadOnlyList<int> ToAnnounce(IReadOnlyList<OrderState> orders)
    {
        var result = new List<int>();
        if (orders == null) return result;
        for (var index = 0; index < orders.Count; index++)
        {
            if (orders[index].Status == OrderStatus.Open)
            {
                result.Add(index);
            }
        }
        return result;
    }

    /// <summary>
    /// An id for announcing an order, taken from the night, the kind, the target,
    /// the wording and the moment.
    /// </summary>
    public static string NoticeId(int night, Order order)
    {
        // Reward and dock are not part of the id, so an order whose only change is its pay keeps
        // the same notice id.
        return "order " + night + " " + order.Kind + " " + order.Target
            + " " + order.Wording + " " + order.Moment;
    }

    /// <summary>
    /// The orders that have just been settled: the ones that were open and are
    /// no longer.
    /// </summary>
    public static IReadOnlyList<OrderState> Settled(
        IReadOnlyList<OrderState> before,
        IReadOnlyList<OrderState> incoming)
    {
        var done = new List<OrderState>();
        if (incoming == null) return done;
        for (var index = 0; index < incoming.Count; index++)
        {
            // Only where the two rows are the same order. Between nights the
            // rows hold different things and that is not a settlement.
            var was = before != null && index < before.Count
                && before[index].Order.Equals(incoming[index].Order)
                    ? before[index].Status
                    : OrderStatus.Open;
            if (incoming[index].Status != OrderStatus.Open && was == OrderStatus.Open)
            {
                done.Add(incoming[index]);
            }
        }
        return done;
    }
}
