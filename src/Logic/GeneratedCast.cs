using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overtime.Logic
{
    /// <summary>
    /// Generated dialogue variants for human and doppelganger customers, in an ID range above the shipped
    /// dialogue. Each body takes ten slots from Base + body * 10: copies at 0 to 3 and generated tells at 5 to 8.
    ///
    /// A human customer's tells are written against its own card. A doppelganger's tells are written against
    /// its card with every lie replaced by the human's value, and no tell speaks about a field that was a lie.
    /// </summary>
    public static class GeneratedCast
    {
        /// <summary>The first generated ID.</summary>
        public const int Base = 1_000;

        /// <summary>
        /// The first slot of the generated tells; slots 0 to 3 hold copies and slot 4 is never read
        /// as generated.
        /// </summary>
        public const int FirstVariantSlot = 5;

        /// <summary>Slots 5 through 8, one per tell.</summary>
        public const int MaxTells = 4;

        /// <summary>The last body ID read as a dialogue speaker.</summary>
        public const int LastBody = 899;

        /// <summary>
        /// Slot is added to body times ten: body "12", slot 5 gives 1000 + 125 = 1125. Throws on a
        /// body that is not an integer.
        /// </summary>
        public static string IdFor(string body, int slot)
        {
            int num = int.Parse(body, NumberStyles.Integer, CultureInfo.InvariantCulture);
            return (Base + (num * 10 + slot)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>True for a dialogue ID that belongs to a generated variant.</summary>
        public static bool TryRead(string id, out string body, out int slot)
        {
            body = null;
            slot = -1;
            // NumberStyles.None rejects signs and whitespace, so only plain digits are read; IDs
            // above 9999 are not generated.
            if (!int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out int n)
                || n < Base || n > 9_999)
            {
                return false;
            }
            int offset = n - Base;
            slot = offset % 10;
            // Slot 4 and slot 9 are outside both runs and are rejected.
            if ((slot >= MaxTells && slot < FirstVariantSlot) || slot >= FirstVariantSlot + MaxTells)
            {
                slot = -1;
                return false;
            }
            // Body 12 at slot 5 reads back from 1125 as offset 125, slot 5, body "12".
            body = (offset / 10).ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>True for any generated ID.</summary>
        public static bool IsCopy(string id) => TryRead(id, out _, out _);

        /// <summary>The spec of the body a generated ID rides, or null for anything else.</summary>
        public static CustomerSpec Speaker(string id)
        {
            if (!TryRead(id, out string body, out _))
            {
                return null;
            }
            // The spec carries the body only; the -1 and empty string fill fields that a generated
            // ID has no value for.
            return new CustomerSpec(id, body, -1, string.Empty);
        }

        /// <param name="dialogue">Dialogue_Export.json</param>
        /// <param name="records">The Last Resort Staff.json</param>
        /// <param name="misc">MiscDialogue_Export.json</param>
        /// <param name="exempt">Staff who get no generated variant, by full name.</param>
        public static GeneratedTables Build(
            ContentTable dialogue, ContentTable records, ContentTable misc,
            ISet<string> exempt)
        {
            if (dialogue == null) throw new ArgumentNullException(nameof(dialogue));
            if (records == null) throw new ArgumentNullException(nameof(records));
            if (misc == null) throw new ArgumentNullException(nameof(misc));

            GeneratedTables output = new GeneratedTables();
            TellWriter writer = new TellWriter();
            // Each body's faction label is read from this misc entry; without it every body has an
            // empty faction and is skipped.
            ContentEntry labels = misc.Find("EOD Report Descs");
            List<string> professions = Occupations(records);

            // The human body behind each card, keyed by the card's name, first wins.
            Dictionary<string, ContentEntry> humanCards = new Dictionary<string, ContentEntry>(StringComparer.Ordinal);
            List<(ContentEntry body, ContentEntry card, bool shipped)> bodies = new List<(ContentEntry, ContentEntry, bool)>();
            foreach (ContentEntry entry in dialogue.Entries)
            {
                // Only numeric bodies up to LastBody that have a greeting take part, so earlier
                // generated IDs are never read back in as bodies.
                if (!int.TryParse(entry.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int id)
                    || id > LastBody || entry.Find("Greeting1") == null)
                {
                    continue;
                }
                string faction = labels?.Find(entry.Name)?.Value ?? string.Empty;
                bool isHuman = faction.StartsWith("Human", StringComparison.Ordinal);
                bool isCopy = faction.StartsWith("Doppelganger", StringComparison.Ordinal);
                ContentEntry card = OwnRecord(entry, records);
                if (!isHuman && !isCopy || card == null)
                {
                    continue;
                }
                // Only the first human body per card name is kept as the source of truth for
                // copies of that card.
                if (isHuman && !humanCards.ContainsKey(card.Name))
                {
                    humanCards[card.Name] = entry;
                }
                // The third item is true for doppelgangers, named shipped in the loop below.
                bodies.Add((entry, card, isCopy));
            }

            // This runs after every human card is known, so a copy listed before its human still
            // finds it.
            foreach ((ContentEntry body, ContentEntry record, bool shipped) in bodies)
            {
                if (exempt != null && exempt.Contains(record.Name))
                {
                    continue;
                }
                CardFacts facts = CardFacts.Read(record);
                if (!shipped)
                {
                    Add(output, records, body.Name, record.Name, false,
                        body, writer.Candidates(facts, body, professions));
                    continue;
                }
                // The copy's lies are answered from the human's card, and tells on those fields are left out.
                if (!humanCards.TryGetValue(record.Name, out ContentEntry humanBody))
                {
                    continue;
                }
                // Null when the copy lies about a field the human card does not truthfully hold;
                // such a copy gets no variant.
                ContentEntry truthful = Told(body, humanBody, out HashSet<string> lies);
                if (truthful == null)
                {
                    continue;
                }
                List<Tell> told = new List<Tell>();
                foreach (Tell tell in writer.Candidates(facts, truthful, professions))
                {
                    // A copy keeps at most three tells, fewer than MaxTells.
                    if (!lies.Contains(tell.Key) && told.Count < 3)
                    {
                        told.Add(tell);
                    }
                }
                Add(output, records, body.Name, record.Name, true, truthful, told);
            }
            return output;
        }

        /// <param name="speaker">
        /// The card being spoken in character: a human's own card, or a copy's card with the lies
        /// replaced by the human's values (<see cref="Told"/>).
        /// </param>
        private static void Add(
            GeneratedTables tables, ContentTable records, string body, string person,
            bool shippedCopy, ContentEntry speaker, IReadOnlyList<Tell> tells)
        {
            List<Tell> chosen = new List<Tell>();
            foreach (Tell tell in tells)
            {
                // Tells past MaxTells are dropped; a body with none gets no variant and no rows.
                if (chosen.Count < MaxTells)
                {
                    chosen.Add(tell);
                }
            }
            if (chosen.Count == 0)
            {
                return;
            }
            GeneratedBody made = new GeneratedBody(body, person, shippedCopy, chosen);
            tables.Bodies.Add(made);
            for (int i = 0; i < chosen.Count; i++)
            {
                // Slot i maps to the body's i-th ID, as defined by GeneratedBody.
                string id = made.IdFor(i);
                // Each tell becomes its own dialogue entry spoken from the speaker's card, and the
                // row links its ID to the person and the tell's report.
                tables.Dialogue.Entries.Add(Tidy(CopyTells.CopyOf(speaker, id, chosen[i]), person, records));
                tables.Rows.Add((id, person, chosen[i].Report));
            }
        }

        /// <summary>
        /// Keeps each key once, drops the personal fields the record does not hold for this person, and
        /// answers the name with the person's first name.
        /// </summary>
        private static ContentEntry Tidy(ContentEntry entry, string person, ContentTable records)
        {
            ContentEntry tidy = new ContentEntry(entry.Name);
            HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
            foreach (ContentValue value in entry.Values)
            {
                // The first value for a key wins; later duplicates are dropped.
                if (!done.Add(value.Key) || !OnTheRecord(value.Key, records))
                {
                    continue;
                }
                // "Name" becomes the first word of the full name, e.g. "Ann Lee" gives "Ann".
                string text = value.Key == "Name" ? person.Split(' ')[0] : value.Value;
                tidy.Values.Add(new ContentValue(value.Key, text));
            }
            return tidy;
        }

        /// <summary>
        /// Keys that name no card person, or a person with no card, are kept.
        /// </summary>
        private static bool OnTheRecord(string key, ContentTable records)
        {
            string personKey = CardPerson(key);
            if (personKey == null)
            {
                return true;
            }
            ContentEntry card = records.Find(personKey);
            if (card == null)
            {
                return true;
            }
            // Strips the person and space, then one trailing character; the field read is what
            // remains.
            string field = key.Substring(personKey.Length + 1);
            field = field.Substring(0, field.Length - 1);
            // A photo key is kept when the card has a PHOTO ID entry at all, even an empty one.
            if (field == "Photo")
            {
                return card.Find("PHOTO ID") != null;
            }
            return !string.IsNullOrWhiteSpace(card.Find(field)?.Value);
        }

        /// <summary>
        /// The copy's card with every "&lt;WRONG&gt;" value replaced by the human card's value; the replaced
        /// keys come back in <paramref name="lies"/>. Null where the human's card has nothing true for one of them.
        /// </summary>
        private static ContentEntry Told(ContentEntry copy, ContentEntry human, out HashSet<string> lies)
        {
            lies = new HashSet<string>(StringComparer.Ordinal);
            ContentEntry told = new ContentEntry(copy.Name);
            foreach (ContentValue value in copy.Values)
            {
                if (value.Value != null && value.Value.StartsWith("<WRONG>", StringComparison.Ordinal))
                {
                    string truth = human.Find(value.Key)?.Value;
                    if (string.IsNullOrWhiteSpace(truth) || truth.StartsWith("<WRONG>", StringComparison.Ordinal))
                    {
                        return null; // the human's own card lies here or does not say: nothing true to tell
                    }
                    lies.Add(value.Key);
                    told.Values.Add(new ContentValue(value.Key, truth));
                }
                else
                {
                    // Values that are not lies are copied unchanged, nulls included.
                    told.Values.Add(new ContentValue(value.Key, value.Value));
                }
            }
            return told;
        }

        /// <summary>The Last Resort Staff.json card a speaker's dialogue names, or null.</summary>
        public static ContentEntry OwnRecord(ContentEntry speaker, ContentTable records)
        {
            string claimed = CopyTells.Plain(speaker.Find("Name")?.Value)?.Trim();
            if (string.IsNullOrEmpty(claimed))
            {
                return null;
            }
            foreach (ContentValue value in speaker.Values)
            {
                string person = CardPerson(value.Key);
                // The claimed name matches the card person's first word or the whole name.
                if (person == null || person.Split(' ')[0] != claimed && person != claimed)
                {
                    continue;
                }
                if (records.Find(person) != null)
                {
                    return records.Find(person);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the text before the last occurrence of the first matching suffix; a suffix at
        /// index 0 leaves no person and does not count.
        /// </summary>
        private static string CardPerson(string key)
        {
            if (key == null)
            {
                return null;
            }
            string[] suffixes = { " Photo", " STATUS", " DOB", " DESC" };
            foreach (string suffix in suffixes)
            {
                int at = key.LastIndexOf(suffix, StringComparison.Ordinal);
                if (at > 0)
                {
                    return key.Substring(0, at);
                }
            }
            return null;
        }

        /// <summary>
        /// Collects every "OCCUPATION:" description across all cards, duplicates included, in table
        /// order.
        /// </summary>
        private static List<string> Occupations(ContentTable records)
        {
            List<string> found = new List<string>();
            foreach (ContentEntry entry in records.Entries)
            {
                foreach (ContentValue value in entry.Values)
                {
                    string text = CopyTells.Plain(value.Value);
                    if (value.Key.StartsWith("DESC", StringComparison.Ordinal) && text != null
                        && text.StartsWith("OCCUPATION:", StringComparison.Ordinal))
                    {
                        found.Add(text.Substring("OCCUPATION:".Length).Trim());
                    }
                }
            }
            return found;
        }
    }
}
