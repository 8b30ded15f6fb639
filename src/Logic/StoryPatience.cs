using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic
{
    /*
       How long a customer waits in the queue before walking out, once
       walkouts are on for the night. Customers the story needs at the
       counter never walk out.

       Two levers, both per save:

         FromNightChoices  - the night walkouts turn on from, with Story
                             Variety at Full
         Off               - leaves the queue clock as the game ships it
    */
    public static class StoryPatience
    {
        // The night walkouts start from when the choice is not understood.
        public const int DefaultFromNight = 6;

        /// <summary>
        /// Compared case-insensitively after trimming, so "off" or " Off " also turns walkouts off.
        /// </summary>
        public const string OffChoice = "Off";

        // Off first, then nights 1 to 13
        public static readonly IReadOnlyList<string> FromNightChoices = BuildChoices();

        // Off is 0; anything unreadable or outside 1..13 is the default night
        public static int ParseFromNight(string choice)
        {
            string text = choice?.Trim();
            if (string.Equals(text, OffChoice, StringComparison.OrdinalIgnoreCase)) return 0;
            // NumberStyles.None refuses signs, spaces inside, and thousands separators, so "+6" or
            // "-1" falls back to the default night rather than parsing.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int night)) return DefaultFromNight;
            // Only nights 1 to 13 are accepted; 0 is reserved for Off, and 14 or more is treated
            // as unreadable and also falls back to the default night.
            if (night < 1 || night > 13) return DefaultFromNight;
            return night;
        }

        // A floor and a ceiling for the patience, in seconds.
        public const float FloorSeconds = 45f;
        public const float CeilingSeconds = 360f;

        // Extra patience per night short of the last story night, capped at
        // MostGrace.
        public const double GracePerNight = 0.07;
        public const double MostGrace = 1.6;

        // One seeded draw between low and high, read in the same two lines
        // whichever part of the rule is being drawn.
        private static double Between(ulong stream, double low, double high)
        {
            // Next(10001) gives 0..10000, so the fraction runs from 0 to 1 inclusive and both ends
            // can be drawn. For example, 0.8..1.2 can land exactly on 1.2. A fresh SeededRandom
            // per call means the same stream always gives the same value.
            return low + (high - low) * new SeededRandom(stream).Next(10001) / 10000d;
        }

        /// <summary>
        /// The list order is what a menu shows: Off at index 0, then "1" to "13".
        /// </summary>
        private static IReadOnlyList<string> BuildChoices()
        {
            List<string> list = new List<string> { OffChoice };
            for (int night = 1; night <= 13; night++)
            {
                list.Add(night.ToString(CultureInfo.InvariantCulture));
            }

            return list;
        }

        /*
           The customers who never take the queue clock: the exempt
           identities, the people the story beats anchor, and the names the
           game itself writes.
        */
        public static readonly IReadOnlyList<string> NeverWalkOut = BuildNeverWalkOut();

        /// <summary>
        /// The list is built once, at type initialisation. A name is kept only the first time it
        /// appears across the three sources, so duplicates are dropped.
        /// </summary>
        private static IReadOnlyList<string> BuildNeverWalkOut()
        {
            List<string> list = new List<string>();
            AddAll(IdentityFlips.Exempt, list);
            AddAll(StoryBeats.AnchoredPeople, list);
            AddAll(StoryPeople.NamedByTheGame, list);
            return list;
        }

        private static void AddAll(IEnumerable<string> names, List<string> list)
        {
            foreach (string name in names)
            {
                // List.Contains makes this quadratic, which is acceptable for a short list built
                // once. The comparison is ordinal and case-sensitive.
                if (!list.Contains(name)) list.Add(name);
            }
        }

        /*
           Whether walkouts are on for this night: not endless, variety at
           Full, from the chosen night on, and not on a night that has a
           patience rule of its own.
        */
        public static bool GivesBar(int night, bool endless, StoryVarietyLevel level, int fromNight)
        {
            // A fromNight of 0 (Off) never gives a bar. A night with its own PatienceRule is left
            // to that rule, so the two clocks never both apply.
            return !endless
                && level == StoryVarietyLevel.Full
                && fromNight > 0
                && night >= fromNight
                && !PatienceRule.HasPatience(night, false);
        }

        /*
           The reason a customer never walks out, or null when they may.
        */
        public static string WhyNot(PatienceCustomer customer)
        {
            // The checks run in order, and the first match gives the reason. A null customer
            // counts as exempt, so callers never start a clock for nobody.
            if (customer == null) return "nobody";
            if (customer.IsThief) return "a thief";
            if (customer.InCar) return "a driver";
            if (customer.ScriptedEnding) return "the story runs something when they leave";
            if (customer.OwnItems) return "the story picked what they buy";
            if (customer.TalksFirst) return "they come in with something to say";
            foreach (string name in customer.Names ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                string person = StoryPeople.PersonOf(name.Trim());
                foreach (string exempt in NeverWalkOut)
                {
                    // A match works in either direction. For example, "Ann" matches the exempt
                    // "Ann Lee" through the second test, and "Ann Lee Jr" matches the exempt "Ann
                    // Lee" through the first test. The trailing space stops "Ann" from matching
                    // "Anna".
                    if (person.StartsWith(exempt, StringComparison.Ordinal)
                        || exempt.StartsWith(person + " ", StringComparison.Ordinal))
                    {
                        return exempt + " is part of the story";
                    }
                }
                // This runs per name, after the exempt list has been checked for that name, so an
                // exempt match is reported ahead of a story link.
                if (customer.StoryLinked != null && customer.StoryLinked.Invoke(person))
                {
                    return person + " is someone the story leans on";
                }
            }
            return null;
        }

        // Pure
        public static double Grace(int night)
        {
            // From the last night on, there is no extra grace. Before that, for example, night 10
            // gives 1 + 0.07 * 3 = 1.21. Night 4 would give 1.63, which is capped at 1.6.
            if (night >= StoryVariety.LastNight) return 1d;
            return Math.Min(MostGrace, 1d + GracePerNight * (StoryVariety.LastNight - night));
        }

        /*
           How much the customer's voice stretches or shortens their
           patience: the register first, then the quirk.
        */
        public static double Temper(Voice voice)
        {
            // A null voice is read as the default voice, so the result is never undefined.
            if (voice == null) voice = Voice.Default;
            double register;
            switch (voice.Register)
            {
                case Register.Elderly: register = 1.3; break;
                case Register.Friendly: register = 1.15; break;
                case Register.Nervous: register = 1.1; break;
                case Register.Broken: register = 1.05; break;
                case Register.Formal: register = 1d; break;
                case Register.Flirty: register = 0.9; break;
                case Register.Young: register = 0.85; break;
                case Register.Blunt: register = 0.75; break;
                default: register = 1d; break;
            }

            switch (voice.Quirk)
            {
                // Hic adds a flat 0.25, while the other quirks scale the register. For example,
                // Blunt with Hic gives 1.0, but Blunt with Shout gives 0.6.
                case Quirk.Hic: return register + 0.25;
                case Quirk.Shout: return register * 0.8;
                case Quirk.Giggle: return register * 0.9;
                default: return register;
            }
        }

        // How the customer talks, read from the donor dialogue when the
        // roster or the consequence content knows the speaker.
        public static Voice VoiceOf(string dialogueId)
        {
            if (string.IsNullOrEmpty(dialogueId)) return Voice.Default;
            CustomerSpec spec = CustomerRoster.Find(dialogueId) ?? ConsequenceContent.FindSpeaker(dialogueId);
            // The voice comes from the donor dialogue when a spec is found, and from the id itself
            // otherwise.
            return CopyVoices.For(spec != null ? spec.DonorDialogueId : dialogueId);
        }

        /*
           Seconds of patience for one customer, from the vanilla seconds
           the game already draws between the night's two numbers.

           Scaled by the night's grace, the customer's temper, and three
           seeded draws so every client agrees and a save plays back:

             save     - per person across the save, 0.8..1.2
             queue    - one draw for the whole night's queue, 0.88..1.12
             customer - per person on this night, 0.9..1.1

           Clamped to 45..360 seconds.
        */
        public static float Seconds(float vanillaSeconds, int night, Voice voice, string person, ulong saveStream, ulong nightSeed)
        {
            // A null person becomes the empty string, so the stream keys stay stable ("patience
            // "), and every unnamed customer shares one draw.
            if (person == null) person = string.Empty;
            // The save draw and the customer draw use the same key, "patience " + person, but fold
            // it into different seeds, so they differ. The queue key never includes the person, so
            // it is shared across the whole night.
            double taper = Between(StorySeed.Stream(saveStream, "patience " + person), 0.8, 1.2);
            double queue = Between(StorySeed.Stream(nightSeed, "patience queue"), 0.88, 1.12);
            double customer = Between(StorySeed.Stream(nightSeed, "patience " + person), 0.9, 1.1);

            // A negative vanilla value is treated as 0 and is then lifted to the floor. For
            // example, 100 s * 1.21 * 1.15 * 1.0 * 1.0 * 1.0 gives about 139 s.
            double value = Math.Max(0f, vanillaSeconds) * Grace(night) * Temper(voice) * taper * queue * customer;
            // The clamp runs last, so no product of the factors can leave the 45..360 range.
            return (float)Math.Max(FloorSeconds, Math.Min(CeilingSeconds, value));
        }
    }
}
