namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Everything that shapes a night before it begins.</summary>
public sealed class NightInputs
{
    public int Night { get; init; }

    public bool Endless { get; init; }

    /// <summary>Whether this night runs in chaos mode.</summary>
    public bool Chaos { get; init; }

    /// <summary>The save's seed.</summary>
    public ulong Seed { get; init; }

    /// <summary>
    /// True for a veteran host: a higher variant chance, a higher reprise chance, a wider pace, and
    /// a floor of her own.
    /// </summary>
    public bool VeteranHost { get; init; }

    /// <summary>
    /// Whether a one-time event has already fired for her on an earlier night of the run.
    /// </summary>
    public Func<int, bool> RepriseSpent { get; init; }

    /// <summary>
    /// The night a one-time event last fired on, or zero or less when she has not seen it. An event
    /// fired within the last two nights is not drawn again.
    /// </summary>
    public Func<int, int> RepriseLastFired { get; init; }

    /// <summary>The faces the host has already met on this save, for the returning-faces variant.</summary>
    public int MetPeople { get; init; }

    /// <summary>
    /// The night's extra customers are trimmed by this many, never below none.
    /// </summary>
    public int FewerCustomers { get; init; }

    // What the build offers. The planner is handed only what is actually turned on, so a lever
    // that is off is simply not offered.

    public int CustomerCeiling { get; init; } = 4;
    public bool CustomersOn { get; init; } = true;
    public bool CallsOn { get; init; } = true;

    /// <summary>Whether the crank call is part of this host's game at all.</summary>
    public bool CallAvailable { get; init; } = true;

    /// <summary>Whether the double-shift call is available.</summary>
    public bool DoubleShiftCallAvailable { get; init; } = true;
    public bool ReprisesOn { get; init; } = true;
    public bool FakeBusAvailable { get; init; } = true;
    public bool PubertAvailable { get; init; } = true;
    public bool SystemsOn { get; init; } = true;
}

/// <summary>
/// What a night will carry, decided at the moment the shift is accepted.
/// </summary>
public sealed class NightPlan
{
    public int Night { get; internal set; }

    /// <summary>Whether the plan is for an endless night.</summary>
    public bool Endless { get; internal set; }

    public NightVariant Variant { get; internal set; }

    /// <summary>How many more new people the night has.</summary>
    public int ExtraCustomers { get; internal set; }

    /// <summary>How many of this night's new people were trimmed away.</summary>
    public int StayedHome { get; internal set; }

    /// <summary>
    /// Of the new people, how many must be a face never sent before.
    /// </summary>
    public int MinNewFaces { get; internal set; }

    /// <summary>
    /// True on a Regulars night: faces they already know.
    /// </summary>
    public bool FavourMet { get; internal set; }

    /// <summary>Whether this night carries an extra call.</summary>
    public bool Call { get; internal set; }

    /// <summary>The game's script for that call, or null for the game's own first call.</summary>
    public string CallScript { get; internal set; }

    public int CallDelay { get; internal set; }

    /// <summary>True when the slot's reprising event fires early.</summary>
    public bool RepriseEarly { get; internal set; }

    /// <summary>A point in the phase for the slot's reprising event.</summary>
    public double ReprisePlace { get; internal set; }

    /// <summary>The fake school bus.</summary>
    public bool FakeBus { get; internal set; }

    /// <summary>A nuisance visitor.</summary>
    public bool NuisanceVisitor { get; internal set; }

    /// <summary>Pubert's stand.</summary>
    public bool PubertStand { get; internal set; }

    /// <summary>A second thief.</summary>
    public bool ExtraThief { get; internal set; }

    /// <summary>Where in the phase the one-offs land.</summary>
    public double SystemsPlace { get; internal set; }

    /// <summary>Extra scares.</summary>
    public int ScareBonus { get; internal set; }

    /// <summary>Extra surprises.</summary>
    public int SurpriseBonus { get; internal set; }

    /// <summary>
    /// Pace, the bonuses and the place are left out, so a night with only those still counts as
    /// carrying nothing and gets a floor.
    /// </summary>
    public bool HasSomething =>
        ExtraCustomers > 0 || Call || RepriseSlot >= 0 || FakeBus || NuisanceVisitor ||
        PubertStand || ExtraThief || FloorByMoment || SetPiece != null;

    /// <summary>
    /// Minus one means no reprise; slot numbers are zero or more.
    /// </summary>
    public int RepriseSlot { get; internal set; } = -1;

    /// <summary>The night's pace.</summary>
    public double MomentPace { get; internal set; } = 1.0;

    public bool AllFromMet { get; internal set; }

    public bool CopiesFirst { get; internal set; }

    public bool CopiesLate { get; internal set; }

    public int CopyCap { get; internal set; }

    /// <summary>True when the floor falls back to a surprise before the night is out.</summary>
    public bool FloorByMoment { get; internal set; }

    /// <summary>Names the floor, for the diary.</summary>
    public string Floor { get; internal set; }

    /// <summary>The surprises the night will carry, or null when it carries them on its own.</summary>
    public SetPiecePlan SetPiece { get; internal set; }

    public string Describe()
    {
        System.Text.StringBuilder line = new();
        line.Append("night ").Append(Night).Append(Endless ? " (endless)" : string.Empty)
            .Append(": ").Append(NightVariants.Name(Variant)).Append(", ").Append(ExtraCustomers)
            .Append(" new people");

        if (StayedHome > 0)
        {
            line.Append(" (").Append(StayedHome).Append(" stayed home)");
        }

        if (MinNewFaces > 0)
        {
            line.Append(" (").Append(MinNewFaces).Append(" never sent before)");
        }

        if (FavourMet)
        {
            line.Append(", faces they know");
        }

        if (Call)
        {
            // CallScript and CallDelay both read "from", so a scripted call reads "a call from X
            // from 3 beats after the event".
            line.Append(", a call").Append(CallScript == null ? string.Empty : " from " + CallScript)
                .Append(" from ").Append(CallDelay).Append(" beats after the event");
        }

        if (RepriseSlot >= 0)
        {
            line.Append(", night ").Append(RepriseSlot).Append("'s beat again")
                .Append(RepriseEarly ? " early" : string.Empty)
                .Append(" at ").Append(ReprisePlace.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }

        if (FakeBus)
        {
            line.Append(", the fake bus");
        }

        if (NuisanceVisitor)
        {
            line.Append(", a nuisance");
        }

        if (PubertStand)
        {
            line.Append(", Pubert's stand");
        }

        if (ExtraThief)
        {
            line.Append(", a second thief");
        }

        if (ScareBonus > 0 || SurpriseBonus > 0)
        {
            line.Append(", +").Append(ScareBonus).Append(" scare +").Append(SurpriseBonus)
                .Append(" surprise");
        }

        line.Append(", pace ")
            .Append(MomentPace.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));

        if (Floor != null)
        {
            line.Append(", floor: ").Append(Floor);
        }

        if (SetPiece != null)
        {
            line.Append(", ").Append(SetPiece.Describe());
        }

        return line.ToString();
    }
}

/// <summary>
/// Which story nights may carry a variant. Endless nights always may.
/// </summary>
public static class NightVariants
{
    /// <summary>
    /// Story nights not listed here never get a variant; Plan's floor still gives them something.
    /// </summary>
    public static readonly int[] EverydayNights = { 5, 6, 8, 10, 12 };

    public static bool CanCarry(int night, bool endless)
    {
        return endless || Array.IndexOf(EverydayNights, night) >= 0;
    }

    public static string Name(NightVariant variant) => variant switch
    {
        NightVariant.Rush => "Rush",
        NightVariant.DeadQuiet => "Dead Quiet",
        NightVariant.PowerTrouble => "Power Trouble",
        NightVariant.Regulars => "Regulars",
        NightVariant.DoubleShift => "Double Shift",
        _ => "an ordinary night"
    };
}

/// <summary>
/// Draws a night's plan from the save seed. Each lever reads its own stream, so raising one
/// chance never moves what the others rolled.
/// </summary>
public static class NightPlanner
{
    public const double VariantChance = 0.65;
    public const double VeteranVariantChance = 0.85;
    public const double RepriseChance = 0.30;
    public const double QuietNightRepriseChance = 0.60;
    public const double VeteranRepriseBonus = 0.25;
    public const double FakeBusChance = 0.12;
    public const double VeteranFakeBusChance = 0.25;
    public const double NuisanceChance = 0.15;
    public const double PubertChance = 0.20;
    public const double VeteranPubertChance = 0.30;

    /// <summary>The night the thief first appears.</summary>
    public const int FirstThiefNight = 7;

    /// <summary>The fake bus only comes after this night.</summary>
    public const int FakeBusNight = 5;

    /// <summary>The finale night.</summary>
    public const int FinaleNight = 13;

    public static NightPlan Plan(NightInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        int night = inputs.Night;
        bool storyNight = !inputs.Endless;
        bool veteran = inputs.VeteranHost;
        NightPlan plan = new() { Night = night, Endless = inputs.Endless };

        plan.Variant = ChooseVariant(inputs);

        int ceiling = inputs.CustomersOn ? Math.Max(0, inputs.CustomerCeiling) : 0;
        // A ceiling of zero, from customers off or a negative setting, forces the count to zero
        // before any variant applies.
        int extra = ceiling == 0 ? 0 : Math.Min(NightCurve.ExtraCustomers(night), ceiling);

        // The variant bends the count, never past the ceiling.
        if (ceiling > 0)
        {
            switch (plan.Variant)
            {
                case NightVariant.Rush:
                    // Rush lifts to at least three, then the cap below pulls it back; with a
                    // ceiling of 2 a Rush night carries 2.
                    extra = Math.Max(3, extra + 1);
                    break;
                case NightVariant.DoubleShift:
                    extra += 2;
                    break;
                case NightVariant.DeadQuiet:
                    extra = Math.Max(0, extra - 2);
                    break;
            }

            // Applied after every variant, so Double Shift on a curve of 3 with the ceiling of 4
            // gives 4, not 5.
            extra = Math.Min(extra, ceiling);
        }

        // Fewer customers trims the count, never below none.
        if (inputs.FewerCustomers > 0)
        {
            // Trims at most what is there: 2 extra with FewerCustomers 5 gives 0 extra and
            // StayedHome 2.
            plan.StayedHome = Math.Min(extra, inputs.FewerCustomers);
            extra -= plan.StayedHome;
        }

        plan.ExtraCustomers = extra;
        plan.MinNewFaces = extra > 0 ? 1 : 0;

        plan.FavourMet = plan.Variant == NightVariant.Regulars;

        if (storyNight && inputs.CallsOn && night >= 3)
        {
            // A Double Shift night always has its call, even when the crank call is unavailable,
            // and takes no call roll.
            if (plan.Variant == NightVariant.DoubleShift)
            {
                plan.Call = true;
                plan.CallScript = "ManagerDoubleShift";
            }
            else if (inputs.CallAvailable)
            {
                plan.Call = Roll(inputs, "call") < 0.50;
            }

            // Drawn on every story night from three on, call or not, so the delay stream never
            // depends on whether a call came.
            plan.CallDelay = Draw(inputs, "call delay", veteran ? 4 : 3);
        }

        if (storyNight && inputs.ReprisesOn)
        {
            PlanReprise(inputs, plan);
        }
        else if (inputs.Chaos && inputs.ReprisesOn)
        {
            // Chaos reprises skip the chance roll; any pool entry may be drawn, with one-time
            // events already spent left out.
            List<RandomEventSpec> pool = EventCatalogue.ForChaos()
                .Where(spec => !spec.OneTimeEvent
                    || inputs.RepriseSpent == null
                    || !inputs.RepriseSpent(spec.EventIndex))
                .ToList();
            Reprise(inputs, plan, pool);
        }

        if (inputs.SystemsOn)
        {
            PlanOneOffs(inputs, plan);
        }

        // Rolled even when one-offs are off, keeping it fixed for a seed.
        plan.SystemsPlace = Roll(inputs, "one off place");

        if (plan.Variant == NightVariant.DeadQuiet)
        {
            plan.ScareBonus = 1;
            plan.SurpriseBonus = 1;
        }

        // A veteran's pace spans 0.5 to 1.5, everyone else's 0.75 to 1.25; a pace roll of 0.4
        // gives 0.9 or 0.95.
        plan.MomentPace = veteran ? 0.5 + Roll(inputs, "pace") : 0.75 + Roll(inputs, "pace") * 0.5;

        Floor(inputs, plan);

        return plan;
    }

    private static NightVariant ChooseVariant(NightInputs inputs)
    {
        if (!NightVariants.CanCarry(inputs.Night, inputs.Endless))
        {
            return NightVariant.None;
        }

        double chance = inputs.VeteranHost ? VeteranVariantChance : VariantChance;

        // Roll is below one, so a chance of 1 always passes and 0 never does.
        if (Roll(inputs, "variant") >= chance)
        {
            return NightVariant.None;
        }

        (NightVariant Variant, int Weight)[] candidates =
        {
            (NightVariant.Rush, 3),
            (NightVariant.DeadQuiet, 2),
            (NightVariant.Regulars, inputs.MetPeople >= 2 ? 2 : 0),
            (NightVariant.PowerTrouble, !inputs.Endless && inputs.ReprisesOn ? 2 : 0),
            (NightVariant.DoubleShift, !inputs.Endless && inputs.CallsOn && inputs.DoubleShiftCallAvailable ? 2 : 0)
        };

        int total = 0;
        foreach ((NightVariant _, int weight) in candidates)
        {
            total += weight;
        }

        if (total <= 0)
        {
            return NightVariant.None;
        }

        int pick = Draw(inputs, "variant pick", total);
        foreach ((NightVariant variant, int weight) in candidates)
        {
            if (pick < weight)
            {
                return variant;
            }

            pick -= weight;
        }

        return NightVariant.None;
    }

    private static void PlanReprise(NightInputs inputs, NightPlan plan)
    {
        int night = inputs.Night;
        IReadOnlyList<RandomEventSpec> eligible = RepriseEligible(inputs);

        // A Power Trouble night brings slot 2's beat back early when it is still eligible.
        if (plan.Variant == NightVariant.PowerTrouble)
        {
            foreach (RandomEventSpec spec in eligible)
            {
                if (spec.EventIndex == 2)
                {
                    plan.RepriseSlot = spec.EventIndex;
                    plan.RepriseEarly = true;
                    // Power Trouble's early beat skips the reprise chance roll; when slot 2 is not
                    // eligible the night falls through to the usual roll.
                    plan.ReprisePlace = Roll(inputs, "reprise place");
                    return;
                }
            }
        }

        if (eligible.Count == 0)
        {
            return;
        }

        // Quiet nights are asked more often.
        double chance = EventCatalogue.IsQuietNight(night) ? QuietNightRepriseChance : RepriseChance;

        if (inputs.VeteranHost)
        {
            chance += VeteranRepriseBonus;
        }

        if (Roll(inputs, "reprise") >= chance)
        {
            return;
        }

        Reprise(inputs, plan, eligible);
    }

    private static void Reprise(NightInputs inputs, NightPlan plan, IReadOnlyList<RandomEventSpec> eligible)
    {
        RandomEventSpec pick = EventRoller.Pick(
            eligible,
            Draw(inputs, "reprise pick", EventRoller.TotalWeight(eligible)));
        if (pick == null)
        {
            return;
        }

        plan.RepriseSlot = pick.EventIndex;
        plan.ReprisePlace = Roll(inputs, "reprise place");
    }

    // Nights that already carry Pubert.
    private static readonly int[] PubertNights = { 4, 6, 9 };

    // Nights that get no nuisance visitor.
    private static readonly int[] NuisanceNights = { 11, 12, 13 };

    private static void PlanOneOffs(NightInputs inputs, NightPlan plan)
    {
        int night = inputs.Night;
        bool veteran = inputs.VeteranHost;

        if (inputs.Endless)
        {
            // Chaos nights always get the visitor.
            plan.NuisanceVisitor = inputs.Chaos || Roll(inputs, "nuisance") < NuisanceChance;

            plan.ExtraThief = plan.Variant == NightVariant.Rush;
            return;
        }

        if (inputs.FakeBusAvailable && night > FakeBusNight && night != FinaleNight)
        {
            double fakeBusChance = veteran ? VeteranFakeBusChance : FakeBusChance;

            // Quiet nights are twice as likely to get the fake bus.
            if (EventCatalogue.IsQuietNight(night))
            {
                fakeBusChance *= 2;
            }

            plan.FakeBus = Roll(inputs, "fake bus") < fakeBusChance;
        }

        // PubertNights[0] is the first listed night, so Pubert never comes before night 5 and
        // never on the nights that already carry him.
        if (inputs.PubertAvailable && night > PubertNights[0] && Array.IndexOf(PubertNights, night) < 0)
        {
            plan.PubertStand = Roll(inputs, "pubert") < (veteran ? VeteranPubertChance : PubertChance);
        }

        if (night >= 5 && Array.IndexOf(NuisanceNights, night) < 0)
        {
            plan.NuisanceVisitor = Roll(inputs, "nuisance") < NuisanceChance;
        }

        // The second thief needs a Rush night after the thief's first night, so night 8 is the
        // earliest.
        plan.ExtraThief = plan.Variant == NightVariant.Rush && night > FirstThiefNight;
    }

    private static void Floor(NightInputs inputs, NightPlan plan)
    {
        bool storyNight = !inputs.Endless;
        bool somethingAgainstHer =
            plan.RepriseSlot >= 0 || plan.Call || plan.FakeBus || plan.PubertStand || plan.NuisanceVisitor;

        // A veteran host with nothing set against her draws one hardship before ordinary floors;
        // new people alone do not count.
        if (inputs.VeteranHost && storyNight && inputs.Night >= 3 && !somethingAgainstHer && VeteranFloor(inputs, plan))
        {
            return;
        }

        if (plan.HasSomething)
        {
            // Names the floor as met by what the plan already carries; nothing is added.
            plan.Floor = plan.ExtraCustomers > 0 ? "new people" : "the plan";
            return;
        }

        // Only when nothing else is on is a reprise forced, skipping the chance roll.
        if (storyNight && TryForceReprise(inputs, plan))
        {
            plan.Floor = "a beat back, nothing else was on";
            return;
        }

        if (storyNight && inputs.CallsOn && inputs.CallAvailable && inputs.Night >= 3)
        {
            plan.Call = true;
            plan.Floor = "a call, nothing else was on";
            return;
        }

        // The fallback.
        plan.FloorByMoment = true;
        // Reached on endless nights with nothing drawn, and on story nights where reprise and call
        // both fail.
        plan.Floor = "a surprise before the night is out";
    }

    private static bool VeteranFloor(NightInputs inputs, NightPlan plan)
    {
        int night = inputs.Night;

        // Everything that may be set against a veteran tonight; one of them is drawn.
        List<string> options = new();
        if (inputs.ReprisesOn && RepriseEligible(inputs).Count > 0)
        {
            options.Add("a beat back");
        }

        if (inputs.CallsOn && inputs.CallAvailable)
        {
            options.Add("a call");
        }

        if (inputs.SystemsOn && night >= 5 && Array.IndexOf(NuisanceNights, night) < 0)
        {
            options.Add("a nuisance");
        }

        if (inputs.SystemsOn && inputs.PubertAvailable && night > PubertNights[0] && Array.IndexOf(PubertNights, night) < 0)
        {
            options.Add("Pubert");
        }

        if (options.Count == 0)
        {
            return false;
        }

        // Option order sets which draw picks which; adding an option ahead of others shifts every
        // later choice for the same seed.
        string choice = options[Draw(inputs, "veteran floor", options.Count)];
        switch (choice)
        {
            case "a beat back":
                // The list is rebuilt rather than reused, so Reprise may pick nothing, leaving the
                // floor named with no beat set.
                Reprise(inputs, plan, RepriseEligible(inputs));
                break;
            case "a call":
                plan.Call = true;
                break;
            case "a nuisance":
                plan.NuisanceVisitor = true;
                break;
            default:
                plan.PubertStand = true;
                break;
        }

        plan.Floor = choice + " for a veteran";
        return true;
    }

    private static IReadOnlyList<RandomEventSpec> RepriseEligible(NightInputs inputs)
    {
        // A night that does not ring the phone keeps the ring off its roll.
        IReadOnlyList<RandomEventSpec> candidates = EventCatalogue.FromAtlas(int.MaxValue, inputs.Night, !EventCatalogue.RingsPhone(inputs.Night));

        // The same ledger keeps a reprise from asking for a beat already spent.
        SpentElsewhere ledger = new(inputs);
        List<RandomEventSpec> eligible = new();
        foreach (RandomEventSpec spec in EventRoller.Eligible(candidates, inputs.Night, ledger))
        {
            if (!ledger.IsSpent(spec.Id))
            {
                eligible.Add(spec);
            }
        }

        return eligible;
    }

    private static bool TryForceReprise(NightInputs inputs, NightPlan plan)
    {
        if (!inputs.ReprisesOn)
        {
            return false;
        }

        IReadOnlyList<RandomEventSpec> eligible = RepriseEligible(inputs);
        if (eligible.Count == 0)
        {
            return false;
        }

        Reprise(inputs, plan, eligible);
        return plan.RepriseSlot >= 0;
    }

    /// <summary>What each lever reads, so one function backs every roll, which is what determinism means here.</summary>
    private static double Roll(NightInputs inputs, string lever)
    {
        // Each lever hashes to its own stream, so a roll depends only on seed and lever name and
        // repeats exactly; the result is in [0, 1) in steps of one millionth.
        return new SeededRandom(StorySeed.Stream(inputs.Seed, lever)).Next(1_000_000) / 1e6;
    }

    /// <summary>An integer below the bound, from the lever's own stream.</summary>
    private static int Draw(NightInputs inputs, string lever, int bound)
    {
        return new SeededRandom(StorySeed.Stream(inputs.Seed, lever)).Next(bound);
    }

    // The ledger handed to the event roller: spent events and ones fired too recently are out.
    private sealed class SpentElsewhere : IEventLedger
    {
        // Spent within the last two nights is out.
        private const int Rest = 2;

        private readonly NightInputs _inputs;

        public SpentElsewhere(NightInputs inputs)
        {
            _inputs = inputs;
        }

        public bool IsSpent(string eventId)
        {
            if (!EventCatalogue.TryParseSlot(eventId, out int slot))
            {
                return false;
            }

            if (_inputs.RepriseSpent != null && _inputs.RepriseSpent(slot))
            {
                return true;
            }

            int lastFired = _inputs.RepriseLastFired == null ? 0 : _inputs.RepriseLastFired(slot);
            // Since must be one or two: the same night or the future is not rest, so a last-fired
            // of 5 bars nights 6 and 7 only.
            int since = _inputs.Night - lastFired;
            return lastFired > 0 && since >= 1 && since <= Rest;
        }

        // Not this ledger's to move.
        public void MarkSpent(string eventId)
        {
        }
    }
}
