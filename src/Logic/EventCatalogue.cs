using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// Which schedule atlas slots come back as random events.
    /// </summary>
    public static class EventCatalogue
    {
        /// <summary>What each reprisable atlas slot is.</summary>
        private readonly struct Reprise
        {
            public Reprise(int slot, int firstNight, bool oncePerSave, bool ringsPhone, int weight)
            {
                Slot = slot;
                FirstNight = firstNight;
                OncePerSave = oncePerSave;
                RingsPhone = ringsPhone;
                Weight = weight;
            }

            public int Slot { get; }
            public int FirstNight { get; }
            public bool OncePerSave { get; }
            public bool RingsPhone { get; }
            public int Weight { get; }
        }

        /// <summary>
        /// Each entry lists its slot, first night, once per save, rings phone and weight.
        /// </summary>
        private static readonly Reprise[] Reprises =
        {
            new Reprise(2, 3, false, false, 3),
            new Reprise(4, 5, false, true, 2),
            new Reprise(3, 6, true, false, 2),
            new Reprise(9, 10, false, true, 2),
        };

        /// <summary>Atlas slots whose restatement may ring the telephone or speak the code.</summary>
        private static readonly int[] PhoneSlots = { 4, 5, 6, 7, 9, 10 };

        public const int FlickeringLightsSlot = 2;

        public const int PlayerDoppelgangerSlot = 3;
        public const int RatInfestationSlot = 4;
        public const int RoachInfestationSlot = 9;

        public const int FirstAtlasSlot = 1;

        /// <summary>Prefix of the ids given to atlas slots' events.</summary>
        public const string IdPrefix = "atlas";

        public static IReadOnlyList<RandomEventSpec> FromAtlas(int atlasLength, int day)
        {
            return FromAtlas(atlasLength, day, true);
        }

        /// <summary>
        /// A Normal night's reprises: every slot inside the atlas except the
        /// night's own. One whose restatement rings the phone is withheld when
        /// the phone is not allowed.
        /// </summary>
        public static IReadOnlyList<RandomEventSpec> FromAtlas(int atlasLength, int day, bool allowPhone)
        {
            var specs = new List<RandomEventSpec>();
            foreach (var reprise in Reprises)
            {
                // A slot is only offered when it lies inside the atlas and is not tonight's own
                // slot.
                if (reprise.Slot >= atlasLength || reprise.Slot == day)
                {
                    continue;
                }
                if (reprise.RingsPhone && !allowPhone)
                {
                    continue;
                }
                specs.Add(new RandomEventSpec(
                    IdFor(reprise.Slot),
                    reprise.Slot,
                    reprise.OncePerSave,
                    reprise.FirstNight - 1,
                    999999,
                    reprise.Weight));
            }
            return specs;
        }

        /// <summary>
        /// The chaos mode's random events: the same restatements as a Normal
        /// night, eligible from the first night. One that rings the phone is out.
        /// </summary>
        public static IReadOnlyList<RandomEventSpec> ForChaos()
        {
            var specs = new List<RandomEventSpec>();
            foreach (var reprise in Reprises)
            {
                if (reprise.RingsPhone)
                {
                    continue;
                }
                specs.Add(new RandomEventSpec(
                    IdFor(reprise.Slot),
                    reprise.Slot,
                    reprise.OncePerSave,
                    -1,
                    999999,
                    reprise.Weight));
            }
            return specs;
        }

        /// <summary>
        /// Whether an atlas slot's restatement may ring the telephone or speak
        /// the door code.
        /// </summary>
        public static bool RingsPhone(int atlasSlot)
        {
            return System.Array.IndexOf(PhoneSlots, atlasSlot) >= 0;
        }

        /// <summary>
        /// Nights 8, 11 and 13 are quiet nights.
        /// </summary>
        public static bool IsQuietNight(int night)
        {
            switch (night)
            {
                case 8:
                case 11:
                case 13:
                    return true;
            }
            return false;
        }

        public static string IdFor(int atlasSlot)
        {
            // For example, slot 4 gives "atlas4". TryParseSlot reverses this.
            return IdPrefix + atlasSlot;
        }

        public static bool TryParseSlot(string id, out int atlasSlot)
        {
            atlasSlot = 0;
            return id != null
                && id.StartsWith(IdPrefix, StringComparison.Ordinal)
                && int.TryParse(id.Substring(IdPrefix.Length), out atlasSlot)
                && atlasSlot >= 0;
        }
    }
}
