namespace Overtime.Logic;

using System;
using System.Globalization;
using System.Text;

/// <summary>One way of catching one customer: the key, the line to stamp and its report.</summary>
public sealed class Tell
{
    public Tell(TellKind kind, string key, string line, string report)
    {
        Kind = kind;
        Key = key;
        Line = line;
        Report = report;
    }

    /// <summary>Which kind of tell this is.</summary>
    public TellKind Kind { get; }

    /// <summary>The dialogue file's key.</summary>
    public string Key { get; }

    /// <summary>What the stamp says.</summary>
    public string Line { get; }

    /// <summary>The tell's report.</summary>
    public string Report { get; }

    public override string ToString() => Kind + " on " + Key;
}

/// <summary>The customer facts a tell is built from, cut once from the dealt record.</summary>
public sealed class CardFacts
{
    /// <summary>
    /// Built only through Read.
    /// </summary>
    private CardFacts(string person)
    {
        Person = person;
    }

    /// <summary>The record's name.</summary>
    public string Person { get; }

    /// <summary>
    /// False unless STATUS reads "Alive", case ignored, so a record without STATUS reads as not
    /// alive.
    /// </summary>
    public bool Alive { get; private set; }

    /// <summary>
    /// 0 when DOB is missing or rejected, as are Month and Day.
    /// </summary>
    public int Year { get; private set; }

    public int Month { get; private set; }

    public int Day { get; private set; }

    /// <summary>The occupation, from the DESC line that starts with OCCUPATION:.</summary>
    public string Occupation { get; private set; }

    /// <summary>The DESC index the occupation stood at.</summary>
    public int OccupationIndex { get; private set; }

    /// <summary>The record's feature lines, by DESC index.</summary>
    public System.Collections.Generic.IReadOnlyList<(int Index, string Text)> Features
    {
        get;
        private set;
    } = Array.Empty<(int Index, string Text)>();

    /// <summary>Cut from the card's own fields.</summary>
    public static CardFacts Read(ContentEntry record)
    {
        if (record == null) throw new ArgumentNullException(nameof(record));

        var facts = new CardFacts(record.Name);
        var features = new System.Collections.Generic.List<(int Index, string Text)>();

        foreach (var value in record.Values)
        {
            // Values are made plain before matching, so a non-breaking space or curly quote in the
            // card does not upset the prefix tests.
            var text = CopyTells.Plain(value.Value)?.Trim() ?? string.Empty;
            // Keys compare ordinally and case-sensitively. A DESC key needs a numeric suffix:
            // "DESC3" gives index 3, while a bare "DESC" is skipped.
            if (value.Key == "STATUS")
            {
                facts.Alive = string.Equals(text, "Alive", StringComparison.OrdinalIgnoreCase);
            }
            else if (value.Key == "DOB")
            {
                facts.ReadDate(text);
            }
            else if (value.Key.StartsWith("DESC", StringComparison.Ordinal)
                     && int.TryParse(value.Key.Substring(4), NumberStyles.Integer,
                         CultureInfo.InvariantCulture, out var index))
            {
                // A later OCCUPATION line overwrites an earlier one.
                if (text.StartsWith("OCCUPATION:", StringComparison.Ordinal))
                {
                    facts.Occupation = text.Substring("OCCUPATION:".Length).Trim();
                    facts.OccupationIndex = index;
                }
                else if (text.StartsWith("-", StringComparison.Ordinal))
                {
                    // "- Scar on left hand." becomes "Scar on left hand". DESC lines starting with
                    // neither OCCUPATION: nor a dash are ignored.
                    var feature = text.Substring(1).Trim().TrimEnd('.');
                    if (feature.Length > 0) features.Add((index, feature));
                }
            }
        }

        // By DESC index.
        features.Sort((a, b) => a.Index.CompareTo(b.Index));
        facts.Features = features;
        return facts;
    }

    private void ReadDate(string text)
    {
        // MM/DD/YYYY.
        var parts = text.Split('/');
        // If any part fails, Year, Month and Day all stay 0, since nothing is set until every
        // check passes. "07/04/1965" gives month 7, day 4, year 1965.
        if (parts.Length != 3
            || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var month)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var day)
            || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var year)
            || month < 1 || month > 12 || day < 1 || day > 31 || year < 1900 || year > 1999)
            return;
        Month = month;
        Day = day;
        Year = year;
    }
}

/// <summary>The tells for one customer and the text forms they are written in.</summary>
public static class CopyTells
{
    /// <summary>The placeholder game content ships empty lines with.</summary>
    public const string Wrong = "<WRONG>";

    /// <summary>The most features one line can weave in.</summary>
    public const int MaxFeatures = 2;

    /// <summary>The tells that can be written for one customer.</summary>
    public static System.Collections.Generic.IReadOnlyList<Tell> Candidates(
        CardFacts facts, ContentEntry speaker, System.Collections.Generic.IReadOnlyList<string> occupations)
        => new TellWriter().Candidates(facts, speaker, occupations);

    /// <summary>A copy of the speaker's record under a new id: the tell's line at its key,
    /// the tell's follow-on lines dropped, and every other value made plain.</summary>
    public static ContentEntry CopyOf(ContentEntry speaker, string id, Tell tell)
    {
        if (speaker == null) throw new ArgumentNullException(nameof(speaker));

        // Values keep the speaker's order.
        var copy = new ContentEntry(id);
        foreach (var value in speaker.Values)
        {
            if (tell != null && FollowsOn(value.Key, tell.Key)) continue;

            // The tell's line goes in as written; only the speaker's own values pass through
            // Plain.
            var text = tell != null && value.Key == tell.Key ? tell.Line : Plain(value.Value);
            copy.Values.Add(new ContentValue(value.Key, text));
        }

        return copy;
    }

    /// <summary>A key of the answer's length that shares its head and ends in 2 to 9, where the answer ends in <c>1</c>.</summary>
    private static bool FollowsOn(string key, string answer)
    {
        // Only an answer key ending in "1" has follow-ons, and only keys of its exact length
        // count. For "ASK1", "ASK2" to "ASK9" are dropped but "ASK10" is kept.
        if (answer == null || !answer.EndsWith("1", StringComparison.Ordinal) || key.Length != answer.Length)
            return false;
        var head = answer.Substring(0, answer.Length - 1);
        var last = key[key.Length - 1];
        return key.StartsWith(head, StringComparison.Ordinal) && last >= '2' && last <= '9';
    }

    /// <summary>A speaker that answers at the key: not empty and not the <c>&lt;WRONG&gt;</c> placeholder.</summary>
    internal static bool Answers(ContentEntry speaker, string key)
    {
        var text = speaker.Find(key)?.Value;
        // A missing key gives null and counts as not answering.
        return !string.IsNullOrWhiteSpace(text) && !text.StartsWith(Wrong, StringComparison.Ordinal);
    }

    /// <summary>False for a title that starts like one of the non-jobs.</summary>
    internal static bool IsAJob(string occupation)
    {
        foreach (var part in NotAJob)
        {
            // A prefix match, so "Retired teacher" is not a job.
            if (occupation.StartsWith(part, StringComparison.OrdinalIgnoreCase)) return false;
        }

        return true;
    }

    /// <summary>The other jobs a guest can claim: sayable job titles that are not student
    /// ones, not reserved, not the guest's own, each once.</summary>
    internal static System.Collections.Generic.List<string> OtherJobs(
        CardFacts facts, System.Collections.Generic.IReadOnlyList<string> occupations)
    {
        var seen = new System.Collections.Generic.List<string>();
        if (occupations == null) return seen;

        foreach (var entry in occupations)
        {
            var occupation = Plain(entry)?.Trim();
            if (string.IsNullOrEmpty(occupation) || !IsAJob(occupation)) continue;

            // A claimed job may have at most three words, one fewer than Spoken allows.
            if (!Sayable(occupation, 3)) continue;
            // Catches "student" anywhere in the title, not only at its head.
            if (occupation.IndexOf("student", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (Array.FindIndex(NotClaimed, n => string.Equals(n, occupation, StringComparison.OrdinalIgnoreCase)) >= 0) continue;
            // A null own occupation matches nothing here.
            if (string.Equals(occupation, facts.Occupation, StringComparison.OrdinalIgnoreCase)) continue;
            // Duplicates match case-insensitively and the first spelling met is kept, so the
            // surviving spelling still depends on pool order.
            if (seen.FindIndex(o => string.Equals(o, occupation, StringComparison.OrdinalIgnoreCase)) >= 0) continue;

            seen.Add(occupation);
        }

        // Independent of the pool's own order.
        seen.Sort(StringComparer.Ordinal);
        return seen;
    }

    /// <summary>How a line says the occupation: lower case, bar initialisms and proper
    /// words; a title that is not sayable stays whole.</summary>
    internal static string Spoken(string occupation)
    {
        // A title with a digit, an apostrophe or more than four words keeps its case.
        if (!Sayable(occupation)) return occupation;
        var words = occupation.Split(' ');
        for (var i = 0; i < words.Length; i++)
        {
            var word = words[i];
            // An all-caps word of two or more letters stays as it is, as does an exact listed
            // proper word. "English CEO Assistant" gives "English CEO assistant", while a lone "A"
            // is lowered.
            var upper = word.Length > 1 && word.ToUpperInvariant() == word;
            var proper = Array.IndexOf(ProperWords, word) >= 0;
            if (!upper && !proper) words[i] = word.ToLowerInvariant();
        }

        return string.Join(" ", words);
    }

    private static bool Sayable(string occupation, int words = 4)
    {
        // Only letters, spaces and hyphens pass.
        if (occupation.Split(' ').Length > words) return false;
        foreach (var ch in occupation)
        {
            if (!char.IsLetter(ch) && ch != ' ' && ch != '-') return false;
        }

        return true;
    }

    /// <summary>A whole number in the invariant culture.</summary>
    internal static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>'a'/'an' by the word's first letter.</summary>
    internal static string Article(string word)
        => word.Length > 0 && "aeiouAEIOU".IndexOf(word[0]) >= 0 ? "an" : "a";

    /// <summary>
    /// Only the first character changes; null and empty come back unchanged.
    /// </summary>
    internal static string Capital(string text)
        => string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

    /// <summary>Folds curly quotes, dashes, ellipses and a few accents to plain ASCII, turns
    /// newlines into spaces, drops anything else outside the printable range and collapses
    /// runs of spaces.</summary>
    public static string Plain(string text)
    {
        // Null stays null.
        if (text == null) return null;

        var result = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            switch (c)
            {
                case '\u2018':
                case '\u2019':
                    result.Append('\'');
                    break;
                case '\u201C':
                case '\u201D':
                    result.Append('"');
                    break;
                case '\u2026':
                    result.Append("...");
                    break;
                case '\u2012':
                case '\u2013':
                case '\u2014':
                case '\u2015':
                    result.Append('-');
                    break;
                case '\u00A0':
                    result.Append(' ');
                    break;
                case '\u00E1':
                    result.Append('a');
                    break;
                case '\u00E9':
                    result.Append('e');
                    break;
                case '\u00ED':
                    result.Append('i');
                    break;
                case '\u00F1':
                    result.Append('n');
                    break;
                case '\u00F3':
                    result.Append('o');
                    break;
                case '\u00FA':
                case '\u00FC':
                    result.Append('u');
                    break;
                default:
                    // Tab and carriage return are dropped, so "\r\n" becomes one space. Upper-case
                    // accented letters also land here and are dropped.
                    if (c >= ' ' && c <= '~') result.Append(c);
                    else if (c == '\n') result.Append(' ');
                    break;
            }
        }

        // This also trims the ends: " a  b " gives "a b".
        var words = result.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", words);
    }

    /// <summary>FNV-1a over the string's chars — content-stable, unlike string.GetHashCode.</summary>
    public static uint Hash(string text)
    {
        unchecked
        {
            // These are the 32-bit FNV offset basis and prime, and unchecked lets the multiply
            // wrap modulo 2^32. The hash runs over UTF-16 chars, and null hashes the same as
            // empty.
            var hash = 2166136261u;
            foreach (var c in text ?? string.Empty)
            {
                hash ^= c;
                hash *= 16777619u;
            }

            return hash;
        }
    }

    private static readonly string[] NotAJob =
    {
        "Unemployed", "Retired", "Student", "None", "Child", "Toddler", "Baby", "Unknown",
    };

    private static readonly string[] NotClaimed =
    {
        "Pest Control", "Taxation Office", "International Relations", "Trophy wife",
        "Boarding school headmistress", "Dentist", "Sheriff", "Monk", "Silverline Service Dogs",
        "College Dropout", "Seamstress", "Insurance Sales",
    };

    private static readonly string[] ProperWords = { "English", "Olympic", "Midnight" };
}
