namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// One open frame: the call site it was entered from, and when that entry began.
/// </summary>
public readonly struct MarkerFrame
{
    public MarkerFrame(int id, long milliseconds)
    {
        Id = id;
        Milliseconds = milliseconds;
    }

    public int Id { get; }
    public long Milliseconds { get; }
}

/// <summary>
/// What the stall monitor reads on a background thread while the game thread pushes and pops without a lock. The
/// depth counter is the only handoff.
/// </summary>
public sealed class MarkerStack
{
    public const int Deepest = 16;

    /// <summary>
    /// The open frames, outermost first, with how long each has been open at <paramref name="now"/>.
    /// </summary>
    public IReadOnlyList<MarkerFrame> Snapshot(long now)
    {
        // The depth can exceed Deepest, since Enter still counts frames it cannot store. It is
        // capped here so only the stored slots are read.
        var depth = Math.Min(Volatile.Read(ref _depth), Deepest);
        var frames = new List<MarkerFrame>(Math.Max(depth, 0));
        for (var i = 0; i < depth; i++) frames.Add(new MarkerFrame(_ids[i], now - _since[i]));
        return frames;
    }

    private int _depth;

    private readonly int[] _ids = new int[Deepest];
    private readonly long[] _since = new long[Deepest];

    public int Depth => Volatile.Read(ref _depth);

    /// <summary>
    /// Game thread only: the two arrays are written without a lock and the depth counter is the only thing the
    /// monitor relies on.
    /// </summary>
    public void Enter(int id, long now)
    {
        // A plain read is enough because only the game thread writes _depth.
        var next = _depth;
        // Frames past Deepest are counted but not recorded, which keeps Exit balanced with Enter.
        if (next < Deepest)
        {
            _ids[next] = id;
            _since[next] = now;
        }
        // The slots are written before the volatile depth is published, so the monitor never sees
        // a depth that covers unwritten slots.
        Volatile.Write(ref _depth, next + 1);
    }

    /// <param name="id">The frame that closed, for the caller to name; zero when none did.</param>
    /// <returns>
    /// Its length in milliseconds, or -1 when the stack was already shallower and nothing closed.
    /// Game thread only - see <see cref="Enter"/>.
    /// </returns>
    public long Exit(long now, out int id)
    {
        var next = _depth - 1;
        if (next < 0) { id = 0; return -1; }
        Volatile.Write(ref _depth, next); // the name comes off before its time is read out
        // The frame was beyond the stored slots, so it has no id or start time to report.
        if (next >= Deepest) { id = 0; return -1; }
        id = _ids[next];
        return now - _since[next];
    }

    /// <summary>
    /// Empties the stack and returns how deep it was.
    /// </summary>
    public int Reset()
    {
        var depth = _depth;
        // The write is skipped when the depth is already zero, which avoids a needless volatile
        // store.
        if (depth != 0) Volatile.Write(ref _depth, 0);
        return depth;
    }
}

/// <summary>
/// Names for the entry points, behind small ids, so the stall reader only ever deals in numbers.
/// </summary>
public sealed class MarkerNames
{
    /// <summary>
    /// Slot 0 is reserved, so id 0 always means "no frame", as Exit uses it, and Name reports it as
    /// unknown.
    /// </summary>
    private readonly List<string?> _names = new List<string?> { null };
    private readonly Dictionary<string, int> _ids = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly object _gate = new object();

    /// <summary>
    /// Turns frames into names with their open time in seconds, in the order given.
    /// </summary>
    public IReadOnlyList<InsideFrame> Describe(IReadOnlyList<MarkerFrame> frames)
    {
        var named = new List<InsideFrame>(frames.Count);
        foreach (var frame in frames) named.Add(new InsideFrame(Name(frame.Id), frame.Milliseconds / 1000.0));
        return named;
    }

    public int Register(string name)
    {
        // A null name registers as "unnamed", so every null registration shares one id.
        if (name is null) name = "unnamed";
        lock (_gate)
        {
            if (_ids.TryGetValue(name, out var id)) return id;
            id = _names.Count;
            _names.Add(name);
            _ids[name] = id;
            return id;
        }
    }

    public string Name(int id)
    {
        lock (_gate)
        {
            return id > 0 && id < _names.Count ? _names[id]! : "unknown #" + id;
        }
    }

    /// <param name="typeFullName">The type, e.g. <c>MainMenu</c>, or <c>MainMenu+&lt;Start&gt;d__57</c>.</param>
    /// <param name="method">The method the coroutine moves next in.</param>
    /// <returns>The short name for the marker: the outer type names, then the method, joined with dots.</returns>
    public static string Short(string typeFullName, string method)
    {
        var type = typeFullName ?? string.Empty;
        // Only the namespace before the first '+' is cut, so dots inside nested or generated names
        // survive. "A.B.MainMenu+<Start>d__57" gives "MainMenu+<Start>d__57".
        var cut = type.LastIndexOf('.', type.IndexOf('+') < 0 ? type.Length - 1 : type.IndexOf('+'));
        if (cut >= 0) type = type.Substring(cut + 1);

        var parts = new List<string>();
        // Compiler-generated segments starting with '<' are skipped, leaving "MainMenu".
        foreach (var part in type.Split('+')) if (part.Length > 0 && part[0] != '<') parts.Add(part);

        var named = method ?? string.Empty;
        if (named.StartsWith("<", StringComparison.Ordinal))
        {
            // <Start>b__57_0, <.ctor>b__42_0, <Record>g__Create|110_0
            var end = named.IndexOf('>');
            // "<Start>b__57_0" becomes "Start lambda". If '>' is missing or directly follows '<',
            // the name becomes "anonymous lambda".
            named = (end > 1 ? named.Substring(1, end - 1) : "anonymous") + " lambda";
        }
        parts.Add(named);
        return string.Join(".", parts);
    }
}

/// <summary>
/// The reports' own ring of lines: keeps the newest lines up to its capacity and remembers how many were ever
/// added.
/// </summary>
public sealed class DiagnosticsRing
{
    private readonly string[] _lines;
    private long _added;
    private readonly object _gate = new object();

    public DiagnosticsRing(int capacity) => _lines = new string[capacity < 1 ? 1 : capacity];

    /// <summary>Every line this ring has been given, including the ones its capacity pushed off the end.</summary>
    public long Added { get { lock (_gate) return _added; } }

    public void Add(string line)
    {
        lock (_gate)
        {
            // Writing at the count modulo capacity overwrites the oldest line. With capacity 3,
            // the fourth line goes into slot 0.
            _lines[_added % _lines.Length] = line ?? string.Empty;
            _added++;
        }
    }

    /// <remarks>The lines still held, oldest first.</remarks>
    public IReadOnlyList<string> Snapshot()
    {
        lock (_gate)
        {
            var count = (int)Math.Min(_added, _lines.Length);
            var lines = new List<string>(count);
            // Reads start at the oldest line still held. With capacity 3 and 5 lines added, this
            // reads lines 2, 3 and 4.
            for (var i = _added - count; i < _added; i++) lines.Add(_lines[i % _lines.Length]);
            return lines;
        }
    }
}
