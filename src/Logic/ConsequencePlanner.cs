using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// Decides which carried consequences this night's running order reaches for. Pure: the small world a
/// night is played in arrives as plain values, so the rules below run without the game loaded.
///
/// The running order's shape is read straight off <see cref="EchoNight"/>'s properties, so nothing here
/// guesses what a night is.
///
/// What the plan may do, and it never does anything else:
///  - bring a customer back;
///  - place something on the phone or in the review stack, for Lateness's own pass to write in; or
///  - put nothing in for a night whose people don't go in.
/// It never edits the running order, the dialogue runtime, a roster, a database, the ledger or a review.
/// </summary>
public static class ConsequencePlanner
{
    /// <summary>
    /// At most this many copy-returns are queued across a whole save; Owed counts earlier "copy "
    /// echoes against it, so with 2 already asked only one more can be added.
    /// </summary>
    public const int CopiesBackPerSave = 3;

    /// <summary>How far apart two echoes of the same family are asked not to land.</summary>
    private const int StreakGap = 2;

    /// <summary>How far apart two rings from the deputy are asked not to land.</summary>
    private const int DeputyGap = 2;

    /// <summary>
    /// Each early return below gives a plan with no echoes and a reason; only the last return gives
    /// a chosen list and a null reason. The order matters: the night number is read before
    /// settings, so every refusal after the null check still names its night.
    /// </summary>
    public static EchoPlan Plan(EchoNight night, ConsequenceLedger? ledger)
    {
        if (night == null)
        {
            return new EchoPlan(0, null, "no night to plan");
        }

        int n = night.Night;
        // A night with no settings plans with defaults rather than failing.
        ConsequenceSettings settings = night.Settings ?? new ConsequenceSettings();

        if (!settings.On)
        {
            return new EchoPlan(n, null, "Consequences is off");
        }

        // Endless play, or any night that is not story, carries nothing over unless EndlessKept
        // says the ledger is kept anyway.
        if ((night.Endless || !night.Story) && !night.EndlessKept)
        {
            return new EchoPlan(n, null, "endless, where nothing carries over");
        }

        if (ledger == null)
        {
            return new EchoPlan(n, null, "there is no ledger for this save");
        }

        // A ledger that failed to read is treated like no ledger at all, so a broken file never
        // produces echoes built on partial data.
        if (ledger.WasCorrupt)
        {
            return new EchoPlan(n, null, "the save's consequences file did not read, so nothing is remembered this session");
        }

        // Night 1 and below have no earlier played night for Owed to walk.
        if (n <= 1)
        {
            return new EchoPlan(n, null, "the first night, with nothing behind it");
        }

        if (settings.PerNight <= 0)
        {
            return new EchoPlan(n, null, "Echoes Per Night is 0");
        }

        // Owed lists everything the past could bring back; the loop below keeps only what is due
        // by tonight and whose channels the running order has open.
        List<Candidate> owed = Owed(night, ledger, settings);
        List<Candidate> due = new();

        foreach (Candidate candidate in owed)
        {
            // Due is fixed per save and echo id, so an echo not due yet is still owed on a later
            // night and gets heavier once it waits.
            if (candidate.Due(night.SaveStream) <= n && Open(night, candidate.Echo.Channels, candidate.Echo.Kind))
            {
                due.Add(candidate);
            }
        }

        return new EchoPlan(n, Choose(night, settings, due), null);
    }

    /* ---------------------------------------------------------------- placing a customer ---- */

    /// <summary>
    /// The regular face a copy-return walks in in, or null for an echo that brings nobody back.
    ///
    /// Faces the player already knows are preferred; a taken body, a dead person and the copied person's
    /// own face are never used.
    /// </summary>
    public static CustomerSpec? Place(Echo echo, ulong nightSeed, Func<string, bool>? bodyFree, Func<string, bool>? faceKnown, Func<string, bool>? dead)
    {
        // A missing bodyFree means every body counts as free; a missing dead means nobody counts
        // as dead.
        bool Free(string body) => bodyFree == null || bodyFree(body);
        bool Dead(string person) => dead != null && dead(person);

        if (echo == null)
        {
            return null;
        }

        if (echo.Kind != EchoKind.CopyReturn)
        {
            CustomerSpec? spec = echo.Customer;

            // A non-copy echo keeps its own customer, and is dropped rather than recast when that
            // body is taken or the person is dead.
            return spec != null && Free(spec.DonorDialogueId) && !Dead(spec.Person) ? spec : null;
        }

        List<BorrowedFace> pool = new();
        List<BorrowedFace> known = new();

        foreach (BorrowedFace face in ConsequenceContent.Faces)
        {
            // Faces with no copies are skipped because Next(chosen.Copies) below needs a positive
            // bound.
            if (face.Copies <= 0 || !Free(face.Body) || Dead(face.Record) || string.Equals(face.Record, echo.CopyPerson, StringComparison.Ordinal))
            {
                continue;
            }

            pool.Add(face);

            if (faceKnown != null && faceKnown(face.Body))
            {
                known.Add(face);
            }
        }

        // Known faces win outright; the whole pool is used only when the player knows none of
        // them.
        List<BorrowedFace> candidates = known.Count > 0 ? known : pool;

        if (candidates.Count == 0)
        {
            return null;
        }

        // Both rolls are keyed by night seed and copy id, so the same copy on the same night
        // always gets the same face and tell, while different copies roll apart.
        SeededRandom faces = new(StorySeed.Stream(nightSeed, "copy face " + echo.CopyId));

        BorrowedFace chosen = candidates[faces.Next(candidates.Count)];
        // The tell picks which of the face's copies is used, from 0 to Copies - 1.
        int tell = new SeededRandom(StorySeed.Stream(nightSeed, "copy tell " + echo.CopyId)).Next(chosen.Copies);

        return new CustomerSpec(GeneratedCast.IdFor(chosen.Body, tell), chosen.Body, chosen.Photo, chosen.Record);
    }

    /// <summary>
    /// Whether the body an echo is about is someone the game has given to somebody for this night.
    /// Lateness never puts an extra customer in where one is already ringing; it asks another night.
    /// </summary>
    public static bool ClashesTonight(Echo echo, CustomerSpec? placed, Func<string, bool>? personTonight)
    {
        // The null-forgiving call is only reached after the check below has proved personTonight
        // is not null, because && short-circuits left to right.
        bool On(string person) => !string.IsNullOrEmpty(person) && personTonight!(person);

        // With no placed customer, or no way to ask who is on tonight, this never reports a clash.
        return echo != null && placed != null && personTonight != null
            && (On(placed.Person) || On(placed.DatabaseName) || (echo.Kind == EchoKind.CopyReturn && On(echo.CopyPerson)));
    }

    /* ---------------------------------------------------------------- what is owed ---------- */

    private static List<Candidate> Owed(EchoNight night, ConsequenceLedger ledger, ConsequenceSettings settings)
    {
        int n = night.Night;
        List<Candidate> owed = new();
        // The dead are gathered first in their own pass, so a death on a later earlier night still
        // stops an echo caused on an earlier one.
        HashSet<string> dead = new(StringComparer.Ordinal);

        // Breaking at the first night not before tonight assumes ledger.Nights runs in ascending
        // order.
        foreach (int played in ledger.Nights)
        {
            if (played >= n)
            {
                break;
            }

            foreach (ConsequenceEvent e in ledger.On(played))
            {
                if (e.Kind == Consequence.HumanKilled)
                {
                    dead.Add(e.Person);
                }
            }
        }

        // The dead are the ledger's kills plus whoever the game itself reports dead.
        bool IsDead(string person) => dead.Contains(person) || (night.Dead != null && night.Dead(person));
        bool Met(string id) => night.Met != null && night.Met(id);

        int copies = CountEchoes(ledger, n, "copy ");
        HashSet<string> queued = new(StringComparer.Ordinal);

        void Add(Candidate candidate)
        {
            // An id asked on any earlier night, or already queued this pass, is added only once,
            // so repeated causes such as several turned-away customers give one call and one
            // review.
            if (!ledger.EchoedBefore(candidate.Echo.Id, n) && queued.Add(candidate.Echo.Id))
            {
                owed.Add(candidate);
            }
        }

        foreach (int played in ledger.Nights)
        {
            if (played >= n)
            {
                break;
            }

            foreach (ConsequenceEvent e in ledger.On(played))
            {
                switch (e.Kind)
                {
                    // Events flagged Driver bring nothing back here, neither for kills nor, below,
                    // for copies or turned-away customers.
                    case Consequence.HumanKilled when !e.Driver:

                        Killed(e, played, IsDead, Add);
                        break;

                    case Consequence.CopyThrough:

                        // The cap and the checks on already echoed or already queued are tested
                        // before copies++, so a copy that cannot be added does not use up a slot.
                        if (!e.Driver && ConsequenceContent.CanComeBack(e.DialogueId) && copies < CopiesBackPerSave
                            && !ledger.EchoedBefore("copy " + e.DialogueId, n) && !queued.Contains("copy " + e.DialogueId))
                        {
                            copies++;

                            Add(new Candidate(new Echo
                            {
                                Id = "copy " + e.DialogueId,
                                Kind = EchoKind.CopyReturn,
                                Channels = EchoChannel.Customer,
                                CauseNight = played,
                                Cause = e.DialogueId + " (" + e.Person + ")",
                                CopyId = e.DialogueId,
                                CopyPerson = e.Person,
                                Summary = "the copy of " + e.Person + " that got through came back in another face"
                            }, 6));
                        }

                        /* A call about somebody who came back wrong is owed once, not once per copy that
                           went through. */
                        string call = Pick(ConsequenceContent.LookalikeCalls, night.SaveStream, "lookalike");

                        // The fixed id "lookalike" means every copy that goes through reaches for
                        // the same single call, and the call is picked once per save by its lever.
                        Add(new Candidate(new Echo
                        {
                            Id = "lookalike",
                            Kind = EchoKind.LookalikeCall,
                            Channels = EchoChannel.Call,
                            CauseNight = played,
                            Cause = e.Person,
                            CallId = call,
                            Summary = "a call about somebody who came home not quite right"
                        }, 3));

                        break;

                    case Consequence.HumanTurnedAway:

                        if (!e.Driver)
                        {
                            TurnedAwayReturn? back = ConsequenceContent.ReturnFor(e.DialogueId);

                            // A turned-away person who has since died does not come back, but the
                            // call and review about them below are still owed.
                            if (back != null && !IsDead(back.Person))
                            {
                                Add(new Candidate(new Echo
                                {
                                    Id = "away " + back.Person,
                                    Kind = EchoKind.TurnedAwayReturn,
                                    Channels = EchoChannel.Customer,
                                    CauseNight = played,
                                    Cause = back.Person,
                                    Customer = back.Speaker,
                                    Summary = back.Person + " came back after being left at the counter"
                                }, 4));
                            }

                            Add(new Candidate(new Echo
                            {
                                Id = "away call",
                                Kind = EchoKind.TurnedAwayCall,
                                Channels = EchoChannel.Call,
                                CauseNight = played,
                                Cause = e.Person,
                                CallId = Pick(ConsequenceContent.TurnedAwayCalls, night.SaveStream, "away call"),
                                Summary = "a call about somebody left standing at the counter"
                            }, 3));

                            Add(new Candidate(new Echo
                            {
                                Id = "away review",
                                Kind = EchoKind.TurnedAwayReview,
                                Channels = EchoChannel.Review,
                                CauseNight = played,
                                Cause = e.Person,
                                TierRow = ConsequenceContent.TurnedAwayReviewTier,
                                Summary = "a review from somebody who was never served"
                            }, 2));
                        }

                        break;
                }
            }
        }

        Tally(night, ledger, settings, IsDead, Met, Add);
        Streak(night, ledger, settings, IsDead, Met, Add);

        return owed;
    }

    private static void Killed(ConsequenceEvent e, int played, Func<string, bool> isDead, Action<Candidate> add)
    {
        // A relative visit is preferred over a family call for the same victim; both use the id
        // "dead " plus the victim, so only one could land anyway.
        RelativeVisit? visit = ConsequenceContent.VisitFor(e.DialogueId);

        if (visit != null)
        {
            // When the visitor is dead the family call is not tried instead: the early return
            // below skips it.
            if (!isDead(visit.Visitor.Person))
            {
                add(new Candidate(new Echo
                {
                    Id = "dead " + visit.Victim,
                    Kind = EchoKind.RelativeVisit,
                    Channels = EchoChannel.Customer,
                    CauseNight = played,
                    Cause = visit.Victim,
                    Customer = visit.Visitor,
                    Summary = visit.Visitor.Person + " came in asking after " + visit.Victim
                }, 6));
            }

            return;
        }

        FamilyCall? call = ConsequenceContent.CallFor(e.DialogueId);

        if (call != null)
        {
            add(new Candidate(new Echo
            {
                Id = "dead " + call.Victim,
                Kind = EchoKind.FamilyCall,
                Channels = EchoChannel.Call,
                CauseNight = played,
                Cause = call.Victim,
                CallId = call.Call.Id,
                Summary = "family rang about " + call.Victim
            }, 6));
        }
    }

    private static void Tally(EchoNight night, ConsequenceLedger ledger, ConsequenceSettings settings, Func<string, bool> isDead, Func<string, bool> met, Action<Candidate> add)
    {
        int n = night.Night;

        // The night on which the ledger first counted 2 kills, or 0 or less if that has not
        // happened before tonight.
        int threshold = ledger.NightCountReached(Consequence.HumanKilled, 2, n);

        if (threshold > 0)
        {
            /* Both at once: the clerk with the gun is read about whether or not anyone heard about it. */
            add(new Candidate(new Echo
            {
                Id = "deputy",
                Kind = EchoKind.Deputy,
                Channels = EchoChannel.Call,
                CauseNight = threshold,
                Cause = ledger.Count(Consequence.HumanKilled, n) + " dead",
                CallId = "DeputyHollis",
                Summary = "the deputy rang asking questions"
            }, 4));

            add(new Candidate(new Echo
            {
                Id = "gun review",
                Kind = EchoKind.GunReview,
                Channels = EchoChannel.Review,
                CauseNight = threshold,
                Cause = ledger.Count(Consequence.HumanKilled, n) + " dead",
                PerfectRow = ConsequenceContent.GunReviewPerfect,
                TierRow = ConsequenceContent.GunReviewTier,
                Summary = "a review about the clerk with the gun"
            }, 3));
        }

        // The second deputy call needs 4 kills and an earlier first call at least DeputyGap nights
        // back: first asked on night 5 means night 7 at the soonest.
        int deaths = ledger.NightCountReached(Consequence.HumanKilled, 4, n);
        int asked = ledger.LastEchoNight("deputy", n);

        if (deaths > 0 && asked > 0 && n - asked >= DeputyGap)
        {
            add(new Candidate(new Echo
            {
                Id = "deputy again",
                Kind = EchoKind.Deputy,
                Channels = EchoChannel.Call,
                CauseNight = Math.Max(deaths, asked),
                Cause = ledger.Count(Consequence.HumanKilled, n) + " dead",
                CallId = "DeputyHollis2",
                Summary = "the deputy rang again"
            }, 4));
        }

        // NervousAfter below 1 is raised to 1, so step 2 needs at least 2 kills; with NervousAfter
        // 3, the steps need 3 and 6 kills.
        int after = Math.Max(1, settings.NervousAfter);

        for (int step = 1; step <= 2; step++)
        {
            /* The second step is only owed once the first has been handed out: the count having climbed
               is what makes it land. */
            int reached = ledger.NightCountReached(Consequence.HumanKilled, after * step, n);

            if (reached <= 0 || (step > 1 && !ledger.EchoedBefore("nervous 1", n)))
            {
                break;
            }

            // When no known, living, not-yet-met regular is left, the nervous night still comes as
            // a quieter night with no customer.
            CustomerSpec? regular = NervousRegular(night, isDead, met);

            add(new Candidate(new Echo
            {
                Id = "nervous " + step,
                Kind = EchoKind.NervousNight,
                Channels = EchoChannel.Night | (regular == null ? EchoChannel.None : EchoChannel.Customer),
                CauseNight = reached,
                Cause = ledger.Count(Consequence.HumanKilled, n) + " dead",
                Customer = regular,
                FewerCustomers = step,
                Summary = "people stayed home" + (regular == null ? string.Empty : ", and " + regular.Person + " came in nervous")
            }, 5));
        }
    }

    private static CustomerSpec? NervousRegular(EchoNight night, Func<string, bool> isDead, Func<string, bool> met)
    {
        foreach (Regular regular in InSaveOrder(night.SaveStream, "nervous regulars"))
        {
            if (Known(regular, met) && !isDead(regular.Person) && !met(regular.Nervous.DialogueId))
            {
                return regular.Nervous;
            }
        }

        return null;
    }

    private static void Streak(EchoNight night, ConsequenceLedger ledger, ConsequenceSettings settings, Func<string, bool> isDead, Func<string, bool> met, Action<Candidate> add)
    {
        int n = night.Night;
        // With CleanStreak 3 on night 6, nights 3, 4 and 5 must all be played with no kill and no
        // copy through.
        int clean = Math.Max(1, settings.CleanStreak);

        if (n - clean < 1)
        {
            return;
        }

        for (int played = n - clean; played < n; played++)
        {
            // A night in the window that was not played breaks the streak, the same as a kill
            // does.
            if (!ledger.Played(played))
            {
                return;
            }

            foreach (ConsequenceEvent e in ledger.On(played))
            {
                if (e.Kind == Consequence.HumanKilled || e.Kind == Consequence.CopyThrough)
                {
                    return;
                }
            }
        }

        // The prefix "warm " matches any warm regular, so one warm return or clean review holds
        // the next off for StreakGap nights.
        int earned = Math.Max(ledger.LastEchoNight("warm ", n), ledger.LastEchoNight("clean review", n));

        if (earned > 0 && n - earned < StreakGap)
        {
            return;
        }

        foreach (Regular regular in InSaveOrder(night.SaveStream, "warm regulars"))
        {
            if (Known(regular, met) && !isDead(regular.Person) && !met(regular.Warm.DialogueId))
            {
                // Every fitting regular is added, each with its own id; Choose lets one customer
                // land a night.
                add(new Candidate(new Echo
                {
                    Id = "warm " + regular.Person,
                    Kind = EchoKind.WarmRegular,
                    Channels = EchoChannel.Customer,
                    CauseNight = n - 1,
                    Cause = clean + " clean nights",
                    Customer = regular.Warm,
                    Summary = regular.Person + " came back glad to see the clerk"
                }, 3, nextNight: true));
            }
        }

        // The two clean reviews are given in turn; after both have been asked this adds no review.
        int which = !ledger.EchoedBefore("clean review 1", n) ? 1
            : !ledger.EchoedBefore("clean review 2", n) ? 2
            : 0;

        if (which > 0)
        {
            add(new Candidate(new Echo
            {
                Id = "clean review " + which,
                Kind = EchoKind.CleanReview,
                Channels = EchoChannel.Review,
                CauseNight = n - 1,
                Cause = clean + " clean nights",
                PerfectRow = which == 1 ? ConsequenceContent.CleanReviewFirst : ConsequenceContent.CleanReviewSecond,
                Summary = "a review for the night clerk"
            }, 3, nextNight: true));
        }
    }

    /* ---------------------------------------------------------------- lever-driven picks ---- */

    private static bool Known(Regular regular, Func<string, bool> met)
    {
        foreach (string id in regular.FirstIds)
        {
            if (met(id))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walked in a different order for each save: asking about "warm regulars" or "nervous regulars"
    /// twice, on two nights, says the same thing both times, and a different thing for a different run.
    /// </summary>
    private static IEnumerable<Regular> InSaveOrder(ulong saveStream, string lever)
    {
        // A copy is shuffled so the shared content list is never reordered.
        List<Regular> order = new(ConsequenceContent.Regulars);
        var pick = new SeededRandom(StorySeed.Stream(saveStream, lever));

        // A Fisher–Yates shuffle: each place i swaps with a rolled place from 0 to i, so every
        // order is equally likely for a fair Next.
        for (int i = order.Count - 1; i > 0; i--)
        {
            int swap = pick.Next(i + 1);

            (order[i], order[swap]) = (order[swap], order[i]);
        }

        return order;
    }

    /// <summary>How many echoes of a family were asked before this night.</summary>
    private static int CountEchoes(ConsequenceLedger ledger, int night, string prefix)
    {
        int count = 0;

        foreach (int played in ledger.Nights)
        {
            if (played >= night)
            {
                break;
            }

            foreach (string echo in ledger.EchoesOn(played))
            {
                if (echo.StartsWith(prefix, StringComparison.Ordinal))
                {
                    count++;
                }
            }
        }

        return count;
    }

    private static string Pick(IReadOnlyList<string> ids, ulong saveStream, string lever)
    {
        var pick = new SeededRandom(StorySeed.Stream(saveStream, lever));

        // The list must not be empty: Next gets its count as the bound.
        return ids[pick.Next(ids.Count)];
    }

    /* ---------------------------------------------------------------- the running order ------ */

    private static bool Open(EchoNight night, EchoChannel channels, EchoKind kind)
    {
        // A nervous night is gated only by the night channel, which needs people on; its customer
        // channel is not checked here.
        EchoChannel asked = kind == EchoKind.NervousNight ? EchoChannel.Night : channels;

        return ((asked & EchoChannel.Customer) == 0 || night.PeopleOn)
            && ((asked & EchoChannel.Call) == 0 || night.CallsOn)
            && ((asked & EchoChannel.Review) == 0 || night.ReviewsOn)
            && ((asked & EchoChannel.Night) == 0 || night.PeopleOn);
    }

    private static List<Echo> Choose(EchoNight night, ConsequenceSettings settings, List<Candidate> due)
    {
        List<Echo> chosen = new();
        EchoChannel used = EchoChannel.None;

        /* A pick for tonight, fixed by the save and the night, so asking again does the same thing. */
        var pick = new SeededRandom(StorySeed.Stream(night.NightSeed, "consequence pick"));
        List<Candidate> remaining = new(due);

        // At most PerNight echoes are chosen, and fewer when no unused channel is left.
        while (chosen.Count < settings.PerNight)
        {
            List<Candidate> open = new();
            int weight = 0;

            foreach (Candidate candidate in remaining)
            {
                // Candidates are blocked by a channel already used tonight; a nervous night is
                // judged only by its night channel, so it can still come after a customer is
                // placed.
                EchoChannel wanted = candidate.Echo.Kind == EchoKind.NervousNight ? EchoChannel.Night : candidate.Echo.Channels;

                if ((used & wanted) != 0)
                {
                    continue;
                }

                open.Add(candidate);
                weight += candidate.WeightOn(night.Night, night.SaveStream);
            }

            // Stops once nothing can go in, or the weights add to nothing so no roll is possible.
            if (open.Count == 0 || weight <= 0)
            {
                break;
            }

            // Roll runs from 0 to weight - 1; subtracting weights in order lands on each candidate
            // with odds equal to its share.
            int roll = pick.Next(weight);
            Candidate? chosenCandidate = null;

            foreach (Candidate candidate in open)
            {
                roll -= candidate.WeightOn(night.Night, night.SaveStream);

                if (roll < 0)
                {
                    chosenCandidate = candidate;
                    break;
                }
            }

            // Only reached if the weights read back differently from the sum; it falls back to the
            // last open candidate.
            chosenCandidate ??= open[^1];

            remaining.Remove(chosenCandidate);
            Echo echo = chosenCandidate.Echo;

            /* A customer is already placed tonight: only the quieter night of this one still lands. */
            if ((echo.Channels & EchoChannel.Customer) != 0 && (used & EchoChannel.Customer) != 0)
            {
                // The customer is dropped and the rest kept, so the echo still counts as asked
                // with its id while no second customer goes in.
                echo = new Echo
                {
                    Id = echo.Id,
                    Kind = echo.Kind,
                    Channels = echo.Channels & ~EchoChannel.Customer,
                    CauseNight = echo.CauseNight,
                    Cause = echo.Cause,
                    FewerCustomers = echo.FewerCustomers,
                    Summary = "people stayed home"
                };
            }

            chosen.Add(echo);
            // Channels used here block later picks, so two calls or two reviews never land on one
            // night.
            used |= echo.Channels;
        }

        return chosen;
    }

    /* ---------------------------------------------------------------- what one night wants ---- */

    private sealed class Candidate
    {
        public Candidate(Echo echo, int weight, bool nextNight = false)
        {
            Echo = echo;
            Weight = weight;
            NextNight = nextNight;
        }

        public Echo Echo { get; }

        public int Weight { get; }

        /// <summary>
        /// True for what reads its cause backwards and only makes sense the night after it, a streak
        /// earned last night, so its lag is fixed rather than rolled.
        /// </summary>
        public bool NextNight { get; }

        /// <summary>The night it is first due on, fixed for a save: the ledger does not change.</summary>
        public int Due(ulong saveStream)
        {
            if (NextNight)
            {
                return Echo.CauseNight + 1;
            }

            var lag = new SeededRandom(StorySeed.Stream(saveStream, "echo lag " + Echo.Id));
            // Seven chances in ten the lag is one night, otherwise two; fixed per save and echo
            // id.
            int step = lag.Next(10) < 7 ? 1 : 2;

            return Echo.CauseNight + step;
        }

        /// <summary>
        /// Heavier the longer it has been waiting, so an echo nobody got above an early one still gets
        /// to land once the night it was owed on has passed.
        /// </summary>
        public int WeightOn(int night, ulong saveStream) => night - Due(saveStream) < 2 ? Weight : Weight * 3;
    }
}
