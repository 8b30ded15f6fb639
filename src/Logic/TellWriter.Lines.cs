using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Overtime.Logic;

public sealed partial class TellWriter
{
    private Tell JobTell(CardFacts facts, string key, string body, Voice voice, string other)
    {
        // The other job is put as he would say it, and {J}, {aJ} and {Jc} are all built from this
        // one form.
        var spoken = CopyTells.Spoken(other);
        var custom = Override(CopyLines.JobLines, facts.Person, body);
        // A written override wins. Otherwise a bank line is picked, and a bank line is never
        // marked as said, so it always goes through his quirk.
        var written = custom
            ?? new Written(Pick(CopyLines.Jobs, voice.Register, facts.Person, key, Fact.Seen), false);

        var tokens = Pronouns(voice);
        // {A} carries its own leading comma, so a template can end on it whether or not he has an
        // address.
        tokens["A"] = voice.Address.Length > 0 ? ", " + voice.Address : string.Empty;
        tokens["J"] = spoken;
        tokens["aJ"] = CopyTells.Article(spoken) + " " + spoken;
        tokens["Jc"] = CopyTells.Capital(spoken);

        // His own occupation, for {DB}.
        tokens["DB"] = CopyTells.Spoken(facts.Occupation);

        var text = Sentences(Fill(written.Text, tokens));
        // A line marked Said is already in his voice and is not passed through the quirk again.
        var said = written.Said ? text : CopyVoices.Speak(text, voice.Quirk);

        // The closing is seeded by person and "|job" alone, so a guard gets the same report on
        // every card.
        var closing = Fill(Report(voice, CopyLines.JobReports, CopyLines.PlainJobReports,
            facts.Person + "|job"), tokens);

        return new Tell(TellKind.Occupation, key, "<WRONG>" + said, closing);
    }

    private Tell FeatureTell(CardFacts facts, string key, string body, Voice voice, string feature)
    {
        // The feature is lower-cased in the key, so the custom line, the denial entry and the
        // report seed agree whatever case the card uses.
        var noted = facts.Person + "|" + feature.ToLowerInvariant();
        var tokens = TellWriter.Pronouns(voice);
        tokens["A"] = voice.Address.Length > 0 ? ", " + voice.Address : string.Empty;
        tokens["F"] = feature.ToLowerInvariant();

        string said;
        if (CopyLines.FeatureLines.TryGetValue(noted, out var custom))
        {
            said = custom.Said ? custom.Text : CopyVoices.Speak(custom.Text, voice.Quirk);
        }
        else
        {
            // A feature with no denial entry echoes its own name, capitalised, and denies it with
            // a stock phrase.
            var denial = CopyLines.Features.TryGetValue(noted, out var d)
                ? d
                : new Denial(CopyTells.Capital(feature), "That's not me", Fact.Seen);

            tokens["E"] = denial.Echo;
            tokens["e"] = Lower(denial.Echo);
            tokens["D"] = denial.Deny;
            tokens["d"] = Lower(denial.Deny);

            // Denial lines always pass through his quirk, unlike a custom line marked Said.
            said = CopyVoices.Speak(Sentences(Fill(
                Pick(CopyLines.Denials, voice.Register, facts.Person, key, denial.Fact), tokens)), voice.Quirk);
        }

        var closing = Fill(Report(voice, CopyLines.FeatureReports, CopyLines.PlainFeatureReports, noted), tokens);
        return new Tell(TellKind.DeniedFeature, key, "<WRONG>" + said, closing);
    }

    /// <summary>A line from the bank for this person and key, settled on the first asking. Lines
    /// nobody else on this card has and fewer than MostSpeakers share come first; failing that,
    /// the least shared line of his own register.</summary>
    private string Pick(Dictionary<Register, string[]> bank, Register register, string person, string key,
        Fact fact = Fact.Seen)
    {
        // The register is part of the memo, so the same person and key asked under another
        // register choose again.
        var memo = person + "|" + key + "|" + register;
        // The stored line keeps its '@' mark, which is stripped only on the way out.
        if (_picked.TryGetValue(memo, out var settled)) return settled.TrimStart('@');

        // The start point depends on person and key alone, so the walk is the same every run.
        var from = CopyTells.Hash(person + "|" + key);

        string spare = null;
        var least = int.MaxValue;

        foreach (var level in TellWriter.Registers(register))
        {
            if (!bank.TryGetValue(level, out var bucket) || bucket.Length == 0) continue;

            for (var step = 0; step < bucket.Length; step++)
            {
                // Unsigned addition wraps instead of going negative, and the modulo keeps the
                // index in range. With from 10 and four lines the walk visits 2, 3, 0, 1.
                var line = bucket[(int)(((uint)from + (uint)step) % (uint)bucket.Length)];
                var users = Users(line);

                // A line he already speaks under another key is passed over here.
                if (users.Contains(person)) continue;

                // Lines marked '@' are kept for asks whose fact is None.
                if (line[0] == '@' && fact != Fact.None) continue;

                // The first line shared by fewer than MostSpeakers guards wins at once. With
                // MostSpeakers 2, that is a line at most one other guard has.
                if (users.Count < TellWriter.MostSpeakers) return Remember(memo, line, person);

                // Only his own register supplies the fallback. The comparison is strict, so among
                // equals the first one met in the walk is kept.
                if (level == register && users.Count < least)
                {
                    least = users.Count;
                    spare = line;
                }
            }
        }

        // With no spare, the hashed line of his own register is taken even if he has it already or
        // it carries '@'. His register must then hold at least one line, or the lookup or the
        // modulo throws.
        return Remember(memo, spare ?? bank[register][(int)(from % (uint)bank[register].Length)], person);
    }

    private string Remember(string memo, string line, string person)
    {
        // Users are counted by the line as stored, '@' included.
        Users(line).Add(person);
        _picked[memo] = line;
        return line.TrimStart('@');
    }

    /// <summary>His own register first, then its neighbours.</summary>
    private static IEnumerable<Register> Registers(Register register)
    {
        // Neighbours follow in the order listed, and a register with none yields only itself.
        yield return register;
        if (!CopyLines.Neighbours.TryGetValue(register, out var also)) yield break;
        foreach (var level in also) yield return level;
    }

    private HashSet<string> Users(string line)
    {
        if (!_users.TryGetValue(line, out var set))
        {
            // The set is created on the first lookup, so even a count leaves an empty entry
            // behind.
            _users[line] = set = new HashSet<string>(StringComparer.Ordinal);
        }
        return set;
    }

    /// <summary>A found line for the card, else one for the person, else <c>null</c>.</summary>
    private static Written Override(Dictionary<string, Written> lines, string person, string body)
    {
        // The card-specific key, person#body, is tried before the person's general line.
        return lines.TryGetValue(person + "#" + body, out var exact) ? exact
            : lines.TryGetValue(person, out var anyone) ? anyone
            : null;
    }

    private static string Report(Voice voice, string[] rows, string[] plain, string seed)
    {
        // Only a known pronoun gets the gendered reports, and a null Female gets the plain bank.
        var bank = voice.Female.HasValue ? rows : plain;
        // The pick is fixed per seed. An empty bank divides by zero.
        return bank[CopyTells.Hash(seed + "|report") % (uint)bank.Length];
    }

    private static Dictionary<string, string> Pronouns(Voice voice)
    {
        // Unknown counts as male. Each call returns a new dictionary, so callers add their own
        // tokens to it.
        var female = voice.Female == true;
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["P"] = female ? "she" : "he",
            ["Pc"] = female ? "She" : "He",
            ["Po"] = female ? "her" : "his",
            ["Poc"] = female ? "Her" : "His",
        };
    }

    /// <summary>A lie two to nine years out, with the same hash underneath so the same card is
    /// told the same way tomorrow. Late years go earlier, early years later.</summary>
    private static int WrongYear(CardFacts facts)
    {
        var from = CopyTells.Hash(facts.Person + "|year");
        // from % 8 is 0 to 7, so the shift is 2 to 9 and the year always moves.
        var shift = 2 + (int)(from % 8);

        // Years from 1970 go back and years to 1930 go forward. In between, bit 8 of the hash
        // decides: 1950 with hash 261 gets shift 2 + 5 = 7, bit 8 is set, so 1957.
        return facts.Year >= 1970 || (facts.Year > 1930 && (from >> 8) % 2 == 0L)
            ? facts.Year - shift
            : facts.Year + shift;
    }

    /// <summary>{Y}, said the way this voice would rather than the way the card writes it.
    /// Some say the whole thing, some say the short one, some say the figure bare.</summary>
    private static string YearSaid(int year, Voice voice, string person)
    {
        // The formal registers and a broken man say the whole year.
        if (voice.Register is Register.Formal or Register.Official or Register.Broken) return SpokenDates.Year(year);

        // Seeded by person only, so a guard keeps one way of saying years across every card.
        return (CopyTells.Hash(person + "|said") % 3) switch
        {
            0 => SpokenDates.Year(year),
            1 => SpokenDates.ShortYear(year),
            _ => CopyTells.Number(year),
        };
    }

    /// <summary>His own words with the wrong year put where the card's year was.</summary>
    private static bool TrySwapYear(string own, CardFacts facts, int wrong, out string said)
    {
        var changed = false;
        var text = own;
        // Full digits, not after a digit or an apostrophe and not before a digit, so '87 is left
        // to the next step.
        text = Swap(text, @"(?<![\d'])" + facts.Year + @"(?!\d)", CopyTells.Number(wrong), ref changed);
        // The two-digit form is zero-padded, so 1905 is looked for as '05.
        text = Swap(text, @"'" + (facts.Year % 100).ToString("00", CultureInfo.InvariantCulture) + @"(?!\d)",
            "'" + (wrong % 100).ToString("00", CultureInfo.InvariantCulture), ref changed);
        text = Swap(text, @"\b" + Regex.Escape(SpokenDates.Year(facts.Year)) + @"\b", SpokenDates.Year(wrong), ref changed);

        // The short spoken form is tried only when nothing else matched, and not after "nineteen
        // ", where it would be the tail of a full year.
        if (!changed)
            text = Swap(text, @"(?<!nineteen )\b" + Regex.Escape(SpokenDates.ShortYear(facts.Year)) + @"\b",
                SpokenDates.ShortYear(wrong), ref changed);

        // And what was made of it: only when the year really has been changed, so a card with
        // no year to swap names no age either.
        if (changed)
        {
            var aged = false;
            // Ages count from ThisYear: a 1960 card is 33, and a wrong year of 1955 makes it 38.
            text = SwapAge(text, TellWriter.ThisYear - facts.Year, TellWriter.ThisYear - wrong, ref aged);
        }

        // Null when no form of the year was found, so the caller can go on to the next approach.
        said = changed ? text : null;
        return changed;
    }

    /// <summary>When his words open with the birthday, the wrong year is put straight after
    /// it.</summary>
    private static bool TryAddYear(string own, int wrong, Voice voice, out string said)
    {
        said = null;

        var opener = BirthdayAtStart.Match(own);
        if (!opener.Success) return false;

        // A birthday in digits gets the year in digits. In words, the formal registers and a
        // broken man get the whole year and the rest the short one.
        var figure = Regex.IsMatch(opener.Value, @"\d") ? CopyTells.Number(wrong)
            : voice.Register is Register.Formal or Register.Official or Register.Broken ? SpokenDates.Year(wrong)
            : SpokenDates.ShortYear(wrong);

        // A comma is supplied before the rest of the line where it goes straight on in words.
        var rest = own[opener.Length..];
        if (rest.Length > 1 && rest[0] == ' ' && char.IsLetter(rest[1])) rest = "," + rest;

        said = own[..opener.Length] + ", " + figure + rest;
        return true;
    }

    /// <summary>His age in his own words, told wrong. Only when the age is the only figure
    /// there is.</summary>
    private static bool TryAge(string own, int year, int wrong, out string said)
    {
        said = null;

        var figures = Numbers.Matches(own);
        // Two figures, or one that isn't his true age, and this approach gives up. A four-digit
        // year is never a figure.
        if (figures.Count != 1 || SpokenDates.Count(figures[0].Value) != TellWriter.ThisYear - year) return false;

        var changed = false;
        said = SwapAge(own, TellWriter.ThisYear - year, TellWriter.ThisYear - wrong, ref changed);
        return changed;
    }

    /// <summary>The first mention of the age only.</summary>
    private static string SwapAge(string text, int age, int wrongAge, ref bool changed)
    {
        foreach (Match figure in Numbers.Matches(text))
        {
            var before = text[..figure.Index];
            var after = text[(figure.Index + figure.Length)..];

            // A figure that is part of a spoken year, "nineteen eighty-seven", is not an age.
            if (SpokenDates.Count(figure.Value) != age) continue;
            if (before.EndsWith("nineteen ", StringComparison.OrdinalIgnoreCase)) continue;
            // At age 19, a "nineteen" followed by a word is taken as the start of a spoken year
            // and passed over.
            if (string.Equals(figure.Value, "nineteen", StringComparison.OrdinalIgnoreCase)
                && after.Length > 1 && after[0] == ' ' && char.IsLetter(after[1])) continue;

            // Digits are replaced by digits, and a word by words in the same case.
            var with = char.IsDigit(figure.Value[0]) ? CopyTells.Number(wrongAge)
                : Cased(SpokenDates.Cardinal(wrongAge), figure.Value);

            // Only the first matching figure changes. With none, text and changed come back as
            // they were.
            changed = true;
            return before + with + after;
        }

        return text;
    }

    /// <summary>Every match of the pattern replaced, each in the case it was written in.</summary>
    private static string Swap(string text, string pattern, string with, ref bool changed)
    {
        var sb = new StringBuilder(text.Length);
        var at = 0;
        // Matching ignores case, and each replacement copies the case of what it replaced.
        foreach (Match match in Regex.Matches(text, pattern, RegexOptions.IgnoreCase))
        {
            sb.Append(text, at, match.Index - at).Append(TellWriter.Cased(with, match.Value));
            at = match.Index + match.Length;
            changed = true;
        }
        return sb.Append(text, at, text.Length - at).ToString();
    }

    /// <summary>The guard's word kept in his own case, so the lie reads as the same sentence
    /// with one thing changed in it and not as a man speaking differently now.</summary>
    private static string Cased(string with, string was)
    {
        // A word of two or more characters in capitals gets capitals back. A single capital letter
        // only capitalises.
        if (was.Length > 1 && was.ToUpperInvariant() == was && was.ToLowerInvariant() != was)
            return with.ToUpperInvariant();
        return char.IsUpper(was[0]) ? CopyTells.Capital(with) : with;
    }

    /// <summary>The first letter lower-cased, unless the text starts with "I", "I'…" or
    /// "Harold's".</summary>
    private static string Lower(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        var first = text.Split(' ')[0];
        if (first == "I" || first.StartsWith("I'", StringComparison.Ordinal) || first == "Harold's") return text;

        return char.ToLowerInvariant(text[0]) + text[1..];
    }
}
