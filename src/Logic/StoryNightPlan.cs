/*
 * Copies a night's slate of pool indices into a queue and, when the levers allow, rewrites that
 * queue in place before counting what moved against the slate. Rules answers read-only questions
 * about the pool and the night, while Night owns the queue together with the set of seated pool
 * indices, the per-slot everyday flags and the per-slot dealt flags that its steps share. Night 1
 * only sends visitors away, optionally tells, and reorders around the tutorial. Later nights send
 * visitors away and take them in, drift story customers and swap twins, then redeal layers, tell
 * and shuffle everyday customers. The flags must be refreshed after seats change, and Deal must
 * run before Tell so that dealt slots are skipped.
 */
using System.Collections.Generic;

namespace Overtime.Logic
{
    // Plans a night's queue: who comes in, who is a copy or a human, and in which
    // order, each step drawing from its own seeded stream.
    public static class StoryNightPlan
    {
        /// <summary>
        /// Stream names; each is combined with the night seed by StorySeed.Stream, so every step
        /// draws from a SeededRandom of its own, and switching one step off does not shift the
        /// numbers the other steps receive.
        /// </summary>
        public const string TellsStream   = "tells";
        public const string DoppelStream  = "doppel or human";
        public const string OrderStream   = "order";
        public const string BeatsStream   = "beats";
        public const string VisitorsStream = "visitors";

        /// <summary>
        /// Same as the full overload with no save stream, so no visitor is sent away or taken in.
        /// </summary>
        public static StoryNightOutcome Plan(System.Collections.Generic.IReadOnlyList<StoryCustomer> pool,
                                             System.Collections.Generic.IReadOnlyList<int> slate,
                                             StoryNight night, StoryLevers levers,
                                             System.Collections.Generic.ISet<string> storyPeople, ulong seed)
        {
            return Plan(pool, slate, night, levers, storyPeople, seed, null);
        }

        // saveStream is the salt for the visitors' nights; null means the caller had
        // none, and the visitors are left alone.
        public static StoryNightOutcome Plan(System.Collections.Generic.IReadOnlyList<StoryCustomer> pool,
                                             System.Collections.Generic.IReadOnlyList<int> slate,
                                             StoryNight night, StoryLevers levers,
                                             System.Collections.Generic.ISet<string> storyPeople, ulong seed,
                                             ulong? saveStream)
        {
            // Notes and report are created up front, so every return path hands back non-null
            // collections.
            var notes = new System.Collections.Generic.List<string>();
            var report = new StoryNightReport();
            // A null slate yields an empty queue; a null pool or night, or an empty slate, yields
            // an unchanged copy. In both cases Count never runs, so the report stays at zero.
            if (slate == null)
                return new StoryNightOutcome(System.Array.Empty<int>(), notes, report);
            // The queue is a copy, so the caller's slate stays as it was and Count can compare
            // against it afterwards.
            var queue = new System.Collections.Generic.List<int>(slate);
            if (pool == null || night == null || queue.Count == 0)
                return new StoryNightOutcome(queue, notes, report);

            // Without story people an empty ordinal set is used, so IsEveryday then rejects only
            // day-fixed entries.
            var rules = new Rules(pool, night,
                storyPeople ?? new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal));
            var work = new Night(queue, rules, notes, report);
            // With no queue-changing lever nothing moves, but Count still fills the report from
            // the unchanged queue.
            if (levers.ChangesTheQueue)
            {
                if (night.Night == 1)
                    PlanNightOne(work, levers, seed, saveStream);
                else
                    PlanStoryNight(work, levers, seed, saveStream);
            }

            work.Count(slate);
            return new StoryNightOutcome(queue, notes, report);
        }

        // Night 1 keeps the customers that teach the rules in their tutorial places.
        private static void PlanNightOne(Night work, StoryLevers levers, ulong seed, ulong? saveStream)
        {
            // Night 1 sends visitors away but never takes them in, and its tells run only inside
            // this block, so without Beats and a save stream night 1 gets no tells.
            if (levers.Beats && saveStream.HasValue)
            {
                var sentAway = new SeededRandom(StorySeed.Stream(seed, VisitorsStream));
                work.SendVisitorsAway(saveStream.Value, sentAway, levers.Tells);
                if (levers.Tells)
                {
                    // SendVisitorsAway may have seated new customers, so the everyday flags built
                    // in the constructor are recomputed before Tell reads them.
                    work.RefreshEveryday();
                    work.Tell(new SeededRandom(StorySeed.Stream(seed, TellsStream)));
                }
            }
            // On night 1 this reorder takes the place of the everyday shuffle; night 1 has no
            // Deal, Drift or twin swap.
            if (levers.Order)
                work.OrderAroundTheTutorial(new SeededRandom(StorySeed.Stream(seed, OrderStream)));
        }

        private static void PlanStoryNight(Night work, StoryLevers levers, ulong seed, ulong? saveStream)
        {
            if (levers.Beats)
            {
                if (saveStream.HasValue)
                {
                    // Sent away before anybody is taken in, both from one stream.
                    var visitors = new SeededRandom(StorySeed.Stream(seed, VisitorsStream));
                    work.SendVisitorsAway(saveStream.Value, visitors, levers.Tells);
                    work.TakeVisitorsIn(saveStream.Value, visitors);
                }
                // One stream, drawn in a fixed order.
                var beats = new SeededRandom(StorySeed.Stream(seed, BeatsStream));
                // Drift and SwapTwins share the beats stream, so whether Drift draws at all, and
                // from how many layouts, changes the coins the twins get.
                work.Drift(beats);
                work.SwapTwins(beats);
            }
            // Faces go to the seats before anybody tells about them or shuffles.
            work.RefreshEveryday();
            // Deal runs before Tell because Tell skips the slots Deal marked as dealt; the Tells
            // lever also lets Deal pick any free version rather than the first one.
            if (levers.DoppelOrHuman)
                work.Deal(new SeededRandom(StorySeed.Stream(seed, DoppelStream)), levers.Tells);
            if (levers.Tells)
                work.Tell(new SeededRandom(StorySeed.Stream(seed, TellsStream)));
            // Shuffle permutes the occupants of the slots flagged everyday at the refresh above,
            // including anyone Deal or Tell seated there since.
            if (levers.Order)
                work.Shuffle(new SeededRandom(StorySeed.Stream(seed, OrderStream)));
        }

        /// <summary>
        /// Read-only view of the pool, the night and the story people, answering which pool indices
        /// exist and which may come tonight.
        /// </summary>
        private sealed class Rules
        {
            private readonly System.Collections.Generic.IReadOnlyList<StoryCustomer> _pool;
            private readonly StoryNight _night;
            private readonly System.Collections.Generic.ISet<string> _story;
            // The first pool entry for each id.
            private readonly System.Collections.Generic.Dictionary<string, int> _firstWithId =
                new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

            public Rules(System.Collections.Generic.IReadOnlyList<StoryCustomer> pool, StoryNight night,
                        System.Collections.Generic.ISet<string> story)
            {
                _pool = pool;
                _night = night;
                _story = story;
                // Null entries are skipped, and a later duplicate id never overwrites an earlier
                // one, so each id maps to its lowest pool index.
                for (int i = 0; i < pool.Count; i++)
                    if (pool[i] != null && !_firstWithId.ContainsKey(pool[i].Id))
                        _firstWithId[pool[i].Id] = i;
            }

            public int Count { get { return _pool.Count; } }
            public StoryCustomer this[int index] { get { return _pool[index]; } }
            public StoryNight Night { get { return _night; } }

            /// <summary>
            /// Negative, out-of-range and null-entry indices all count as an empty seat; IsEveryday
            /// and IsStory start from this check.
            /// </summary>
            public bool Holds(int index)
            {
                return index >= 0 && index < _pool.Count && _pool[index] != null;
            }

            // Whether the character is from the everyday pool: not day-fixed and not
            // one of the story people.
            public bool IsEveryday(int index)
            {
                return Holds(index)
                    && !_pool[index].DayFixed
                    && !_story.Contains(_pool[index].Person);
            }

            /// <summary>
            /// Being day-fixed alone makes a story customer, so an entry whose person is in the
            /// story set but is not day-fixed counts as neither story nor everyday.
            /// </summary>
            public bool IsStory(int index)
            {
                return Holds(index) && _pool[index].DayFixed;
            }

            /// <summary>
            /// Scans every earlier index and skips nulls; for families A, B, A the entry at index 2
            /// is not first. The entry at index itself must be non-null.
            /// </summary>
            public bool FirstOfFamily(int index)
            {
                for (int i = 0; i < index; i++)
                    if (_pool[i] != null && _pool[i].Family == _pool[index].Family)
                        return false;
                return true;
            }

            // Which pool entry a visitor is (matching the asset id and the vanilla
            // night), or -1 when there is no such entry.
            public int VisitorAsset(StoryVisitor visitor)
            {
                // The first entry matching both the id and the vanilla night wins; an entry with
                // the same id on another day is not this visitor.
                for (int i = 0; i < _pool.Count; i++)
                    if (_pool[i] != null && _pool[i].Id == visitor.AssetId
                        && _pool[i].OnDay == visitor.VanillaNight)
                        return i;
                return -1;
            }

            // An everyday customer who could come tonight: the first entry of their id,
            // their time has come, their difficulty fits, they have not come before,
            // their family is not spent, and their requirements are met.
            public bool Eligible(int index)
            {
                if (!IsEveryday(index)) return false;
                // Only the first pool entry of an id can come. IsEveryday has already made sure
                // the entry is non-null, so its id is in the map.
                if (_firstWithId[_pool[index].Id] != index) return false;
                StoryCustomer custom = _pool[index];
                // The night window is inclusive at both ends: with OnlyAfter 3 and OnlyBefore 5,
                // nights 3, 4 and 5 pass. A spent family rejects every member, whatever their id.
                if (_night.Night < custom.OnlyAfter || _night.Night > custom.OnlyBefore
                    || custom.Difficulty > _night.DifficultyCap
                    || _night.SpawnedBefore.Contains(custom.Id)
                    || _night.SpentFamilies.Contains(custom.Family))
                    return false;
                // Each MustBeAlive name must be absent from Killed and each MustHaveSpawnedBefore
                // entry present in SpawnedBefore; empty lists pass.
                foreach (string must in custom.MustBeAlive)
                    if (_night.Killed.Contains(must)) return false;
                foreach (string must in custom.MustHaveSpawnedBefore)
                    if (!_night.SpawnedBefore.Contains(must)) return false;
                return true;
            }
        }

        /// <summary>
        /// Mutable state for one night's plan: its steps edit the queue in place, and Put keeps the
        /// set of seated pool indices in step with the queue.
        /// </summary>
        private sealed class Night
        {
            private readonly System.Collections.Generic.List<int> _queue;
            private readonly Rules _rules;
            private readonly System.Collections.Generic.List<string> _notes;
            private readonly StoryNightReport _report;
            /// <summary>
            /// Indexed by slot and valid only as of the last RefreshEveryday; Put does not update
            /// it.
            /// </summary>
            private bool[] _everyday;
            /// <summary>
            /// Indexed by slot and sized once, since the steps replace occupants but never add or
            /// remove slots.
            /// </summary>
            private readonly bool[] _dealt;
            // Pool indices already seated in this night's queue.
            private readonly System.Collections.Generic.HashSet<int> _inUse =
                new System.Collections.Generic.HashSet<int>();
            // The visitors taken in tonight, left out of the story count.
            private readonly System.Collections.Generic.HashSet<int> _visitorsIn =
                new System.Collections.Generic.HashSet<int>();

            public Night(System.Collections.Generic.List<int> queue, Rules rules,
                         System.Collections.Generic.List<string> notes,
                         StoryNightReport report)
            {
                _queue = queue;
                _rules = rules;
                _notes = notes;
                _report = report;
                _dealt = new bool[queue.Count];
                // Only valid entries are recorded as seated; empty or out-of-range seats are not.
                foreach (int entry in queue)
                    if (rules.Holds(entry)) _inUse.Add(entry);
                RefreshEveryday();
            }

            // Which slots hold an everyday customer right now.
            public void RefreshEveryday()
            {
                // A fresh array replaces the old one, so flags from before any seat change are
                // dropped.
                _everyday = new bool[_queue.Count];
                for (int i = 0; i < _queue.Count; i++)
                    _everyday[i] = _rules.IsEveryday(_queue[i]);
            }

            // A visitor whose vanilla night is tonight but whose actual night is another
            // gives her slot to a free stand-in of the same layer.
            public void SendVisitorsAway(ulong saveStream, SeededRandom random, bool anyVersion)
            {
                int night = _rules.Night.Night;
                foreach (StoryVisitor visitor in StoryBeats.Visitors)
                {
                    int actual = StoryBeats.NightFor(visitor, saveStream);
                    // Only visitors whose vanilla night is tonight and whose actual night is some
                    // other one, earlier or later, leave.
                    if (visitor.VanillaNight != night || actual == night) continue;
                    // An actual night past FullThrough leaves the visitor seated and only adds a
                    // line to the report.
                    if (actual > _rules.Night.FullThrough)
                    {
                        _report.Visitors.Add(visitor.Person + " stays, night " + actual
                            + " may still be the game's own");
                        continue;
                    }
                    // -1 when the visitor has no pool entry or that entry is not in tonight's
                    // queue; SlotOf takes the first matching slot.
                    int slot = SlotOf(_rules.VisitorAsset(visitor));
                    if (slot < 0) continue;
                    List<int> free = StandIns(_rules[_queue[slot]].Doppel, anyVersion);
                    if (free.Count == 0)
                    {
                        _report.Visitors.Add(visitor.Person + " stays, nobody free to take the slot");
                        continue;
                    }
                    int people = free[random.Next(free.Count)];
                    Put(slot, people, " goes to night " + actual + ", in came ");
                    _report.Visitors.Add(visitor.Person + " comes on night " + actual
                        + ", " + _rules[people].Id + " takes the slot");
                }
            }

            // The visitors whose actual night is this one, moved from an earlier vanilla
            // night into an everyday customer's place, preferring the same layer.
            public void TakeVisitorsIn(ulong saveStream, SeededRandom random)
            {
                StoryNight night = _rules.Night;
                foreach (StoryVisitor visitor in StoryBeats.Visitors)
                {
                    if (StoryBeats.NightFor(visitor, saveStream) != night.Night) continue;
                    // Only visitors moved to tonight from an earlier vanilla night are taken in,
                    // and only when the entry is unseated, has not spawned before and its person
                    // is not killed.
                    if (visitor.VanillaNight >= night.Night) continue;
                    int asset = _rules.VisitorAsset(visitor);
                    if (asset < 0) continue;
                    if (_inUse.Contains(asset)) continue;
                    if (night.SpawnedBefore.Contains(visitor.AssetId)) continue;
                    if (night.Killed.Contains(visitor.Person)) continue;
                    List<int> slots = new List<int>();
                    List<int> same = new List<int>();
                    // Seats are tested live with IsEveryday rather than with the cached flags, so
                    // seats changed by SendVisitorsAway count as they now stand.
                    for (int i = 0; i < _queue.Count; i++)
                    {
                        if (!_rules.IsEveryday(_queue[i])) continue;
                        slots.Add(i);
                        if (_rules[_queue[i]].Doppel == _rules[asset].Doppel) same.Add(i);
                    }
                    // Same-layer everyday seats are preferred, and any everyday seat is used only
                    // when none exist; with no everyday seat at all the visitor stays out.
                    List<int> pick = same.Count > 0 ? same : slots;
                    if (pick.Count == 0)
                    {
                        _report.Visitors.Add(visitor.Person + " had no room on night " + night.Night);
                        continue;
                    }
                    int seat = pick[random.Next(pick.Count)];
                    Put(seat, asset, " made room for ");
                    // Recorded so that Count does not report the visitor as a story customer kept
                    // or moved.
                    _visitorsIn.Add(asset);
                    _report.Visitors.Add(visitor.Person + " in, from night " + visitor.VanillaNight);
                }
            }

            // Moves tonight's story customers to another layout that keeps their order,
            // each within two places of where they stood, anchored ones staying put.
            // The other movable customers fill the remaining slots in their order.
            public void Drift(SeededRandom random)
            {
                int night = _rules.Night.Night;
                var story = new System.Collections.Generic.List<int>();
                for (int i = 0; i < _queue.Count; i++)
                    if (_rules.IsStory(_queue[i])) story.Add(i);
                if (story.Count == 0) return;

                var anchored = new System.Collections.Generic.HashSet<int>();
                // Where each slot may not move.
                var fixedSlots = new System.Collections.Generic.HashSet<int>();
                // Empty seats never move; together with anchored story slots they form the fixed
                // set that neither the layouts nor the fill step may use.
                for (int i = 0; i < _queue.Count; i++)
                    if (!_rules.Holds(_queue[i])) fixedSlots.Add(i);
                foreach (int slot in story)
                    if (StoryBeats.Anchored(_rules[_queue[slot]], night))
                    {
                        anchored.Add(slot);
                        fixedSlots.Add(slot);
                    }

                var found = new System.Collections.Generic.List<int[]>();
                // The starting layout always meets the rules, so found holds at least one entry,
                // and fewer than two means there is nothing else to choose.
                Layouts(story, anchored, fixedSlots, 0, -1, new int[story.Count], found);
                if (found.Count < 2) return;
                // The pick is uniform over all layouts, the current one included, so with three
                // layouts the queue stays as it was one time in three.
                int[] pick = found[random.Next(found.Count)];
                bool changed = false;
                for (int i = 0; i < story.Count; i++) changed |= pick[i] != story[i];
                if (!changed) return;

                // moved maps each target slot to its story customer. free keeps the other movable
                // occupants in queue order, and because the untargeted movable slots number
                // exactly as many as those occupants, every Dequeue finds one.
                var moved = new System.Collections.Generic.Dictionary<int, int>();
                for (int i = 0; i < story.Count; i++) moved[pick[i]] = _queue[story[i]];
                var free = new System.Collections.Generic.Queue<int>();
                for (int i = 0; i < _queue.Count; i++)
                    if (!story.Contains(i) && !fixedSlots.Contains(i)) free.Enqueue(_queue[i]);

                var before = new System.Collections.Generic.List<int>(_queue);
                // Example: with a story customer S at slot 0 followed by a, b and c, a layout
                // putting S at slot 2 fills the queue as a, b, S, c.
                for (int i = 0; i < _queue.Count; i++)
                {
                    if (moved.ContainsKey(i)) _queue[i] = moved[i];
                    else if (!fixedSlots.Contains(i)) _queue[i] = free.Dequeue();
                }
                _notes.Add("the story customers come in as " + string.Join(", ",
                    _queue.ConvertAll(Name)) + " (were " + string.Join(", ", before.ConvertAll(Name)) + ")");
            }

            // Every layout of the story customers: each held in order and each inside
            // its two-place window, an anchored one where it already stands.
            private void Layouts(System.Collections.Generic.List<int> story,
                                 System.Collections.Generic.HashSet<int> anchored,
                                 System.Collections.Generic.HashSet<int> fixedSlots,
                                 int i, int after, int[] current,
                                 System.Collections.Generic.List<int[]> found)
            {
                // current is reused across branches, so each finished layout is cloned.
                if (i == story.Count)
                {
                    found.Add((int[])current.Clone());
                    return;
                }
                int slot = story[i];
                // An anchored customer stays at its slot, and the branch is dropped when that slot
                // does not come after the previous pick.
                if (anchored.Contains(slot))
                {
                    if (slot > after)
                    {
                        current[i] = slot;
                        Layouts(story, anchored, fixedSlots, i + 1, slot, current, found);
                    }
                    return;
                }
                // Picks must rise strictly, which keeps the story order: a customer at slot 3 of
                // six, after a pick at slot 2, may go to 3, 4 or 5.
                int lowest = System.Math.Max(after + 1, slot - 2);
                int highest = System.Math.Min(_queue.Count - 1, slot + 2);
                for (int candidate = lowest; candidate <= highest; candidate++)
                {
                    // Empty seats and anchored slots are skipped, but another non-anchored story
                    // customer's slot may be taken.
                    if (fixedSlots.Contains(candidate)) continue;
                    current[i] = candidate;
                    Layouts(story, anchored, fixedSlots, i + 1, candidate, current, found);
                }
            }

            // Swaps the slots of two twins when both are in the queue and the coin
            // comes up that way.
            public void SwapTwins(SeededRandom random)
            {
                foreach ((string first, string second) in StoryBeats.Twins)
                {
                    int slotFirst = SlotOfId(first);
                    int slotSecond = SlotOfId(second);
                    if (slotFirst < 0 || slotSecond < 0) continue;
                    // A pair draws its coin only when both twins are seated, so which pairs are
                    // present changes the coins later pairs see; on a 0 the pair stays.
                    if (random.Next(2) == 0) continue;
                    int had = _queue[slotFirst];
                    _queue[slotFirst] = _queue[slotSecond];
                    _queue[slotSecond] = had;
                    _notes.Add(second + " and " + first + " swap places");
                }
            }

            // Reorders night 1's customers around the ones that teach the rules: no
            // doppel first, and the doppels keep their relative order.
            public void OrderAroundTheTutorial(SeededRandom random)
            {
                // Teaching customers and empty seats hold their slots; everyone else is permuted
                // among the slots they already occupy.
                var slots = new System.Collections.Generic.List<int>();
                for (int i = 0; i < _queue.Count; i++)
                    if (_rules.Holds(_queue[i]) && !StoryBeats.Teaches(_rules[_queue[i]]))
                        slots.Add(i);
                if (slots.Count < 2) return;

                List<int> customers = slots.ConvertAll(slot => _queue[slot]);
                List<int> doppels = customers.FindAll(i => _rules[i].Doppel);
                var found = new System.Collections.Generic.List<System.Collections.Generic.List<int>>();
                Orders(customers, new System.Collections.Generic.List<int>(),
                    new bool[customers.Count], doppels, found);
                if (found.Count < 2) return;

                // Every valid order is equally likely, the current one included. The current order
                // may itself break the rules, for example with a doppel first, and then any pick
                // changes it.
                List<int> pick = found[random.Next(found.Count)];
                if (System.Linq.Enumerable.SequenceEqual(pick, customers)) return;
                for (int i = 0; i < slots.Count; i++) _queue[slots[i]] = pick[i];
                _notes.Add("night 1 after the tutorial comes in as " + string.Join(", ",
                    pick.ConvertAll(Name)));
            }

            private void Orders(List<int> customers, List<int> current, bool[] used,
                                List<int> doppels, System.Collections.Generic.List<List<int>> found)
            {
                if (current.Count == customers.Count)
                {
                    found.Add(new List<int>(current));
                    return;
                }
                for (int i = 0; i < customers.Count; i++)
                {
                    if (used[i]) continue;
                    int candidate = customers[i];
                    // Nobody doppel comes in first.
                    if (current.Count == 0 && _rules[candidate].Doppel) continue;
                    // Doppels keep their own relative order.
                    if (_rules[candidate].Doppel && doppels.IndexOf(candidate) !=
                        System.Linq.Enumerable.Count(current, c => _rules[c].Doppel)) continue;
                    // The used flag and the last element are undone after the call, so current
                    // holds the same prefix for the next candidate.
                    used[i] = true;
                    current.Add(candidate);
                    Orders(customers, current, used, doppels, found);
                    current.RemoveAt(current.Count - 1);
                    used[i] = false;
                }
            }

            // Redeals which everyday customers are doppels, keeping the night's number
            // of doppels, and seats the matching version of each customer whose layer
            // changed. A person seated more than once is left alone.
            public void Deal(SeededRandom random, bool anyVersion)
            {
                // Counts how often each person is seated across all valid seats, story ones
                // included.
                var faces = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
                foreach (int index in _queue)
                {
                    if (!_rules.Holds(index)) continue;
                    string person = _rules[index].Person;
                    faces[person] = faces.TryGetValue(person, out int count) ? count + 1 : 1;
                }
                var candidates = new List<int>();
                for (int i = 0; i < _queue.Count; i++)
                {
                    int index = _queue[i];
                    if (!_everyday[i]) continue;
                    if (faces[_rules[index].Person] != 1) continue;
                    // A candidate sits in a slot flagged everyday, is seated only once, and has a
                    // free eligible version in the other layer to turn into.
                    if (Versions(_rules[index].Person, !_rules[index].Doppel).Count == 0) continue;
                    candidates.Add(i);
                }
                // The rate is read off the candidates rather than chosen apart.
                int toCount = 0;
                // The number of doppels among candidates is kept, and after the shuffle the first
                // toCount slots become doppel. With four candidates and one doppel, either the
                // same slot comes first and nothing changes, or the old doppel turns human and one
                // human turns doppel.
                foreach (int slot in candidates)
                    if (_rules[_queue[slot]].Doppel) toCount++;
                var arriving = new List<int>(candidates);
                Shuffle(arriving, random);
                var doppel = new System.Collections.Generic.HashSet<int>(arriving.GetRange(0, toCount));

                var changes = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>>();
                foreach (int slot in candidates)
                {
                    int index = _queue[slot];
                    bool wants = doppel.Contains(slot);
                    if (_rules[index].Doppel == wants) continue;
                    // Never empty: the wanted layer is the opposite one checked above, and no seat
                    // changes until all picks are made. Each candidate has a different person, so
                    // no two picks share an index.
                    List<int> pool = Versions(_rules[index].Person, wants);
                    // Without anyVersion the first free version in pool order is taken and no
                    // number is drawn.
                    int pick = anyVersion ? pool[random.Next(pool.Count)] : pool[0];
                    changes.Add(new System.Collections.Generic.KeyValuePair<int, int>(slot, pick));
                }
                foreach (var change in changes)
                {
                    int leaving = _queue[change.Key];
                    Put(change.Key, change.Value, " came as ");
                    _report.Redealt.Add(_rules[leaving].Id + " came as " + _rules[change.Value].Id);
                    // Marks the slot so that Tell leaves it alone.
                    _dealt[change.Key] = true;
                }
            }

            // For each everyday customer not redealt: one whose family is already spent
            // and who has not come before is replaced by a stand-in; otherwise an
            // eligible one may be swapped for another eligible version of the same
            // family and layer.
            public void Tell(SeededRandom random)
            {
                StoryNight night = _rules.Night;
                for (int i = 0; i < _queue.Count; i++)
                {
                    // Skips slots that were not everyday at the last refresh and slots already
                    // redealt.
                    if (!_everyday[i] || _dealt[i]) continue;
                    int index = _queue[i];
                    StoryCustomer custom = _rules[index];
                    if (night.SpentFamilies.Contains(custom.Family))
                    {
                        if (!night.SpawnedBefore.Contains(custom.Id))
                        {
                            List<int> met = StandIns(custom.Doppel, true);
                            if (met.Count > 0)
                            {
                                int pick = met[random.Next(met.Count)];
                                Put(i, pick, " was already met this save, so in came ");
                                // Named by the customer who steps in.
                                _report.StandIns.Add(_rules[pick].Id);
                            }
                        }
                        continue;
                    }
                    if (!_rules.Eligible(index)) continue;
                    // The seated customer is one of the options, so with two alternatives it stays
                    // one time in three and the slot is left untouched.
                    var wants = new List<int> { index };
                    for (int j = 0; j < _rules.Count; j++)
                    {
                        if (j == index) continue;
                        if (_inUse.Contains(j)) continue;
                        if (!_rules.Eligible(j)) continue;
                        if (_rules[j].Family != custom.Family) continue;
                        if (_rules[j].Doppel != custom.Doppel) continue;
                        wants.Add(j);
                    }
                    if (wants.Count < 2) continue;
                    int wanted = wants[random.Next(wants.Count)];
                    if (wanted == index) continue;
                    Put(i, wanted, " came as ");
                    _report.Tells.Add(_rules[wanted].Id);
                }
            }

            public void Shuffle(SeededRandom random)
            {
                var slots = new List<int>();
                for (int i = 0; i < _queue.Count; i++)
                    if (_everyday[i]) slots.Add(i);
                if (slots.Count < 2) return;

                List<int> customers = slots.ConvertAll(slot => _queue[slot]);
                var before = new System.Collections.Generic.List<int>(customers);
                Shuffle(customers, random);
                // An unchanged result adds no note.
                if (System.Linq.Enumerable.SequenceEqual(before, customers)) return;
                for (int i = 0; i < slots.Count; i++) _queue[slots[i]] = customers[i];
                _notes.Add("the everyday customers come in as " + string.Join(", ",
                    customers.ConvertAll(Name)));
            }

            public void Count(System.Collections.Generic.IReadOnlyList<int> original)
            {
                if (_rules.Night.Night == 1)
                {
                    // The tutorial's customers are marked kept when they stayed in place;
                    // everybody else counts as movable.
                    _report.NightOne = true;
                    for (int i = 0; i < _queue.Count; i++)
                    {
                        if (_rules.Holds(_queue[i]) && StoryBeats.Teaches(_rules[_queue[i]]))
                        {
                            if (_queue[i] == original[i]) _report.Kept.Add(i);
                            continue;
                        }
                        // Every other slot counts as movable, empty seats included, and as moved
                        // when its entry differs from the slate's.
                        _report.Movable++;
                        if (_queue[i] != original[i]) _report.Moved++;
                    }
                    return;
                }

                // Each pool index maps to its first slot in the slate, so a customer listed twice
                // counts from its first place.
                var firstSlot = new System.Collections.Generic.Dictionary<int, int>();
                for (int i = 0; i < original.Count; i++)
                    if (!firstSlot.ContainsKey(original[i])) firstSlot[original[i]] = i;
                for (int slot = 0; slot < _queue.Count; slot++)
                {
                    int index = _queue[slot];
                    if (_rules.IsEveryday(index))
                    {
                        _report.Movable++;
                        if (firstSlot.TryGetValue(index, out int from) && from != slot) _report.Moved++;
                        continue;
                    }
                    // Story customers absent from the slate are skipped, as are visitors taken in
                    // tonight.
                    if (!_rules.IsStory(index) || _visitorsIn.Contains(index)) continue;
                    int startedAt;
                    if (!firstSlot.TryGetValue(index, out startedAt)) continue;
                    if (startedAt == slot)
                        _report.Kept.Add(slot);
                    else
                        _report.StoryMoved.Add(_rules[index].Id + " " + startedAt + " to " + slot);
                }
            }

            // Free eligible versions of a person in the given layer, in pool order.
            private List<int> Versions(string person, bool doppel)
            {
                var indices = new List<int>();
                for (int i = 0; i < _rules.Count; i++)
                {
                    if (_inUse.Contains(i)) continue;
                    if (!_rules.Eligible(i)) continue;
                    if (_rules[i].Doppel != doppel) continue;
                    if (_rules[i].Person != person) continue;
                    indices.Add(i);
                }
                return indices;
            }

            // Free eligible customers of a layer whose person is not seated yet; without
            // anyVersion only the first entry of each family.
            private List<int> StandIns(bool doppel, bool anyVersion)
            {
                var taken = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                foreach (int index in _queue)
                    if (_rules.Holds(index)) taken.Add(_rules[index].Person);
                var indices = new List<int>();
                for (int i = 0; i < _rules.Count; i++)
                {
                    if (_inUse.Contains(i)) continue;
                    if (!_rules.Eligible(i)) continue;
                    if (_rules[i].Doppel != doppel) continue;
                    if (taken.Contains(_rules[i].Person)) continue;
                    if (!anyVersion && !_rules.FirstOfFamily(i)) continue;
                    indices.Add(i);
                }
                return indices;
            }

            /// <summary>
            /// -1 for a negative index; otherwise the first slot holding it, or -1 when it is not
            /// seated.
            /// </summary>
            private int SlotOf(int index)
            {
                return index < 0 ? -1 : _queue.IndexOf(index);
            }

            private int SlotOfId(string id)
            {
                for (int i = 0; i < _queue.Count; i++)
                    if (_rules.Holds(_queue[i]) && _rules[_queue[i]].Id == id) return i;
                return -1;
            }

            /// <summary>
            /// "?" stands for an empty seat in the notes.
            /// </summary>
            private string Name(int index)
            {
                return _rules.Holds(index) ? _rules[index].Id : "?";
            }

            // Seats a customer in a slot and notes who left.
            private void Put(int slot, int index, string how)
            {
                int before = _queue[slot];
                // Keeps the seated set in step with the queue, so Versions and StandIns see the
                // newcomer as taken and the leaver as free.
                _inUse.Remove(before);
                _inUse.Add(index);
                _queue[slot] = index;
                _notes.Add(Name(before) + how + Name(index));
            }

            /// <summary>
            /// Each slot from the back swaps with the one random.Next(i + 1) returns, drawing Count
            /// - 1 numbers in all; a list of zero or one entries draws nothing.
            /// </summary>
            private static void Shuffle(List<int> list, SeededRandom random)
            {
                for (int i = list.Count - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    int held = list[i];
                    list[i] = list[j];
                    list[j] = held;
                }
            }
        }
    }
}
