namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What the manager can ask for: three counted asks (stock, serve, fuel),
/// three that forbid something (no one shot, no copies through, no one
/// walking out), and five judged at close.
/// </summary>
public enum OrderKind : byte
{
    /// <summary>
    /// Values start at 1, so a default (0) kind matches no rule and no name.
    /// </summary>
    StockItems = 1,
    ServeCustomers,
    FuelCars,

    /// <summary>A register gun fired once tonight is a missed count.</summary>
    NobodyShot,

    /// <summary>A receipt printed tonight is a missed count.</summary>
    NoCopyThrough,

    /// <summary>Patient and walking of their own will, once, is a missed count.</summary>
    NobodyWalksOut,

    ShelvesAtClose,
    CleanAtClose,
    RatingAtClose,
    DecorAtClose,
    OneShelfAtClose,
}

/// <summary>
/// How an order earns its words and what it asks of the night:
/// Count keeps score as tagged things happen, Forbid points at an event
/// that counts against it, and AtClose is judged off the night's reading
/// at the close.
/// </summary>
public enum OrderShape : byte { Count, Forbid, AtClose }

/// <summary>
/// The changes an open order listens for. Each kind of order names at
/// most one of these (OrderRule.Signal); a Core hook translates its own
/// vanilla seam into this vocabulary and hands the translated signal to
/// OrderProgress, which matches it against the open order's kind.
/// </summary>
public enum OrderSignal : byte
{
    /// <summary>An item the player put down.</summary>
    ItemStocked = 1,

    /// <summary>A customer's order sent in together with its item.</summary>
    CustomerServed,

    /// <summary>A car tank fully paid for with its own item.</summary>
    CarFilled,

    /// <summary>A register gun fired.</summary>
    RegisterShot,

    /// <summary>A receipt that printed.</summary>
    ReceiptPrinted,

    /// <summary>A customer that left of their own will while patient.</summary>
    CustomerGaveUp,
}

/// <summary>
/// One order's standing standard: what shape of order the kind is,
/// when it is first asked for, how welcome it is when the manager rolls,
/// and what each of its wordings pays and docks.
/// </summary>
public sealed class OrderRule
{
    /// <summary>
    /// Arguments run: first night, weight, wordings, base reward, dock -- the column order of the
    /// Rules table.
    /// </summary>
    internal OrderRule(
        OrderKind kind, OrderShape shape, OrderSignal? signal,
        int firstNight, int weight, int wordings, int baseReward, int dock)
    {
        Kind = kind;
        Shape = shape;
        Signal = signal;
        FirstNight = firstNight;
        Weight = weight;
        Wordings = wordings;
        BaseReward = baseReward;
        Dock = dock;
    }

    public OrderKind Kind { get; }
    public OrderShape Shape { get; }

    /// <summary>What the Game tells this order about, as it happens.</summary>
    public OrderSignal? Signal { get; }

    /// <summary>The night this order can first be the one asked for.</summary>
    public int FirstNight { get; }

    /// <summary>Relative likelihood against the other eligible orders.</summary>
    public int Weight { get; }
    public int Wordings { get; }

    /// <summary>What any wording of this order pays, before wording tiers.</summary>
    public int BaseReward { get; }

    /// <summary>What any wording of this order docks when missed.</summary>
    public int Dock { get; }

    /// <summary>The stable name; NameOf(Kind).</summary>
    public string Name => StoreLifeOrders.NameOf(Kind);
}

/// <summary>
/// One order on the night's clipboard. Immutable; <see cref="TextKey"/> is the
/// text key of the wording, and the target is already a count ("3 items"),
/// a percentage ("90") or a rating in tenths of a star ("45").
/// </summary>
public sealed class Order
{
    public Order(OrderKind kind, int target, int wording, int reward, int dock,
        OrderMoment moment = OrderMoment.Nightly)
    {
        Kind = kind;
        Target = target;
        Wording = wording;
        Reward = reward;
        Dock = dock;
        Moment = moment;
    }

    public OrderKind Kind { get; }

    /// <summary>What reads out: a count, or a percentage the close is judged by.</summary>
    public int Target { get; }
    public int Wording { get; }
    public int Reward { get; }
    public int Dock { get; }

    /// <summary>The nightly plan, a rush, or the close-up wait.</summary>
    public OrderMoment Moment { get; }
    public OrderRule Rule => StoreLifeOrders.RuleFor(Kind);
    public string TextKey => StoreLifeOrders.TextKey(Kind, Wording, Moment);

    public override string ToString() =>
        (Moment == OrderMoment.Nightly
            ? string.Empty : Moment.ToString().ToLowerInvariant() + " ") +
        StoreLifeOrders.NameOf(Kind) + (Target > 0
            ? " " + Target.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty) + " (wording " + Wording + ", $" + Reward +
        (Dock > 0 ? ", -$" + Dock : string.Empty) + ")";

    public override bool Equals(object? obj)
    {
        var o = obj as Order;
        // Every field counts, so the same kind and target at a different moment or pay is a
        // different order.
        return o != null && o.Kind == Kind && o.Target == Target && o.Wording == Wording &&
               o.Reward == Reward && o.Dock == Dock && o.Moment == Moment;
    }

    public override int GetHashCode() => HashCode.Combine(Kind, Target, Wording, Reward, Dock, Moment);
}

/// <summary>
/// Everything the manager knows about tonight's shop, gathered by the
/// caller when the night begins. All of it is fact the Game already decided
/// (the day, the class, the shop's own reputation) so the manager never
/// asks for what the night's settings rule out.
/// </summary>
public sealed class OrderNight
{
    public int Night { get; init; }

    /// <summary>Whether tonight is an endless night.</summary>
    public bool Endless { get; init; }

    /// <summary>The night's own seed.</summary>
    public ulong NightSeed { get; init; }

    /// <summary>Customers tonight -- what <see cref="OrderKind.ServeCustomers"/> is the size of.</summary>
    public int Customers { get; init; }

    /// <summary>Cars tonight -- what <see cref="OrderKind.FuelCars"/> is the size of.</summary>
    public int Cars { get; init; }

    /// <summary>A hunt night: no at-close order is asked for.</summary>
    public bool Hunt { get; init; }

    /// <summary>Queue patience running tonight: what `NobodyWalksOut` needs.</summary>
    public bool Patience { get; init; }

    /// <summary>Whether the shop is open tonight.</summary>
    public bool ShopOpen { get; init; }

    /// <summary>How far tonight's shop is from the most decorated one.</summary>
    public float DecorGap { get; init; }
    public float RatingNow { get; init; }
    /// <summary>Nightly asks the manager is trusted with.</summary>
    public int PerNight { get; init; } = StoreLifeOrders.DefaultPerNight;

    /// <summary>The kinds asked for on recent nights, most recent first.</summary>
    public IReadOnlyList<OrderKind> Recent { get; init; } =
        Array.Empty<OrderKind>();
}

/// <summary>What the manager handed over tonight. Empty on a quiet night.</summary>
public sealed class OrderPlan
{
    public OrderPlan(int night, IReadOnlyList<Order> orders)
    {
        Night = night;
        // A null list becomes empty, so Orders is never null.
        Orders = orders ?? Array.Empty<Order>();
    }

    public int Night { get; }
    public IReadOnlyList<Order> Orders { get; }

    public string Describe() =>
        Orders.Count == 0
            ? "night " + Night + ": no orders from the manager"
            : "night " + Night + ": the manager wants " +
              string.Join(" and ", Orders.Select(o => o.ToString()));
}

/// <summary>
/// The nightly decision and its per-type standards.
///
/// The plan seeds from the night's own seed (StorySeed), so a save's
/// story keeps the same nights no matter when the manager is asked.
/// </summary>
public static class StoreLifeOrders
{
    /// <summary>
    /// Nightly asks the shop is trusted with by default.
    /// <see cref="MaxPerNight"/> is the board's own ceiling on one night.
    /// </summary>
    public const int DefaultPerNight = 2;
    /// <summary>
    /// Plan draws a second order only when PerNight reaches DefaultPerNight, whatever this ceiling
    /// says.
    /// </summary>
    public const int MaxPerNight = 2;

    /// <summary>The first night the manager hands out orders.</summary>
    public const int FirstNight = 2;

    /// <summary>0.12 per plan: a quiet night is part of the story as much as an order.</summary>
    public const double NightOffChance = 0.12;

    /// <summary>0.30: the chance of a second order, from night four on.</summary>
    public const double SecondOrderChance = 0.30;

    /// <summary>The two standing percentage marks.</summary>
    public const int ShelvesThreshold = 90;
    public const int CleanThreshold = 95;

    /// <summary>How close the shop's decor must be for "the most decorated" to count.</summary>
    public const float MostDecorGap = 30f;

    /// <summary>The live key; wording keys are `StoreLife [moment ]name N`.</summary>
    public const string LiveKey = "StoreLife Order";

    /// <summary>The number token in order wordings.</summary>
    public const string NumberToken = "<NUMBER>";

    /// <summary>Pay and alert texts.</summary>
    public const string BonusKey = "Manager Bonus";
    public const string DockKey = "Manager Docked";
    public const string ShippedBonusKey = "Bounty Received";
    public const string ShippedDockKey = "Money Returned";
    public const string CompleteAlert = "OBJECTIVE COMPLETE";
    public const string FailedAlert = "OBJECTIVE FAILED";

    /// <summary>Rush and inspection orders carry three wordings each.</summary>
    public const int MomentWordings = 3;

    /// <summary>
    /// Table order is the candidate order in Pick, so reordering rows changes which order a given
    /// draw lands on.
    /// </summary>
    private static readonly OrderRule[] Rules =
    {
        new OrderRule(OrderKind.StockItems, OrderShape.Count, OrderSignal.ItemStocked, 2, 5, 6, 10, 0),
        new OrderRule(OrderKind.ServeCustomers, OrderShape.Count, OrderSignal.CustomerServed, 2, 4, 6, 10, 0),
        new OrderRule(OrderKind.FuelCars, OrderShape.Count, OrderSignal.CarFilled, 2, 4, 6, 10, 0),
        new OrderRule(OrderKind.NobodyShot, OrderShape.Forbid, OrderSignal.RegisterShot, 2, 4, 6, 15, 10),
        new OrderRule(OrderKind.NoCopyThrough, OrderShape.Forbid, OrderSignal.ReceiptPrinted, 3, 4, 6, 20, 10),
        new OrderRule(OrderKind.NobodyWalksOut, OrderShape.Forbid, OrderSignal.CustomerGaveUp, 2, 5, 6, 15, 5),
        new OrderRule(OrderKind.ShelvesAtClose, OrderShape.AtClose, null, 2, 4, 6, 10, 0),
        new OrderRule(OrderKind.CleanAtClose, OrderShape.AtClose, null, 2, 4, 6, 10, 0),
        new OrderRule(OrderKind.RatingAtClose, OrderShape.AtClose, null, 3, 3, 6, 15, 0),
        new OrderRule(OrderKind.DecorAtClose, OrderShape.AtClose, null, 3, 3, 6, 15, 0),
        new OrderRule(OrderKind.OneShelfAtClose, OrderShape.AtClose, null, 2, 4, 6, 10, 0),
    };

    /// <summary>The shelves a one-shelf order can name, in target order.</summary>
    public static readonly IReadOnlyList<string> ShelfGroups = new[] { "Cans", "Bottles", "Cookie" };

    /// <summary>The kinds a rush order can be.</summary>
    public static readonly IReadOnlyList<OrderKind> RushKinds = new[]
    {
        OrderKind.StockItems, OrderKind.ServeCustomers, OrderKind.FuelCars,
    };

    /// <summary>The kinds an inspection can be.</summary>
    public static readonly IReadOnlyList<OrderKind> InspectionKinds = new[]
    {
        OrderKind.ShelvesAtClose, OrderKind.CleanAtClose,
    };

    public static IReadOnlyList<OrderRule> All => Rules;

    public static OrderRule? RuleFor(OrderKind kind) => Rules.FirstOrDefault(r => r.Kind == kind);

    /// <summary>The kind's stable name, used in translation keys.</summary>
    public static string NameOf(OrderKind kind) => kind switch
    {
        OrderKind.StockItems => "Stock",
        OrderKind.ServeCustomers => "Serve",
        OrderKind.FuelCars => "Fuel",
        OrderKind.NobodyShot => "Nobody Shot",
        OrderKind.NoCopyThrough => "No Copies",
        OrderKind.NobodyWalksOut => "Nobody Walks",
        OrderKind.ShelvesAtClose => "Shelves",
        OrderKind.CleanAtClose => "Clean",
        OrderKind.RatingAtClose => "Rating",
        OrderKind.DecorAtClose => "Decor",
        OrderKind.OneShelfAtClose => "One Shelf",
        _ => "Order",
    };

    /// <summary>The wording's text key.</summary>
    public static string TextKey(OrderKind kind, int wording,
        OrderMoment moment = OrderMoment.Nightly) =>
        "StoreLife " + (moment == OrderMoment.Nightly ? string.Empty : moment.ToString() + " ") +
        NameOf(kind) + " " + wording.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>How many wordings a kind has at a moment; zero when it is never asked for there.</summary>
    public static int WordingsFor(OrderKind kind, OrderMoment moment) => moment switch
    {
        OrderMoment.Nightly => RuleFor(kind)?.Wordings ?? 0,
        OrderMoment.Rush => RushKinds.Contains(kind) ? MomentWordings : 0,
        OrderMoment.Inspection => InspectionKinds.Contains(kind) ? MomentWordings : 0,
        _ => 0,
    };

    /// <summary>Every text key this level can produce (translation tables, the lockstep test).</summary>
    public static IEnumerable<string> TextKeys()
    {
        yield return LiveKey;
        foreach (var rule in Rules)
            for (var wording = 1; wording <= rule.Wordings; wording++)
                yield return TextKey(rule.Kind, wording, OrderMoment.Nightly);

        foreach (var (moment, kinds) in new[]
        {
            (OrderMoment.Rush, RushKinds), (OrderMoment.Inspection, InspectionKinds),
        })
        {
            foreach (var kind in kinds)
                for (var wording = 1; wording <= MomentWordings; wording++)
                    yield return TextKey(kind, wording, moment);
        }
    }

    /// <summary>Tonight's asks: none, one, or -- from night four, when the night
    /// allows two -- sometimes two of different shapes.</summary>
    public static OrderPlan Plan(OrderNight night)
    {
        // Before FirstNight, or with no asks allowed, the plan is empty and nothing is drawn.
        if (night == null || night.PerNight <= 0 || night.Night < FirstNight)
            return new OrderPlan(night?.Night ?? 0, Array.Empty<Order>());

        var random = new SeededRandom(
            StorySeed.Stream(night.NightSeed, "store life orders"));

        // Draw order is fixed: night off, second order, then per-order picks; 120 of 1000 draws
        // give a quiet night.
        if (random.Next(1000) < NightOffChance * 1000d)
            return new OrderPlan(night.Night, Array.Empty<Order>());

        // Night four or later, a per-night of 2 or more, and a draw under 300 of 1000 give two
        // orders.
        var wanted = Math.Min(night.PerNight, DefaultPerNight) >= DefaultPerNight &&
                     night.Night >= 4 &&
                     random.Next(1000) < SecondOrderChance * 1000d
            ? 2 : 1;

        var orders = new List<Order>();
        var yesterday = night.Recent.Count > 0
            ? (OrderKind?)night.Recent[0] : null;
        while (orders.Count < wanted)
        {
            // A second order must differ in both kind and shape, so at most one Count, one Forbid
            // and one AtClose.
            var candidates = Rules
                .Where(r => Offered(r, night))
                .Where(r => orders.All(o =>
                    o.Kind != r.Kind && o.Rule.Shape != r.Shape))
                .ToList();
            // Two fresh asks back to back stay rare, but a not-today that
            // suppresses the only other ask is worse: the yesterday ask is
            // held only when something else can be asked instead.
            if (yesterday.HasValue && candidates.Count > 1)
                candidates.RemoveAll(r => r.Kind == yesterday.Value);
            // With no candidate left the plan keeps fewer orders than wanted instead of looping.
            if (candidates.Count == 0) break;
            var rule = Pick(candidates, night.Recent, random);
            orders.Add(Make(rule, night, random));
        }

        return new OrderPlan(night.Night, orders);
    }

    /// <summary>Whether the night is one the order can be met on -- gates only, no draws.</summary>
    public static bool Offered(OrderRule rule, OrderNight night)
    {
        // FirstNight gates every kind before its own check.
        if (rule == null || night == null || night.Night < rule.FirstNight) return false;
        // Kinds not named here, stock and the two judged at close without extra gates, are offered
        // on any non-gated night.
        return rule.Kind switch
        {
            OrderKind.ServeCustomers => night.Customers >= 3,

            OrderKind.FuelCars => night.Cars >= 2,

            // A forbidding order needs something it can still forbid.
            OrderKind.NobodyShot => night.Customers >= 1,
            OrderKind.NoCopyThrough => night.Customers + night.Cars >= 2,

            // Patience that can be held tonight exists, with something to
            // measure it against.
            OrderKind.NobodyWalksOut => night.Patience && night.Customers >= 2,

            // Hunt nights count their own ladders.
            OrderKind.ShelvesAtClose or OrderKind.CleanAtClose => !night.Hunt,
            OrderKind.RatingAtClose => !night.Hunt && night.RatingNow > 0f,
            OrderKind.DecorAtClose => !night.Hunt && night.ShopOpen &&
                night.DecorGap > 0f && night.DecorGap <= MostDecorGap,
            OrderKind.OneShelfAtClose => !night.Hunt,

            _ => true,
        };
    }

    /// <summary>
    /// Standing weights, minus some for what has just been asked for --
    /// "one of each kind" is no story the shop tells, but a stuck one is.
    /// </summary>
    private static OrderRule Pick(List<OrderRule> candidates,
        IReadOnlyList<OrderKind> recent, SeededRandom random)
    {
        // Weight times 4, less 3 for each of the last three nights it was asked; e.g. weight 4
        // asked twice gives 16 - 6 = 10, never under 1.
        var weights = candidates.Select(r =>
            Math.Max(1, r.Weight * 4 -
                3 * recent.Take(3).Count(k => k == r.Kind)))
            .ToList();

        // A draw in 0..sum-1 walks the list, so each candidate wins in proportion to its weight.
        var remaining = random.Next(weights.Sum());
        for (var i = 0; i < candidates.Count; i++)
        {
            if (remaining < weights[i]) return candidates[i];
            remaining -= weights[i];
        }

        // Reached only if the draw were out of range; keeps a return on every path.
        return candidates[candidates.Count - 1];
    }

    /// <summary>Wording, target, and pay for a chosen ask, all off the plan's own stream.</summary>
    private static Order Make(OrderRule rule, OrderNight night, SeededRandom random)
    {
        // Wording and tier are always drawn, even for one-shelf orders, so the stream advances the
        // same for every kind.
        var wording = 1 + random.Next(rule.Wordings);
        var tier = random.Next(3);

        var target = TargetFor(rule.Kind, tier, night);

        // One-shelf orders differ: the target is the shelf index and the
        // wording follows it, two wordings per shelf.
        if (rule.Kind == OrderKind.OneShelfAtClose)
        {
            target = random.Next(ShelfGroups.Count);
            // Shelf s owns wordings 2s+1 and 2s+2, e.g. shelf 2 uses wordings 5 or 6, within the
            // rule's six.
            wording = target * 2 + 1 + random.Next(2);
            tier = 0;
        }

        // A harder tier pays more, and so does a later night.
        var reward = rule.BaseReward + 5 * tier + Math.Min(night.Night, 13) / 2 * 2;

        var dock = rule.Dock;

        return new Order(rule.Kind, target, wording, reward, dock);
    }

    /// <summary>The count or percentage tonight's wording reads out.</summary>
    public static int TargetFor(OrderKind kind, int tier, OrderNight night)
    {
        // Any tier outside 0..2 is clamped, so the arrays below are never indexed out of range.
        tier = Math.Clamp(tier, 0, 2);
        // Nightly forbidding orders and decor get target 0; Order.ToString then omits the number.
        return kind switch
        {
            OrderKind.StockItems => new[] { 12, 20, 30 }[tier],

            OrderKind.ServeCustomers => Math.Clamp((int)Math.Round(
                    night.Customers * new[] { 0.35, 0.5, 0.65 }[tier],
                    MidpointRounding.AwayFromZero),
                2, Math.Max(2, night.Customers - 1)),

            OrderKind.FuelCars => Math.Clamp(tier + 2, 2, Math.Max(2, night.Cars)),
            OrderKind.ShelvesAtClose => ShelvesThreshold,
            OrderKind.CleanAtClose => CleanThreshold,

            // Round UP to a half-star: the close judges
            // `rating*5 + 0.005 >= target/10`, so an easy 2 1/2-star note
            // becomes a real target and never a trivially met one below
            // the floor.
            OrderKind.RatingAtClose => Math.Clamp(
                (int)Math.Ceiling((night.RatingNow * 5f + 0.5f + 0.5f * tier) * 2f - 1e-4f) * 5,
                25, 45),

            _ => 0,
        };
    }

    /// <summary>Fills a wording's number -- the rating reads 4.5, not 45.</summary>
    public static string Fill(string template, Order order)
    {
        // A null template comes back as empty text, not null.
        if (string.IsNullOrEmpty(template) || order == null) return template ?? string.Empty;
        // Ratings are in tenths, e.g. 40 reads "4" and 45 reads "4.5"; everything else reads the
        // raw target.
        var number = order.Kind == OrderKind.RatingAtClose
            ? (order.Target / 10d).ToString(order.Target % 10 == 0 ? "0" : "0.0",
                System.Globalization.CultureInfo.InvariantCulture)
            : order.Target.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return template.Replace(NumberToken, number);
    }
}

/// <summary>
/// What the map reads at close: the night's standing percentages,
/// gathered by the caller from the night's own bookkeeping -- the objective
/// stock, hygiene over the known map, the decor, the star rating.
/// <see cref="OrderProgress.Met"/> judges at-close orders against it.
/// </summary>
public readonly struct CloseReading
{
    public CloseReading(float stock, float hygiene, float decor, float rating,
        IReadOnlyList<float>? shelves = null)
    {
        Stock = stock;
        Hygiene = hygiene;
        Decor = decor;
        Rating = rating;
        Shelves = shelves;
    }

    /// <summary>Tonight's objective stock by shelf, 0-1 -- null when the night
    /// has nothing to judge by.</summary>
    public IReadOnlyList<float>? Shelves { get; }

    /// <summary>Objective floor over open doors, 0-1.</summary>
    public float Stock { get; }

    /// <summary>Wall score over known walls, 0-1.</summary>
    public float Hygiene { get; }

    /// <summary>Accepted thank-yous versus open thank-yous, 0-1.</summary>
    public float Decor { get; }

    /// <summary>Stars over the class's maximum, 0-1.</summary>
    public float Rating { get; }
}

/// <summary>
/// One order on tonight's clipboard and the facts it has already met or
/// met wrong -- kept off the Game until the close. No Harmony, no clock:
/// the Game translates its own seams into signals and answers the two
/// questions an order can be asked.
/// </summary>
public sealed class OrderProgress
{
    public OrderProgress(Order order)
    {
        Order = order ?? throw new ArgumentNullException(nameof(order));
    }

    public Order Order { get; }

    /// <summary>Tagged things the night has already seen (counted orders only).</summary>
    public int Count { get; private set; }
    public OrderStatus Status { get; private set; }
    public bool Open => Status == OrderStatus.Open;

    /// <summary>
    /// The count's own listener: records <paramref name="signal"/> against the
    /// order. A signal that is not the one this order asks for is not a
    /// signal at all; a forbidding order fails the moment its wrong thing
    /// happens; a counted order resolves the moment its count is met.
    /// </summary>
    /// <returns>Whether the status changed.</returns>
    public bool Observe(OrderSignal signal)
    {
        var rule = Order.Rule;
        // Only the signal named by the rule counts; a resolved order ignores every signal.
        if (!Open || rule is null || rule.Signal is null || rule.Signal != signal) return false;

        if (rule.Shape == OrderShape.Forbid)
        {
            Status = OrderStatus.Failed;
            return true;
        }

        if (rule.Shape == OrderShape.Count)
        {
            Count++;
            // A target of 0 or less resolves on the first matching signal.
            if (Count >= Order.Target)
            {
                Status = OrderStatus.Done;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The night's last word on the order: a still-open count is short
    /// (failed); a forbidding order that was never broken is done; an
    /// AtClose order is checked against the night's own facts. A resolved
    /// order is never re-answered.
    /// </summary>
    public bool Close(CloseReading reading)
    {
        // An order already done or failed keeps its status and reports no change.
        if (!Open) return false;

        // An order with no rule fails at close.
        Status = Order.Rule?.Shape switch
        {
            OrderShape.Count => OrderStatus.Failed,
            OrderShape.Forbid => OrderStatus.Done,
            OrderShape.AtClose => Met(Order, reading) ? OrderStatus.Done : OrderStatus.Failed,
            _ => OrderStatus.Failed,
        };

        return true;
    }

    /// <summary>Sets a status and its count outright, for restoring an order
    /// already under way.</summary>
    public void Settle(OrderStatus status, int count)
    {
        // No checks: the status and count are taken as given.
        Status = status;
        Count = count;
    }

    /// <summary>
    /// An AtClose order's standard, judged off the night's own numbers
    /// with a half-percent tolerance.
    /// </summary>
    public static bool Met(Order order, CloseReading reading) => order.Kind switch
    {
        OrderKind.ShelvesAtClose => reading.Stock + 0.005f >= order.Target / 100f,
        OrderKind.CleanAtClose => reading.Hygiene + 0.005f >= order.Target / 100f,
        OrderKind.RatingAtClose => reading.Rating * 5f + 0.005f >= order.Target / 10f,
        OrderKind.DecorAtClose => reading.Decor + 0.005f >= 1f,
        OrderKind.OneShelfAtClose => reading.Shelves != null && order.Target >= 0 &&
            order.Target < reading.Shelves.Count &&
            reading.Shelves[order.Target] + 0.005f >= 0.9f,
        _ => false,
    };
}

/// <summary>
/// What the ledger moves when an order resolves, and the purse's own
/// text. Money only.
/// </summary>
public readonly struct OrderPay
{
    public OrderPay(string key, float money)
    {
        Key = key;
        Money = money;
    }

    /// <summary>The purse's text -- "Manager Bonus" or "Bounty Received" when paid,
    /// "Manager Docked" or "Money Returned" when docked.</summary>
    public string Key { get; }
    public float Money { get; }
    public bool Pays => Key != null && Money != 0f;

    /// <summary>What resolving <paramref name="order"/> as <paramref name="status"/> pays: nothing while
    /// open. A done order pays its reward, scaled up by the bonus factor and
    /// rounded to a whole amount; a failed one docks its full docking.</summary>
    public static OrderPay For(Order? order, OrderStatus status, float bonusFactor, bool packShared)
    {
        if (order == null) return default;

        // The bonus factor only raises pay, never lowers it: a factor below 1 pays the plain
        // reward; e.g. 15 at 1.1 is 16.5, rounded to 17.
        if (status == OrderStatus.Done && order.Reward > 0)
        {
            var amount = (float)Math.Round(order.Reward *
                Math.Max(1f, bonusFactor), MidpointRounding.AwayFromZero);
            return new OrderPay(packShared ? "Manager Bonus" : "Bounty Received", amount);
        }

        // Docks are negative money and never scaled by the bonus factor.
        if (status == OrderStatus.Failed && order.Dock > 0)
            return new OrderPay(packShared ? "Manager Docked" : "Money Returned", -order.Dock);

        return default;
    }
}

/// <summary>
/// One row of the night's book as the note reads it back: an order, how
/// the night closed on it, and its count. Equatable, so a rebuilt note
/// changes only when an order does.
/// </summary>
public sealed class OrderState
{
    public OrderState(Order order, OrderStatus status, int count)
    {
        Order = order ?? throw new ArgumentNullException(nameof(order));
        Status = status;
        Count = count;
    }

    public Order Order { get; }
    public OrderStatus Status { get; }
    public int Count { get; }

    /// <summary>
    /// Equal rows need equal orders, status and count, so a change in any of them reads as a new
    /// row.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is OrderState o && o.Order.Equals(Order) && o.Status == Status && o.Count == Count;

    public override int GetHashCode() => HashCode.Combine(Order, Status, Count);
}
