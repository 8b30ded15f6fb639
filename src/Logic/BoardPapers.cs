using System;
using System.Collections.Generic;
using System.Linq;

namespace Overtime.Logic;

/// <summary>
/// Which paper the board puts up once the game's pool has run dry: every paper that is still unseen comes first,
/// then whole seeded rounds of the pool, never the same paper twice in a row.
/// </summary>
public static class BoardPapers
{
    /// <summary>Fewer unseen papers than this, in a pool at least this big, makes the pool dry.</summary>
    public const int DryBelow = 3;

    /// <summary>The permanent header's own key.</summary>
    private const string HeaderPaper = "ENJOY YOUR SHIFT";

    /// <summary>The item id of an EmotiScope.</summary>
    public const int EmotiScopeItem = 11;

    /// <summary>Reads a paper's kind from its name.</summary>
    public static BoardPaperKind KindOf(string name)
    {
        // Ordinal comparison, so only the exact upper-case key is the manager's note.
        if (string.Equals(name, HeaderPaper, StringComparison.Ordinal))
        {
            return BoardPaperKind.ManagerNote;
        }

        // A null name falls through to a front page rather than throwing.
        return name != null && name.StartsWith("EMOTISCOPE", StringComparison.Ordinal)
            ? BoardPaperKind.EmotiScope
            : BoardPaperKind.FrontPage;
    }

    /// <summary>Indices in pool order the save has not had.</summary>
    public static IReadOnlyList<int> Unseen(int poolSize, IReadOnlyList<int> spawnedBefore)
    {
        // Duplicates and out-of-range entries in the history collapse or are ignored here; a null
        // history means nothing was seen.
        HashSet<int> seen = new(spawnedBefore ?? Array.Empty<int>());
        // A negative pool size gives an empty list rather than an exception.
        return Enumerable.Range(0, Math.Max(0, poolSize)).Where(i => !seen.Contains(i)).ToList();
    }

    /// <summary>Whether so little of the pool is still unseen that there is nothing left to show.</summary>
    public static bool IsDry(int poolSize, IReadOnlyList<int> spawnedBefore) =>
        poolSize >= DryBelow && Unseen(poolSize, spawnedBefore).Count < DryBelow;

    /// <summary>
    /// How many drawings ago the history first left fewer than <see cref="DryBelow"/> papers unseen, and the paper drawn then.
    /// <c>-1, -1</c> when it never did.
    /// </summary>
    public static (int, int) DryHistory(int poolSize, IReadOnlyList<int> spawnedBefore)
    {
        // Replays the history oldest first, so the first drawing that drops the unseen count below
        // DryBelow is the one reported.
        HashSet<int> seen = new();
        for (int back = 0; spawnedBefore != null && back < spawnedBefore.Count; back++)
        {
            int paper = spawnedBefore[back];
            // Indices outside the pool count as nothing seen, so a stale save cannot dry the pool
            // early.
            if (paper >= 0 && paper < poolSize)
            {
                seen.Add(paper);
            }

            if (poolSize - seen.Count < DryBelow)
            {
                // Counted from the end: with 10 drawings and the pool running dry at the 8th (back
                // = 7), this returns 2.
                return (spawnedBefore.Count - back - 1, paper);
            }
        }

        return (-1, -1);
    }

    /// <summary>
    /// The paper a night puts up once the pool is dry, dealt from the save's own seed rather than the game's roll.
    /// </summary>
    public static BoardDeal Deal(BoardNight night)
    {
        // Small pools (under DryBelow) are never dry, so the game keeps its own roll for them.
        if (night is null || !IsDry(night.Pool.Count, night.SpawnedBefore))
        {
            return BoardDeal.GamesOwn;
        }

        (int back, int lastDrawn) = DryHistory(night.Pool.Count, night.SpawnedBefore);
        // The dealer starts with the still-unseen papers, then whole rounds; lastDrawn keeps the
        // first round from repeating the drawing that dried the pool.
        Dealer dealer = new(night.Pool, Unseen(night.Pool.Count, night.SpawnedBefore), lastDrawn, night.SaveStream);

        // Tonight is drawing number back in the dealt order, so the same save and history always
        // give the same paper.
        int index = dealer.Base(back);
        // Drawings within the first NeverSeenCount slots are the shuffled unseen papers.
        BoardDealReason reason = back < dealer.NeverSeenCount ? BoardDealReason.NeverSeen : BoardDealReason.Dry;

        // An EmotiScope paper is swapped for a front page while the save still holds an
        // EmotiScope.
        if (night.Pool[index] == BoardPaperKind.EmotiScope && night.EmotiScopeInTheStore)
        {
            index = dealer.Instead(back);
            reason = BoardDealReason.InsteadOfEmotiScope;
        }

        // The manager's note overrides everything else, but only when the pool has one.
        if (night.ArcNoteDue && night.Pool[index] != BoardPaperKind.ManagerNote)
        {
            int note = ManagerNoteIndex(night.Pool);
            if (note >= 0)
            {
                index = note;
                reason = BoardDealReason.ManagerHasSomethingToSay;
            }
        }

        // The last field keeps the undisturbed base paper so later drawings can compare against
        // it.
        return new BoardDeal(index, reason, back, dealer.Base(back));
    }

    /// <summary>
    /// Whether the save still has an EmotiScope: one tagged in the world, or one in a saved inventory as long as it is not
    /// among the items gone between shifts.
    /// </summary>
    public static bool EmotiScopeInTheStore(int taggedInTheWorld, IEnumerable<IEnumerable<int>> savedInventories,
        IReadOnlyCollection<int> goneBetweenShifts) =>
        taggedInTheWorld > 0
        || !(goneBetweenShifts ?? GoneBetweenShifts).Contains(EmotiScopeItem)
        && (savedInventories ?? Enumerable.Empty<IEnumerable<int>>()).Any(slots => slots != null && slots.Contains(EmotiScopeItem));

    /// <summary>The manager's note's slot in the pool, or -1 when the pool has none.</summary>
    public static int ManagerNoteIndex(IReadOnlyList<BoardPaperKind> pool)
    {
        for (int i = 0; pool != null && i < pool.Count; i++)
        {
            if (pool[i] == BoardPaperKind.ManagerNote)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Items taken away between shifts.</summary>
    public static readonly IReadOnlyList<int> GoneBetweenShifts = new[] { 2, 11, 42, 15, 45, 46, 47, 48, 49, 50, 55 };

    /// <summary>Deals each drawing from its own seeded shuffle rather than the game's <c>Random</c>.</summary>
    private sealed class Dealer
    {
        private readonly IReadOnlyList<BoardPaperKind> _pool;
        private readonly List<int> _order = new();
        private readonly List<int> _instead = new();
        private readonly ulong _stream;
        private readonly int _lastDrawn;
        private int _rounds;

        public Dealer(IReadOnlyList<BoardPaperKind> pool, IReadOnlyList<int> unseen, int lastDrawn, ulong saveStream)
        {
            _pool = pool;
            _lastDrawn = lastDrawn;
            _stream = StorySeed.Stream(saveStream, "board papers");

            List<int> never = Shuffle(unseen.ToList(), StorySeed.Stream(_stream, "never seen"));
            _order.AddRange(never);
            NeverSeenCount = never.Count;
        }

        public int NeverSeenCount { get; }

        /// <summary>The paper dealt for the <c>k</c>th drawing.</summary>
        public int Base(int k)
        {
            // Keeps one drawing beyond k so Instead can read the next neighbour without growing
            // the order itself.
            while (_order.Count <= k + 1)
            {
                AddRound();
            }

            return _order[k];
        }

        /// <summary>
        /// Drawing 0's neighbour is the paper drawn when the pool dried, which is -1 if it never
        /// did.
        /// </summary>
        private int Before(int k) => k == 0 ? _lastDrawn : _order[k - 1];

        /// <summary>A front page standing in for the <c>k</c>th drawing, unlike its neighbours.</summary>
        public int Instead(int k)
        {
            for (int i = _instead.Count; i <= k; i++)
            {
                HashSet<int> avoid = new() { Before(i), Base(i), Base(i + 1) };
                if (i > 0)
                {
                    avoid.Add(_instead[i - 1]);
                }

                List<int> frontPages = Enumerable.Range(0, _pool.Count)
                    .Where(p => _pool[p] == BoardPaperKind.FrontPage && !avoid.Contains(p)).ToList();
                // When every front page is excluded, the base paper stands, so the EmotiScope may
                // still show.
                _instead.Add(frontPages.Count == 0
                    ? Base(i)
                    : frontPages[(int)(StorySeed.Stream(_stream, "instead " + i.ToString(System.Globalization.CultureInfo.InvariantCulture)) % (ulong)frontPages.Count)]);
            }

            return _instead[k];
        }

        private void AddRound()
        {
            // Each round has its own named seed, so round n is the same regardless of how many
            // rounds were built before.
            List<int> round = Shuffle(Enumerable.Range(0, _pool.Count).ToList(), StorySeed.Stream(_stream, "round " + _rounds.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            _rounds++;

            int last = _order.Count == 0 ? _lastDrawn : _order[^1];
            // Swaps the first paper with a seeded later slot so a round never begins with the
            // paper that ended the last; a one-paper round cannot avoid it.
            if (round.Count > 1 && round[0] == last)
            {
                int swap = 1 + (int)(StorySeed.Stream(_stream, "swap " + _rounds.ToString(System.Globalization.CultureInfo.InvariantCulture)) % (ulong)(round.Count - 1));
                (round[0], round[swap]) = (round[swap], round[0]);
            }

            _order.AddRange(round);
        }

        private static List<int> Shuffle(List<int> items, ulong seed)
        {
            // Fisher-Yates
            for (int i = items.Count - 1; i > 0; i--)
            {
                // Each position draws from its own seed, so j is in 0..i and every order is
                // reachable.
                int j = (int)(StorySeed.Stream(seed, i.ToString(System.Globalization.CultureInfo.InvariantCulture)) % (ulong)(i + 1));
                (items[i], items[j]) = (items[j], items[i]);
            }

            return items;
        }
    }
}
