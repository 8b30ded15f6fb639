using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /*
       Story Variety: Off, Light, Full, and Auto, which resolves per save to
       Light or Full by how far the host has played.

       The levers each level lets through:

                  Off   Light    Full
         replay    -     X        X
         tells     -     X        X
         order     -     X        X
         shuffle   -     -        X
         beats     -     -        X
    */
    public enum StoryVarietyLevel
    {
        Off,
        Light,
        Full,
        // Resolves per save; see Resolve for the rule.
        Auto
    }

    public static class StoryVariety
    {
        /// <summary>
        /// The order must match StoryVarietyLevel, because Parse and ChoiceFor both convert between
        /// index and enum.
        /// </summary>
        public static readonly IReadOnlyList<string> Choices = new[] { "Off", "Light", "Full", "Auto" };
        public const StoryVarietyLevel Default = StoryVarietyLevel.Auto;

        public const int LastNight = 13;

        // Case does not matter; unknown text is Auto.
        public static StoryVarietyLevel Parse(string choice)
        {
            var chosen = choice?.Trim();
            for (var i = 0; i < Choices.Count; i++)
            {
                if (string.Equals(Choices[i], chosen, StringComparison.OrdinalIgnoreCase)) return (StoryVarietyLevel)i;
            }

            return StoryVarietyLevel.Auto;
        }

        public static string ChoiceFor(StoryVarietyLevel level)
        {
            int index = (int)level;
            // An out-of-range enum value shows as "Auto" rather than throwing.
            return index < 0 || index >= Choices.Count ? Choices[(int)StoryVarietyLevel.Auto] : Choices[index];
        }

        /*
           Whether the host has finished the story, once something wires it.
        */
        public static System.Func<bool> HostFinishedStory { get; set; }

        /*
           The furthest night the host has played, capped at the last night:
           the last night when the story is finished, 0 when nothing is known.
        */
        public static int PlayedTo(bool finishedStory, int playedTo)
        {
            if (finishedStory) return LastNight;
            // A negative playedTo counts as 0, and anything past the last night is capped at 13.
            return playedTo >= 0 ? (playedTo <= LastNight ? playedTo : LastNight) : 0;
        }

        // Auto is Full on a night the host has already played to, Light
        // otherwise; any other choice is itself.
        public static StoryVarietyLevel Resolve(StoryVarietyLevel chosen, bool finishedStory, int playedTo, int night)
        {
            if (chosen != StoryVarietyLevel.Auto) return chosen;
            // Night 0 or below is always Light under Auto. For example, with playedTo 5, night 5
            // is Full and night 6 is Light.
            return night < 1 || PlayedTo(finishedStory, playedTo) < night
                ? StoryVarietyLevel.Light
                : StoryVarietyLevel.Full;
        }

        /*
           The reason Auto resolved the way it did, or null when the level is
           not Auto.
        */
        public static string AutoReason(StoryVarietyLevel chosen, int playedTo, int night)
        {
            if (chosen != StoryVarietyLevel.Auto) return null;
            // finishedStory is passed as false here, so this wording depends only on playedTo.
            var level = Resolve(chosen, false, playedTo, night);
            int played = PlayedTo(false, playedTo);
            var story = played >= LastNight
                ? "this host has finished the story"
                : played == 0
                ? "this host has not finished a night of the story yet"
                : $"this host has {(level == StoryVarietyLevel.Full ? string.Empty : "only ")}played to night {played}";
            return $"Auto is {ChoiceFor(level)} for night {night} because {story}";
        }

        /*
           Why the night is not on Full, or null when it is.
        */
        public static string WhyNotFull(StoryVarietyLevel chosen, int playedTo, int night)
        {
            if (Resolve(chosen, false, playedTo, night) == StoryVarietyLevel.Full) return null;
            if (chosen != StoryVarietyLevel.Auto) return $"Story Variety is {ChoiceFor(chosen)}";
            // This reuses AutoReason's sentence and drops its leading "Auto is ". It only runs for
            // Auto, so the string is never null here.
            return $"Story Variety is Auto, which is {AutoReason(chosen, playedTo, night)["Auto is ".Length..]}";
        }

        /*
           What each level lets through. Light carries the replay, the tells
           and the order; Full adds the doppelganger and human hunts and the
           story beats.
        */
        public static StoryLevers Levers(StoryVarietyLevel level,
                                         bool replay, bool tells, bool order, bool doppelOrHuman)
            => Levers(level, replay, tells, order, doppelOrHuman, true);

        public static StoryLevers Levers(StoryVarietyLevel level,
                                         bool replay, bool tells, bool order, bool doppelOrHuman, bool beats)
        {
            // Auto left unresolved counts as Light.
            if (level == StoryVarietyLevel.Auto) level = StoryVarietyLevel.Light;

            // These comparisons rely on the enum order Off < Light < Full.
            bool light = level >= StoryVarietyLevel.Light;
            bool full = level >= StoryVarietyLevel.Full;
            return new StoryLevers(light && replay, light && tells, light && order, full && doppelOrHuman, full && beats);
        }
    }

    /*
       Which lines Story Variety is letting through, as decided by Levers.
    */
    public readonly struct StoryLevers
    {
        public StoryLevers(bool replay, bool tells, bool order, bool doppelOrHuman)
            : this(replay, tells, order, doppelOrHuman, false) { }

        public StoryLevers(bool replay, bool tells, bool order, bool doppelOrHuman, bool beats)
        {
            Replay = replay;
            Tells = tells;
            Order = order;
            DoppelOrHuman = doppelOrHuman;
            Beats = beats;
        }

        public bool Replay { get; }
        public bool Tells { get; }
        public bool Order { get; }
        public bool DoppelOrHuman { get; }
        // The authored night stories (StoryBeats).
        public bool Beats { get; }

        // The levers that can change what a night offers.
        public bool ChangesTheQueue => Tells || Order || DoppelOrHuman || Beats;

        /// <summary>
        /// Replay alone does not count as changing the queue.
        /// </summary>
        public bool Any => Replay || ChangesTheQueue;

        public override string ToString()
        {
            var on = new List<string>();
            if (Replay) on.Add("replay");
            if (Tells) on.Add("tells");
            if (Order) on.Add("order");
            if (DoppelOrHuman) on.Add("doppel or human");
            if (Beats) on.Add("beats");
            return on.Count == 0 ? "nothing" : string.Join(", ", on);
        }
    }
}
