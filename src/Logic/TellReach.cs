using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /*
       How far a tell lies from the player, and which one of a night's tells
       is the nearest to find.
    */
    // Where a night's tell waits.
    //   Nowhere     - nothing could ever show it
    //   Unprompted  - the greeting itself; nothing is asked for
    //   Appearance  - a reaction to the customer's body
    //   EmotiScope  - the mood read
    //   Card        - the card handed over is the person's own
    //   Searched    - the person is named by the speaker and has to be searched
    public enum TellPlace : byte { Nowhere, Unprompted, Appearance, EmotiScope, Card, Searched }

    // One of a night's tells: where it lives and which record backs it. Pure.
    public sealed class TellSpot
    {
        public TellSpot(string key, TellPlace place, string person, string field, string recordLine)
        {
            Key = key;
            Place = place;
            Person = person;
            Field = field;
            RecordLine = recordLine;
        }

        public string Key { get; }
        public TellPlace Place { get; }
        public string Person { get; }    // whose record backs it
        public string Field { get; }     // Photo / STATUS / DOB / DESCn, where there is one
        public string RecordLine { get; }

        // Nothing placed it: the caller does not show it this night
        public bool Reached => Place != TellPlace.Nowhere;
    }

    public static class TellReach
    {
        /*
           The speaker's tells, each with where it lives: every line that
           starts with the wrong-fact marker.
        */
        public static List<TellSpot> Tells(ContentEntry speaker, string handed,
            Func<string, ContentEntry> records, bool computerAsks = true)
        {
            var spots = new List<TellSpot>();
            if (speaker == null) return spots;

            foreach (var entry in speaker.Values)
            {
                // The match is ordinal and case-sensitive, and a null value is skipped.
                if (entry.Value?.StartsWith("<WRONG>", StringComparison.Ordinal) != true) continue;
                spots.Add(Where(entry.Key, speaker, handed, records, computerAsks));
            }

            return spots;
        }

        /*
           The closest spot among those reached; null when none is.
        */
        public static TellSpot Best(IEnumerable<TellSpot> spots)
        {
            TellSpot best = null;
            foreach (TellSpot spot in spots ?? Array.Empty<TellSpot>())
            {
                if (spot == null || !spot.Reached) continue;
                // A strict less-than keeps the first spot found among equal ranks, so the order of
                // the input decides ties.
                if (best == null || Rank(spot.Place) < Rank(best.Place)) best = spot;
            }

            return best;
        }

        public static TellSpot Where(string key, ContentEntry speaker, string handed,
            Func<string, ContentEntry> records, bool computerAsks = true)
        {
            if (string.IsNullOrEmpty(key))
                return new TellSpot(key, TellPlace.Nowhere, null, null, null);

            // The greeting, or a "talks first" opener
            if (key == "Greeting1" || key.StartsWith("Forced Greeting", StringComparison.Ordinal))
                return new TellSpot(key, TellPlace.Unprompted, null, null, null);

            // The appearance reactions on the customer's own say-table
            if (Array.IndexOf(AppearanceKeys, key) >= 0)
                return new TellSpot(key, TellPlace.Appearance, null, key[..^1], null);

            // The mood read
            if (key == "Mood1")
                return new TellSpot(key, TellPlace.EmotiScope, null, null, null);

            // Otherwise only a record key the computer can ask about
            if (!computerAsks || !TryRecordKey(key, out string person, out string field))
                return new TellSpot(key, TellPlace.Nowhere, null, null, null);

            // A null records function or an unknown person gives no line, and the tell is placed
            // nowhere.
            string recordLine = RecordLine(records?.Invoke(person), field);
            if (recordLine == null)
                return new TellSpot(key, TellPlace.Nowhere, person, field, null);

            // A record that belongs to the card actually handed over is reachable without
            // searching anyone.
            if (string.Equals(person, handed, StringComparison.Ordinal))
                return new TellSpot(key, TellPlace.Card, person, field, recordLine);

            // Someone else's record: only reachable when the speaker names them
            if (!Named(person, speaker))
                return new TellSpot(key, TellPlace.Nowhere, person, field, recordLine);

            return new TellSpot(key, TellPlace.Searched, person, field, recordLine);
        }

        /*
           What reaching a spot takes, in words. Null for an unplaced tell.
        */
        public static string Words(TellSpot spot)
        {
            if (spot == null || !spot.Reached) return null;
            switch (spot.Place)
            {
                case TellPlace.Unprompted:
                    return "Says it at the register";
                case TellPlace.Appearance:
                    // Field is set for every Appearance spot that Where makes, but a TellSpot
                    // built elsewhere with a null field would throw here.
                    return $"Ask about the {spot.Field.ToLowerInvariant()}";
                case TellPlace.EmotiScope:
                    return "Check the EmotiScope";
                case TellPlace.Card:
                    return $"Ask {Question(spot)}";
                default:
                    return $"Search {spot.Person}, ask {Question(spot)}";
            }
        }

        static string Question(TellSpot spot)
        {
            switch (spot.Field)
            {
                case "Photo": return "about the photo";
                case "STATUS": return "the status";
                case "DOB": return "the date of birth";
            }

            // When the line has a label such as "Job: ...", the question uses the label. Otherwise
            // it quotes the line with any leading dashes and spaces removed.
            string line = CopyTells.Plain(spot.RecordLine)?.Trim() ?? string.Empty;
            int colon = line.IndexOf(':');
            if (colon > 0) return $"the {line[..colon].Trim().ToLowerInvariant()}";
            return $"about '{line.TrimStart('-', ' ')}'";
        }

        /*
           Splits a record key into its person and field: a DESC header has to
           be followed by a digit and more, the others by at least one digit.
        */
        public static bool TryRecordKey(string key, out string person, out string field)
        {
            person = null;
            field = null;

            foreach (var header in RecordFields)
            {
                // LastIndexOf with at > 0 requires a non-empty person before the header. For
                // example, "Ann Lee DESC21" gives person "Ann Lee" and field "DESC2".
                int at = key.LastIndexOf(header, StringComparison.Ordinal);
                if (at <= 0) continue;

                string number = key[(at + header.Length)..];
                if (header == " DESC")
                {
                    // Only the first digit after DESC names the field; the digits after it must
                    // still be present and be numeric.
                    if (number.Length < 2 || !AllDigits(number)) continue;
                    field = "DESC" + number[..1];
                }
                else
                {
                    if (number.Length < 1 || !AllDigits(number)) continue;
                    field = header.Trim();
                }

                person = key[..at];
                return true;
            }

            return false;
        }

        // The record's line for a field. For the photo it is the photo ordinal,
        // and -1 is no photo
        static string RecordLine(ContentEntry record, string field)
        {
            if (record == null) return null;
            if (field == "Photo")
            {
                string ordinal = record.Find("PHOTO ID")?.Value?.Trim();
                // A photo ordinal of "-1" or an empty one means there is no photo to ask about.
                return string.IsNullOrEmpty(ordinal) || ordinal == "-1" ? null : ordinal;
            }

            string line = record.Find(field)?.Value;
            return string.IsNullOrWhiteSpace(line) ? null : line;
        }

        /*
           Whether the speaker names the person: the name on the speaker's
           sheet, or the person's first word as a whole word in one of the
           speaker's lines.
        */
        static bool Named(string person, ContentEntry speaker)
        {
            if (speaker == null) return false;

            // Only the first word of the person's name is searched for in the lines, and the match
            // is case-sensitive.
            string family = person.Split(' ')[0];
            string name = CopyTells.Plain(speaker.Find("Name")?.Value)?.Trim();
            if (string.Equals(name, family, StringComparison.Ordinal)
                || string.Equals(name, person, StringComparison.Ordinal))
            {
                return true;
            }

            // A line that is the person's own record entry does not count
            foreach (var entry in speaker.Values)
            {
                if (entry.Value == null) continue;
                if (TryRecordKey(entry.Key, out var offered, out _)
                    && string.Equals(offered, person, StringComparison.Ordinal)) continue;
                if (Word(entry.Value, family)) return true;
            }

            return false;
        }

        static bool Word(string text, string word)
        {
            for (int at = text.IndexOf(word, StringComparison.Ordinal); at >= 0;
                 at = text.IndexOf(word, at + 1, StringComparison.Ordinal))
            {
                // A whole-word match needs a non-letter (or the edge of the string) on both sides,
                // so "Ann" does not match inside "Anna".
                bool before = at == 0 || !char.IsLetter(text[at - 1]);
                int after = at + word.Length;
                bool end = after >= text.Length || !char.IsLetter(text[after]);
                if (before && end) return true;
            }

            return false;
        }

        static bool AllDigits(string text)
        {
            foreach (char ch in text)
            {
                if (ch is < '0' or > '9') return false;
            }

            return true;
        }

        /// <summary>
        /// Lower is closer. Searched and anything unknown rank last, and Nowhere is filtered out
        /// before ranking.
        /// </summary>
        static int Rank(TellPlace place) => place switch
        {
            TellPlace.Unprompted => 0,
            TellPlace.Card => 1,
            TellPlace.Appearance => 2,
            TellPlace.EmotiScope => 3,
            _ => 4
        };

        // The appearance reaction keys
        static readonly string[] AppearanceKeys =
        {
            "Head1",
            "Limbs1",
            "Clothes1",
            "Movements1",
        };

        /// <summary>
        /// The leading space stops a person's name that happens to end in a header word from
        /// splitting wrongly, and it is removed by Trim for the field.
        /// </summary>
        static readonly string[] RecordFields = { " Photo", " STATUS", " DOB", " DESC" };
    }
}
