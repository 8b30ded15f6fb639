using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// How one companion's arc ended.
    /// </summary>
    public sealed class ArcEnding
    {
        public ArcEnding(string arc, string ending, bool dark, string summary = null)
        {
            Arc = arc ?? string.Empty;
            Ending = ending ?? string.Empty;
            Dark = dark;
            Summary = summary ?? arc + ", " + ending;
        }

        /// <summary>
        /// The arc this ending belongs to.
        /// </summary>
        public string Arc { get; }

        /// <summary>What is true on the last night.</summary>
        public string Ending { get; }

        public bool Dark { get; }

        /// <summary>A line read into the results.</summary>
        public string Summary { get; }

        public override string ToString() => Summary;
    }

    /// <summary>
    /// A phone call the last night can ring that only exists because of somebody
    /// this run is about.
    /// </summary>
    public sealed class ArcCallback
    {
        /// <summary>The ending the run reached, or null for a callback not tied to an ending.</summary>
        public ArcEnding Ending { get; init; }

        /// <summary>The character at the end of it.</summary>
        public CustomerSpec Speaker { get; init; }

        /// <summary>The call as the game knows it.</summary>
        public string CallId { get; init; }

        /// <summary>
        /// Carried into the finale plan; zero for none.
        /// </summary>
        public int PerfectRow { get; init; }
    }

    /// <summary>
    /// What the game and content packs have to say about a run, so the endgame can
    /// read it without referencing either of them.
    /// </summary>
    public static class EndgameHooks
    {
        /// <summary>Every arc the last night has to pay off, once each.</summary>
        public static Func<IReadOnlyList<ArcEnding>> ArcEndings { get; set; }

        /// <summary>A phone call keyed to one ending, or null for none.</summary>
        public static Func<ArcEnding, ArcCallback> ArcFinale { get; set; }

        /// <summary>The pack's last-night setpieces bidding for tonight's three, in its order.</summary>
        public static Func<EndgameAsk, IReadOnlyList<string>> SetPieces { get; set; }

        /// <summary>Play one tonight, by id. False when the pack doesn't have it.</summary>
        public static Func<string, EndgameAsk, bool> RunSetPiece { get; set; }

        /// <summary>The pack's personal-store beats bidding for tonight's three, in its order.</summary>
        public static Func<EndgameAsk, IReadOnlyList<string>> StoreLife { get; set; }

        /// <summary>Play one tonight, by id. False when the pack doesn't have it.</summary>
        public static Func<string, EndgameAsk, bool> RunStoreLife { get; set; }

        /// <summary>Back to the base game.</summary>
        public static void Clear()
        {
            ArcEndings = null;
            ArcFinale = null;
            SetPieces = null;
            RunSetPiece = null;
            StoreLife = null;
            RunStoreLife = null;
        }

        /// <summary>Arc endings the game offered, or none.</summary>
        public static IReadOnlyList<ArcEnding> ReadArcEndings() => ArcEndings?.Invoke() ?? System.Array.Empty<ArcEnding>();

        /// <summary>Tonight's candidates, or none.</summary>
        public static IReadOnlyList<string> OfferedSetPieces(EndgameAsk ask) => SetPieces?.Invoke(ask) ?? System.Array.Empty<string>();

        /// <summary>Tonight's personal-store candidates, or none.</summary>
        public static IReadOnlyList<string> OfferedStoreLife(EndgameAsk ask) => StoreLife?.Invoke(ask) ?? System.Array.Empty<string>();
    }

    /// <summary>
    /// What a game asks about a finale it is about to stage.
    /// </summary>
    public sealed class EndgameAsk
    {
        public int Night { get; init; }
        public bool Endless { get; init; }
        public int Tier { get; init; }

        /// <summary>Why the finale is being staged.</summary>
        public string Reason { get; init; }
        public ulong Seed { get; init; }
    }

    /// <summary>
    /// What a save's runs have added up to, read off its consequence ledger.
    /// </summary>
    public sealed class RunRecord
    {
        private readonly HashSet<string> _echoes = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<string> _killed = new List<string>();
        private readonly List<ConsequenceEvent> _through = new List<ConsequenceEvent>();
        private readonly List<ConsequenceEvent> _waiting = new List<ConsequenceEvent>();

        /// <summary>The endings the companions reached along the way.</summary>
        public IReadOnlyList<ArcEnding> Arcs { get; private set; } = System.Array.Empty<ArcEnding>();

        public int Nights { get; private set; }
        public bool Known => Nights > 0;

        public int HumansKilled { get; private set; }
        public int CopiesKilled { get; private set; }
        public int CopiesThrough { get; private set; }
        public int TurnedAway { get; private set; }
        public int Served { get; private set; }
        public int ThievesShot { get; private set; }
        public int ThievesTalkedDown { get; private set; }

        public int CleanNights { get; private set; }
        public int LongestCleanStreak { get; private set; }

        /// <summary>The night with the most people shot on it, or 0 for none.</summary>
        public int WorstNight { get; private set; }

        /// <summary>Everyone shot, one entry per body.</summary>
        public IReadOnlyList<string> Killed => _killed;

        /// <summary>Whose copies came through, in the order they got through.</summary>
        public IReadOnlyList<ConsequenceEvent> Through => _through;

        /// <summary>Who was turned away, in the order it happened.</summary>
        public IReadOnlyList<ConsequenceEvent> Waiting => _waiting;

        public bool Echoed(string echoId) => _echoes.Contains(echoId);

        /// <summary>Whether any echo starts with the prefix.</summary>
        public bool EchoedAny(string prefix)
        {
            foreach (var echo in _echoes)
            {
                if (echo.StartsWith(prefix, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        public int EchoCount => _echoes.Count;

        /// <summary>
        /// The run's overall shape, and what the epilogues key off.
        /// </summary>
        public RunShape Shape
        {
            get
            {
                var killed = HumansKilled;
                var through = CopiesThrough;
                if (killed == 0 && through == 0) return RunShape.Clean;
                // Order matters: Wrecked is tested before Bloody and Leaky, so a heavy run on both
                // counts never reads as one-sided. For example, 4 shot and 4 through is Wrecked, 3
                // shot and 1 through is Bloody, 2 and 2 is Mixed, and 1 and 0 is Steady.
                if (killed >= 4 && through >= 4 || killed >= 6 && through >= 2 || through >= 6 && killed >= 2)
                    return RunShape.Wrecked;
                // Ties go to Leaky, because Bloody needs strictly more shot than let through,
                // while Leaky accepts an equal count.
                if (killed >= 3 && killed > through) return RunShape.Bloody;
                if (through >= 3 && through >= killed) return RunShape.Leaky;
                // Reached only when both counts are below 3 (or the Wrecked pairs missed), so a
                // single slip of each kind still reads as Steady.
                return killed > 1 || through > 1 ? RunShape.Mixed : RunShape.Steady;
            }
        }

        /// <summary>
        /// What the run's ledger adds up to, through the given last night.
        ///
        /// A missing or corrupt ledger reads as a run that never happened.
        /// </summary>
        public static RunRecord From(ConsequenceLedger ledger, int lastNight, IReadOnlyList<ArcEnding> arcs = null)
        {
            var record = new RunRecord { Arcs = arcs ?? System.Array.Empty<ArcEnding>() };
            // A corrupt ledger gives zero nights, so Known is false and the planners fall back to
            // their unknown-run choices.
            if (ledger == null || ledger.WasCorrupt) return record;

            var cleanStreak = 0;
            var worstShot = 0;
            foreach (var night in ledger.Nights)
            {
                // Stops at the first night past lastNight rather than skipping it, which relies on
                // the ledger listing nights in ascending order.
                if (night > lastNight) break;
                record.Nights++;

                var shotThisNight = 0;
                var throughThisNight = 0;
                // Kinds without a case are ignored, so they count toward nothing here.
                foreach (var e in ledger.On(night))
                {
                    switch (e.Kind)
                    {
                        case Consequence.HumanKilled:
                            shotThisNight++;
                            record.HumansKilled++;
                            record._killed.Add(e.Person);
                            break;
                        case Consequence.CopyKilled:
                            record.CopiesKilled++;
                            break;
                        case Consequence.CopyThrough:
                            throughThisNight++;
                            record.CopiesThrough++;
                            record._through.Add(e);
                            break;
                        case Consequence.HumanTurnedAway:
                            record.TurnedAway++;
                            record._waiting.Add(e);
                            break;
                        case Consequence.ServedClean:
                            record.Served++;
                            break;
                        case Consequence.ThiefShot:
                            record.ThievesShot++;
                            break;
                        case Consequence.ThiefTalkedDown:
                            record.ThievesTalkedDown++;
                            break;
                    }
                }
                foreach (var echo in ledger.EchoesOn(night)) record._echoes.Add(echo);

                // A night is clean only if nobody was shot and no copy got through; shooting
                // copies, turning people away and thieves do not break it.
                if (shotThisNight == 0 && throughThisNight == 0)
                {
                    record.CleanNights++;
                    cleanStreak++;
                    record.LongestCleanStreak = Math.Max(record.LongestCleanStreak, cleanStreak);
                }
                else
                {
                    cleanStreak = 0;
                }

                // A strict greater-than keeps the earliest night on a tie, and WorstNight stays 0
                // when nobody was ever shot.
                if (shotThisNight > worstShot)
                {
                    worstShot = shotThisNight;
                    record.WorstNight = night;
                }
            }
            return record;
        }

        /// <summary>One line, read straight into the run's log and the tests.</summary>
        public string Describe()
        {
            var b = new System.Text.StringBuilder();
            b.Append(Nights.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" nights, ")
                .Append(Shape).Append(": ")
                .Append(HumansKilled).Append(" people shot, ")
                .Append(CopiesKilled).Append(" copies shot, ")
                .Append(CopiesThrough).Append(" copies through, ")
                .Append(TurnedAway).Append(" left waiting, ")
                .Append(Served).Append(" served, ")
                .Append(ThievesShot + ThievesTalkedDown).Append(" thieves, ")
                .Append(CleanNights).Append(" clean nights (longest run ").Append(LongestCleanStreak).Append("), ")
                .Append(_echoes.Count).Append(" echoes");
            // Arcs are appended only when present, so a run with no companions yields the same
            // line as before arcs existed.
            if (Arcs.Count > 0)
            {
                b.Append("; arcs: ");
                for (var i = 0; i < Arcs.Count; i++) b.Append(i == 0 ? string.Empty : ", ").Append(Arcs[i].Summary);
            }
            return b.ToString();
        }
    }

    /// <summary>
    /// Night 13.
    ///
    /// Three things go in: who came back, what rang, and what the run added up to.
    /// </summary>
    public static class FinalePlanner
    {
        /// <summary>The night this is for.</summary>
        public const int FinaleNight = 13;

        public const int DefaultVisitors = 2;

        public const int DefaultEpilogueReviews = 3;

        public const int CopiesStoppedAt = 15;

        public static FinalePlan Plan(FinaleInputs inputs)
        {
            // Callers always get a plan back, never null; Why says why it is empty.
            if (inputs == null) return new FinalePlan { Why = "no night to plan" };
            var run = inputs.Run ?? new RunRecord();
            // Any other night returns a plan with no visitors, call or epilogue, only the night
            // and shape.
            if (inputs.Night != FinaleNight)
                return new FinalePlan { Night = inputs.Night, Shape = run.Shape, Why = "not the last night" };

            var visitors = inputs.PeopleOn ? ChooseVisitors(inputs, run) : new List<FinaleVisitor>();
            var (callId, callThread) = inputs.CallsOn ? ChooseCall(inputs, run) : (null, null);
            var epilogue = inputs.ReviewsOn ? ChooseEpilogue(inputs, run) : new List<EpilogueTheme>();
            var perfectRow = 0;
            // The first callback with a positive PerfectRow wins, and later ones are ignored even
            // when they are larger.
            foreach (var callback in inputs.ArcCallbacks ?? Array.Empty<ArcCallback>())
            {
                if (callback?.PerfectRow > 0) { perfectRow = callback.PerfectRow; break; }
            }

            var plan = new FinalePlan
            {
                Night = inputs.Night, Shape = run.Shape, Visitors = visitors,
                CallId = callId, CallThread = callThread, Epilogue = epilogue, ArcPerfectRow = perfectRow,
            };
            // Threads are added in the order visitors, call, then epilogue, so the plan's thread
            // list follows that order.
            foreach (var v in visitors) plan.Thread(v.Thread);
            plan.Thread(callThread);
            foreach (var theme in epilogue) plan.Thread("the town on " + theme);
            return plan;
        }

        private static List<FinaleVisitor> ChooseVisitors(FinaleInputs inputs, RunRecord run)
        {
            var met = inputs.Met ?? (_ => false);
            var shot = new HashSet<string>(run.Killed, StringComparer.Ordinal);

            var options = new List<Weighted<FinaleVisitor>>();

            // People met on the shift, and nobody shot during the run.
            bool Dead(string person) => shot.Contains(person) || (inputs.Dead != null && inputs.Dead(person));
            foreach (var farewell in EndgameContent.Farewells)
            {
                if (!Any(farewell.FirstIds, met) || Dead(farewell.Person)) continue;
                // Farewells weigh 6 on a Clean or Steady run and 3 otherwise, so a calm run leans
                // toward goodbyes.
                var weight = run.Shape is RunShape.Clean or RunShape.Steady ? 6 : 3;
                options.Add(new Weighted<FinaleVisitor>(
                    new FinaleVisitor
                    {
                        Kind = FinaleVisitorKind.Farewell, Speaker = farewell.Speaker,
                        Thread = farewell.Person + " came in one last time",
                    }, weight, "farewell"));
            }

            // People shot somewhere around here.
            foreach (var visit in ConsequenceContent.Visits)
            {
                // A relative is skipped once the "dead" echo for the victim has already played, so
                // the same grief is not repeated.
                if (!shot.Contains(visit.Victim) || run.Echoed("dead " + visit.Victim) || Dead(visit.Visitor.Person)) continue;
                options.Add(new Weighted<FinaleVisitor>(
                    new FinaleVisitor { Kind = FinaleVisitorKind.Relative, Speaker = visit.Visitor, Thread = visit.Visitor.Person + " came in asking after " + visit.Victim },
                    6, "relative"));
            }

            // A copy that made it through comes back. One at most, and only if it can be told apart.
            for (var i = run.Through.Count - 1; i >= 0; i--)
            {
                var e = run.Through[i];
                if (e.Driver || !ConsequenceContent.CanComeBack(e.DialogueId) || run.Echoed("copy " + e.DialogueId)) continue;
                var weight = run.Shape is RunShape.Leaky or RunShape.Wrecked ? 8 : 5;
                options.Add(new Weighted<FinaleVisitor>(
                    new FinaleVisitor { Kind = FinaleVisitorKind.CopyBack, CopyId = e.DialogueId, CopyPerson = e.Person, Thread = "the copy of " + e.Person + " that got through came back for the last night" },
                    weight, "copy"));
                break;
            }

            // A regular who came back after being turned away.
            foreach (var e in run.Waiting)
            {
                // Driver events never bring anyone back, whether here or among copies.
                var returned = e.Driver ? null : ConsequenceContent.ReturnFor(e.DialogueId);
                if (returned == null || run.Echoed("away " + returned.Person) || Dead(returned.Person)) continue;
                options.Add(new Weighted<FinaleVisitor>(
                    new FinaleVisitor { Kind = FinaleVisitorKind.LeftWaiting, Speaker = returned.Speaker, Thread = returned.Person + " came back after being left at the counter" },
                    3, "waiting"));
            }

            // Companion endings that left a person at the door.
            foreach (var callback in inputs.ArcCallbacks ?? Array.Empty<ArcCallback>())
            {
                var speaker = callback?.Speaker;
                if (speaker == null || Dead(speaker.Person)) continue;
                options.Add(new Weighted<FinaleVisitor>(
                    new FinaleVisitor { Kind = FinaleVisitorKind.Arc, Speaker = speaker, Thread = "the end of " + (callback.Ending?.Summary ?? speaker.Person) },
                    7, "arc " + callback.Ending?.Arc));
            }

            // Each choice draws from its own named stream of the save seed, so adding an option to
            // one list doesn't shift the others' results.
            var draw = new SeededRandom(StorySeed.Stream(inputs.SaveStream, "finale visitors"));
            var chosen = new List<FinaleVisitor>();
            var groups = new HashSet<string>(StringComparer.Ordinal);
            var people = new HashSet<string>(StringComparer.Ordinal);
            var most = Math.Max(0, inputs.MostVisitors);
            while (chosen.Count < most)
            {
                // Each pass removes groups and people already chosen; a visitor with no person
                // counts as the empty string, so only one such visitor can be picked.
                var pool = options.FindAll(o => !groups.Contains(o.Group) && !people.Contains(o.Item.Person ?? string.Empty));
                var pick = Pick(pool, draw);
                // This ends early when nothing is left to pick, so the list can be shorter than
                // MostVisitors.
                if (pick == null) break;
                chosen.Add(pick.Item);
                groups.Add(pick.Group);
                people.Add(pick.Item.Person ?? string.Empty);
            }
            return chosen;
        }

        private static (string CallId, string Thread) ChooseCall(FinaleInputs inputs, RunRecord run)
        {
            var rang = inputs.Rang ?? (_ => false);
            var options = new List<Weighted<(string CallId, string Thread)>>();

            if (run.Echoed("deputy"))
                options.Add(new(("FinalDeputy", "Deputy Hollis rang one last time"), run.HumansKilled >= 4 ? 7 : 5, "deputy"));
            if (run.Echoed("lookalike"))
                options.Add(new(("FinalLookalike", "the family with somebody not quite right at home rang again"), 3, "lookalike"));
            if (rang("WrongNumber3"))
                options.Add(new(("FinalWrongNumber", "the woman with the wrong number rang one more time"), 4, "wrong number"));
            if (rang("SilentCall"))
                options.Add(new(("FinalSilent", "the silent caller rang again"), 3, "silent"));
            if (FamilyRang(run))
                options.Add(new(("FinalFamily", "a family that lost somebody rang"), 4, "family"));
            foreach (var callback in inputs.ArcCallbacks ?? Array.Empty<ArcCallback>())
            {
                if (string.IsNullOrEmpty(callback?.CallId)) continue;
                options.Add(new((callback.CallId, "the end of " + (callback.Ending?.Summary ?? callback.CallId)), 5, "arc " + callback.Ending?.Arc));
            }

            // The manager is always an option, so a call is chosen whenever calls are on. A run
            // with no nights is treated as Mixed instead of its default Clean shape.
            options.Add(new((ManagerCall(run.Known ? run.Shape : RunShape.Mixed, inputs.SaveStream), "the manager rang about the run"), 3, "manager"));

            // Every candidate goes through a single draw, so this returns exactly one call, or
            // nulls only if every weight is zero.
            var pick = Pick(options, new SeededRandom(StorySeed.Stream(inputs.SaveStream, "finale call")));
            return pick != null ? pick.Item : (null, null);
        }

        /// <summary>The manager's companion variant for the run's shape.</summary>
        public static string ManagerCall(RunShape shape, ulong saveStream)
        {
            string lean;
            switch (shape)
            {
                case RunShape.Clean: case RunShape.Steady: lean = "Clean"; break;
                case RunShape.Bloody: lean = "Bloody"; break;
                case RunShape.Leaky: lean = "Leaky"; break;
                // Wrecked picks Bloody or Leaky from its own stream, so that coin doesn't depend
                // on which variant is drawn next.
                case RunShape.Wrecked: lean = new SeededRandom(StorySeed.Stream(saveStream, "finale wrecked")).Next(2) == 0 ? "Bloody" : "Leaky"; break;
                default: lean = "Mixed"; break;
            }
            // The variant number is 1 or 2, so the result looks like "FinalManagerClean1" or
            // "FinalManagerLeaky2".
            var which = new SeededRandom(StorySeed.Stream(saveStream, "finale manager")).Next(2) + 1;
            return "FinalManager" + lean + which;
        }

        private static bool FamilyRang(RunRecord run)
        {
            foreach (var family in ConsequenceContent.FamilyCalls)
            {
                // Keyed to the "dead" echo of a known family's victim, not simply to someone being
                // shot, so only a death that echoed makes the family ring.
                if (run.Echoed("dead " + family.Victim)) return true;
            }
            return false;
        }

        private static List<EpilogueTheme> ChooseEpilogue(FinaleInputs inputs, RunRecord run)
        {
            var options = new List<Weighted<EpilogueTheme>>();
            void Add(EpilogueTheme theme, int weight, string group) => options.Add(new Weighted<EpilogueTheme>(theme, weight, group));

            // Shot and through themes need a known run, so a missing ledger doesn't claim "nobody
            // shot".
            if (run.Known)
            {
                if (run.HumansKilled == 0) Add(EpilogueTheme.NobodyShot, 4, "shot");
                else if (run.HumansKilled <= 3) Add(EpilogueTheme.FewShot, 3, "shot");
                else Add(EpilogueTheme.ManyShot, 6, "shot");

                if (run.CopiesThrough == 0) Add(EpilogueTheme.NoCopyThrough, 3, "through");
                else if (run.CopiesThrough <= 3) Add(EpilogueTheme.SomeCopiesThrough, 4, "through");
                else Add(EpilogueTheme.ManyCopiesThrough, 6, "through");
            }
            // Weight grows by one per person turned away, up to three: one person gives 3, and
            // four or more give 5.
            if (run.TurnedAway > 0) Add(EpilogueTheme.LeftWaiting, 2 + Math.Min(3, run.TurnedAway), "waiting");
            if (run.LongestCleanStreak >= 4) Add(EpilogueTheme.CleanStreak, 4, "streak");
            if (run.Echoed("deputy")) Add(EpilogueTheme.Deputy, 4, "deputy");
            if (run.EchoedAny("warm ") || run.EchoedAny("clean review")) Add(EpilogueTheme.Regulars, 3, "regulars");
            if (run.ThievesShot + run.ThievesTalkedDown >= 2) Add(EpilogueTheme.Thieves, 2, "thieves");
            if (run.EchoedAny("nervous ")) Add(EpilogueTheme.Nervous, 4, "nervous");
            // This needs at least CopiesStoppedAt copies shot and at most one person shot, so a
            // careful hunter qualifies while a trigger-happy one does not.
            if (run.CopiesKilled >= CopiesStoppedAt && run.HumansKilled <= 1) Add(EpilogueTheme.CopiesStopped, 3, "stopped");
            if (run.Arcs.Count > 0) Add(EpilogueTheme.ArcEnded, 3, "arc");
            // LastNight is always present, so a positive EpilogueReviews count yields at least one
            // theme.
            Add(EpilogueTheme.LastNight, 2, "last night");

            var draw = new SeededRandom(StorySeed.Stream(inputs.SaveStream, "finale epilogue"));
            var chosen = new List<EpilogueTheme>();
            var most = Math.Max(0, inputs.EpilogueReviews);
            while (chosen.Count < most)
            {
                var pick = Pick(options, draw);
                if (pick == null) break;
                chosen.Add(pick.Item);
                // Removing the pick means a theme appears at most once, and the list ends when
                // options run out even below the requested count.
                options.Remove(pick);
            }
            return chosen;
        }

        private static Weighted<T> Pick<T>(List<Weighted<T>> options, SeededRandom draw)
        {
            var total = 0;
            // Negative weights count as zero here and in the walk below, so they can never be
            // picked or skew the roll.
            foreach (var o in options) total += Math.Max(0, o.Weight);
            if (total <= 0) return null;
            // The roll is taken as lying in [0, total). With weights 6 and 3, rolls 0–5 pick the
            // first and 6–8 the second.
            var roll = draw.Next(total);
            foreach (var o in options)
            {
                var weight = Math.Max(0, o.Weight);
                if (roll < weight) return o;
                roll -= weight;
            }
            // Unreachable: the roll is bounded by the total and the loop subtracts it all.
            return null;
        }

        private static bool Any(IReadOnlyList<string> ids, Func<string, bool> met)
        {
            // With no ids this is false, so a farewell without first ids is never offered.
            foreach (var id in ids)
            {
                if (met(id)) return true;
            }
            return false;
        }

        private sealed class Weighted<T>
        {
            public Weighted(T item, int weight, string group) { Item = item; Weight = weight; Group = group; }
            public T Item { get; }
            public int Weight { get; }
            public string Group { get; }
        }
    }
}
