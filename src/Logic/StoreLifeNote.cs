namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// What the manager writes down in the window no one can ignore.
///
/// A night with orders shows everything that is on the clipboard
/// tonight, one line per order, below a preamble. A quiet night writes
/// one of the quiet lines instead.
///
/// Everything here is a pure decision; the caller supplies localised
/// text and puts the result on the block.
/// </summary>
public static class StoreLifeNote
{
    /// <summary>The game's own note text.</summary>
    public const string GameNoteKey = "Enjoy your shift!";

    /// <summary>
    /// This slice's key space, reserved so it cannot collide with any
    /// other family's (or the game's) localisation keys.
    /// </summary>
    public const string LiveKey = "StoreLife Board Live";

    /// <summary>The manager's preamble, above the order lines.</summary>
    public const string OrdersKey = "StoreLife Board Orders";

    /// <summary>Where the order lines go in the preamble.</summary>
    public const string OrdersToken = "<ORDERS>";

    /// <summary>
    /// The size of the quiet-line space: QuietKey(i) for i = 1..QuietLines
    /// is every line the game writes when no orders are on the board.
    /// </summary>
    public const int QuietLines = 8;

    /// <summary>
    /// One quiet line's key. The wording never changes between nights --
    /// what does change is which one a given night writes.
    /// </summary>
    public static string QuietKey(int line) =>
        "StoreLife Board Quiet " + line.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// One order's note line key. One-shelf orders key by their shelf, so
    /// every wording the builder can produce has a translation; every
    /// other order is keyed by the kind alone.
    /// </summary>
    public static string OrderKey(Order? order)
    {
        // A null order gives a null key despite the non-null return type.
        if (order == null) return null!;
        var key = "StoreLife Board " + StoreLifeOrders.NameOf(order.Kind);
        // The shelf index is clamped into range and shown one-based, e.g. target 1 gives
        // "StoreLife Board One Shelf 2".
        return order.Kind == OrderKind.OneShelfAtClose
            ? key + " " + (Math.Clamp(order.Target, 0,
                StoreLifeOrders.ShelfGroups.Count - 1) + 1)
                .ToString(CultureInfo.InvariantCulture)
            : key;
    }

    /// <summary>
    /// Every key this level can write, for the translation table and its
    /// lockstep test: the preamble, every quiet line, and every order
    /// line a builder can produce (one per offered target).
    /// </summary>
    public static IEnumerable<string> Keys()
    {
        yield return LiveKey;
        yield return OrdersKey;
        // One-shelf orders yield one key per shelf group, three in all; every other kind yields
        // one key.
        foreach (var rule in StoreLifeOrders.All)
        {
            if (rule.Kind == OrderKind.OneShelfAtClose)
                for (var shelf = 0; shelf < StoreLifeOrders.ShelfGroups.Count; shelf++)
                    yield return OrderKey(new Order(
                        rule.Kind, shelf, 1, 0, 0));
            else
                yield return OrderKey(new Order(rule.Kind, 0, 1, 0, 0));
        }

        // Quiet keys run 1 to 8 inclusive, matching the range Compose accepts.
        for (var line = 1; line <= QuietLines; line++)
            yield return QuietKey(line);
    }

    /// <summary>
    /// Which quiet line tonight writes: the save's stream picks the first
    /// line, and each night (zero-based) moves one line on, through the
    /// quiet lines 1 to QuietLines in turn.
    /// </summary>
    public static int QuietLine(ulong saveStream, int night) =>
        (int)(((StorySeed.Stream(saveStream, "manager note") % QuietLines) +
               (ulong)Math.Max(0, night)) % QuietLines) + 1;

    /// <summary>
    /// The orders the manager's note reads out: every nightly order, in
    /// plan order. Rush and inspection orders and nulls are left off.
    /// </summary>
    public static IReadOnlyList<Order> OnTheNote(IEnumerable<Order>? orders) =>
        (orders ?? Enumerable.Empty<Order>())
            .Where(o => o != null && o.Moment == OrderMoment.Nightly)
            .ToList();

    /// <summary>
    /// The note's text -- one line per order asked for tonight, inside the
    /// preamble -- or null when a text is missing. A quiet night takes its
    /// quiet line, without a preamble.
    /// </summary>
    public static string? Compose(
        IEnumerable<Order>? orders, int quiet, Func<string, string?>? read)
    {
        // With no reader there is no text to compose at all.
        if (read == null) return null;

        var asked = OnTheNote(orders);
        // With no nightly orders the quiet line is read alone, without the preamble.
        if (asked.Count == 0)
            return quiet >= 1 && quiet <= QuietLines
                ? read(QuietKey(quiet)) : null;

        var preamble = read(OrdersKey);
        var lines = new List<string>();
        foreach (var order in asked)
        {
            var line = read(OrderKey(order));
            // One missing order text drops the whole note rather than showing a partial list.
            if (string.IsNullOrEmpty(line)) return null;
            lines.Add(StoreLifeOrders.Fill(line, order));
        }
        // A missing preamble also gives null; order lines go in at the token, separated by a blank
        // line.
        return string.IsNullOrEmpty(preamble)
            ? null : preamble!.Replace(
                OrdersToken, string.Join("<br><br>", lines));
    }
}
