using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// A storylet: one thing that can happen in the game, given the nights it
    /// is allowed to happen on, the beats it must follow, and a condition on
    /// what has already gone on. Nothing in its chain is drawn at all unless
    /// its condition holds.
    public sealed class ArcBeat
    {
        public ArcBeat(string id, ArcSurface surface, params string[] variants)
        {
            Id = id;
            Surface = surface;
            // A null variant list becomes empty, so Variants is never null and the Contains
            // lookups need no null check.
            Variants = variants ?? Array.Empty<string>();
        }

        public string Id { get; }
        public ArcSurface Surface { get; }

        /// The content ids this beat can be filed under.
        public IReadOnlyList<string> Variants { get; }

        /// The night range the beat may land on.
        public int From { get; private set; } = 2;
        /// <summary>
        /// Defaults cover nights 2 to 13; Between overrides both ends and does not check that from
        /// is at most to.
        /// </summary>
        public int To { get; private set; } = 13;

        /// Beats that must already have been dealt with before this one may be
        /// drawn at all. Empty for the setup beat.
        public IReadOnlyList<string> AfterIds { get; private set; }
            = Array.Empty<string>();

        /// The gap in nights between the beat before it and this one.
        public int MinGap { get; private set; } = 1;
        /// <summary>
        /// The default gap is one to two nights after the beat before it.
        /// </summary>
        public int MaxGap { get; private set; } = 2;

        /// Gates on what happened before this night besides ordering, which
        /// stays in AfterIds.
        public Func<ArcState, bool> Condition { get; private set; }

        /// The beat that closes the arc, with the ending it stands for.
        public bool IsPayoff { get; private set; }
        public string Ending { get; private set; }

        /// True for a bad ending.
        public bool Dark { get; private set; }

        /// <summary>
        /// Each builder sets the value and returns the same beat, so the calls chain in the arc
        /// tables; the last call for a field wins.
        /// </summary>
        public ArcBeat Between(int from, int to) { From = from; To = to; return this; }
        /// <summary>
        /// An id in AfterIds may join several beat ids with '|', as in
        /// "budd.second.copy|budd.third"; this class keeps the text as it is given.
        /// </summary>
        public ArcBeat After(params string[] ids) { AfterIds = ids ?? Array.Empty<string>(); return this; }
        /// <summary>
        /// Both ends are clamped: min is at least 1 and max at least min. Gap(0, 0) gives 1 to 1,
        /// and Gap(5, 2) gives 5 to 5.
        /// </summary>
        public ArcBeat Gap(int min, int max) { MinGap = Math.Max(1, min); MaxGap = Math.Max(MinGap, max); return this; }
        /// <summary>
        /// A beat given no condition keeps a null Condition.
        /// </summary>
        public ArcBeat When(Func<ArcState, bool> condition) { Condition = condition; return this; }

        /// <summary>
        /// A finaleRow of zero, the default, marks an ending with no row of its own on the finale
        /// table, and FinaleRows skips it.
        /// </summary>
        public ArcBeat Payoff(string ending, bool dark, int finaleRow = 0)
        {
            IsPayoff = true; Ending = ending; Dark = dark; FinaleRow = finaleRow;
            return this;
        }

        /// A row number on the finale table. Zero is no row of its own.
        public int FinaleRow { get; private set; }

        /// True for the beats that are a paper, a note or a review.
        public bool IsSide =>
            Surface == ArcSurface.Paper
            || Surface == ArcSurface.Note
            || Surface == ArcSurface.Review;

        /// <summary>
        /// A beat with no AfterIds counts as a setup beat, so clearing the ordering of a later beat
        /// would also make it a setup beat.
        /// </summary>
        public bool IsSetup => AfterIds.Count == 0;

        public override string ToString() => Id;
    }

    /// One run of story: its beats, the forks it is seeded with and their
    /// chances, and content it depends on but does not own itself (Holds).
    public sealed class StoryArc
    {
        /// <summary>
        /// Fork names are compared by ordinal, so names differing only in case are separate forks.
        /// </summary>
        private readonly Dictionary<string, int> _forks = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<string> _holds = new List<string>();

        public StoryArc(string id, string title, params ArcBeat[] beats)
        {
            Id = id;
            Title = title;
            // A null beat list becomes empty, so Beats is never null.
            Beats = beats ?? Array.Empty<ArcBeat>();
        }

        public string Id { get; }
        public string Title { get; }
        public IReadOnlyList<ArcBeat> Beats { get; }

        public IReadOnlyDictionary<string, int> Forks => _forks;
        public IReadOnlyList<string> Holds => _holds;

        public StoryArc Fork(string name, int percent)
        {
            // Setting a fork name twice keeps the last percent. Percent is stored as given, with
            // no range check.
            _forks[name] = percent;
            return this;
        }

        public StoryArc Hold(params string[] ids)
        {
            // Duplicate ids are kept. A null argument adds nothing.
            _holds.AddRange(ids ?? Array.Empty<string>());
            return this;
        }

        /// <summary>
        /// Returns the first beat with this id, or null when no beat has it. Ids are compared by
        /// ordinal.
        /// </summary>
        public ArcBeat Beat(string id)
        {
            foreach (var beat in Beats)
                if (string.Equals(beat.Id, id, StringComparison.Ordinal)) return beat;
            return null;
        }

        /// True if this content id is this arc's — a variant of one of its
        /// human or call beats, or an id it holds.
        public bool Involves(string id)
        {
            // Null or empty ids never belong to an arc.
            if (string.IsNullOrEmpty(id)) return false;
            if (_holds.Contains(id)) return true;
            // Only human and call beats count here. Variants of customer, email, paper, note and
            // review beats do not make an id this arc's.
            foreach (var beat in Beats)
                if ((beat.Surface == ArcSurface.Human || beat.Surface == ArcSurface.Call)
                    && Contains(beat.Variants, id))
                    return true;
            return false;
        }

        /// True if the id is a variant of one of the arc's setup beats.
        public bool IsSetupId(string id)
        {
            // The setup beat is the one with no AfterIds.
            foreach (var beat in Beats)
                if (beat.IsSetup && Contains(beat.Variants, id)) return true;
            return false;
        }

        internal static bool Contains(IReadOnlyList<string> list, string id)
        {
            foreach (var x in list)
                if (string.Equals(x, id, StringComparison.Ordinal)) return true;
            return false;
        }

        public override string ToString() => Id;
    }
}
