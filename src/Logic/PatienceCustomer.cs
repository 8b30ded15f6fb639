/*
 * Holds one customer's names and flags as settable properties, plus StoryLinked, a caller-supplied
 * test on a string; it has no logic of its own.
 */
using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    public sealed class PatienceCustomer
    {
        public IReadOnlyList<string> Names { get; set; } = System.Array.Empty<string>();
        public bool IsThief { get; set; }
        public bool InCar { get; set; }
        public bool ScriptedEnding { get; set; }
        public bool OwnItems { get; set; }
        public bool TalksFirst { get; set; }
        public Func<string, bool> StoryLinked { get; set; }
    }
}
