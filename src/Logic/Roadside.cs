using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// The game's own breakdown, made a call for the night: the car on the road is the trap,
    /// a real breakdown or a copy at the wheel, dealt on the night's seed.
    /// </summary>
    public static class Roadside
    {
        public const int Night = 1;
        public const int TrapWeight = 30;
        public const int StrandedWeight = 50;
        public const int CopyWeight = 20;
        public const int ExtraTrapWeight = 20;
        public const int ExtraStrandedWeight = 60;
        public const int ExtraCopyWeight = 20;
        public const int DryNightsAtMost = 2;
        public const float HoldSeconds = 4f;
        /// <summary>How long the NPC waits by the car once reached.</summary>
        public const float Patience = 45f;
        public const float ArriveDistance = 6f;
        /// <summary>The roll at the end of the push.</summary>
        public const float PushRoll = 0.8f;
        /// <summary>How long the push reads.</summary>
        public const float PushSeconds = 1.2f;
        public const float CatchSeconds = 0.5f;
        public const float PullAway = 3f;
        /// <summary>The seconds of pull-away the engine runs for before it fades.</summary>
        public const float PullAwaySeconds = 1.5f;
        /// <summary>The seconds of engine with the car already gone, fading to nothing.</summary>
        public const float EngineTailSeconds = 3f;
        public const int LeastTip = 10;
        public const int MostTip = 20;
        public const int ThanksVariants = 6;
        public const string PromptCategory = "Interact Prompts";
        public const string InspectPrompt = "Inspect";
        public const string PushPrompt = "Push Car";
        public const string NoEnginePrompt = "No Engine";
        public const string StartsPrompt = "It Starts";
        public const string NothingWrongPrompt = "Nothing Wrong";
        public const string NeedsPushPrompt = "Needs A Push";
        public const string EventToken = "EVENT";
        public const string CustomerToken = "NPC";
        public const string GameCallId = "CarBrokenDown";
        public const int CallLines = 3;

        public static RoadsideOutcome Deal(ulong nightSeed, bool copyPossible, int dryNights = 0)
        {
            // The streak check comes before any roll, so two cars in a row without a real
            // breakdown always make the third one real, whatever the seed says.
            if (dryNights >= DryNightsAtMost) return RoadsideOutcome.Stranded;

            // Without a copy to come the total is 80, so the trap is 30/80 and a real breakdown
            // 50/80. With one it is 100, and the weights read straight as percentages.
            int total = StrandedWeight + TrapWeight + (copyPossible ? CopyWeight : 0);
            // The roll sits on the night's own "roadside" stream, so the same night seed always
            // deals the same outcome, whether on another machine or on a reload.
            int roll = new SeededRandom(StorySeed.Stream(nightSeed, "roadside")).Next(total);
            if (roll < TrapWeight) return RoadsideOutcome.Trap;
            return roll < TrapWeight + StrandedWeight ? RoadsideOutcome.Stranded : RoadsideOutcome.Copy;
        }

        /// <summary>Whether a copy can still drive in after the night's call: a customer after the first EVENT with a copy still to come.</summary>
        public static bool CopyPossible(IReadOnlyList<string>? tokens, IReadOnlyList<bool>? copies)
        {
            return FirstCopyAfterCall(tokens, copies) >= 0;
        }

        /// <summary>
        /// The index, among all copies, of the copy that drives in after the night's call
        /// (-1, none). The call is the first EVENT.
        /// </summary>
        public static int FirstCopyAfterCall(IReadOnlyList<string>? tokens, IReadOnlyList<bool>? copies)
        {
            if (tokens is null || copies is null) return -1;
            // Customers are counted across the whole ticket, before and after the call, so the
            // count stays an index into copies, which lists every customer in order.
            int customer = 0;
            bool calledIn = false;
            for (int i = 0; i < tokens.Count; i++)
            {
                if (!calledIn)
                {
                    // Only the first EVENT counts as the call; later EVENTs are ignored once
                    // calledIn is set.
                    if (tokens[i] == EventToken) calledIn = true;
                    else if (tokens[i] == CustomerToken) customer++;
                }
                else if (tokens[i] == CustomerToken)
                {
                    // A customer past the end of copies is skipped as not a copy rather than
                    // failing.
                    if (customer < copies.Count && copies[customer]) return customer;
                    customer++;
                }
            }
            return -1;
        }

        /// <summary>The deal for a car after night 1, on its own weights; a trap that cannot stand is dealt again.</summary>
        public static RoadsideDeal DealExtra(ulong nightSeed, bool copyPossible, int dryNights, string? whyNoTrap)
        {
            // This is the same owed rule as Deal, but it flags Owed so the log line can name the
            // streak instead of the weights.
            if (dryNights >= DryNightsAtMost) return new RoadsideDeal(RoadsideOutcome.Stranded, true, false, null);

            int total = ExtraStrandedWeight + ExtraTrapWeight + (copyPossible ? ExtraCopyWeight : 0);
            int roll = new SeededRandom(StorySeed.Stream(nightSeed, "roadside")).Next(total);
            // Rolls at or above the trap weight land exactly as in Deal. With the 20/60/20
            // weights, 20..79 gives a real breakdown and 80..99 gives a copy.
            if (roll >= ExtraTrapWeight)
                return new RoadsideDeal(roll < ExtraTrapWeight + ExtraStrandedWeight ? RoadsideOutcome.Stranded : RoadsideOutcome.Copy, false, false, null);

            // The trap stands unless a reason against it was passed in. In that case the trap is
            // dropped and the outcome is drawn again, not forced to real.
            if (whyNoTrap is null) return new RoadsideDeal(RoadsideOutcome.Trap, false, false, null);

            // The redeal leaves the trap out entirely: 60 against 20, or always real when no copy
            // can come.
            int total2 = ExtraStrandedWeight + (copyPossible ? ExtraCopyWeight : 0);
            // A separately named stream keeps the redeal from reusing the first roll, which by
            // construction was below the trap weight.
            int roll2 = new SeededRandom(StorySeed.Stream(nightSeed, "roadside dealt again")).Next(total2);
            return new RoadsideDeal(roll2 < ExtraStrandedWeight ? RoadsideOutcome.Stranded : RoadsideOutcome.Copy, false, true, whyNoTrap);
        }

        /// <summary>Why a night's budget turns this moment away (null if it can proceed).</summary>
        public static string? WhyNoThreatBudget(ThreatLedger ledger, ThreatMoment moment) => ledger.WhyNot(moment);

        /// <summary>The index, among copies, of the first one to drive in after a given token.</summary>
        public static int FirstCopyAfter(IReadOnlyList<string>? tokens, IReadOnlyList<bool>? copies, int callIndex)
        {
            if (tokens is null || copies is null || callIndex < 0) return -1;
            int customer = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i] != CustomerToken) continue;
                // The test is strictly after callIndex, so a customer at callIndex itself never
                // counts. Customers before it still advance the index.
                if (i > callIndex && customer < copies.Count && copies[customer]) return customer;
                customer++;
            }
            return -1;
        }

        /// <summary>The run of cars since a real breakdown, after this night's outcome.</summary>
        public static int DryAfter(int dryNights, RoadsideOutcome outcome)
        {
            // A negative streak is clamped to 0 first, so a bad stored value becomes 1 after a
            // non-real night.
            return outcome == RoadsideOutcome.Stranded ? 0 : Math.Max(0, dryNights) + 1;
        }

        /// <summary>The tip for a repair, in plain dollars: LeastTip to MostTip.</summary>
        public static int Tip(ulong nightSeed)
        {
            // With 10 and 20 the span is 11, so Next(11) gives 0..10 and the tip is 10..20.
            int span = MostTip - LeastTip + 1; // inclusive at both ends
            return LeastTip + new SeededRandom(StorySeed.Stream(nightSeed, "roadside tip")).Next(span);
        }

        /// <summary>Which of the six thanks this repair is on.</summary>
        public static int Thanks(ulong nightSeed) => 1 + new SeededRandom(StorySeed.Stream(nightSeed, "roadside thanks")).Next(ThanksVariants);

        public static string Name(RoadsideOutcome outcome) => outcome switch
        {
            RoadsideOutcome.Stranded => "a real breakdown",
            RoadsideOutcome.Copy => "a copy at the wheel",
            _ => "the trap",
        };

        /// <summary>Whether the spot checked settles this outcome.</summary>
        public static bool Settles(RoadsideOutcome outcome, CarSpot spot) =>
            spot == CarSpot.Trunk || (spot == CarSpot.Hood && outcome != RoadsideOutcome.Stranded);

        /// <summary>When the car starts to roll on its own: after the push and the catch, or at once.</summary>
        public static float FadeAfter(bool pushed) => pushed ? PushSeconds + CatchSeconds : 0f;

        /// <summary>
        /// A pushed car rolls 1.2 + 0.5 + 1.5 = 3.2 s; an unpushed one rolls 1.5 s.
        /// </summary>
        public static float RollSeconds(bool pushed) => FadeAfter(pushed) + PullAwaySeconds;

        /// <summary>
        /// The engine adds its 3 s tail past the roll: 6.2 s pushed, 4.5 s not.
        /// </summary>
        public static float EngineSeconds(bool pushed) => RollSeconds(pushed) + EngineTailSeconds;

        /// <summary>The engine's volume after the car caught: full while pulling away, then fading over the tail.</summary>
        public static float EngineVolumeAt(float secondsSinceCaught)
        {
            // The negated test also turns NaN into silence, not only negative times.
            if (!(secondsSinceCaught >= 0f)) return 0f;
            float tail = secondsSinceCaught - PullAwaySeconds;
            // The engine is full for the first 1.5 s, then fades linearly. At 3 s the tail is 1.5,
            // so the volume is 1 - 1.5/3 = 0.5, reaching 0 at 4.5 s.
            return tail <= 0f ? 1f : Math.Max(0f, 1f - tail / EngineTailSeconds);
        }

        /// <summary>How far the car has rolled at a moment: the eased push, then the pull-away.</summary>
        public static float RollAt(float seconds, bool pushed)
        {
            // Negated so that NaN and non-positive times both give no roll.
            if (!(seconds > 0f)) return 0f;
            float roll = 0f;
            if (pushed)
            {
                float t = Math.Min(1f, seconds / PushSeconds);
                // This is a smoothstep ease, so the push starts and stops gently: at t = 0.5 it
                // gives 0.8 * 0.5 = 0.4, and at the end it reaches the full 0.8.
                roll = PushRoll * t * t * (3f - 2f * t);
            }
            float away = seconds - FadeAfter(pushed);
            // After the push and catch, the pull-away grows quadratically on top of the push roll.
            // Pushed, at 2.7 s that is 0.8 + 1.5 * 1 * 1 = 2.3.
            return away <= 0f ? roll : roll + PullAwaySeconds * away * away;
        }

        /// <summary>Why the game's own trap stays tonight instead of the call (null when the call may go ahead).</summary>
        public static string? WhyStandDown(bool host, bool endless, int night, StoryVarietyLevel chosen, StoryVarietyLevel tonight, int playedTo, bool switchOn)
        {
            // The gate is asked twice. If tonight's level fails but Full would pass, the only
            // reason left is Story Variety, so the message is rewritten to say the car needs Full.
            string? why = UnpredictGate.WhyNot(host, endless, night, tonight, switchOn);
            if (why is not null && UnpredictGate.WhyNot(host, endless, night, StoryVarietyLevel.Full, switchOn) is null)
            {
                // The Auto-to-Light explanation is used only when Auto picked Light tonight;
                // otherwise the message names the level that was set when the night began.
                string? notFull = chosen == StoryVarietyLevel.Auto && tonight == StoryVarietyLevel.Light ? StoryVariety.WhyNotFull(chosen, playedTo, night) : null;
                why = notFull is not null
                    ? notFull + ", and the car needs Full"
                    : $"Story Variety was {StoryVariety.ChoiceFor(tonight)} when tonight was set up, and the car needs Full";
            }
            // The night check comes last, so a gate reason is reported ahead of "not night 1".
            if (why is null && night != Night) why = $"not night {Night}";
            return why;
        }

        public static string DealtLine(int night, RoadsideOutcome outcome, int dryNights, bool copyPossible)
        {
            string how;
            // This mirrors Deal's owed branch, so the log always agrees with the outcome dealt.
            if (dryNights >= DryNightsAtMost)
            {
                how = $"owed: {dryNights} cars in a row on this machine without a real breakdown";
            }
            else
            {
                int total = TrapWeight + StrandedWeight + (copyPossible ? CopyWeight : 0);
                how = $"dealt by the save at {Percent(TrapWeight, total)} trap, {Percent(StrandedWeight, total)} real"
                    + (copyPossible ? $", {Percent(CopyWeight, total)} copy" : ", no copy left to come in")
                    + $"; {dryNights} in a row here without a real breakdown";
            }
            return $"night {night}: the car on the road is {Name(outcome)} ({how})";
        }

        public static string ExtraDealtLine(int night, RoadsideDeal deal, int dryNights, bool copyPossible)
        {
            string how;
            if (deal.Owed)
            {
                how = $"owed: {dryNights} cars in a row on this machine without a real breakdown";
            }
            else
            {
                int total = ExtraTrapWeight + ExtraStrandedWeight + (copyPossible ? ExtraCopyWeight : 0);
                how = $"a car after night {Night}, dealt by the save at {Percent(ExtraTrapWeight, total)} trap, {Percent(ExtraStrandedWeight, total)} real"
                    + (copyPossible ? $", {Percent(ExtraCopyWeight, total)} copy" : ", no copy left to come in")
                    + $"; {dryNights} in a row here without a real breakdown";
                if (deal.Redealt) how += "; the trap was dealt and dealt again, because " + deal.WhyNoTrap;
            }
            return $"night {night}: the car on the road is {Name(deal.Outcome)} ({how})";
        }

        public static string StandDownLine(int night, string why) => $"night {night}: the car on the road is the game's own trap, because {why}";

        private static string Percent(int weight, int total) =>
            (total <= 0 ? 0 : (int)Math.Round(100d * weight / total, MidpointRounding.AwayFromZero)).ToString() + "%";

        /// <summary>Every prompt the car can show.</summary>
        public static readonly IReadOnlyList<string> PromptKeys = new[]
        {
            InspectPrompt, PushPrompt, NoEnginePrompt,
            StartsPrompt, NothingWrongPrompt, NeedsPushPrompt,
        };

        public static readonly IReadOnlyList<string> ThanksIds = new[]
        {
            "RoadsideThanks1", "RoadsideThanks2", "RoadsideThanks3", "RoadsideThanks4", "RoadsideThanks5", "RoadsideThanks6",
        };

        public static readonly IReadOnlyList<string> CallIds = new[]
        {
            "RoadsideCall1", "RoadsideCall2", "RoadsideCall3", "RoadsideCall4",
        };
    }

    /// <summary>The deal the car got: the trap, a real breakdown or a copy.</summary>
    public readonly struct RoadsideDeal
    {
        public RoadsideDeal(RoadsideOutcome outcome, bool owed, bool redealt, string? whyNoTrap)
            => (Outcome, Owed, Redealt, WhyNoTrap) = (outcome, owed, redealt, whyNoTrap);

        public RoadsideOutcome Outcome { get; }

        /// <summary>Whether the streak of cars without a real breakdown forced a real one.</summary>
        public bool Owed { get; }

        /// <summary>Whether the trap was dealt and then dealt again.</summary>
        public bool Redealt { get; }

        /// <summary>Why the trap could not stand, when it was dealt again.</summary>
        public string? WhyNoTrap { get; }
    }

    /// <summary>The car's look and what was phoned in, one deal per night.</summary>
    public readonly struct RoadsideLook
    {
        public const int OwnPaintWeight = 3;
        public const int HeadlightsWeight = 2;
        public const int DarkWeight = 1;
        public const int HazardsWeight = 1;
        public const float BlinkSeconds = 0.5f;

        public RoadsideLook(int paint, RoadsideLights lights, int call)
            => (Paint, Lights, Call) = (paint, lights, call);

        public int Paint { get; }
        public RoadsideLights Lights { get; }

        /// <summary>What was phoned in: nothing, or one of the call lines.</summary>
        public int Call { get; }

        /// <summary>
        /// Call 0, or anything outside 1..4, falls back to the game's own call line.
        /// </summary>
        public string CallId => Call >= 1 && Call <= Roadside.CallIds.Count ? Roadside.CallIds[Call - 1] : Roadside.GameCallId;

        public static RoadsideLook Deal(ulong nightSeed, bool ownWords)
        {
            // The roll is Next(3 + 6 - 1) = Next(8). Values 0..2 all map to paint 0, so paint 0
            // has weight 3 and each other paint has weight 1, a 3/8 chance against 1/8 each.
            int paint = new SeededRandom(StorySeed.Stream(nightSeed, "roadside paint")).Next(OwnPaintWeight + Paints.Count - 1);
            int tone = paint < OwnPaintWeight ? 0 : paint - OwnPaintWeight + 1;
            // Out of 4, there are headlights on 0..1, dark on 2 and hazards on 3.
            int draw = new SeededRandom(StorySeed.Stream(nightSeed, "roadside lights")).Next(HeadlightsWeight + DarkWeight + HazardsWeight);
            RoadsideLights lights = draw < HeadlightsWeight ? RoadsideLights.Headlights : draw < HeadlightsWeight + DarkWeight ? RoadsideLights.Dark : RoadsideLights.Hazards;
            // Next(5) gives 0..4, where 0 keeps the game's own call and 1..4 pick a line. When
            // ownWords is set, the value is always 0 and the call stream is not drawn.
            int call = ownWords ? 0 : new SeededRandom(StorySeed.Stream(nightSeed, "roadside call")).Next(Roadside.CallIds.Count + 1);
            return new RoadsideLook(tone, lights, call);
        }

        /// <summary>
        /// Bits 0..2 hold the paint and bits 3..4 the lights. The call is not encoded, so a decoded
        /// look always has Call 0.
        /// </summary>
        public byte EncodeLook() => (byte)((Math.Clamp(Paint, 0, 7) & 7) | (((int)Lights & 3) << 3));

        public static bool TryDecodeLook(int value, out RoadsideLook look)
        {
            look = default;
            int paint = value & 7, lights = (value >> 3) & 3;
            // The decoder rejects any value outside one byte's five used bits, a paint index past
            // the table, and lights value 3, which no RoadsideLights is given.
            if (value is < 0 or > 31 || paint >= Paints.Count || lights > 2) return false;
            look = new RoadsideLook(paint, (RoadsideLights)lights, 0);
            return true;
        }

        /// <summary>The hazards flash: two beats a second.</summary>
        public static bool HazardOn(float seconds) => !(seconds >= 0f) || (int)(seconds / BlinkSeconds) % 2 == 0;

        public string Describe()
        {
            string light = Lights switch { RoadsideLights.Dark => "no lights", RoadsideLights.Hazards => "hazards", _ => "headlights" };
            // The paint is clamped, so an out-of-range Paint describes the nearest table entry
            // instead of throwing.
            return $"{Paints[Math.Clamp(Paint, 0, Paints.Count - 1)].Name}, {light}, {CallId}";
        }

        public static readonly IReadOnlyList<(string Name, float R, float G, float B)> Paints =
        [
            ("navy", 1.00f, 1.00f, 1.00f),
            ("black", 0.35f, 0.35f, 0.35f),
            ("maroon", 2.60f, 0.90f, 0.70f),
            ("green", 0.90f, 1.70f, 0.90f),
            ("grey", 2.20f, 2.20f, 1.60f),
            ("brown", 1.90f, 1.30f, 0.70f),
        ];
    }

    /// <summary>The NPC's wait at the car: from reaching it until patience runs out.</summary>
    public sealed class RoadsideWait
    {
        public float ReachedAt { get; private set; } = -1f;

        public bool Waiting => ReachedAt >= 0f;

        public bool Reach(float now)
        {
            // Only the first reach sets the time, so standing near the car again does not restart
            // the patience clock.
            if (Waiting) return false;
            ReachedAt = now;
            return true;
        }

        /// <summary>
        /// Reach runs only when close enough, because &amp;&amp; short-circuits. The result is true
        /// just on the frame the wait begins.
        /// </summary>
        public bool Near(float nearestMetres, float now) => nearestMetres <= Roadside.ArriveDistance && Reach(now);

        public bool RanOut(float now) => Waiting && now - ReachedAt >= Roadside.Patience;

        public void Reset() => ReachedAt = -1f;
    }

    /// <summary>A key held down at the car until the needed time has passed.</summary>
    public sealed class HoldProgress
    {
        private readonly float _needed;
        private float _held;

        public HoldProgress(float needed)
        {
            // A zero or negative need is floored to 0.01 s so that Fill never divides by zero.
            _needed = needed > 0f ? needed : 0.01f;
        }

        public bool Done { get; private set; }

        public float Fill => Done ? 1f : Math.Min(1f, _held / _needed);

        public bool Holding => _held > 0f && !Done;

        public bool Update(bool keyDown, bool atTheCar, float deltaSeconds)
        {
            if (Done) return false;
            // Letting go, or stepping away, drops all progress; the hold must be continuous.
            if (!keyDown || !atTheCar)
            {
                _held = 0f;
                return false;
            }
            _held += Math.Max(0f, deltaSeconds);
            // Only the frame that completes the hold returns true; every later call returns false
            // since Done is set.
            if (_held < _needed) return false;
            Done = true;
            return true;
        }

        public void Reset()
        {
            _held = 0f;
            Done = false;
        }
    }

    public sealed class RoadsideNightFacts
    {
        public int Night { get; init; }
        public bool Endless { get; init; }

        /// <summary>Whether tonight's set piece has the road.</summary>
        public bool RoadSetPiece { get; init; }

        /// <summary>Whether tonight's hunt introduces the demented.</summary>
        public bool DementedIntroduction { get; init; }

        /// <summary>Whether tonight's hunt introduces the jack in the box.</summary>
        public bool JackIntroduction { get; init; }
    }

    /// <summary>What the save decided for one night (RoadsideNights.Decide): whether the night's call is made at all, whether it was owed, and why.</summary>
    public readonly struct RoadsideNightDecision
    {
        public RoadsideNightDecision(bool car, bool owed, string why) => (Car, Owed, Why) = (car, owed, why);

        public bool Car { get; }

        /// <summary>Whether the car came because every save meets one early, not on the roll.</summary>
        public bool Owed { get; }

        public string Why { get; }
    }

    public static class RoadsideNights
    {
        public const RoadsideCalls Default = RoadsideCalls.Sometimes;

        /// <summary>There is no call before night 2: night 1 has the game's own car.</summary>
        public const int FirstNight = 2;

        /// <summary>Every save meets a car by this night.</summary>
        public const int EarlyBy = 5;

        public const int CarTutorialNight = 4;

        public const int FinaleNight = 13;

        /// <summary>Sometimes: half the nights.</summary>
        public const double StoryChance = 1.0 / 2.0;

        /// <summary>Sometimes on an endless shift: a third of them.</summary>
        public const double EndlessChance = 1.0 / 3.0;

        /// <summary>Often: two nights in three.</summary>
        public const double OftenChance = 2.0 / 3.0;

        /// <summary>Customers between the roadside and the hunt.</summary>
        public const int CustomersBeforeHunt = 2;

        public const int FirstBeat = 2;

        public const string Customer = "NPC";
        public const string Car = "CAR";
        public const string Event = "EVENT";
        public const string Hunt = "HUNT";
        public const string EndDay = "END DAY";

        public static RoadsideCalls Parse(string? choice)
        {
            string? word = choice?.Trim();
            for (int i = 0; i < Choices.Count; i++)
                if (string.Equals(Choices[i], word, StringComparison.OrdinalIgnoreCase)) return (RoadsideCalls)i;
            return Default;
        }

        public static string ChoiceFor(RoadsideCalls calls) => (int)calls >= 0 && (int)calls < Choices.Count ? Choices[(int)calls] : Choices[1];

        public static double Chance(RoadsideCalls calls, bool endless) => calls switch
        {
            RoadsideCalls.Sometimes => endless ? EndlessChance : StoryChance,
            RoadsideCalls.Often => OftenChance,
            _ => 0d,
        };

        /// <summary>The first car's night, once per save, on a stream of its own.</summary>
        public static int EarlyNight(ulong saveStream) => FirstNight + new SeededRandom(StorySeed.Stream(saveStream, "roadside early night")).Next(CarTutorialNight - FirstNight);

        /// <summary>
        /// Why this night is not a roadside night, null when it is.
        /// </summary>
        public static string? WhyNot(RoadsideNightFacts? facts)
        {
            if (facts is null) return "no night";
            int night = facts.Night;
            if (!facts.Endless)
            {
                // These three vetoes apply only on a story shift; an endless shift skips them.
                if (night < FirstNight) return $"night {Roadside.Night} has the game's own car";
                if (night >= FinaleNight) return "the finale";
                if (night == CarTutorialNight) return $"night {CarTutorialNight} teaches the cars";
            }
            if (facts.RoadSetPiece) return "tonight's set piece has the road";
            if (!facts.Endless && facts.DementedIntroduction) return "tonight's hunt would be the demented's introduction";
            if (!facts.Endless && facts.JackIntroduction) return "tonight's hunt would be the jack in the box's introduction";
            return null;
        }

        public static bool UsesTheRoad(SetPieceKind kind) => kind is SetPieceKind.TaskForce or SetPieceKind.Rush or SetPieceKind.RoadClosed;

        /// <summary>A blood moon is every fifth night.</summary>
        public static bool BloodMoon(int night, bool endless) => !endless && night >= 1 && night % 5 == 0;

        /// <summary>What the save decides for this night.</summary>
        public static RoadsideNightDecision Decide(ulong saveStream, RoadsideCalls calls, RoadsideNightFacts? facts, IEnumerable<int>? carNights)
        {
            // Night 1 Only turns off every later call before any fact is checked.
            if (calls is RoadsideCalls.NightOneOnly) return new RoadsideNightDecision(false, false, $"Roadside Calls is {ChoiceFor(calls)}");
            string? vetoed = WhyNot(facts);
            if (vetoed is not null) return new RoadsideNightDecision(false, false, vetoed);

            int night = facts!.Night;
            // Only past nights from FirstNight up to the night before count, so a stored night at
            // or after tonight cannot block or owe anything.
            HashSet<int> past = [];
            if (carNights is not null)
                foreach (int n in carNights)
                    if (n >= FirstNight && n < night) past.Add(n);

            // A car last night always vetoes tonight, even over the owed car.
            if (past.Contains(night - 1))
                return new RoadsideNightDecision(false, false, "there was a car last night");

            // A save that has met no car is owed one on every night from its early night through
            // night 5. Night 4 is already vetoed above, so the owed car can still land on 2, 3 or
            // 5.
            if (!facts.Endless && night <= EarlyBy && night >= EarlyNight(saveStream) && past.Count == 0)
                return new RoadsideNightDecision(true, true, $"owed: every save meets one by night {EarlyBy}");

            double chance = Chance(calls, facts.Endless);
            double hit = Roll(saveStream, night);
            return hit < chance
                ? new RoadsideNightDecision(true, false, $"rolled {Percent(hit)} under {Percent(chance)}")
                : new RoadsideNightDecision(false, false, $"not tonight (rolled {Percent(hit)} against {Percent(chance)})");
        }

        /// <summary>The roll a night is decided on, on the night's own stream.</summary>
        public static double Roll(ulong saveStream, int night) => new SeededRandom(StorySeed.Stream(saveStream, $"roadside night {night.ToString(System.Globalization.CultureInfo.InvariantCulture)}")).Next(1_000_000) / 1_000_000d;

        /// <summary>
        /// Where to put the call on this night's ticket, or -1 for none.
        /// </summary>
        public static int Place(IReadOnlyList<string>? tokens, int night, bool endless, ulong nightSeed)
        {
            List<int> options = PlaceOptions(tokens, night, endless);
            return options.Count is 0 ? -1 : options[new SeededRandom(StorySeed.Stream(nightSeed, "roadside beat")).Next(options.Count)];
        }

        /// <summary>
        /// Every slot the night's call can be placed at: an insertion index, where index i puts
        /// the call between token[i-1] and token[i].
        /// </summary>
        public static List<int> PlaceOptions(IReadOnlyList<string>? tokens, int night, bool endless)
        {
            List<int> options = [];
            if (tokens is null) return options;
            int end = tokens.Count;
            // Slots stop at the first END DAY or HUNT, so the call is never placed after the hunt
            // or the day's end.
            for (int i = 0; i < tokens.Count; i++) if (tokens[i] is EndDay or Hunt) { end = i; break; }
            int lastCallIn = -1;
            // The call goes after the last EVENT before that end, never between earlier events.
            for (int i = 0; i < end; i++) if (tokens[i] is Event) lastCallIn = i;

            HashSet<int> mealBreaks = [];
            if (!endless)
                foreach (OccurrenceBeat beat in OccurrenceBeats.On(night))
                    mealBreaks.Add(beat.Occurrence);

            // The last allowed slot is end itself, right before the hunt or END DAY, but it is
            // kept only if enough customers follow.
            for (int at = Math.Max(FirstBeat, lastCallIn + 1); at <= end; at++)
            {
                // A slot right after a CAR token is skipped, so the call never sits immediately
                // behind a car.
                if (at > 0 && tokens[at - 1] == Car) continue;
                if (mealBreaks.Contains(at)) continue;
                int after = 0;
                for (int j = at; j < end; j++) if (tokens[j] is Customer) after++;
                // At least 2 customers must come between the call and the hunt or end.
                if (after >= CustomersBeforeHunt) options.Add(at);
            }
            return options;
        }

        /// <summary>Why the call does not happen right now: a hunt is on, the next hunt is too close, or somebody is already on the phone.</summary>
        public static string? WhyNotNow(IReadOnlyList<string>? tokens, int next, bool huntInProgress, bool phoneBusy, bool huntIntroduces = false)
        {
            if (huntInProgress) return "a hunt is on";
            // The introduction check runs before the distance check, so any hunt still ahead
            // blocks the call, however far off it is.
            if (huntIntroduces && HuntAhead(tokens, next)) return "tonight's hunt is coming and it introduces a monster";
            if (HuntTooClose(tokens, next)) return $"the hunt is less than {CustomersBeforeHunt} customers away";
            if (phoneBusy) return "somebody is on the phone";
            return null;
        }

        /// <summary>Whether the day's hunt is still coming at or past the next token.</summary>
        public static bool HuntAhead(IReadOnlyList<string>? tokens, int next)
        {
            if (tokens is null) return false;
            for (int i = Math.Max(0, next); i < tokens.Count; i++)
            {
                if (tokens[i] == Hunt) return true;
            }
            return false;
        }

        /// <summary>Whether fewer than CustomersBeforeHunt customers come before the day's hunt.</summary>
        public static bool HuntTooClose(IReadOnlyList<string>? tokens, int next)
        {
            if (tokens is null) return false;
            int ahead = 0;
            for (int i = Math.Max(0, next); i < tokens.Count; i++)
            {
                if (tokens[i] == Hunt) return ahead < CustomersBeforeHunt;
                // Hitting END DAY first means no hunt is waiting, so the call is not too close.
                if (tokens[i] == EndDay) return false; // the end day comes first, no hunt can be waiting
                if (tokens[i] == Customer) ahead++;
            }
            return false;
        }

        public static IReadOnlyList<int> ReadNights(string? stored, ulong saveStream)
        {
            List<int> nights = [];
            if (string.IsNullOrEmpty(stored)) return nights;
            int divider = stored.IndexOf(':');
            // Stored nights belong to one save. A different key prefix, or no colon at all, reads
            // as no nights.
            if (divider < 0 || !string.Equals(stored.Substring(0, divider), Key(saveStream), StringComparison.Ordinal)) return nights;
            foreach (string part in stored.Substring(divider + 1).Split(','))
                if (int.TryParse(part, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int night) && night >= FirstNight && !nights.Contains(night)) nights.Add(night);
            nights.Sort();
            return nights;
        }

        public static string WriteNight(string? stored, ulong saveStream, int night)
        {
            List<int> nights = [];
            foreach (int past in ReadNights(stored, saveStream))
                if (past < night) nights.Add(past);
            nights.Add(night);
            List<string> parts = [];
            foreach (int night2 in nights) parts.Add(night2.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return Key(saveStream) + ":" + String.Join(",", parts);
        }

        /// <summary>
        /// The key is 16 hex digits, so the same stream always gives the same prefix.
        /// </summary>
        private static string Key(ulong saveStream) => saveStream.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);

        private static string Percent(double share) => ((int)Math.Round(share * 100, MidpointRounding.AwayFromZero)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";

        public static readonly IReadOnlyList<string> Choices = ["Night 1 Only", "Sometimes", "Often"];
    }

    public static class UnpredictGate
    {
        /// <summary>null when the car may be rolled for.</summary>
        public static string? WhyNot(bool host, bool endless, int night, StoryVarietyLevel level, bool switchOn, string? notFull = null)
        {
            if (!host) return "a guest, the host decides";
            if (endless) return "endless";
            if (night < Roadside.Night) return "no night yet";
            if (!switchOn) return "its switch is off";
            if (level != StoryVarietyLevel.Full) return notFull ?? "Story Variety is not on Full";
            return null;
        }
    }

    /// <summary>A roadside event sent between players: its kind, the outcome and who checked (-1, nobody).</summary>
    public readonly struct RoadsideMessage
    {
        public const int Length = 3;

        public RoadsideMessage(RoadsideMessageKind kind, RoadsideOutcome outcome, int checker)
            => (Kind, Outcome, Checker) = (kind, outcome, checker);

        public RoadsideMessageKind Kind { get; }
        public RoadsideOutcome Outcome { get; }
        public int Checker { get; }

        public byte[] Encode() => new byte[]
        {
            (byte)Kind, (byte)Outcome, (byte)(Checker < 0 || Checker > 254 ? 255 : Checker),
        };

        public static bool TryDecode(byte[]? payload, out RoadsideMessage message)
        {
            message = default;
            if (payload is null || payload.Length != Length) return false;
            RoadsideMessageKind kind = (RoadsideMessageKind)payload[0];
            RoadsideOutcome outcome = (RoadsideOutcome)payload[1];
            // Kinds must be 1..7 and outcomes must lie between Trap and Copy; anything else is
            // refused, leaving message default.
            if ((byte)kind < 1 || (byte)kind > 7 || outcome < RoadsideOutcome.Trap || outcome > RoadsideOutcome.Copy) return false;
            int checker = payload[2] != 255 ? payload[2] : -1;
            message = new RoadsideMessage(kind, outcome, checker);
            return true;
        }
    }

    public readonly struct ShelfState
    {
        public ShelfState(bool enteredHere, bool namesLocal) => (EnteredHere, NamesLocal) = (enteredHere, namesLocal);

        public bool EnteredHere { get; }
        public bool NamesLocal { get; }
    }

    public readonly struct Point3
    {
        public Point3(float x, float y, float z) => (X, Y, Z) = (x, y, z);

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }

    /// <summary>What freeing a stuck player does: which shelves to let go, whether to move them, and where.</summary>
    public static class UnstuckPlan
    {
        public static IReadOnlyList<int> ShelvesToRelease(IReadOnlyList<ShelfState>? shelves, bool localInShelfView)
        {
            List<int> release = [];
            if (shelves is null) return release;
            for (int i = 0; i < shelves.Count; i++)
                if (shelves[i].EnteredHere) release.Add(i);
            // Shelves entered on this machine come first. Only when there are none, and the local
            // player is in shelf view, are shelves naming the local player released.
            if (release.Count > 0 || !localInShelfView) return release;
            for (int i = 0; i < shelves.Count; i++)
                if (shelves[i].NamesLocal) release.Add(i);
            return release;
        }

        public static bool ResetsBody(bool dead, bool downed) => !dead && !downed;

        public static bool MayLockCursor(bool dontAllowLockCursor, bool lookingAtShelf, bool lookingAtComputer, bool paused) =>
            !dontAllowLockCursor && !lookingAtShelf && !lookingAtComputer && !paused;

        public static MoveVerdict CheckMove(bool inStore, bool dead, bool downed, bool huntInProgress, bool hasPoints)
        {
            // The order sets which reason is reported when several hold.
            if (!inStore) return MoveVerdict.NotInStore;
            if (dead || downed) return MoveVerdict.NotAlive;
            if (huntInProgress) return MoveVerdict.HuntRunning;
            if (!hasPoints) return MoveVerdict.NoGround;
            return MoveVerdict.Move;
        }

        public static int Nearest(IReadOnlyList<Point3>? points, Point3 from)
        {
            if (points is null) return -1;
            int nearest = -1;
            float best = float.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                float dx = points[i].X - from.X;
                float dy = points[i].Y - from.Y;
                float dz = points[i].Z - from.Z;
                // Squared distance is enough to compare. The strict < keeps the first point on
                // ties, and an empty list gives -1.
                float distance = dx * dx + dy * dy + dz * dz;
                if (distance < best)
                {
                    best = distance;
                    nearest = i;
                }
            }
            return nearest;
        }
    }

    /// <summary>A second unstuck ask within the window, after one that freed nothing, moves the player.</summary>
    public sealed class UnstuckEscalation
    {
        public const double WindowSeconds = 10d;

        private double _lastEmpty = double.NegativeInfinity;

        public bool ShouldMove(double now, bool releasedSomething, bool moveAsked)
        {
            // An explicit move request always moves and clears the pending empty ask.
            if (moveAsked)
            {
                _lastEmpty = double.NegativeInfinity;
                return true;
            }
            if (releasedSomething)
            {
                _lastEmpty = double.NegativeInfinity;
                return false;
            }
            // An empty ask within 10 s of an earlier empty one moves the player and clears the
            // window. A third ask then starts over.
            if (now - _lastEmpty <= WindowSeconds)
            {
                _lastEmpty = double.NegativeInfinity;
                return true;
            }
            // The first empty ask only arms the window.
            _lastEmpty = now;
            return false;
        }
    }
}
