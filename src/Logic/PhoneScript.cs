/*
 * Describes one manager phone call and the night it can come on. It is set up through chained
 * builder calls that change the instance and return it. NightIn gives the night: fixed when the
 * call is not rolled, otherwise drawn from a generator seeded by the save stream and the call's
 * id, so the result depends only on those two.
 */
using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>A phone call from the manager.</summary>
    public sealed class PhoneScript
    {
        public string Id { get; }
        public int Lines { get; }
        public int FromNight { get; }

        public int OnlyNight { get; private set; }

        public bool Urgent { get; private set; }

        public int RollTo { get; private set; }

        public bool IsRolled => RollTo > 0;

        /// <summary>1 in this many save slots skips this rolled call outright.</summary>
        public int SkipOneIn { get; private set; }

        public PhoneScript(string id, int lines, int fromNight)
        {
            Id = id;
            Lines = lines;
            FromNight = fromNight;
        }

        public PhoneScript OnNight(int night)
        {
            OnlyNight = night;
            return this;
        }

        public IReadOnlyList<string> AfterIds { get; private set; } = Array.Empty<string>();

        public PhoneScript After(params string[] ids)
        {
            AfterIds = ids ?? Array.Empty<string>();
            return this;
        }

        public PhoneScript Pressing()
        {
            Urgent = true;
            return this;
        }

        public PhoneScript RolledUpTo(int lastNight, int skipOneIn)
        {
            RollTo = lastNight;
            SkipOneIn = skipOneIn;
            return this;
        }

        public int NightIn(ulong saveStream)
        {
            if (!IsRolled) return OnlyNight > 0 ? OnlyNight : FromNight;
            var rng = new SeededRandom(StorySeed.Stream(saveStream, "phone " + Id));
            // The skip draw comes first: Next(SkipOneIn) landing on 0 gives -1. Otherwise the
            // night is drawn from FromNight to RollTo inclusive, for example 6 to 9, and
            // reordering the draws would change which night a stream yields.
            return SkipOneIn > 1 && rng.Next(SkipOneIn) == 0 ? -1 : FromNight + rng.Next(RollTo - FromNight + 1);
        }

        public override string ToString() => Id + ", " + Lines + " lines from night " + FromNight;
    }
}
