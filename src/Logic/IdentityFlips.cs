using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic
{
    /// <summary>
    /// The story variety settings that decide how a night's story customers are flipped.
    /// </summary>
    public sealed class FlipSettings
    {
        public FlipSettings(bool eitherKind, double rate, bool wholePool, bool moreTells, bool stampable = true)
        {
            Stampable = stampable;
            EitherKind = eitherKind;
            // Out-of-range rates are clamped here, so later checks can treat Rate as 0..1.
            Rate = rate < 0 ? 0 : (rate > 1 ? 1 : rate);
            WholePool = wholePool;
            MoreTells = moreTells;
        }

        public bool EitherKind { get; }

        /// <summary>The per-identity chance, clamped to 0..1 (see <see cref="IdentityFlips.RateFor"/>).</summary>
        public double Rate { get; }

        public bool WholePool { get; }

        public bool MoreTells { get; }

        /// <summary>False when no tells can be stamped.</summary>
        public bool Stampable { get; }

        public bool Any
        {
            // Either Kind counts only with a positive rate; the other two switches count on their
            // own.
            get { return (EitherKind && Rate > 0) || WholePool || MoreTells; }
        }

        public static FlipSettings None
        {
            get { return new FlipSettings(false, 0, false, false); }
        }

        /// <summary>
        /// The mapping from the story variety level to the settings: anything but Full flips nothing.
        /// </summary>
        public static FlipSettings For(StoryVarietyLevel level, bool eitherKind, int sharePercent, bool finishedStory, bool wholePool, bool copiesSlip, bool stampable)
        {
            if(level != StoryVarietyLevel.Full)
                return FlipSettings.None;
            return new FlipSettings(eitherKind, IdentityFlips.RateFor(sharePercent, finishedStory), wholePool, copiesSlip, stampable);
        }
    }

    /// <summary>
    /// One night's flipping: the corrected slate (same slots, same order), the stamped tells, and notes.
    /// </summary>
    public sealed class FlipNight
    {
        public FlipNight(List<int> slate)
        {
            Slate = slate;
        }

        public List<int> Slate { get; }

        /// <summary>Pool index to stamped tell.</summary>
        public Dictionary<int, int> Stamps { get; } = new Dictionary<int, int>();

        public List<string> Notes { get; } = new List<string>();

        public int ToCopy { get; internal set; }

        public int ToHuman { get; internal set; }

        public int Redrawn { get; internal set; }

        public int OtherTells { get; internal set; }

        public void Count(int toCopy, int toHuman, int otherTells, int redrawn)
        {
            ToCopy = toCopy;
            ToHuman = toHuman;
            OtherTells = otherTells;
            Redrawn = redrawn;
        }

        public bool Changed
        {
            get { return ToCopy > 0 || ToHuman > 0 || Redrawn > 0 || OtherTells > 0; }
        }
    }

    /// <summary>
    /// Turns the night's slate at random into copies and real bodies. Deterministic: everything draws from the
    /// night's seeds and the save's stream.
    /// </summary>
    public static class IdentityFlips
    {
        /// <summary>The stream of the either-kind shuffle.</summary>
        public const string SaveStream = "either kind";

        /// <summary>The stream of the whole-pool redraw.</summary>
        public const string PoolStream = "whole pool";

        /// <summary>Added to the rate once the story is finished.</summary>
        public const double VeteranBonus = 0.15;

        /// <summary>The chance that a save has a task force copy at all.</summary>
        public const double TaskForceShare = 0.6;

        /// <summary>People who are never flipped.</summary>
        public static readonly IReadOnlyList<string> Exempt = new[]
        {
            "Clyde Dawson", "Nathan Calloway", "Julietta Granger", "Kevin Larson", "Pubert", "Herbert", "Robber",
            "Tommy Delgado", "Aria Romero", "Vivien Marrow", "Vanessa McCree", "Victor Hale"
        };

        /// <summary>Customer ids that are never flipped.</summary>
        public static readonly IReadOnlyList<string> ExemptAssets = new[] { "Ryan Holt 2" };

        /// <summary>The task force people; a save turns at most one of them.</summary>
        public static readonly IReadOnlyList<string> TaskForce = new[] { "Ryan Holt", "Colin Shirley" };

        public static bool IsExempt(StoryCustomer customer)
        {
            return customer == null || Contains(Exempt, customer.Person) || Contains(ExemptAssets, customer.Id);
        }

        /// <summary>The per-identity chance from a share in percent, raised by <see cref="VeteranBonus"/> for a finished story.</summary>
        public static double RateFor(int percent, bool veteran)
        {
            // The percent is clamped to 0..100 first; e.g. 90 on a finished story gives 0.90 +
            // 0.15, capped at 1.
            double rate = Math.Max(0, Math.Min(100, percent)) / 100.0;
            return Math.Min(1, veteran ? rate + VeteranBonus : rate);
        }

        /// <summary>Whether a person is turned tonight: a task force person only when they are the save's copy.</summary>
        public static bool Turned(ulong saveStream, string person, double rate)
        {
            // Task force people ignore the rate: whether they turn depends only on the save's one
            // roll.
            if(Contains(TaskForce, person))
                return string.Equals(TaskForceCopy(saveStream), person, StringComparison.Ordinal);
            return Roll(saveStream, "turn " + person) < rate;
        }

        /// <summary>The save's task force copy, or null.</summary>
        public static string TaskForceCopy(ulong saveStream)
        {
            // Two separate rolls: one decides whether a copy exists (under 0.6), the other which
            // of the two it is.
            return Roll(saveStream, "task force") < TaskForceShare ? TaskForce[Roll(saveStream, "task force pick") < 0.5 ? 0 : 1] : null;
        }

        /// <summary>The night a task force copy works, or -1.</summary>
        public static int TaskForceNight(string person)
        {
            if(string.Equals(person, TaskForce[0], StringComparison.Ordinal))
                return 2;
            return string.Equals(person, TaskForce[1], StringComparison.Ordinal) ? 3 : -1;
        }

        /// <summary>
        /// The host's line for the task force copy on night 2 or 3, or null on other nights.
        /// </summary>
        /// <param name="notFull">Why the story variety level keeps the flip off, or null on Full.</param>
        /// <param name="settings">The save's settings as derived by the caller.</param>
        /// <param name="saveStream">The save's stream.</param>
        /// <param name="pool">The story pool.</param>
        /// <param name="slate">Tonight's deal.</param>
        /// <param name="stamps">Pool index to speaker, as planned.</param>
        public static string TaskForceLine(int night, string notFull, FlipSettings settings, ulong saveStream, IReadOnlyList<StoryCustomer> pool, IReadOnlyList<int> slate, IReadOnlyDictionary<int, string> stamps)
        {
            if(night != 2 && night != 3)
                return null;
            string prefix = "night " + night + " task force: ";
            string copy = TaskForceCopy(saveStream);
            string outlook = copy == null
                ? "this save has none (it rolled " + Share(Roll(saveStream, "task force")) + ", a copy needs under " + Share(TaskForceShare) + ")"
                : "this save's copy is " + copy + " on night " + TaskForceNight(copy);
            // The reasons are checked in the same order Plan applies them, so the line names the
            // first thing that stops the copy.
            if(notFull != null)
                return prefix + "no copy, " + notFull + "; on Full " + outlook;
            if(settings == null)
                settings = FlipSettings.None;
            if(!settings.EitherKind)
                return prefix + "no copy, Anyone Can Be Either is off; with it on " + outlook;
            if(settings.Rate <= 0)
                return prefix + "no copy, Either Kind Share is 0; above it " + outlook;
            if(copy == null || TaskForceNight(copy) != night)
                return prefix + "no copy tonight, " + outlook;
            int at = -1;
            // The first slate entry holding the copy's person is used.
            for(int s = 0; slate != null && at < 0 && s < slate.Count; s++)
                if(Holds(pool, slate[s]) && string.Equals(pool[slate[s]].Person, copy, StringComparison.Ordinal))
                    at = slate[s];
            if(at < 0)
                return prefix + "no copy, " + copy + " is not on tonight's list";
            string stamped;
            if(stamps != null && stamps.TryGetValue(at, out stamped))
                return prefix + copy + " comes in as a copy, speaker " + stamped + ", the save's one N.E.T. copy";
            if(pool[at].Doppel)
                return prefix + copy + " comes in as a copy, " + pool[at].Id;
            return prefix + "no copy, " + copy + " comes in as himself: " + (settings.Stampable ? "the pack has no copy written for his body" : "a copy of him needs the pack on every machine and Extra Customers on");
        }

        private static string Share(double value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Plans one night.
        /// </summary>
        /// <param name="pool">The story pool, indexes the slate's.</param>
        /// <param name="slate">Tonight's deal.</param>
        /// <param name="night">The night's state (day, kills, spawned-before ids).</param>
        /// <param name="settings">The save's settings as derived by the caller.</param>
        /// <param name="story">Every person on a story chain of this save; they are never redrawn.</param>
        /// <param name="tells">The tell count per pool index.</param>
        /// <param name="nightSeed">Tonight's seed.</param>
        /// <param name="saveStream">The save's stream.</param>
        public static FlipNight Plan(IReadOnlyList<StoryCustomer> pool, IReadOnlyList<int> slate, StoryNight night, FlipSettings settings, ISet<string> story, Func<int, int> tells, ulong nightSeed, ulong saveStream)
        {
            if(pool == null || slate == null || night == null)
                throw new ArgumentNullException(pool == null ? "pool" : slate == null ? "slate" : "night");

            FlipNight result = new FlipNight(new List<int>(slate));
            if(settings == null)
                settings = FlipSettings.None;
            if(tells == null)
                tells = delegate { return 0; };
            if(story == null)
                story = new HashSet<string>(StringComparer.Ordinal);
            // Without stamping, every tell count reads as zero, so only a written copy can replace
            // a human.
            if(!settings.Stampable)
                tells = delegate { return 0; };
            // Night 1 and below are never changed; the slate is returned as dealt.
            if(night.Night <= 1 || !settings.Any)
                return result;

            // The order matters: the redraw changes the slate before Turn and DealTells read it.
            if(settings.WholePool)
                DrawFromTheWholePool(pool, result, night, story, new SeededRandom(StorySeed.Stream(nightSeed, PoolStream)));
            if(settings.EitherKind && settings.Rate > 0)
                Turn(pool, result, night, settings.Rate, tells, nightSeed, saveStream);
            if(settings.MoreTells)
                DealTells(pool, result, tells, saveStream);

            return result;
        }

        /// <summary>Redraws every everyday slate slot from the whole pool, people seen before weighted lower; a slot without candidates stays.</summary>
        private static void DrawFromTheWholePool(IReadOnlyList<StoryCustomer> pool, FlipNight result, StoryNight night, ISet<string> story, SeededRandom random)
        {
            List<int> slate = result.Slate;
            HashSet<string> primary = new HashSet<string>(StringComparer.Ordinal);
            foreach(string id in night.SpawnedBefore)
                primary.Add(StoryPeople.PersonOf(id));
            for(int slot = 0; slot < slate.Count; slot++)
            {
                int original = slate[slot];
                if(!Everyday(pool, original, story))
                    continue;
                HashSet<string> present = PeopleTonight(pool, slate, slot);
                List<int> candidates = new List<int>();
                List<int> weights = new List<int>();
                for(int c = 0; c < pool.Count; c++)
                {
                    // The original slot index always stays a candidate, so a redraw can also keep
                    // it; candidates must match its kind and be unlocked, absent tonight and not
                    // already on the slate.
                    if(c != original && (!Everyday(pool, c, story) || pool[c].Doppel != pool[original].Doppel || !Unlocked(pool[c], night) || present.Contains(pool[c].Person) || slate.Contains(c)))
                        continue;
                    candidates.Add(c);
                    // People spawned before weigh 1 against 3 for new people, so newcomers are
                    // three times as likely.
                    weights.Add(primary.Contains(pool[c].Person) ? 1 : 3);
                }
                int pick = candidates.Count == 0 ? original : candidates[Weighted(weights, random)];
                if(pick != original)
                {
                    slate[slot] = pick;
                    result.Redrawn++;
                    result.Notes.Add(pool[original].Id + " made way for " + pool[pick].Id + " from the whole pool");
                }
            }
        }

        /// <summary>Turns humans into copies and copies into humans, at most one more of the one kind than of the other.</summary>
        private static void Turn(IReadOnlyList<StoryCustomer> pool, FlipNight result, StoryNight night, double rate, Func<int, int> tells, ulong nightSeed, ulong saveStream)
        {
            List<int> slate = result.Slate;
            List<int> copies = new List<int>();
            List<(int Slot, int AsHuman)> pairs = new List<(int Slot, int AsHuman)>();

            for(int slot = 0; slot < slate.Count; slot++)
            {
                int index = slate[slot];
                if(!Holds(pool, index) || IsExempt(pool[index]) || !Turned(saveStream, pool[index].Person, rate))
                    continue;
                if(!pool[index].Doppel)
                {
                    if(tells(index) > 0 || OtherKind(pool, slate, index, doppel: true, night) >= 0)
                        copies.Add(slot);
                    continue;
                }
                int asHuman = OtherKind(pool, slate, index, doppel: false, night);
                if(asHuman >= 0)
                    pairs.Add((slot, asHuman));
            }

            SeededRandom random = new SeededRandom(StorySeed.Stream(nightSeed, SaveStream));
            Shuffle(copies, random);
            Shuffle(pairs, random);
            // The task force copy goes first
            List<int> queue = copies.FindAll(slot => IsTaskForce(pool, slate, slot));
            queue.AddRange(copies.FindAll(slot => !IsTaskForce(pool, slate, slot)));
            copies = queue;
            int humanPairs = Math.Min(copies.Count, pairs.Count);
            // Copies may outnumber humans by at most one: e.g. 4 copies and 1 pair give 1 pair
            // plus up to 2 copies.
            int humanCopies = Math.Min(copies.Count, humanPairs + 1);
            // Likewise pairs may exceed copies by at most one; with no copies a single pair still
            // turns.
            for(int p = 0; p < Math.Min(pairs.Count, humanPairs + 1); p++)
            {
                int slot = pairs[p].Slot;
                int asHuman = pairs[p].AsHuman;
                result.Notes.Add(pool[slate[slot]].Id + " comes as " + pool[asHuman].Id);
                slate[slot] = asHuman;
                result.ToHuman++;
            }
            for(int c = 0; c < humanCopies; c++)
            {
                int slot = copies[c];
                int index = slate[slot];
                string person = pool[index].Person;
                int doppel = OtherKind(pool, slate, index, doppel: true, night);
                int tell = tells(index);
                // With a written copy available and no tells, the copy is used; with both, a
                // per-person roll picks between them.
                if(doppel >= 0 && (tell == 0 || Roll(saveStream, "body " + person) < 0.5))
                {
                    result.Notes.Add(pool[index].Id + " comes as " + pool[doppel].Id);
                    slate[slot] = doppel;
                }
                else
                {
                    int rolled = (int)(Roll(saveStream, "tell " + person) * tell);
                    // The cap keeps a roll near 1.0 from reaching tell itself; stamps from Turn
                    // lie in 0..tell-1.
                    result.Stamps[index] = Math.Min(rolled, tell - 1);
                    result.Notes.Add(pool[index].Id + " comes as a copy, tell " + result.Stamps[index]);
                }
                result.ToCopy++;
            }
        }

        /// <summary>
        /// Stamps a tell on copies not yet stamped, at random per copy.
        /// </summary>
        private static void DealTells(IReadOnlyList<StoryCustomer> pool, FlipNight result, Func<int, int> tells, ulong saveStream)
        {
            foreach(int index in result.Slate)
            {
                if(!Holds(pool, index) || !pool[index].Doppel || IsExempt(pool[index]) || result.Stamps.ContainsKey(index))
                    continue;
                int tell = tells(index);
                if(tell <= 0)
                    continue;
                // Multiplying by tell + 1 makes a zero roll, a no-tell outcome, as likely as each
                // tell.
                int rolled = (int)(Roll(saveStream, "slip " + pool[index].Id) * (tell + 1));
                if(rolled <= 0)
                    continue;
                // Stamps from DealTells start at 5, apart from Turn's, e.g. rolled 1 gives 5.
                result.Stamps[index] = 5 + Math.Min(rolled, tell) - 1;
                result.OtherTells++;
            }
        }

        private static int OtherKind(IReadOnlyList<StoryCustomer> pool, IReadOnlyList<int> slate, int index, bool doppel, StoryNight night)
        {
            string person = pool[index].Person;
            for(int i = 0; i < pool.Count; i++)
            {
                StoryCustomer other = pool[i];
                if(other == null || other.Doppel != doppel || other.DayFixed || !string.Equals(other.Person, person, StringComparison.Ordinal))
                    continue;
                // Only a version not exempt, not seen before, not already on the slate, inside its
                // night window and with its requirements met is returned; the lowest pool index
                // wins.
                if(IsExempt(other) || night.SpawnedBefore.Contains(other.Id) || InSlate(slate, i) || night.Night < other.OnlyAfter || night.Night > other.OnlyBefore || !Needs(other, night))
                    continue;
                return i;
            }
            return -1;
        }

        /// <summary>Whether the slot holds a task force person.</summary>
        private static bool IsTaskForce(IReadOnlyList<StoryCustomer> pool, IReadOnlyList<int> slate, int slot)
        {
            return Contains(TaskForce, pool[slate[slot]].Person);
        }

        private static bool Everyday(IReadOnlyList<StoryCustomer> pool, int index, ISet<string> story)
        {
            return Holds(pool, index) && !pool[index].DayFixed && !story.Contains(pool[index].Person) && !IsExempt(pool[index]);
        }

        private static bool Unlocked(StoryCustomer customer, StoryNight night)
        {
            return night.Night >= customer.OnlyAfter && night.Night <= customer.OnlyBefore && customer.Difficulty <= night.DifficultyCap && !night.SpawnedBefore.Contains(customer.Id) && Needs(customer, night);
        }

        /// <summary>Whether the customer's requirements (people alive, people spawned before) hold tonight.</summary>
        private static bool Needs(StoryCustomer customer, StoryNight night)
        {
            foreach(string id in customer.MustBeAlive)
                if(night.Killed.Contains(id))
                    return false;
            foreach(string id in customer.MustHaveSpawnedBefore)
                if(!night.SpawnedBefore.Contains(id))
                    return false;
            return true;
        }

        private static HashSet<string> PeopleTonight(IReadOnlyList<StoryCustomer> pool, IReadOnlyList<int> slate, int except)
        {
            var people = new HashSet<string>(StringComparer.Ordinal);
            for(int i = 0; i < slate.Count; i++)
                if(i != except && Holds(pool, slate[i]))
                    people.Add(pool[slate[i]].Person);
            return people;
        }

        private static bool InSlate(IReadOnlyList<int> slate, int index)
        {
            for(int i = 0; i < slate.Count; i++)
                if(slate[i] == index)
                    return true;
            return false;
        }

        private static bool Holds(IReadOnlyList<StoryCustomer> pool, int index)
        {
            return index >= 0 && index < pool.Count && pool[index] != null;
        }

        private static bool Contains(IReadOnlyList<string> list, string value)
        {
            for(int i = 0; i < list.Count; i++)
                if(string.Equals(list[i], value, StringComparison.Ordinal))
                    return true;
            return false;
        }

        internal static double Roll(ulong saveStream, string question)
        {
            // The top 53 bits scaled by 2^-53 give a double in [0, 1) that depends only on the
            // stream and the question text.
            return (StorySeed.Stream(saveStream, question) >> 11) * (1.0 / 9007199254740992.0);
        }

        private static int Weighted(List<int> weights, SeededRandom random)
        {
            int total = 0;
            foreach(int weight in weights)
                total += weight;
            // A value spread over the weight total picks each index in proportion to its weight.
            int v = random.Next(total);
            for(int i = 0; i < weights.Count; i++)
            {
                v -= weights[i];
                if(v < 0)
                    return i;
            }
            return weights.Count - 1;
        }

        private static void Shuffle<T>(List<T> list, SeededRandom random)
        {
            // Fisher-Yates shuffle; with the seeded random the result repeats for the same seed.
            for(int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                T t = list[j];
                list[j] = list[i];
                list[i] = t;
            }
        }
    }
}
