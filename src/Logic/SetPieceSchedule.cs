using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Which story nights get a set piece, dealt once from the save stream so
/// the host and every client land on the same nights.
/// </summary>
public static class SetPieceSchedule
{
    /// <summary>The chance a save gets four set pieces instead of three.</summary>
    public const double FourthChance = 0.5;

    /// <summary>
    /// How many full deals are tried before giving up. The bound keeps the
    /// draw finite.
    /// </summary>
    private const int Attempts = 64;

    /// <summary>
    /// The save's set pieces in night order, or empty when no deal fits.
    /// Deterministic in the save stream alone.
    /// </summary>
    public static IReadOnlyList<ScheduledPiece> For(ulong saveStream)
    {
        var random = new SeededRandom(StorySeed.Stream(saveStream, "set pieces"));
        // Half of saves try for four pieces; the roll uses the same random as the deals, so every
        // later draw follows from it.
        var count = random.Next(1000000) / 1e6 < FourthChance ? 4 : 3;
        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            // Each failed attempt consumes draws, so the next attempt differs while staying
            // deterministic.
            var deal = TryDeal(random, count);
            if (deal is not null)
            {
                return deal;
            }
        }
        // A four-piece deal that never fits falls back to three; a
        // three-piece one that never fits gets none.
        return count == 3 ? Array.Empty<ScheduledPiece>() : For3(random);
    }

    /// <summary>The set piece a night carries, or <see cref="SetPieceKind.None"/>.</summary>
    public static SetPieceKind On(ulong saveStream, int night)
    {
        // The whole schedule is redealt on each call; results are the same for a save but not
        // cached.
        foreach (var piece in For(saveStream))
        {
            if (piece.Night == night)
            {
                return piece.Kind;
            }
        }

        return SetPieceKind.None;
    }

    /// <summary>
    /// The three-piece fallback: up to <see cref="Attempts"/> deals of
    /// three, then none.
    /// </summary>
    private static IReadOnlyList<ScheduledPiece> For3(SeededRandom random)
    {
        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            var deal = TryDeal(random, 3);
            if (deal is not null)
            {
                return deal;
            }
        }

        return Array.Empty<ScheduledPiece>();
    }

    /// <summary>
    /// One weighted pass: draw the shapes by weight, then walk them
    /// most-constrained first (fewest nights), each taking a uniformly
    /// random night it can still use. Returns null when a shape runs out
    /// of distinct nights or three of the chosen nights run consecutively.
    /// </summary>
    private static IReadOnlyList<ScheduledPiece>? TryDeal(SeededRandom random, int count)
    {
        var remaining = new List<SetPieceKind>(SetPieceCatalogue.Kinds);
        var order = new List<SetPieceKind>();
        // Weights are all positive for real shapes, so total is never zero while any remain.
        while (order.Count < count && remaining.Count > 0)
        {
            var total = 0;
            foreach (var kind in remaining)
            {
                total += SetPieceCatalogue.Weight(kind);
            }

            var pick = random.Next(total);
            for (var i = 0; i < remaining.Count; i++)
            {
                var weight = SetPieceCatalogue.Weight(remaining[i]);
                // Walking the weights down means a shape with weight 3 takes three of the total's
                // slots; e.g. with all eight remaining the total is 22.
                if (pick < weight)
                {
                    order.Add(remaining[i]);
                    remaining.RemoveAt(i);
                    break;
                }

                pick -= weight;
            }
        }

        // Fewest nights first, so Homecoming with three nights picks before wider shapes take its
        // nights.
        order.Sort((a, b) => SetPieceCatalogue.NightsFor(a).Count.CompareTo(SetPieceCatalogue.NightsFor(b).Count));
        var used = new HashSet<int>();
        var deal = new List<ScheduledPiece>();
        foreach (var kind in order)
        {
            var options = new List<int>();
            foreach (var night in SetPieceCatalogue.NightsFor(kind))
            {
                if (!used.Contains(night))
                {
                    options.Add(night);
                }
            }

            if (options.Count == 0)
            {
                return null;
            }

            var pick = options[random.Next(options.Count)];
            used.Add(pick);
            deal.Add(new ScheduledPiece(pick, kind));
        }

        // Checking every used night as a run start catches any run of three consecutive nights,
        // e.g. 10, 11, 12.
        foreach (var night in used)
        {
            if (used.Contains(night + 1) && used.Contains(night + 2))
            {
                return null;
            }
        }

        // Shapes were placed in constraint order, so the result is re-sorted into night order.
        deal.Sort((a, b) => a.Night.CompareTo(b.Night));
        return deal;
    }
}

/// <summary>One dealt set piece: the night a shape lands on.</summary>
public sealed class ScheduledPiece
{
    public ScheduledPiece(int night, SetPieceKind kind)
    {
        Night = night;
        Kind = kind;
    }

    public int Night { get; }

    public SetPieceKind Kind { get; }

    public override string ToString() => $"night {Night}: {SetPieceCatalogue.Name(Kind)}";
}
