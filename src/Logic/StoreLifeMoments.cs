namespace Overtime.Logic;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The moments this slice adds to the standing manager: a rush order, an
/// inspection at close, and a thank-you card on the board.
/// </summary>
public static class StoreLifeMoments
{
    /// <summary>
    /// Stream tags. They are kept literal, so a save's draws stay the same.
    /// </summary>
    public const string RushOrder = "store rush order";
    /// <summary>
    /// Each tag names its own stream off the save seed; changing the text changes every later draw
    /// for existing saves.
    /// </summary>
    public const string Inspection = "store inspection";
    public const string Card = "store card";

    /// <summary>
    /// A rush order is asked for in the moment, after the shift has begun
    /// -- so the difficulty asks less of the player. It pays better because
    /// it was asked late.
    /// </summary>
    public const int RushBonus = 5;

    /// <summary>
    /// An inspection sits on the clipboard all night to be missed -- and
    /// any inspection that comes off as one already on tonight's plan is
    /// no news, so it is filtered out. It calls for the two things a
    /// perfect night already demands of the board (shelves, and clean),
    /// so missing it means the player did not try: the highest reward,
    /// in money, and no docking.
    /// </summary>
    public const int InspectionBonus = 10;

    /// <summary>
    /// What the manager is offering tonight, by name, in a fixed order.
    /// A feature that is switched off is simply not on offer.
    /// </summary>
    public static IReadOnlyList<string> Offered(bool ordersOn, bool remembersOn)
    {
        var offered = new List<string>();
        if (ordersOn)
        {
            offered.Add(RushOrder);
            offered.Add(Inspection);
        }
        if (remembersOn)
        {
            offered.Add(Card);
        }
        return offered;
    }

    /// <summary>
    /// The rush order for tonight, or null when nothing is on offer --
    /// no rush kind is offered tonight, or every one of them already rode
    /// the plan.
    ///
    /// It comes off its own tagged stream, so asking for it never disturbs
    /// the plan's own draws.
    /// </summary>
    public static Order? Rush(ulong seed, OrderNight night, IReadOnlyList<Order>? tonight)
    {
        // The stream is drawn only after the offer is built, so the same seed gives the same rush
        // whatever the plan drew.
        var random = new SeededRandom(StorySeed.Stream(seed, RushOrder));

        var offer = StoreLifeOrders.RushKinds
            .Where(k => StoreLifeOrders.Offered(StoreLifeOrders.RuleFor(k), night))
            .Where(k => tonight == null || tonight.All(o => o.Kind != k))
            .ToList();

        if (offer.Count == 0) return null;

        // Two draws in a fixed order: the kind, then the wording; reordering them changes every
        // save's rush.
        var kind = offer[random.Next(offer.Count)];
        var rule = StoreLifeOrders.RuleFor(kind);
        // Tier 0 is always used, so a rush asks the easiest target, e.g. 12 items for stock; no
        // dock is set.
        return new Order(
            kind,
            StoreLifeOrders.TargetFor(kind, 0, night),
            1 + random.Next(StoreLifeOrders.MomentWordings),
            rule.BaseReward + RushBonus,
            0,
            OrderMoment.Rush);
    }

    /// <summary>
    /// The inspection waiting on the clipboard, or null when nothing here
    /// is on offer (neither kind is offered tonight, or both already rode
    /// tonight's plan). The target is the same standing mark the nightly
    /// order uses.
    /// </summary>
    public static Order? InspectionAtClose(
        ulong seed, OrderNight night, IReadOnlyList<Order>? tonight)
    {
        // Its own stream, independent of the rush and the plan.
        var random = new SeededRandom(StorySeed.Stream(seed, Inspection));

        var offer = StoreLifeOrders.InspectionKinds
            .Where(k => StoreLifeOrders.Offered(StoreLifeOrders.RuleFor(k), night))
            .Where(k => tonight == null || tonight.All(o => o.Kind != k))
            .ToList();

        if (offer.Count == 0) return null;

        // With both kinds still offered, the draw is a coin between shelves at 90 and clean at 95.
        var kind = offer[random.Next(offer.Count)];
        var rule = StoreLifeOrders.RuleFor(kind);
        return new Order(
            kind,
            StoreLifeOrders.TargetFor(kind, 0, night),
            1 + random.Next(StoreLifeOrders.MomentWordings),
            rule.BaseReward + InspectionBonus,
            0,
            OrderMoment.Inspection);
    }

    /// <summary>
    /// Today's thank-you card, or null when the board has no free slot or
    /// tonight already holds MostPieces pieces or more.
    ///
    /// Pose and free slot come off the card's own stream (`Card`). A slot
    /// some other piece holds is never asked for.
    /// </summary>
    public static DressingPiece? CardOnTheBoard(
        ulong seed, IReadOnlyList<DressingPiece>? tonight)
    {
        // The card's stream is made before the count check, but nothing is drawn from it on the
        // early return.
        var random = new SeededRandom(StorySeed.Stream(seed, Card));

        var held = new HashSet<int>(
            (tonight ?? System.Array.Empty<DressingPiece>())
            .Where(p => p.Family == AnchorFamily.Board)
            .Select(p => (int)p.Anchor));
        // The piece count is compared against MostPieces (10): ten or more pieces tonight
        // means no card.
        if ((tonight?.Count ?? 0) >= StoreLifeDressing.MostPieces)
        {
            // The stream is not drawn when the card is set down.
            return null;
        }
        // Slots run 0 to Slots(Board) - 1; only board pieces take a slot here.
        var free = Enumerable.Range(0, StoreLifeDressing.Slots(AnchorFamily.Board))
            .Where(slot => !held.Contains(slot))
            .ToList();

        if (free.Count == 0) return null;

        // The pose is drawn before the slot; swapping the two draws moves every card.
        return new DressingPiece(
            DressingKind.ThankYouCard,
            (byte)random.Next(8),
            (byte)free[random.Next(free.Count)],
            "", "", 0);
    }
}
