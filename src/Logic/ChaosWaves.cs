using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Overtime.Logic;

/// <summary>
/// The program itself.
/// </summary>
/// <remarks>
/// <para>
/// This is the reason the mod exists. Everything the customers bring, in a
/// shape that is chosen to be fun rather than to imitate any working night:
/// waves, with a quiet one first, a mounting one after it, and the next four
/// dearer and more than twice as busy, finishing with a sweep. Threats open
/// rows down the board as the night lengthens. Shoplifters, kidnappers and
/// street toughs sort themselves into those rows in a random order each night
/// and a lone troublemaker sometimes walks in as a finisher on the last wave.
/// </para>
/// <para>
/// Silliness is a count of people, in the game's own currency: a browser is
/// one, a nuisance two because it is slower and easier to catch, a troublemaker
/// eight because one of them is a crowd on its own. Nothing here says which or
/// how many of any kind a wave holds; it says how much a wave is worth, and
/// the kinds are bought until the number runs out. A wave cannot be bought
/// humdrum any more than one can be bought short of its burst.
/// </para>
/// <para>
/// The whole of a night's program is one pure answer from the night's seed,
/// the wave and its burst. That is what makes a night deterministic and what
/// lets two polls a wave apart agree exactly, which is the entire reason the
/// host grants per look rather than on a timer.
/// </para>
/// <para>
/// Waves stop coming once the store is full up. A night the whole crew spent
/// standing in kidnapper sweeps is a wall and not a fun of it; what the store
/// can hold at once is the brake.
/// </para>
/// </remarks>
public static class ChaosWaves
{
    /// <summary>
    /// The first wave's share of a night, as a fraction of the working day.
    /// </summary>
    public const double QuietShare = 0.12;

    /// <summary>Where the last wave lands. Short of the day, so the night ends emptying out.</summary>
    public const double PeakShare = 0.80;

    /// <summary>
    /// Plan clamps the rolled count into FewestWaves..MostWaves, so a first night gives 3 or 4
    /// waves and later nights 4 to 6.
    /// </summary>
    public const int FewestWaves = 3;

    public const int MostWaves = 6;

    /// <summary>The shortest time a wave stays open once it starts buying. Well above one poll.</summary>
    public const double ShortestBurst = 6.0;

    /// <summary>
    /// Bursts are rolled evenly between ShortestBurst and LongestBurst, so a roll of 0.5 gives 10
    /// seconds.
    /// </summary>
    public const double LongestBurst = 14.0;

    /// <summary>Two waves never part company closer than this, so the night cannot pile into one instant.</summary>
    public const double LeastSecondsApart = 40.0;

    /// <summary>
    /// At most two thieves a night. One can be handled by one person; two from one tick is a raid.
    /// </summary>
    public const int MostThieves = 2;

    /// <summary>At most two bikes, so the mod never buys the vehicles that end a shift.</summary>
    public const int MostExtraBikes = 2;

    /// <summary>
    /// Base troublemaker odds from night two; it also scales the gap jitter in Shares, so changing
    /// it reshapes wave spacing.
    /// </summary>
    public const double TroublemakerChance = 0.30;

    /// <summary>
    /// Added once per night up to night twenty, so night 10 gives 0.30 + 0.10 = 0.40.
    /// </summary>
    public const double TroublemakerChancePerNight = 0.01;

    /// <summary>
    /// Upper bound on the odds; with the night capped at twenty the sum reaches 0.50 exactly at
    /// night 20.
    /// </summary>
    public const double MostTroublemakerChance = 0.50;

    /// <summary>
    /// Shoplifters from the crates, in pairs so one crate can raid outward without
    /// running dry, and few enough a night that nobody stops listening for them.
    /// </summary>
    public const int RatsPerAct = 2;

    /// <summary>
    /// How many browsers the store allows in at once, the game's own reckoning.
    /// </summary>
    public static int BrowserCap(int crew)
    {
        // Crews of four or more get the larger cap; zero or negative crew sizes fall to the
        // smaller one.
        return crew >= 4 ? 12 : 10;
    }

    public static int NuisanceCap(int crew)
    {
        // Same crew threshold as BrowserCap, so both caps step up together.
        return crew >= 4 ? 8 : 6;
    }

    /// <summary>
    /// Whether a night carries a troublemaker, by night, without consulting anybody.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A long night has more chances to be made into a raid, and this asks
    /// nobody's permission to do it, which is the whole of what makes it safe.
    /// The night is never given them, the mod that has to run is never given
    /// the numbers, and the shape is the actor's own as it stands. Before
    /// night two there are simply not enough, because the first night is when
    /// somebody reads the pamphlet, and then it grows by night and stops, so a
    /// twenty-night run does not grow into a night built of thieves.
    /// </para>
    /// <para>
    /// The cap is what keeps it a finisher. A troublemaker is a crowd on its
    /// own and dearer than any thief, so a night mostly made of them is not
    /// one rare one any more.
    /// </para>
    /// </remarks>
    public static double TroublemakerOdds(int night)
    {
        // Nights zero and one never carry a troublemaker.
        if (night < 2)
        {
            return 0.0;
        }

        // Night 25 is read as night 20, so the odds stop growing and stay at 0.50.
        return Math.Min(
            MostTroublemakerChance,
            TroublemakerChance + TroublemakerChancePerNight * Math.Min(20, night));
    }

    /// <summary>
    /// The whole of a night's program, the same answer on every machine.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The levers are rolled in a fixed order and each against a stream of
    /// its own, so growing the crowd one wave cannot disturb night four, and
    /// changing one kind's price cannot change which kind any other wave
    /// buys. Every kind buys from a price that is whole points itself, so
    /// nothing folds any back into the number.
    /// </para>
    /// <para>
    /// The burst is a lever of its own. Twelve seconds buys almost nothing by
    /// itself, and before it was set per wave every wave opened and shut in
    /// that same spell, so a night paid once at either end, the whole of a
    /// fifteen-minute shift running from thirty seconds to perhaps two
    /// minutes. Scaling the formula down would only have smeared the same
    /// clump thinner, which is the night that felt dead.
    /// </para>
    /// </remarks>
    public static ChaosNight Plan(ChaosWaveInputs inputs)
    {
        if (inputs == null)
        {
            throw new ArgumentNullException(nameof(inputs));
        }

        // A night below one is planned as night one, so the first-night wave rule applies to it.
        var night = Math.Max(1, inputs.Night);

        ulong seed = inputs.Seed;
        // Each lever gets its own seeded stream keyed by name, so adding or reordering a roll does
        // not shift any other; the result lies in [0, 1) in steps of one millionth.
        double Roll(string lever)
        {
            return new SeededRandom(StorySeed.Stream(seed, "chaos " + lever)).Next(1000000) / 1000000.0;
        }

        // The first night rolls 3 or 4 waves; later nights roll 4, 5 or 6, since the roll is below
        // 1 and the floor of roll*3 is at most 2.
        int count = night == 1
            ? 3 + (Roll("waves") < 0.5 ? 0 : 1)
            : 4 + (int)Math.Floor(Roll("waves") * 3.0);
        // Only a guard: both branches already land inside the clamp.
        count = Math.Max(FewestWaves, Math.Min(MostWaves, count));

        // Shares needs count of at least two, because it divides by the sum of count-1 gap
        // weights.
        var shares = Shares(count, Roll);

        // Rolled once per night; only the last wave acts on it.
        var troublemakerNight = Roll("troublemakers") < TroublemakerOdds(night);

        // The first of the two threat rows falls in the back half of the
        // night, whatever the night's length, so a shift that runs out its
        // hours never meets a thief on shift one.
        var threatsFrom = Math.Max(2, count - 2);

        // What a wave of the first threat size is worth, and how the price grows from there.
        var firstSilliness = 3 + Math.Min(3, (night - 1) / 4);
        // Price grows by 1.35 to 1.70 per wave, so with growth 1.5 and firstSilliness 3 the fourth
        // wave (i=3) is worth about 10 plus jitter.
        var growth = 1.35 + 0.35 * Roll("growth");

        var waves = new List<ChaosWave>();

        var spent = new NightSpend();

        // Last wave's worth, so each wave is forced above the one before it.
        var after = 0;
        for (var i = 0; i < count; i++)
        {
            // Jitter adds up to one point before rounding, so 3.6 + 0.7 rounds to 4.
            var silliness = (int)Math.Round(
                firstSilliness * Math.Pow(growth, i) + Roll("jitter " + i),
                MidpointRounding.AwayFromZero);

            // What is rolled in must also be what is reported, or a wave dearer than its
            // predecessor would still be announced as quiet by the only collection anybody reads.
            // Two waves never try to open at once, and the crew is told which of them opens what.
            silliness = Math.Max(silliness, after + 1);
            // With this floor the worths strictly increase, e.g. 4, 5, 7 even if the formula gave
            // 4, 4, 7.
            after = silliness;

            var burst = ShortestBurst + (LongestBurst - ShortestBurst) * Roll("burst " + i);

            // Only the last wave is offered the troublemaker, so at most one is bought a night.
            var lastWave = i == count - 1;
            var wantsTroublemaker = lastWave && troublemakerNight;
            // The spend record is shared across waves, which is what holds the puberts, bike and
            // thief caps for the whole night.
            var kinds = Buy(i, silliness, wantsTroublemaker, i >= threatsFrom, spent, lever => Roll("buy " + i + " " + lever));

            waves.Add(new ChaosWave
            {
                Number = i + 1,
                Share = shares[i],
                Burst = burst,
                Silliness = silliness,
                ThreatsOpen = i >= threatsFrom,
                Acts = Spread(kinds, burst, lever => Roll("spread " + i + " " + lever)),
            });
        }

        // ThreatsFromShare reads shares[threatsFrom], which is in range because threatsFrom is at
        // most count-2.
        return new ChaosNight
        {
            Night = night,
            Waves = waves,
            ThreatsFromShare = shares[threatsFrom],
            TroublemakerNight = troublemakerNight,
        };
    }

    /// <summary>
    /// Why a kind cannot be spent on the floor as it stands, or null when it can.
    /// </summary>
    public static string? WhyNot(ChaosActKind kind, ChaosFloor floor, int crew)
    {
        // A missing floor refuses every kind rather than throwing.
        if (floor == null)
        {
            return "no store";
        }

        if (floor.DayOver)
        {
            return "the shift is over";
        }

        if (floor.HuntRunning)
        {
            return "the hunt is on";
        }

        // The pattern binds tighter than &&, so this is (kind is one of four) and SpawnsClosed;
        // rats, roaches and puberts are not blocked by closed spawns.
        if (kind is ChaosActKind.Browser or ChaosActKind.Nuisance or ChaosActKind.Thief or ChaosActKind.Troublemakers
            && floor.SpawnsClosed)
        {
            return "the store is not letting people in";
        }

        if (kind == ChaosActKind.Browser && floor.Browsers >= BrowserCap(crew))
        {
            return "the store has its crowd";
        }

        if (kind == ChaosActKind.Nuisance && floor.Nuisances >= NuisanceCap(crew))
        {
            return "the store has its nuisances";
        }

        return null;
    }

    /// <summary>
    /// Where shares come from, and why waves are never spaced evenly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each gap between waves gets a weight, the weights fall off towards
    /// the end of the night, and the waves are placed along the range the
    /// share contract leaves them. The cap then pushes the last few out
    /// together at the end of the night, which is deliberate: that run of
    /// waves arriving back to back as the store full up and held is what a
    /// night of this mod is. The minimum gap is held below that, or the day
    /// would place two waves in the same instant and cite only one.
    /// </para>
    /// </remarks>
    private static double[] Shares(int count, Func<string, double> roll)
    {
        // First wave lands at 0.12 to 0.22 of the day and the last at 0.64 to 0.80, so first is
        // always below last.
        var first = QuietShare + 0.10 * roll("first");
        var last = PeakShare - 0.16 * roll("peak");

        // The whole capacity of the store is burnt in a few waves mid-night and
        // emptied from there, and that feels empty, so the gaps fall towards the
        // end instead, with the jitter too small to put two gaps in opposite
        // orders. A shrink far enough below one would squeeze a gap under
        // LeastSecondsApart on a night planned on its long side, so the highest
        // value is held below what the square root in ToSecond can absorb.
        var shrink = 0.70 + 0.20 * roll("shrink");
        var weights = new double[count - 1];
        for (var i = 0; i < weights.Length; i++)
        {
            // Each gap shrinks geometrically with jitter factor 0.85 to 1.15; with shrink 0.8 the
            // third gap weighs about 0.64 of the first.
            weights[i] = Math.Pow(shrink, i) * (0.85 + TroublemakerChance * roll("gap " + i));
        }

        var total = 0.0;
        foreach (var w in weights)
        {
            total += w;
        }

        var shares = new double[count];
        shares[0] = first;
        for (var i = 1; i < count; i++)
        {
            // Gaps are normalised so shares run from first to last; e.g. weights 1, 0.8 over a
            // span of 0.5 give gaps of about 0.28 and 0.22.
            shares[i] = shares[i - 1] + (last - first) * weights[i - 1] / total;
        }

        // Pinned so floating-point sums cannot leave the last share a hair off the rolled peak.
        shares[count - 1] = last;
        return shares;
    }

    /// <summary>
    /// What one wave buys, for the silliness the program says it is worth.
    /// </summary>
    /// <remarks>
    /// A wave runs out of worth rather than out of rolls: a point that
    /// cannot be spent on anything new stops being spent at all, so a wave
    /// whose twelve points will not divide exactly ends quieter than it was
    /// worked out to be, and nobody is told.
    /// </remarks>
    private static List<ChaosActKind> Buy(int wave, int points, bool troublemakers, bool threats, NightSpend chaos, Func<string, double> roll)
    {
        var kinds = new List<ChaosActKind>();

        // The finisher is tried first and at most for a night: a lone troublemaker is a whole wave of
        // its own, and whatever the number led anybody to expect is the raid to be. The answer to a
        // wave that cannot take one is to give it the crowd, so a night still has its points on it.
        if (troublemakers)
        {
            kinds.Add(ChaosActKind.Troublemakers);
            // A troublemaker costs 8; a wave worth less still gets it and is left with nothing to
            // spend.
            points = Math.Max(0, points - 8);
        }

        // Three hours of this mod in the store at once had the whole floor out to look at one of
        // the avatars and clear the rows that make a night theirs, which is the complaint the crew
        // filed. The catch is now a wave by itself rather than something every wave may carry, and
        // the silliness that paid for it is spent on shoplifters instead, as chances to be caught.
        if (wave >= 2 && !chaos.Pubert && roll("pubert") < 0.55 && points >= 5)
        {
            chaos.Pubert = true;
            kinds.Add(ChaosActKind.PubertAll);
            points -= 5;
        }

        // The attempt cap bounds the loop; every pick costs at least one point, so points run out
        // first unless a wave is worth over 64.
        for (var attempt = 0; points > 0 && attempt < 64; attempt++)
        {
            var affordable = new List<(ChaosActKind Kind, int Price, double Weight)>
            {
                (ChaosActKind.Browser, 1, 3.0 + wave),
            };

            if (wave >= 1)
            {
                affordable.Add((ChaosActKind.Nuisance, 2, 2.0 + wave));
                affordable.Add((ChaosActKind.Rats, 2, 1.0));
                affordable.Add((ChaosActKind.Roach, 1, 1.0));
            }

            if (wave >= 3 && chaos.Bikes < MostExtraBikes)
            {
                affordable.Add((ChaosActKind.PubertBike, 2, 1.0));
            }

            // Thieves are offered only in waves at or past threatsFrom and only until the night's
            // two are bought.
            if (threats && chaos.Thieves < MostThieves)
            {
                affordable.Add((ChaosActKind.Thief, 3, 1.5));
            }

            // Prices above what is left are dropped, so the loop ends when even a one-point
            // browser is unaffordable.
            affordable.RemoveAll(o => o.Price > points);
            if (affordable.Count == 0)
            {
                break;
            }

            var total = 0.0;
            foreach (var o in affordable)
            {
                total += o.Weight;
            }

            // Weighted pick; the last option is the fallback in case rounding leaves pick at or
            // past the final weight.
            var pick = roll("pick " + attempt) * total;
            var choice = affordable[affordable.Count - 1];
            foreach (var o in affordable)
            {
                if (pick < o.Weight)
                {
                    choice = o;
                    break;
                }

                pick -= o.Weight;
            }

            kinds.Add(choice.Kind);
            points -= choice.Price;

            // Only bikes and thieves are counted here because only they have night caps inside the
            // loop.
            if (choice.Kind == ChaosActKind.PubertBike)
            {
                chaos.Bikes++;
            }
            else if (choice.Kind == ChaosActKind.Thief)
            {
                chaos.Thieves++;
            }
        }

        return kinds;
    }

    /// <summary>
    /// When each act of a wave opens, inside the wave's own burst.
    /// </summary>
    /// <remarks>
    /// Shoplifters shuffle in over the burst rather than all bursting open the same
    /// instant: rats opened the whole floor together, so they had to raid every crate because
    /// there was nobody left on the floor for one to reach. The acts come back in the order they
    /// open. A troublemaker is the exception: it is the whole of its wave, so it opens at once.
    /// </remarks>
    private static IReadOnlyList<ChaosAct> Spread(List<ChaosActKind> kinds, double burst, Func<string, double> roll)
    {
        var acts = new List<ChaosAct>(kinds.Count);
        for (var i = 0; i < kinds.Count; i++)
        {
            // A troublemaker always opens at offset zero; every other act opens somewhere inside
            // the burst.
            var offset = kinds[i] == ChaosActKind.Troublemakers ? 0.0 : burst * roll("at " + i);
            acts.Add(new ChaosAct(kinds[i], offset));
        }

        // List.Sort is not stable, so acts with equal offsets, such as several troublemakers, may
        // come back in any order.
        acts.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        return acts;
    }

    private static string F(double value)
    {
        // Invariant culture so the summary reads the same on every machine, e.g. 0.4 prints as
        // "0.40".
        return value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>What the night has already bought, so a kind is bought at most as often as its cap allows.</summary>
    private sealed class NightSpend
    {
        public bool Pubert;

        public int Bikes;

        public int Thieves;
    }

    /// <summary>
    /// A one-line summary of a night's program.
    /// </summary>
    public static string Describe(ChaosNight night)
    {
        var sb = new StringBuilder();
        sb.Append("night ").Append(night.Night).Append(": ").Append(night.Waves.Count).Append(" waves");
        foreach (var wave in night.Waves)
        {
            sb.Append("; ").Append(wave.Number).Append(" at ").Append(F(wave.Share))
                .Append(" (").Append(wave.Silliness).Append(")");
            foreach (var group in wave.Acts.Select(a => a.Kind).GroupBy(k => k))
            {
                sb.Append(' ').Append(group.Count()).Append(' ').Append(Name(group.Key));
            }

            // Marks only the first wave with threats open, found by scanning the whole list for
            // each wave.
            if (wave.ThreatsOpen && wave.Number == night.Waves.First(w => w.ThreatsOpen).Number)
            {
                sb.Append(", threats open");
            }
        }

        return sb.ToString();
    }

    /// <summary>The word a kind is counted under in a description.</summary>
    public static string Name(ChaosActKind kind)
    {
        // Any kind not listed, including future ones, is named "troublemakers".
        return kind switch
        {
            ChaosActKind.Browser => "shoppers",
            ChaosActKind.Nuisance => "nuisances",
            ChaosActKind.Rats => "rats",
            ChaosActKind.Roach => "roaches",
            ChaosActKind.PubertAll => "puberts",
            ChaosActKind.PubertBike => "bikes",
            ChaosActKind.Thief => "thieves",
            _ => "troublemakers",
        };
    }
}
