namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// Where a set piece puts things along the night: a place in [0, 1) becomes an occurrence, and the
/// night's new customers are drawn into the slots the set piece asks for.
/// </summary>
public static class SetPieceBeats
{
    /// <summary>The occurrence a place falls on among <paramref name="count"/> occurrences.</summary>
    public static int BeatAt(int count, double place)
    {
        if (count <= 0) return 0;
        return Math.Clamp((int)Math.Floor(Math.Clamp(place, 0d, 1d) * count), 0, count - 1);
    }

    /// <summary>
    /// The slot draw for <see cref="CustomerScheduler.Plan"/>, which asks once for each chosen
    /// customer in order. A set piece with an arrival window puts its people (only the copies when
    /// it says so) inside the window; otherwise copies go to the first half of the open slots when
    /// they come first, to the second half when they come late, and everybody else is drawn
    /// anywhere. Without a plan the draw is returned as it is.
    /// </summary>
    public static Func<int, int> Ordered(IReadOnlyList<CustomerSpec> chosen, NightPlan? plan, Func<int, int> draw)
    {
        if (draw == null) throw new ArgumentNullException(nameof(draw));
        SetPiecePlan? piece = plan?.SetPiece;
        bool window = piece != null && piece.ArrivalWidth > 0;
        bool copiesFirst = plan != null && (plan.CopiesFirst || piece?.CopiesFirst == true);
        bool copiesLate = plan != null && (plan.CopiesLate || piece?.CopiesLate == true);
        if (!window && !copiesFirst && !copiesLate) return draw;

        // Plan skips null entries without asking, so the queue holds the others in order.
        Queue<CustomerSpec> queue = new();
        foreach (CustomerSpec spec in chosen ?? Array.Empty<CustomerSpec>())
        {
            if (spec != null) queue.Enqueue(spec);
        }

        return open =>
        {
            CustomerSpec? spec = queue.Count > 0 ? queue.Dequeue() : null;
            if (spec == null || open <= 1) return draw(open);
            bool copy = spec.IsCopy;
            if (window && (!piece!.ArrivalCopiesOnly || copy))
            {
                int from = BeatAt(open, piece.ArrivalFrom);
                int to = Math.Max(from, (int)Math.Ceiling(Math.Min(1d, piece.ArrivalFrom + piece.ArrivalWidth) * open) - 1);
                return Within(from, Math.Min(to, open - 1), draw);
            }
            if (copy && copiesFirst) return Within(0, (open - 1) / 2, draw);
            if (copy && copiesLate) return Within(open / 2, open - 1, draw);
            return draw(open);
        };
    }

    /// <summary>A draw from <paramref name="from"/> to <paramref name="to"/>, both included.</summary>
    private static int Within(int from, int to, Func<int, int> draw)
    {
        int size = to - from + 1;
        return from + Math.Clamp(draw(size), 0, size - 1);
    }
}
