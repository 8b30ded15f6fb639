using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Overtime.Logic;

/// <summary>
/// Everything here is a question asked with the save's own stream and the night number, so
/// the same facts always give the same answer.
/// </summary>
public sealed class ArcFacts
{
    public int Night { get; init; }
    public ulong SaveStream { get; init; }
    public bool Story { get; init; } = true;
    public ArcSettings Settings { get; init; } = new();

    /// <summary>The categories the player left on, so an arc waits on the post instead of overflowing it.</summary>
    public bool PeopleOn { get; init; } = true;
    public bool CallsOn { get; init; } = true;
    public bool MailOn { get; init; } = true;
    public bool ReviewsOn { get; init; } = true;

    public ConsequenceLedger? Ledger { get; init; }

    /// <summary>When a person was first met. May be null.</summary>
    public Func<string, int>? FirstMet { get; init; }
}

/// <summary>
/// What the player can set about the story. Defaults: story on, six arcs a save.
/// </summary>
public sealed class ArcSettings
{
    public const int DefaultPerSave = 6;
    public const int MostPerSave = 9;

    public bool On { get; init; } = true;

    /// <summary>How many arcs one save takes from the book.</summary>
    public int PerSave { get; init; } = DefaultPerSave;
}

/// <summary>A point-in-time view plus the forks, for a condition to read.</summary>
public sealed class ArcState
{
    private readonly StoryArc _arc;
    private readonly ArcFacts _facts;
    public ArcState(StoryArc arc, ArcFacts facts)
    { _arc = arc; _facts = facts; }

    public int Night => _facts.Night;
    public StoryArc Arc => _arc;

    /// <summary>Draws a named fork, deterministically from the save and the fork name.</summary>
    public bool Fork(string name) => StoryArcs.Fork(_arc, name, _facts.SaveStream);

    public int HappenedOn(string beatId) => StoryArcs.HappenedOn(_arc, beatId, _facts);
    public bool Happened(string beatId) => HappenedOn(beatId) > 0;
    public ArcOutcome Outcome(string beatId) => StoryArcs.Outcome(_arc, beatId, _facts);
    public bool WentHome(string beatId) { var o = Outcome(beatId); return o is ArcOutcome.Served or ArcOutcome.LetThrough; }
    public bool WasShot(string beatId) { var o = Outcome(beatId); return o is ArcOutcome.Shot or ArcOutcome.CopyShot; }

    public int HumansShot => _facts.Ledger?.Count(Consequence.HumanKilled, _facts.Night) ?? 0;
    public int CopiesThrough => _facts.Ledger?.Count(Consequence.CopyThrough, _facts.Night) ?? 0;

    /// <summary>True if <paramref name="kind"/> on a night before this one touched any of the named dialogues.</summary>
    public bool Any(Consequence kind, params string[] dialogueIds)
    {
        var ledger = _facts.Ledger;
        if (ledger == null) return false;
        foreach (var night in ledger.Nights)
        {
            if (night >= _facts.Night) break;
            foreach (var e in ledger.On(night))
                if (e.Kind == kind && StoryArc.Contains(dialogueIds, e.DialogueId)) return true;
        }
        return false;
    }
}

/// <summary>One beat the arc has placed on a night, with the content id it will reach.</summary>
public sealed class ArcCue
{
    public StoryArc Arc { get; init; }
    public ArcBeat Beat { get; init; }
    public string ContentId { get; init; }
    public int DueSince { get; init; }

    /// <summary>The id that stands for this beat elsewhere.</summary>
    public string EchoId => "arc " + Beat.Id;

    public ArcSurface Surface => Beat.Surface;
    public bool IsPayoff => Beat.IsPayoff;

    public override string ToString() => $"{Beat.Id} ({ContentId})";

    /// <summary>Names shot before this beat, for mail and paper beats; empty otherwise.</summary>
    public IReadOnlyList<string> Names { get; init; } = Array.Empty<string>();
}

/// <summary>What tonight holds, and the reason when it holds nothing.</summary>
public sealed class ArcPlan
{
    public ArcPlan(int night, IReadOnlyList<StoryArc>? active, IReadOnlyList<ArcCue>? cues, string? why)
    {
        Night = night;
        Active = active ?? Array.Empty<StoryArc>();
        Cues = cues ?? Array.Empty<ArcCue>();
        Why = why;
    }

    public int Night { get; }
    public IReadOnlyList<StoryArc> Active { get; }
    public IReadOnlyList<ArcCue> Cues { get; }

    /// <summary>Null when arcs ran; otherwise the reason nothing did.</summary>
    public string? Why { get; }

    public bool Planned => Why == null;

    /// <summary>Tonight's beats on a surface.</summary>
    public IReadOnlyList<ArcCue> On(ArcSurface surface) =>
        Cues.Where(c => c.Surface == surface).ToArray();

    /// <summary>Tonight's payoffs.</summary>
    public IReadOnlyList<ArcCue> Payoffs => Cues.Where(c => c.IsPayoff).ToArray();

    public ArcCue? Find(string contentId) =>
        Cues.FirstOrDefault(c => string.Equals(c.ContentId, contentId, StringComparison.Ordinal));

    public bool IsActive(StoryArc arc)
    {
        foreach (var a in Active) if (ReferenceEquals(a, arc)) return true;
        return false;
    }

    /// <summary>
    /// True if this id belongs to an arc and stays out of the rota tonight: a running arc's people
    /// unless tonight is their beat, another arc's people unless they are its setup.
    /// </summary>
    public bool Holds(string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        // With no plan, any arc speaker is held out of the rota rather than guessing which arcs
        // run.
        if (!Planned) return StoryArcBook.IsArcSpeaker(id);
        foreach (var arc in StoryArcBook.All)
        {
            if (!arc.Involves(id)) continue;
            if (IsActive(arc))
            {
                // A running arc's people stay out of the rota unless tonight is their beat.
                return Find(id) == null;
            }
            // An inactive arc's people stay out unless they are its setup; the first arc that
            // involves the id decides.
            if (!arc.IsSetupId(id)) return true;
        }
        return false;
    }

    public string Describe()
    {
        var b = new StringBuilder("night ").Append(Night).Append(": ");
        if (Why != null) return b.Append(Why).ToString();
        b.Append(Active.Count).Append(" arcs running (");
        for (var i = 0; i < Active.Count; i++) b.Append(i == 0 ? string.Empty : ", ").Append(Active[i].Id);
        b.Append(")");
        if (Cues.Count == 0) return b.Append(", nothing due tonight").ToString();
        b.Append(", tonight ");
        for (var i = 0; i < Cues.Count; i++)
        {
            var c = Cues[i];
            b.Append(i == 0 ? string.Empty : "; ").Append(c.Beat.Id).Append(' ').Append(c.Surface).Append(' ').Append(c.ContentId);
            if (c.IsPayoff) b.Append(" [ending: ").Append(c.Beat.Ending).Append(']');
        }
        return b.ToString();
    }
}

public static class StoryArcs
{
    public const string EchoPrefix = "arc ";

    /// <summary>At most two arc customers a night.</summary>
    public const int CustomersPerNight = 2;

    /// <summary>At most one arc call a night.</summary>
    public const int CallsPerNight = 1;

    /// <summary>At most two arc emails a night.</summary>
    public const int EmailsPerNight = 2;

    // Stream names, pinned; never rename one or every save rolls differently.
    private const string ActiveStream = "arcs active";
    private const string ForkStream = "arc fork";
    private const string VariantStream = "arc variant";
    private const string GapStream = "arc gap";
    private const string OrderStream = "arc order";

    /// <summary>
    /// Which arcs this save picked up from the book: a fixed count, sampled without
    /// replacement from the save's own stream, so two saves take different ones and one
    /// save never changes its mind.
    /// </summary>
    public static IReadOnlyList<StoryArc> ActiveFor(ulong saveStream, int perSave)
    {
        var book = StoryArcBook.All;
        // Clamped to 0..book size, so a negative PerSave takes no arcs and a PerSave above the
        // book takes them all.
        var n = Math.Max(0, Math.Min(perSave, book.Count));
        var order = new List<int>();
        for (var i = 0; i < book.Count; i++) order.Add(i);
        var rng = new SeededRandom(StorySeed.Stream(saveStream, ActiveStream));
        // Fisher-Yates shuffle over book indices; only the first n positions matter, and the same
        // stream always shuffles the same way.
        for (var i = order.Count - 1; i > 0; i--)
        {
            var j = rng.Next(i + 1);
            (order[i], order[j]) = (order[j], order[i]);
        }
        var taken = new HashSet<int>();
        for (var i = 0; i < n; i++) taken.Add(order[i]);
        var result = new List<StoryArc>();
        // The result keeps book order, not shuffle order, so arcs are walked in a stable order
        // whatever was drawn.
        for (var i = 0; i < book.Count; i++) if (taken.Contains(i)) result.Add(book[i]);
        return result;
    }

    /// <summary>Whether this save takes a named fork, by the percentage the book gives it.</summary>
    public static bool Fork(StoryArc? arc, string name, ulong saveStream)
    {
        if (arc == null || !arc.Forks.TryGetValue(name, out var percent)) return false;
        // Keyed by arc id and fork name under the fork stream, so one fork's roll never shifts
        // another's. Next(100) gives 0..99, so percent 0 never forks and 100 always does.
        return new SeededRandom(StorySeed.Stream(StorySeed.Stream(saveStream, ForkStream), arc.Id + " " + name)).Next(100) < percent;
    }

    /// <summary>Which variant actually shows up: its own stream, so moving a night moves none of them.</summary>
    public static string? Variant(ArcBeat beat, ulong saveStream)
    {
        if (beat == null || beat.Variants.Count == 0) return null;
        // Keyed by beat id alone, so a beat's variant stays the same whatever night it lands on.
        var rng = new SeededRandom(StorySeed.Stream(StorySeed.Stream(saveStream, VariantStream), beat.Id));
        return beat.Variants[rng.Next(beat.Variants.Count)];
    }

    /// <summary>The night a beat happened on, from the echoes this save has recorded; 0 if it has not.</summary>
    public static int HappenedOn(StoryArc? arc, string beatId, ArcFacts? facts)
    {
        if (facts?.Ledger == null || string.IsNullOrEmpty(beatId)) return 0;
        foreach (var night in facts.Ledger.Nights)
        {
            // Ledger nights are read in ascending order and stop at tonight, so only earlier
            // nights count and the first match is the earliest night.
            if (night >= facts.Night) break;
            foreach (var echo in facts.Ledger.EchoesOn(night))
                if (echo.Length == EchoPrefix.Length + beatId.Length
                    && echo.StartsWith(EchoPrefix, StringComparison.Ordinal)
                    && echo.EndsWith(beatId, StringComparison.Ordinal))
                    return night;
        }
        return 0;
    }

    /// <summary>
    /// What the player did with a customer beat on nights before this one, the last recorded
    /// consequence winning. A beat that happened with nothing recorded counts as served, or as a
    /// copy shot when the variant met was a copy. Only customer beats; others stay unseen.
    /// </summary>
    public static ArcOutcome Outcome(StoryArc? arc, string beatId, ArcFacts? facts)
    {
        var beat = arc?.Beat(beatId);
        if (beat == null || beat.Surface != ArcSurface.Customer || facts?.Ledger == null) return ArcOutcome.Unseen;
        var result = ArcOutcome.Unseen;
        foreach (var night in facts.Ledger.Nights)
        {
            if (night >= facts.Night) break;
            foreach (var e in facts.Ledger.On(night))
            {
                // Matched by dialogue id against the beat's variants, so any variant of the beat
                // counts, not only the one this save deals.
                if (!StoryArc.Contains(beat.Variants, e.DialogueId)) continue;
                // Later entries overwrite earlier ones, so the last recorded consequence wins;
                // kinds not listed leave the result as it was.
                switch (e.Kind)
                {
                    case Consequence.ServedClean: result = ArcOutcome.Served; break;
                    case Consequence.HumanKilled: result = ArcOutcome.Shot; break;
                    case Consequence.CopyThrough: result = ArcOutcome.LetThrough; break;
                    case Consequence.CopyKilled: result = ArcOutcome.CopyShot; break;
                    case Consequence.HumanTurnedAway: result = ArcOutcome.WalkedOut; break;
                }
            }
        }
        // An echo with nothing recorded beneath it is still a face at the window.
        if (result == ArcOutcome.Unseen && HappenedOn(arc, beatId, facts) > 0)
        {
            // Variant may be null when the beat has no variants; the result then falls to Served
            // whenever the roster finds nothing.
            var met = CustomerRoster.Find(Variant(beat, facts.SaveStream));
            result = met != null && met.IsCopy ? ArcOutcome.CopyShot : ArcOutcome.Served;
        }
        return result;
    }

    /// <summary>Decide tonight's arc content. Pure: the same facts always give the same cue.</summary>
    public static ArcPlan Plan(ArcFacts facts)
    {
        // Each refusal carries its reason in Why, which is what makes Planned false.
        if (facts == null) return new ArcPlan(0, null, null, "no night to plan");
        var settings = facts.Settings ?? new ArcSettings();
        if (!settings.On) return new ArcPlan(facts.Night, null, null, "Story Arcs is off");
        if (!facts.Story) return new ArcPlan(facts.Night, null, null, "endless, which has no story to follow");
        if (facts.Ledger == null) return new ArcPlan(facts.Night, null, null, "there is no ledger for this save, so no arc can follow on");
        // A corrupt ledger would read as an empty history and re-fire beats already seen, so the
        // plan stands down instead.
        if (facts.Ledger.WasCorrupt) return new ArcPlan(facts.Night, null, null, "the save's consequences file did not read, so the arcs sit this session out");

        var active = ActiveFor(facts.SaveStream, settings.PerSave);
        var due = new List<ArcCue>();
        foreach (var arc in active)
            foreach (var cue in Due(arc, facts))
                due.Add(cue);
        return new ArcPlan(facts.Night, active, Choose(facts, due), null);
    }

    /// <summary>Tonight's payoffs from the plan.</summary>
    public static IReadOnlyList<ArcCue> PayoffsDue(ArcFacts facts) => Plan(facts).Payoffs;

    /// <summary>
    /// The people arcs bring back on this save's homecoming night, as content ids of tonight's
    /// customer beats. Empty on any other night, or when no plan ran.
    /// </summary>
    public static IReadOnlyList<string> HomecomingPeople(ArcFacts facts)
        => facts == null ? Array.Empty<string>() : HomecomingPeople(Plan(facts), facts.SaveStream);

    public static IReadOnlyList<string> HomecomingPeople(ArcPlan? plan, ulong saveStream)
    {
        if (plan == null || !plan.Planned || plan.Night != SetPieceHooks.HomecomingNight(saveStream))
            return Array.Empty<string>();
        var ids = new List<string>();
        foreach (var cue in plan.On(ArcSurface.Customer)) ids.Add(cue.ContentId);
        return ids;
    }

    /// <summary>
    /// Tonight's mail: every email beat that already happened, each with the names shot before
    /// its own night, followed by tonight's email cues.
    /// </summary>
    public static IReadOnlyList<ArcCue> Inbox(ArcFacts? facts)
    {
        var result = new List<ArcCue>();
        if (facts?.Ledger == null) return result;
        foreach (var night in facts.Ledger.Nights)
        {
            if (night >= facts.Night) break;
            foreach (var echo in facts.Ledger.EchoesOn(night))
            {
                if (!echo.StartsWith(EchoPrefix, StringComparison.Ordinal)) continue;
                var (arc, b) = FindBeat(echo.Substring(EchoPrefix.Length));
                if (b == null || b.Surface != ArcSurface.Email) continue;
                // A view pinned to the email's own night, so its names are only those shot before
                // it arrived.
                var seen = new ArcFacts { Night = night, SaveStream = facts.SaveStream, Ledger = facts.Ledger, Settings = facts.Settings };
                // Arc is non-null whenever the beat is found; the variant is assumed present for
                // an email beat.
                result.Add(new ArcCue { Arc = arc!, Beat = b, ContentId = Variant(b, facts.SaveStream)!, DueSince = night, Names = NamesShot(seen) });
            }
        }
        // Past mail comes first in ledger order, then tonight's, so the inbox reads oldest to
        // newest.
        foreach (var cue in Plan(facts).On(ArcSurface.Email)) result.Add(cue);
        return result;
    }

    /// <summary>Every payoff that has landed, as (arc, beat, night landed), in ledger order.</summary>
    public static IReadOnlyList<(StoryArc Arc, ArcBeat Beat, int Night)> Ended(ArcFacts? facts)
    {
        var result = new List<(StoryArc Arc, ArcBeat Beat, int Night)>();
        if (facts?.Ledger == null) return result;
        foreach (var night in facts.Ledger.Nights)
        {
            if (night >= facts.Night) break;
            foreach (var echo in facts.Ledger.EchoesOn(night))
            {
                if (!echo.StartsWith(EchoPrefix, StringComparison.Ordinal)) continue;
                var (arc, b) = FindBeat(echo.Substring(EchoPrefix.Length));
                if (b != null && b.IsPayoff) result.Add((arc!, b, night));
            }
        }
        return result;
    }

    /// <summary>A beat and the arc that owns it, or nothing.</summary>
    public static (StoryArc? Arc, ArcBeat? Beat) FindBeat(string beatId)
    {
        foreach (var arc in StoryArcBook.All)
        {
            var b = arc.Beat(beatId);
            if (b != null) return (arc, b);
        }
        return (null, null);
    }

    /// <summary>Names that have ever been shot, for a beat that needs someone to have noticed one.</summary>
    public static IReadOnlyList<string> NamesShot(ArcFacts? facts)
    {
        var names = new List<string>();
        if (facts?.Ledger == null) return names;
        foreach (var night in facts.Ledger.Nights)
        {
            if (night >= facts.Night) break;
            foreach (var e in facts.Ledger.On(night))
                if (e.Kind == Consequence.HumanKilled && !string.IsNullOrWhiteSpace(e.Person) && !names.Contains(e.Person))
                    names.Add(e.Person);
        }
        return names;
    }

    /// <summary>Every beat of an arc, in order, that has come due and not happened.</summary>
    private static IEnumerable<ArcCue> Due(StoryArc arc, ArcFacts facts)
    {
        var state = new ArcState(arc, facts);
        // Once one payoff has landed, the arc's other payoffs never fire.
        var markedLeft = false;
        foreach (var b in arc.Beats)
            if (b.IsPayoff && HappenedOn(arc, b.Id, facts) > 0) markedLeft = true;
        foreach (var beat in arc.Beats)
        {
            if (HappenedOn(arc, beat.Id, facts) > 0) continue;
            if (beat.IsPayoff && markedLeft) continue;
            if (!Open(beat.Surface, facts)) continue;
            var due = Earliest(arc, beat, facts);
            // 0 means an after-beat is still missing; a beat past its To night is skipped for
            // good.
            if (due <= 0 || facts.Night < due || facts.Night > beat.To) continue;
            // The condition runs last, so it only sees beats that are already open and due.
            if (beat.Condition != null && !beat.Condition(state)) continue;
            yield return new ArcCue
            {
                Arc = arc,
                Beat = beat,
                ContentId = Variant(beat, facts.SaveStream)!,
                DueSince = due,
                Names = beat.Surface == ArcSurface.Email || beat.Surface == ArcSurface.Paper
                    ? NamesShot(facts) : Array.Empty<string>(),
            };
        }
    }

    /// <summary>
    /// The earliest night a beat can happen: the first night of its window, pushed back until
    /// its after-beats have happened and the gap between them has passed. Never before the
    /// beat it follows, because a second beat that happens first is not a second beat.
    /// </summary>
    public static int Earliest(StoryArc arc, ArcBeat beat, ArcFacts facts)
    {
        var rng = new SeededRandom(StorySeed.Stream(StorySeed.Stream(facts.SaveStream, GapStream), beat.Id));
        if (beat.IsSetup)
        {
            // A setup beat gets up to two nights of jitter, bounded by its own window; a window
            // whose To is before From gives spread 0.
            var spread = Math.Max(0, Math.Min(2, beat.To - beat.From));
            return beat.From + rng.Next(spread + 1);
        }
        var after = 0;
        foreach (var spec in beat.AfterIds)
        {
            var figure = 0;
            // Alternatives split on '|'; the earliest one that happened counts, and with several
            // specs the latest of them sets the base.
            foreach (var id in spec.Split('|'))
            {
                var n = HappenedOn(arc, id, facts);
                if (n > 0) { if (figure == 0 || n < figure) figure = n; }
            }
            if (figure == 0) return 0; // an after-beat that has not happened holds this one back
            after = Math.Max(after, figure);
        }
        // Drawn from MinGap to MaxGap inclusive, e.g. gaps 1..3 after a beat on night 4 give
        // nights 5..7, never earlier than From.
        var gap = beat.MinGap + rng.Next(beat.MaxGap - beat.MinGap + 1);
        return Math.Max(beat.From, after + gap);
    }

    /// <summary>
    /// Note and Paper share the mail switch with Email; any surface not listed is never open.
    /// </summary>
    private static bool Open(ArcSurface surface, ArcFacts facts) => surface switch
    {
        ArcSurface.Customer => facts.PeopleOn,
        ArcSurface.Call => facts.CallsOn,
        ArcSurface.Email or ArcSurface.Paper or ArcSurface.Note => facts.MailOn,
        ArcSurface.Review => facts.ReviewsOn,
        _ => false,
    };

    private static int Cap(ArcSurface surface) => surface switch
    {
        ArcSurface.Customer => CustomersPerNight,
        ArcSurface.Call => CallsPerNight,
        ArcSurface.Email => EmailsPerNight,
        _ => 1,
    };

    /// <summary>
    /// Which of the due beats actually run: caps by surface, payoffs first, then the longest
    /// waiting, ties broken by the night's own order stream. One main beat a night per arc,
    /// the side beats excepted.
    /// </summary>
    private static List<ArcCue> Choose(ArcFacts facts, List<ArcCue> due)
    {
        // Seeded by the night, so ties break differently each night but the same way on a replay
        // of that night.
        var rng = new SeededRandom(StorySeed.Stream(StorySeed.Stream(facts.SaveStream, OrderStream), facts.Night.ToString(CultureInfo.InvariantCulture)));
        var order = new List<(ArcCue Cue, int Tie)>();
        foreach (var cue in due) order.Add((cue, rng.Next(1000)));
        order.Sort((a, b) =>
        {
            // Payoffs sort first, then the cue due earliest (waiting longest), then the random
            // tie.
            var byPayoff = b.Cue.IsPayoff.CompareTo(a.Cue.IsPayoff);
            if (byPayoff != 0) return byPayoff;
            var bySince = a.Cue.DueSince.CompareTo(b.Cue.DueSince);
            return bySince != 0 ? bySince : a.Tie.CompareTo(b.Tie);
        });
        var chosen = new List<ArcCue>();
        var touched = new HashSet<string>(StringComparer.Ordinal);
        var counts = new Dictionary<ArcSurface, int>();
        foreach (var (cue, _) in order)
        {
            counts.TryGetValue(cue.Surface, out var n);
            // Surfaces not listed in Cap get one slot a night.
            if (n >= Cap(cue.Surface)) continue;
            // A main beat claims its arc for the night; side beats never claim it and are never
            // blocked by it.
            if (!cue.Beat.IsSide && touched.Contains(cue.Arc.Id)) continue;
            if (!cue.Beat.IsSide) touched.Add(cue.Arc.Id);
            counts[cue.Surface] = n + 1;
            chosen.Add(cue);
        }
        return chosen;
    }
}
