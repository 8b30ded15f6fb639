/*
 * Builds the game's fixed catalogue of story arcs out of ArcBeat chains and answers lookups over
 * it. Each arc is a static StoryArc whose beats are made by small surface helpers, ordered with
 * After, placed on nights with Between and Gap, gated by conditions on ArcState, and split by
 * named fork percentages; the payoff beats carry the endings. All gathers the arcs, and
 * FinaleRows, Find, Content and IsArcCall walk it in that order, while FindCall searches the
 * separate Calls table of phone scripts. IsArcSpeaker recognises the reserved dialogue range by
 * its number alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic
{
    /// Every storied customer, as a set of beats with order, nights and forks.
    public static class StoryArcBook
    {
        /// The ids an arc's own dialogues are carried under.
        public const int FirstDialogueId = 500;
        /// <summary>
        /// The range is inclusive on both ends, so it spans 18 ids, and every one of them, 500
        /// through 517, is a Customer variant of exactly one beat below. A new arc dialogue past
        /// 517 needs this bound raised, or IsArcSpeaker will reject it.
        /// </summary>
        public const int LastDialogueId = 517;

        /// <summary>
        /// Each helper fixes the surface, which decides how a beat is treated elsewhere: Paper,
        /// Note and Review make IsSide true, and only Call beats are matched by IsArcCall. Beats
        /// start with the ArcBeat defaults of nights 2 to 13 and a gap of 1 to 2 until Between or
        /// Gap changes them.
        /// </summary>
        private static ArcBeat Customer(string id, params string[] v) => new ArcBeat(id, ArcSurface.Customer, v);
        private static ArcBeat Call(string id, params string[] v) => new ArcBeat(id, ArcSurface.Call, v);
        private static ArcBeat Email(string id, params string[] v) => new ArcBeat(id, ArcSurface.Email, v);
        private static ArcBeat Paper(string id, params string[] v) => new ArcBeat(id, ArcSurface.Paper, v);
        private static ArcBeat Note(string id, params string[] v) => new ArcBeat(id, ArcSurface.Note, v);
        private static ArcBeat Review(string id, params string[] v) => new ArcBeat(id, ArcSurface.Review, v);

        // --- the stories -------------------------------------------------

        private static readonly StoryArc Budd = new StoryArc("budd", "Lyle and Nadine Budd",
            Customer("budd.first", "310").Between(2, 6),
            Customer("budd.second.human", "311").After("budd.first").Gap(2, 3).Between(4, 8)
                .When(s => !s.Fork("copy early") && s.WentHome("budd.first")),
            Customer("budd.second.copy", "373").After("budd.first").Gap(2, 3).Between(4, 8)
                .When(s => s.Fork("copy early") && s.WentHome("budd.first")),
            Customer("budd.third", "312").After("budd.second.human").Gap(2, 3).Between(6, 11)
                .When(s => s.WentHome("budd.second.human")),
            Call("budd.home", "NadineBudd").After("budd.second.copy|budd.third").Between(5, 13)
                .When(s => s.Outcome("budd.second.copy") == ArcOutcome.LetThrough
                        || s.Outcome("budd.third") == ArcOutcome.LetThrough)
                .Payoff("the copy went home to Nadine and Josie", dark: true),
            Customer("budd.alive", "500").After("budd.second.copy|budd.third").Between(5, 13)
                .When(s => CopyShot(s, "budd.second.copy", "budd.third") && s.Fork("found alive"))
                .Payoff("the copy was shot, and Lyle walked in two days later", dark: false, finaleRow: 154),
            Call("budd.gone", "NadineBudd2", "NadineBudd3").After("budd.second.copy|budd.third").Between(5, 13)
                .When(s => CopyShot(s, "budd.second.copy", "budd.third") && !s.Fork("found alive"))
                .Payoff("the copy was shot, and Lyle never came home", dark: true),
            Email("budd.freight", "Arc Email Freight").After("budd.first").Between(3, 13)
                .When(s => s.WasShot("budd.first") || s.WasShot("budd.second.human"))
                .Payoff("Lyle was shot, and Tri-County wrote asking after him", dark: true),
            Paper("budd.paper", "Arc Paper Budd").After("budd.home").Gap(1, 3).Between(6, 13)
        ).Fork("copy early", 50).Fork("found alive", 50);

        /// <summary>
        /// The "kyle copy" fork picks which call follows the first visit, and only the copy branch
        /// can continue after marsh.first was shot. Every payoff on the copy branch also requires
        /// that marsh.first was not shot, so that path reaches no ending from this arc. The human
        /// branch ends on thanks or grief depending on what happened to marsh.kyle.human.
        /// </summary>
        private static readonly StoryArc Marsh = new StoryArc("marsh", "Linda and Kyle Marsh",
            Customer("marsh.first", "313").Between(3, 7),
            Call("marsh.call.wrong", "LindaMarsh").After("marsh.first").Between(4, 9)
                .When(s => s.Fork("kyle copy") && s.WentHome("marsh.first")),
            Call("marsh.call.home", "LindaMarshHome", "LindaMarshHome2").After("marsh.first").Between(4, 9)
                .When(s => !s.Fork("kyle copy") && s.WentHome("marsh.first")),
            Customer("marsh.kyle.copy", "314").After("marsh.first").Gap(2, 4).Between(6, 11)
                .When(s => s.Fork("kyle copy") && (s.Happened("marsh.call.wrong") || s.WasShot("marsh.first"))),
            Customer("marsh.kyle.human", "501").After("marsh.call.home").Between(6, 11)
                .When(s => !s.Fork("kyle copy")),
            Call("marsh.gone", "LindaMarsh3").After("marsh.kyle.copy").Between(7, 13)
                .When(s => s.Outcome("marsh.kyle.copy") == ArcOutcome.LetThrough && !s.WasShot("marsh.first"))
                .Payoff("the copy went home, and took Linda with it", dark: true),
            Customer("marsh.found", "502").After("marsh.kyle.copy").Between(7, 13)
                .When(s => s.Outcome("marsh.kyle.copy") == ArcOutcome.CopyShot && !s.WasShot("marsh.first") && s.Fork("kyle found"))
                .Payoff("the copy was shot, and Kyle was found alive", dark: false, finaleRow: 155),
            Customer("marsh.lost", "503").After("marsh.kyle.copy").Between(7, 13)
                .When(s => s.Outcome("marsh.kyle.copy") == ArcOutcome.CopyShot && !s.WasShot("marsh.first") && !s.Fork("kyle found"))
                .Payoff("the copy was shot, and Kyle is still missing", dark: true),
            Call("marsh.thanks", "LindaMarshThanks").After("marsh.kyle.human").Between(7, 13)
                .When(s => s.WentHome("marsh.kyle.human"))
                .Payoff("Kyle came home, and the clerk was kind to him", dark: false),
            Call("marsh.grief", "LindaMarshGrief").After("marsh.kyle.human").Between(7, 13)
                .When(s => s.WasShot("marsh.kyle.human"))
                .Payoff("Kyle came home and was shot at the counter", dark: true),
            Paper("marsh.paper", "Arc Paper Marsh").After("marsh.gone").Gap(1, 3).Between(8, 13)
        ).Fork("kyle copy", 65).Fork("kyle found", 50);

        /// <summary>
        /// Opens with an email rather than a customer, and its note is pinned with Gap(1, 1) to
        /// land one night after the rota. The fired and quit calls have opposite fork conditions,
        /// and the visit follows whichever of them happened; its outcome then picks between the two
        /// email payoffs.
        /// </summary>
        private static readonly StoryArc Ernie = new StoryArc("ernie", "Ernie Stamper, the clerk before you",
            Email("ernie.rota", "Arc Email Rota", "Arc Email Rota 2").Between(3, 6),
            Note("ernie.note", "Arc Note Keys", "Arc Note Keys 2").After("ernie.rota").Gap(1, 1).Between(4, 12),
            Call("ernie.call.fired", "ManagerErnie").After("ernie.rota").Gap(1, 3).Between(5, 10)
                .When(s => !s.Fork("quit story")),
            Call("ernie.call.quit", "ManagerErnieQuit").After("ernie.rota").Gap(1, 3).Between(5, 10)
                .When(s => s.Fork("quit story")),
            Customer("ernie.visit", "325").After("ernie.call.fired|ernie.call.quit").Between(6, 12),
            Email("ernie.back", "Arc Email Ernie Back").After("ernie.visit").Between(7, 13)
                .When(s => s.Outcome("ernie.visit") == ArcOutcome.LetThrough)
                .Payoff("Ernie was let back behind the counter", dark: true),
            Email("ernie.buried", "Arc Email Ernie Buried").After("ernie.visit").Between(7, 13)
                .When(s => s.Outcome("ernie.visit") == ArcOutcome.CopyShot)
                .Payoff("Ernie was shot, and the manager owned up to what happened to him", dark: false),
            Paper("ernie.paper", "Arc Paper Ernie").After("ernie.back|ernie.buried").Gap(1, 3).Between(8, 13)
        ).Fork("quit story", 50);

        /// <summary>
        /// Two forks work across each other: "doris wrong" picks which sighting call comes, and
        /// "earl copy" at 40 decides whether the return is a copy after either call. When it is not
        /// a copy, the glad or uneasy return follows only its own sighting call. The stray paper is
        /// the one beat here gated on a human Dobbs beat being shot.
        /// </summary>
        private static readonly StoryArc Dobbs = new StoryArc("dobbs", "Earl Dobbs and Doris",
            Customer("dobbs.first", "322").Between(3, 7),
            Call("dobbs.seen", "CowSighting", "CowSighting2").After("dobbs.first").Between(4, 9)
                .When(s => !s.Fork("doris wrong") && s.WentHome("dobbs.first")),
            Call("dobbs.seen.wrong", "CowSightingWrong", "CowSightingWrong2").After("dobbs.first").Between(4, 9)
                .When(s => s.Fork("doris wrong") && s.WentHome("dobbs.first")),
            Customer("dobbs.back.copy", "323").After("dobbs.seen|dobbs.seen.wrong").Between(6, 11)
                .When(s => s.Fork("earl copy")),
            Customer("dobbs.back.glad", "504").After("dobbs.seen").Between(6, 11)
                .When(s => !s.Fork("earl copy")),
            Customer("dobbs.back.uneasy", "505").After("dobbs.seen.wrong").Between(6, 11)
                .When(s => !s.Fork("earl copy")),
            Call("dobbs.milk", "EarlDobbsThanks").After("dobbs.back.glad").Between(7, 13)
                .When(s => s.WentHome("dobbs.back.glad"))
                .Payoff("Doris came home, and Earl rang to say thank you", dark: false, finaleRow: 150),
            Call("dobbs.window", "EarlDobbs").After("dobbs.back.uneasy").Between(7, 13)
                .When(s => s.WentHome("dobbs.back.uneasy"))
                .Payoff("Doris came home wrong, and stands watching the kitchen window", dark: true),
            Call("dobbs.dark", "DobbsNeighbour").After("dobbs.back.copy").Between(7, 13)
                .When(s => s.Outcome("dobbs.back.copy") == ArcOutcome.LetThrough)
                .Payoff("the copy went home to the farm", dark: true),
            Call("dobbs.real", "EarlDobbsReal").After("dobbs.back.copy").Between(7, 13)
                .When(s => s.Outcome("dobbs.back.copy") == ArcOutcome.CopyShot)
                .Payoff("the copy was shot, and the real Earl rang from his bed", dark: false),
            Review("dobbs.review", "150").After("dobbs.milk").Between(8, 13),
            Paper("dobbs.paper", "Arc Paper Dobbs").After("dobbs.dark").Gap(1, 3).Between(8, 13),
            Paper("dobbs.stray", "Arc Paper Stray").After("dobbs.first").Gap(1, 3).Between(4, 13)
                .When(s => s.WasShot("dobbs.first") || s.WasShot("dobbs.back.glad") || s.WasShot("dobbs.back.uneasy"))
        ).Fork("doris wrong", 50).Fork("earl copy", 40);

        /// <summary>
        /// The setup beat has two variants, and Hold makes Involves true for "235" even though no
        /// beat lists it. The fork only matters once Wendell went home; each branch has its own
        /// payoff, and the copy branch ends dark on both outcomes.
        /// </summary>
        private static readonly StoryArc Pike = new StoryArc("pike", "The Pike brothers",
            Customer("pike.wendell", "234", "236").Between(2, 6),
            Customer("pike.chester", "326").After("pike.wendell").Gap(1, 3).Between(4, 10)
                .When(s => !s.Fork("chester copy") && s.WentHome("pike.wendell")),
            Customer("pike.chester.copy", "327").After("pike.wendell").Gap(1, 3).Between(4, 10)
                .When(s => s.Fork("chester copy") && s.WentHome("pike.wendell")),
            Customer("pike.supper", "506").After("pike.chester").Between(5, 13)
                .When(s => s.WentHome("pike.chester"))
                .Payoff("the brothers sat down to supper at one table", dark: false, finaleRow: 156),
            Call("pike.pie", "WendellPikePie").After("pike.chester.copy").Between(5, 13)
                .When(s => s.Outcome("pike.chester.copy") == ArcOutcome.LetThrough)
                .Payoff("the copy went home with Ruth's pie", dark: true),
            Customer("pike.bus", "507").After("pike.chester.copy").Between(5, 13)
                .When(s => s.Outcome("pike.chester.copy") == ArcOutcome.CopyShot)
                .Payoff("the copy was shot, and the real Chester never got off the bus", dark: true)
        ).Fork("chester copy", 45).Hold("235");

        /// <summary>
        /// Needs two visits that both went home before the fork is reached, so its endings can land
        /// no earlier than night 8. The review and paper hang off the coffee and rig payoffs
        /// respectively.
        /// </summary>
        private static readonly StoryArc Ruiz = new StoryArc("ruiz", "Carla Ruiz and the ambulance nights",
            Customer("ruiz.first", "320").Between(3, 7),
            Customer("ruiz.again", "508").After("ruiz.first").Gap(2, 3).Between(5, 10)
                .When(s => s.WentHome("ruiz.first")),
            Customer("ruiz.hector", "509").After("ruiz.again").Between(7, 12)
                .When(s => !s.Fork("hector copy") && s.WentHome("ruiz.again")),
            Customer("ruiz.hector.copy", "510").After("ruiz.again").Between(7, 12)
                .When(s => s.Fork("hector copy") && s.WentHome("ruiz.again")),
            Customer("ruiz.coffee", "511").After("ruiz.hector").Between(8, 13)
                .When(s => s.WentHome("ruiz.hector"))
                .Payoff("Hector finally came in, and Carla came back glad of it", dark: false, finaleRow: 151),
            Call("ruiz.alone", "CarlaHector").After("ruiz.hector").Between(8, 13)
                .When(s => s.WasShot("ruiz.hector"))
                .Payoff("Hector came in for the coffees and was shot", dark: true),
            Call("ruiz.rig", "CarlaRig").After("ruiz.hector.copy").Between(8, 13)
                .When(s => s.Outcome("ruiz.hector.copy") == ArcOutcome.LetThrough)
                .Payoff("the copy rode off in the back of the rig", dark: true),
            Customer("ruiz.locker", "512").After("ruiz.hector.copy").Between(8, 13)
                .When(s => s.Outcome("ruiz.hector.copy") == ArcOutcome.CopyShot)
                .Payoff("the copy was shot, and Hector was found in his locker", dark: true),
            Review("ruiz.review", "151").After("ruiz.coffee").Between(9, 13),
            Paper("ruiz.paper", "Arc Paper Ambulance").After("ruiz.rig").Gap(1, 3).Between(9, 13)
        ).Fork("hector copy", 50);

        /// <summary>
        /// Has no fork; its four payoff conditions split on HumansShot and Closed. For any count of
        /// zero or more, exactly one holds: Closed picks hollis.closed, and otherwise 0 gives
        /// clean, 1 or 2 gives inquiry, and 3 or more gives warrant. Gap(5, 8) holds those endings
        /// back several nights from the notice.
        /// </summary>
        private static readonly StoryArc Hollis = new StoryArc("hollis", "Deputy Hollis's investigation",
            Email("hollis.notice", "Arc Email Sheriff Notice", "Arc Email Sheriff Notice 2").Between(3, 5),
            Note("hollis.note", "Arc Note Deputy").After("hollis.notice").Between(4, 12),
            Email("hollis.missing", "Arc Email Sheriff Missing").After("hollis.notice").Between(5, 11).When(s => s.HumansShot >= 1),
            Call("hollis.clean", "DeputyHollisClean").After("hollis.notice").Gap(5, 8).Between(9, 13)
                .When(s => s.HumansShot == 0 && !Closed(s))
                .Payoff("nobody shot all save, and the deputy rang to say so", dark: false, finaleRow: 153),
            Email("hollis.inquiry", "Arc Email Sheriff Inquiry").After("hollis.notice").Gap(5, 8).Between(9, 13)
                .When(s => s.HumansShot >= 1 && s.HumansShot <= 2 && !Closed(s))
                .Payoff("the sheriff's office asked the store for its tapes", dark: true),
            Email("hollis.warrant", "Arc Email Sheriff Warrant").After("hollis.notice").Gap(5, 8).Between(9, 13)
                .When(s => s.HumansShot >= 3 && !Closed(s))
                .Payoff("the sheriff's office is coming out to the store", dark: true),
            Call("hollis.closed", "DeputyHollisClosed").After("hollis.notice").Gap(5, 8).Between(9, 13)
                .When(s => Closed(s)).Payoff("the deputy's copy got through, and closed the case", dark: true),
            Paper("hollis.paper", "Arc Paper Store").After("hollis.warrant").Gap(1, 2).Between(10, 13),
            Review("hollis.review", "153").After("hollis.clean").Between(10, 13)
        );

        /// <summary>
        /// Like Pike, the setup has two variants and Hold adds "232" to what Involves accepts. The
        /// exchange call is the only ending reachable after the first visit or the second human
        /// visit was shot, and it may come from night 3.
        /// </summary>
        private static readonly StoryArc Ossey = new StoryArc("ossey", "Marlene Ossey",
            Customer("ossey.first", "231", "233").Between(2, 6),
            Customer("ossey.again", "338").After("ossey.first").Gap(2, 3).Between(5, 10)
                .When(s => !s.Fork("copy second") && s.WentHome("ossey.first")),
            Customer("ossey.stranger", "339").After("ossey.first").Gap(2, 3).Between(5, 10)
                .When(s => s.Fork("copy second") && s.WentHome("ossey.first")),
            Customer("ossey.regular", "513").After("ossey.again").Between(6, 13)
                .When(s => s.WentHome("ossey.again"))
                .Payoff("Marlene became a regular", dark: false, finaleRow: 157),
            Customer("ossey.tuesday", "514").After("ossey.stranger").Between(6, 13)
                .When(s => s.Outcome("ossey.stranger") == ArcOutcome.LetThrough)
                .Payoff("the copy was let through, and the real Marlene came in to ask about it", dark: true),
            Call("ossey.daughter", "MarleneDaughter").After("ossey.stranger").Between(6, 13)
                .When(s => s.Outcome("ossey.stranger") == ArcOutcome.CopyShot)
                .Payoff("the copy was shot, and her daughter rang", dark: false),
            Call("ossey.bridge", "MarleneExchange").After("ossey.first").Between(3, 13)
                .When(s => s.WasShot("ossey.first") || s.WasShot("ossey.again"))
                .Payoff("Marlene was shot, and the exchange rang looking for her", dark: true)
        ).Fork("copy second", 50).Hold("232");

        /// <summary>
        /// The returns after the call are gated only on the fork, not on how the call went, since
        /// the call itself requires voss.first to have gone home. At 40, the copy branch is the
        /// less likely one.
        /// </summary>
        private static readonly StoryArc Voss = new StoryArc("voss", "Harlan Voss after the blackout",
            Customer("voss.first", "324").Between(3, 7),
            Call("voss.call", "HarlanVoss", "HarlanVoss2").After("voss.first").Between(4, 10)
                .When(s => s.WentHome("voss.first")),
            Customer("voss.back", "515").After("voss.call").Between(6, 12)
                .When(s => !s.Fork("harlan copy")),
            Customer("voss.back.copy", "516").After("voss.call").Between(6, 12)
                .When(s => s.Fork("harlan copy")),
            Email("voss.restored", "Arc Email Power").After("voss.back").Between(7, 13)
                .When(s => s.WentHome("voss.back"))
                .Payoff("Harlan found what was cutting the lines", dark: false, finaleRow: 152),
            Call("voss.dark", "HarlanVossSon").After("voss.back.copy").Between(7, 13)
                .When(s => s.Outcome("voss.back.copy") == ArcOutcome.LetThrough)
                .Payoff("the copy went home and sat in the dark", dark: true),
            Customer("voss.pole", "517").After("voss.back.copy").Between(7, 13)
                .When(s => s.Outcome("voss.back.copy") == ArcOutcome.CopyShot)
                .Payoff("the copy was shot, and Harlan had been up a pole the whole time", dark: false),
            Review("voss.review", "152").After("voss.restored").Between(8, 13),
            Paper("voss.paper", "Arc Paper East").After("voss.dark").Gap(1, 3).Between(8, 13)
        ).Fork("harlan copy", 40);

        /// <summary>
        /// Static initializers run in the order they are written, so this list must stay below the
        /// arc fields; moved above them, it would hold nulls. An arc left out of this list is
        /// skipped by Find, FinaleRows, Content and IsArcCall.
        /// </summary>
        public static readonly IReadOnlyList<StoryArc> All = new[]
        {
            Budd, Marsh, Ernie, Dobbs, Pike, Ruiz, Hollis, Ossey, Voss,
        };

        /// <summary>
        /// Lazily yields one row for every payoff beat that set a nonzero finaleRow, in arc order
        /// and not sorted.
        /// </summary>
        public static IEnumerable<int> FinaleRows()
        {
            // With the arcs as written this yields 154, 155, 150, 156, 151, 153, 157, 152, so rows
            // 150 to 157 come out once each.
            foreach (var arc in All)
                foreach (var beat in arc.Beats)
                    if (beat.IsPayoff && beat.FinaleRow > 0) yield return beat.FinaleRow;
        }

        /// <summary>
        /// Matches ids by ordinal, case-sensitive string equality.
        /// </summary>
        public static StoryArc Find(string id)
        {
            foreach (var arc in All)
                if (arc.Id == id) return arc;
            // An unknown id, or null, gets null back, since no arc has a null Id.
            return null;
        }

        /// True if any of these beats ended with the copy shot.
        private static bool CopyShot(ArcState s, params string[] beats)
        {
            // Budd passes both of its copy beats, so either one being shot is enough.
            foreach (var id in beats) if (s.Outcome(id) == ArcOutcome.CopyShot) return true;
            return false;
        }

        /// True if a copy got through on content 301, which closes Hollis's case.
        private static bool Closed(ArcState s) => s.Any(Consequence.CopyThrough, "301");

        /// Every distinct pair of surface and content id the arcs use.
        public static IReadOnlyList<(ArcSurface Surface, string Content)> Content()
        {
            // Keys join the surface's enum name and the id with a space, so the same id under two
            // surfaces counts as two entries, while a repeat under the same surface is kept once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The list keeps first-seen order, following All and then each arc's beat order.
            var list = new List<(ArcSurface, string)>();
            // Every variant is listed, not only the first, so both ids of a two-variant beat come
            // back.
            foreach (var arc in All)
                foreach (var beat in arc.Beats)
                    foreach (var id in beat.Variants)
                        if (seen.Add(beat.Surface + " " + id)) list.Add((beat.Surface, id));
            return list;
        }

        /// <summary>
        /// Searches only Calls, not the arc beats, so a call variant needs an entry in that table
        /// to get a script back; otherwise this returns null.
        /// </summary>
        public static PhoneScript FindCall(string id)
        {
            foreach (var call in Calls)
                if (call.Id == id) return call;
            return null;
        }

        /// True if the dialogue id is one of the arcs' own dialogue ids.
        public static bool IsArcSpeaker(string dialogueId)
        {
            // NumberStyles.None accepts digits only, so "+505", "-505" and " 505" all fail, while
            // "0505" parses as 505 and passes. Null or non-numeric input makes TryParse false, and
            // the result is false.
            return int.TryParse(dialogueId, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                   && number >= FirstDialogueId && number <= LastDialogueId;
        }

        /// <summary>
        /// Only Call surfaces count; an id that appears only as a Customer, Email or other variant
        /// gives false.
        /// </summary>
        public static bool IsArcCall(string id)
        {
            foreach (var arc in All)
                foreach (var beat in arc.Beats)
                    if (beat.Surface == ArcSurface.Call && StoryArc.Contains(beat.Variants, id)) return true;
            // A null id matches nothing under ordinal comparison and ends here as false.
            return false;
        }

        /// <summary>
        /// Built after All under the same textual initializer order. In every entry, fromNight
        /// equals the first night of Between on the beat that lists the id; for example, CarlaRig
        /// is 8, as ruiz.rig is Between(8, 13). Keep the two in step when moving a beat.
        /// </summary>
        public static IReadOnlyList<PhoneScript> Calls { get; } = new[]
        {
            new PhoneScript("NadineBudd2", lines: 5, fromNight: 5),
            new PhoneScript("LindaMarshHome", lines: 5, fromNight: 4),
            new PhoneScript("LindaMarsh3", lines: 5, fromNight: 7),
            new PhoneScript("LindaMarshThanks", lines: 5, fromNight: 7),
            new PhoneScript("LindaMarshGrief", lines: 4, fromNight: 7),
            new PhoneScript("ManagerErnieQuit", lines: 5, fromNight: 5),
            new PhoneScript("CowSighting", lines: 4, fromNight: 4),
            new PhoneScript("CowSightingWrong", lines: 4, fromNight: 4),
            new PhoneScript("EarlDobbsThanks", lines: 4, fromNight: 7),
            new PhoneScript("DobbsNeighbour", lines: 5, fromNight: 7),
            new PhoneScript("EarlDobbsReal", lines: 5, fromNight: 7),
            new PhoneScript("WendellPikePie", lines: 5, fromNight: 5),
            new PhoneScript("CarlaRig", lines: 5, fromNight: 8),
            new PhoneScript("CarlaHector", lines: 4, fromNight: 8),
            new PhoneScript("DeputyHollisClean", lines: 4, fromNight: 9),
            new PhoneScript("DeputyHollisClosed", lines: 4, fromNight: 9),
            new PhoneScript("MarleneDaughter", lines: 5, fromNight: 6),
            new PhoneScript("MarleneExchange", lines: 4, fromNight: 3),
            new PhoneScript("HarlanVoss", lines: 4, fromNight: 4),
            new PhoneScript("HarlanVossSon", lines: 5, fromNight: 7),
            new PhoneScript("CowSighting2", lines: 4, fromNight: 4),
            new PhoneScript("CowSightingWrong2", lines: 4, fromNight: 4),
            new PhoneScript("HarlanVoss2", lines: 4, fromNight: 4),
            new PhoneScript("NadineBudd3", lines: 5, fromNight: 5),
            new PhoneScript("LindaMarshHome2", lines: 5, fromNight: 4),
        };
    }
}
