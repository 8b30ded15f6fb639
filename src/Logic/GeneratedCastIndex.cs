using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// Which generated variants a dialogue table holds, per body: how many consecutive slots are
    /// written from slot 0 and from the first variant slot.
    /// </summary>
    public sealed class GeneratedCastIndex
    {
        /// <summary>The index in use; empty until set.</summary>
        public static GeneratedCastIndex Current { get; set; } = new GeneratedCastIndex();

        /// <summary>
        /// Per body, the length of the run of copies from slot 0.
        /// </summary>
        private readonly Dictionary<string, int> _copies = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Per body, the length of the run of tells from FirstVariantSlot.
        /// </summary>
        private readonly Dictionary<string, int> _others = new Dictionary<string, int>(StringComparer.Ordinal);

        public static GeneratedCastIndex From(ContentTable dialogue)
        {
            GeneratedCastIndex index = new GeneratedCastIndex();
            if (dialogue == null)
            {
                return index;
            }
            HashSet<string> written = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> bodies = new HashSet<string>(StringComparer.Ordinal);
            foreach (ContentEntry entry in dialogue.Entries)
            {
                if (GeneratedCast.TryRead(entry.Name, out string body, out _))
                {
                    written.Add(entry.Name);
                    bodies.Add(body);
                }
            }
            foreach (string body in bodies)
            {
                // Runs stop at the first gap, so slots 0, 1 and 3 count as 2.
                index._copies[body] = Run(written, body, 0);
                index._others[body] = Run(written, body, GeneratedCast.FirstVariantSlot);
            }
            return index;
        }

        private static int Run(HashSet<string> written, string body, int first)
        {
            int count = 0;
            while (count < GeneratedCast.MaxTells && written.Contains(GeneratedCast.IdFor(body, first + count)))
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// A null or unknown body counts as having none.
        /// </summary>
        public int CopiesOf(string body) => _copies.TryGetValue(body ?? string.Empty, out int n) ? n : 0;

        public int OtherTellsOf(string body) => _others.TryGetValue(body ?? string.Empty, out int n) ? n : 0;

        /// <summary>What one customer may hold: a human the slots from 0, a doppelganger the slots from the first variant slot.</summary>
        public int TellsFor(bool doppel, string body) => !doppel ? CopiesOf(body) : OtherTellsOf(body);
    }
}
