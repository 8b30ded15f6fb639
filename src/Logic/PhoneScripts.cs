/*
 * Catalogues the mod's phone calls and picks tonight's. Eligible filters the catalogue by night,
 * spent ids, rolled nights and required events. ForNight and ForPlan then choose from that list,
 * with urgent scripts jumping ahead whenever a happened check is given. Find resolves any id, also
 * searching the other content catalogues. The remaining helpers time a call, build preference
 * keys, count lines already read and decide whether the phone may ring.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic
{
    /// <summary>Which calls this night can have, and the one that is taken.</summary>
    public static class PhoneScripts
    {
        /// <summary>
        /// A call's Length is (lines - 1) * 4 + 6 seconds, so a five-line call takes 22 s.
        /// </summary>
        public const float SecondsBetweenLines = 4f;
        public const float SecondsAfterLastLine = 6f;
        /// <summary>
        /// ForNight gives a call only when its roll is below this value.
        /// </summary>
        public const double NightChance = 0.5;
        public const float RingTimeoutSeconds = 150f;
        public const string DoubleShiftId = "ManagerDoubleShift";
        /// <summary>
        /// RingForJoiner stops once a ring has run 135 s, which is this much short of
        /// RingTimeoutSeconds.
        /// </summary>
        public const float JoinerSlackSeconds = 15f;

        public static readonly PhoneScript Owed = new PhoneScript("ManagerOwed", 4, 3);

        public static readonly IReadOnlyList<PhoneScript> All = new[]
        {
            new PhoneScript(DoubleShiftId, lines: 5, fromNight: 3),
            new PhoneScript("ManagerDumpster", lines: 4, fromNight: 4),
            new PhoneScript("WrongNumber", lines: 4, fromNight: 5),
            new PhoneScript("ForestVoice", lines: 3, fromNight: 7),
            new PhoneScript("NadineBudd", lines: 5, fromNight: 10).OnNight(10).After("310|311|312|373").Pressing(),
            new PhoneScript("WrongNumber2", lines: 5, fromNight: 6).After("WrongNumber").Pressing(),
            new PhoneScript("WrongNumber3", lines: 5, fromNight: 7).After("WrongNumber2").Pressing(),
            new PhoneScript("LindaMarsh", lines: 5, fromNight: 5).After("313").Pressing(),
            new PhoneScript("ManagerErnie", lines: 5, fromNight: 6).RolledUpTo(9, 5).Pressing(),
            new PhoneScript("IreneCastle", lines: 5, fromNight: 3),
            new PhoneScript("ManagerOvertime", lines: 4, fromNight: 6),
            new PhoneScript("SilentCall", lines: 4, fromNight: 6),
            new PhoneScript("EarlDobbs", lines: 4, fromNight: 4).After("322|323"),
        };

        public static bool EndgameTakesTheNight(PhoneScript tonight, bool tonightIsOwed, bool endgameMajor)
        {
            // True when there is no call tonight, the endgame is major, or tonight's call is
            // neither urgent nor owed; otherwise an urgent or owed call keeps the night.
            return tonight == null || endgameMajor || !tonight.Urgent && !tonightIsOwed;
        }

        /// <summary>
        /// The slot comes first, so slot 2 and id X give "2OvertimePhone.X".
        /// </summary>
        public static string FlagKey(int saveSlot, string id) => saveSlot.ToString(CultureInfo.InvariantCulture) + "OvertimePhone." + id;

        /// <summary>Length of a call along the script's own rhythm. Zero when the script is unknown.</summary>
        public static float Length(PhoneScript script) => script == null ? 0f : (script.Lines - 1) * SecondsBetweenLines + SecondsAfterLastLine;

        public static PhoneScript Find(string id)
        {
            foreach (var script in All)
            {
                if (string.Equals(script.Id, id, StringComparison.Ordinal)) return script;
            }
            if (string.Equals(Owed.Id, id, StringComparison.Ordinal)) return Owed;

            // Built-in calls and Owed win over the other catalogues; after that, the first
            // catalogue that knows the id wins, and null means none does.
            return ConsequenceContent.FindCall(id) ?? EndgameContent.FindCall(id) ?? SetPieceContent.FindCall(id) ?? StoryArcBook.FindCall(id) ?? DoorContent.FindCall(id);
        }

        public static IReadOnlyList<PhoneScript> Eligible(int night, bool endless, Func<string, bool> spent) => Eligible(night, endless, spent, null);

        public static IReadOnlyList<PhoneScript> Eligible(int night, bool endless, Func<string, bool> spent, Func<string, bool> happened) => Eligible(night, endless, spent, happened, null);

        public static IReadOnlyList<PhoneScript> Eligible(int night, bool endless, Func<string, bool> spent, Func<string, bool> happened, ulong? saveStream)
        {
            var list = new List<PhoneScript>();
            // Endless runs get no calls; Owed is not in All, so it is never returned here.
            if (endless) return list;

            foreach (var script in All)
            {
                if (night < script.FromNight) continue;
                if (script.OnlyNight > 0 && night != script.OnlyNight) continue;
                if (spent?.Invoke(script.Id) == true) continue;
                if (script.IsRolled)
                {
                    // A rolled script without a save stream is left out; with one, it stays
                    // eligible from its drawn night onward until it is spent.
                    var chosen = saveStream == null ? -1 : script.NightIn(saveStream.Value);
                    if (chosen < 0 || night < chosen) continue;
                }

                var fired = true;
                // Every AfterIds entry must have happened, each passed whole to ArcGate.Happened;
                // a script with no entries has no condition.
                foreach (var after in script.AfterIds)
                {
                    if (!ArcGate.Happened(after, happened)) { fired = false; break; }
                }
                if (fired) list.Add(script);
            }
            return list;
        }

        public static PhoneScript ForNight(int night, bool endless, Func<string, bool> spent, double roll, Func<int, int> pick) => ForNight(night, endless, spent, null, roll, pick);

        public static PhoneScript ForNight(int night, bool endless, Func<string, bool> spent, Func<string, bool> happened, double roll, Func<int, int> pick) => ForNight(night, endless, spent, happened, roll, pick, null);

        public static PhoneScript ForNight(int night, bool endless, Func<string, bool> spent, Func<string, bool> happened, double roll, Func<int, int> pick, ulong? saveStream)
        {
            var eligible = Eligible(night, endless, spent, happened, saveStream);

            foreach (var script in eligible)
            {
                // The first urgent script in catalogue order wins without a roll, but only when
                // happened is supplied, so the overloads without it never force one.
                if (script.Urgent && happened != null) return script;
            }

            if (roll >= NightChance) return null;
            if (eligible.Count == 0) return null;

            // A missing or out-of-range pick falls back to the first eligible script.
            var index = pick == null ? 0 : pick(eligible.Count);
            if (index < 0 || index >= eligible.Count) index = 0;
            return eligible[index];
        }

        public static int LinesIn(IEnumerable<string> keys)
        {
            if (keys == null) return 0;
            var set = new HashSet<string>(keys, StringComparer.Ordinal);
            var read = 0;
            while (set.Contains(LineKey(read + 1))) read++;
            return read;
        }

        public static string LineKey(int line) => "ChatDialogue" + line.ToString(CultureInfo.InvariantCulture);

        public static PhoneScript ForPlan(int night, bool endless, Func<string, bool> spent, bool call, string wanted, Func<int, int> pick) => ForPlan(night, endless, spent, null, call, wanted, pick);

        public static PhoneScript ForPlan(int night, bool endless, Func<string, bool> spent, Func<string, bool> happened, bool call, string wanted, Func<int, int> pick) => ForPlan(night, endless, spent, happened, call, wanted, pick, null);

        public static PhoneScript ForPlan(int night, bool endless, Func<string, bool> spent, Func<string, bool> happened, bool call, string wanted, Func<int, int> pick, ulong? saveStream)
        {
            var eligible = Eligible(night, endless, spent, happened, saveStream);

            foreach (var script in eligible)
            {
                if (script.Urgent && happened != null) return script;
            }

            // Past the urgent check, a plan without a call gets none, and the wanted id is
            // preferred over pick when it is eligible.
            if (!call || eligible.Count == 0) return null;

            foreach (var script in eligible)
            {
                if (string.Equals(script.Id, wanted, StringComparison.Ordinal)) return script;
            }

            var index = pick == null ? 0 : pick(eligible.Count);
            return eligible[index < 0 || index >= eligible.Count ? 0 : index];
        }

        public static bool RingForJoiner(bool ringing, bool answered, float rungFor)
        {
            // A ring counts only while it is unanswered and has run under 135 s.
            return ringing && !answered && rungFor < RingTimeoutSeconds - JoinerSlackSeconds;
        }

        /// <param name="eventPlayed">Whether a house event (dumpster or pest) has been played this night.</param>
        /// <param name="phoneBusy">Whether a conversation is already showing on the phone.</param>
        /// <param name="huntActive">Whether a tray hunt has been heard ringing and not answered.</param>
        public static bool MayRing(bool eventPlayed, bool phoneBusy, bool huntActive, int occurrencesLeft)
        {
            const int minOccurrencesLeft = 2;
            // The phone needs a house event already played, an idle phone, no hunt, and an
            // occurrencesLeft of at least two.
            return eventPlayed && !phoneBusy && !huntActive && occurrencesLeft >= minOccurrencesLeft;
        }
    }
}
