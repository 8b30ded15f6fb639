namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// A line to write about a slow call, and whether it should be written loudly.
/// </summary>
public sealed class SlowWord
{
    public SlowWord(string text, bool loud)
    {
        Text = text;
        Loud = loud;
    }

    public string Text { get; }

    /// <remarks>
    /// <c>true</c> when the line should be written as a warning rather than quietly.
    /// </remarks>
    public bool Loud { get; }
}

public sealed class SlowCalls
{
    public const long LoudFirstCallMilliseconds = 1000L;

    public SlowCalls(long thresholdMilliseconds, long quietMilliseconds, Func<int, string>? name)
    {
        _threshold = thresholdMilliseconds;
        _quiet = quietMilliseconds;
        _name = name ?? (id => "#" + id);
    }

    public long Threshold => _threshold;
    public long Worst { get; private set; }
    public int Total { get; private set; }

    /// <summary>
    /// From here on, slow calls may be reported loudly.
    /// </summary>
    public void Settle()
    {
        _settled = true;
    }

    /// <returns>
    /// The line to write now, or <c>null</c> to leave it for the end-of-game summary. A call is never lost: it is
    /// counted the whole way, and the summary reports count and worst per entry point.
    /// </returns>
    public SlowWord? Note(int id, long took, long now)
    {
        // Calls under the threshold are not counted at all, so Total and Worst cover slow calls
        // only.
        if (took < _threshold) return null;
        Total++;
        Worst = Math.Max(Worst, took);

        if (!_tallies.TryGetValue(id, out var tally)) _tallies[id] = tally = new Tally();
        tally.Count++;
        tally.Worst = Math.Max(tally.Worst, took);

        // A repeat slow call within the quiet period after the last line is folded into the next
        // line's "more" count and worst value.
        if (tally.Count > 1 && now < tally.SaidAt + _quiet)
        {
            tally.Unsaid++;
            tally.UnsaidWorst = Math.Max(tally.UnsaidWorst, took);
            return null;
        }

        // Before Settle every line is quiet. After it, a first slow call is loud only at 1000 ms
        // or more, while repeats are always loud.
        var loud = _settled && (tally.Count > 1 || !(took < LoudFirstCallMilliseconds));
        var text = _name(id) + " took " + Ms(took) + " ms ("
            + (tally.Count == 1
                ? "its first slow call"
                : tally.Unsaid + " more slow call" + (tally.Unsaid == 1 ? string.Empty : "s")
                  + " since the last word, worst " + Ms(tally.UnsaidWorst) + " ms") + ")";

        // SaidAt starts at 0, so a second call early in the session, with now below _quiet, stays
        // silent.
        tally.SaidAt = now;
        tally.Unsaid = 0;
        tally.UnsaidWorst = 0;
        return new SlowWord(text, loud);
    }

    /// <summary>
    /// Every entry point's slow calls, worst first.
    /// </summary>
    public IReadOnlyList<string> Summary()
    {
        // Ties on worst time are ordered by id, so the summary order is stable.
        return _tallies.OrderByDescending(pair => pair.Value.Worst).ThenBy(pair => pair.Key)
            .Select(pair => _name(pair.Key) + ": " + pair.Value.Count + " slow call"
                + (pair.Value.Count == 1 ? string.Empty : "s") + ", worst " + Ms(pair.Value.Worst) + " ms")
            .ToList();
    }

    private static string Ms(long milliseconds) => milliseconds.ToString(CultureInfo.InvariantCulture);

    private sealed class Tally
    {
        public int Count;
        public long Worst;
        public long SaidAt;
        public int Unsaid;
        public long UnsaidWorst;
    }
    private readonly long _threshold;
    private readonly long _quiet;
    private readonly Func<int, string> _name;
    private bool _settled;

    private readonly Dictionary<int, Tally> _tallies = new Dictionary<int, Tally>();
}
