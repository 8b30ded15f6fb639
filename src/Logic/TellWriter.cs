/*
 * Builds the wrong things a guard may say about a card: a wrong birth year, a wrong job and denied
 * features, each as a Tell whose spoken text starts with "<WRONG>" and comes with a closing
 * report. Candidates decides which tells apply by asking CopyTells.Answers whether the speaker has
 * a line under each key. YearTell first tries to rewrite the guard's own line with the wrong year,
 * and only then falls back to a banked line. The _users and _picked maps last for the life of the
 * TellWriter. They make a repeated ask give the same answer, and they spread lines and jobs so few
 * guards share one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Overtime.Logic;

public sealed partial class TellWriter
{
    /// <summary>
    /// Ages are counted from this year, so a person born in 1950 is 43 and a wrong year of 1945
    /// makes him 48.
    /// </summary>
    public const int ThisYear = 1993;

    /// <summary>How many guards may share one line or one wrong job, and how many feature
    /// tells a single card gets.</summary>
    public const int MostSpeakers = 2;

    /// <summary>
    /// Matches a one- or two-digit figure or a cardinal word standing alone. A neighbouring letter,
    /// digit or hyphen blocks the match, so the digits of "1950" and either half of a hyphenated
    /// pair are never taken.
    /// </summary>
    private static readonly Regex Numbers = new(
        @"(?<![\w\-])(\d{1,2}|" + string.Join("|", SpokenDates.CardinalWords()) + @")(?![\w\-])",
        RegexOptions.IgnoreCase);

    private static readonly string MonthName =
        @"(?:January|February|March|April|May|June|July|August|September|October|November|December|" +
        @"Jan|Feb|Mar|Apr|Jun|Jul|Aug|Sep|Sept|Oct|Nov|Dec)";

    private static readonly string DayName =
        @"(?:\d{1,2}(?:st|nd|rd|th)?|" + string.Join("|", SpokenDates.OrdinalWords()) + "|" +
        string.Join("|", SpokenDates.CardinalWords()) + ")";

    /// <summary>
    /// Case-insensitive and anchored to the start. It accepts forms like "March 4th", "fourth of
    /// the March" or "New years day".
    /// </summary>
    private static readonly Regex BirthdayAtStart = new(
        @"^(?:" + MonthName + @"\s+" + DayName + @"|" + DayName + @"\s+of\s+(?:the\s+)?" + MonthName +
        @"|New years day)\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// A token is a word in braces, such as {Y}. Fill replaces it only when the dictionary has that
    /// name.
    /// </summary>
    private static readonly Regex Tokens = new(@"\{(\w+)\}");

    /// <summary>Which persons each line (or wrong job) has already been given to.</summary>
    private readonly Dictionary<string, HashSet<string>> _users = new(StringComparer.Ordinal);

    /// <summary>The line each guard chose the first time he was asked, so a second look at a
    /// card gets the same answer he gave before.</summary>
    private readonly Dictionary<string, string> _picked = new(StringComparer.Ordinal);

    /// <param name="occupations">Every occupation on the in-play content, for an objection
    /// that has to range over jobs rather than over this card.</param>
    public IReadOnlyList<Tell> Candidates(CardFacts facts, ContentEntry speaker, IReadOnlyList<string> occupations)
    {
        var tells = new List<Tell>();
        // On null input or a card that is not alive, the result is an empty list rather than null.
        if (facts is null || speaker is null || !facts.Alive) return tells;

        var voice = CopyVoices.For(speaker.Name);
        var birthday = facts.Person + " DOB1";

        if (facts.Year > 0 && CopyTells.Answers(speaker, birthday)) tells.Add(YearTell(facts, birthday, speaker, voice));

        // The job key is built the same way as the feature keys below, with the card's occupation
        // index in place of a feature index.
        var say = facts.Person + " DESC" + facts.OccupationIndex.ToString(CultureInfo.InvariantCulture) + "1";
        if (facts.Occupation is not null && CopyTells.IsAJob(facts.Occupation) && CopyTells.Answers(speaker, say))
        {
            var other = OtherJob(facts, occupations);
            if (other is not null) tells.Add(JobTell(facts, say, speaker.Name, voice, other));
        }

        // At most MostSpeakers features, and only those he answers for.
        var asked = 0;
        foreach (var (index, name) in facts.Features)
        {
            var ask = facts.Person + " DESC" + index.ToString(CultureInfo.InvariantCulture) + "1";
            // asked counts only the tells actually added. Once MostSpeakers is reached, the loop
            // still runs but adds nothing more.
            if (asked < MostSpeakers && CopyTells.Answers(speaker, ask))
            {
                tells.Add(FeatureTell(facts, ask, speaker.Name, voice, name));
                asked++;
            }
        }

        return tells;
    }

    private Tell YearTell(CardFacts facts, string key, ContentEntry speaker, Voice voice)
    {
        var wrong = WrongYear(facts);
        // With no own line, own is empty, so all three Try methods fail and the banked line is
        // used.
        var own = CopyTells.Plain(speaker.Find(key)?.Value) ?? string.Empty;

        var pronouns = Pronouns(voice);

        string said;
        bool aged = false;
        // The order matters. The age is tried only when no year was found to swap, and a year is
        // added after an opening birthday only when neither an exact year nor an exact age
        // appears.
        if (TrySwapYear(own, facts, wrong, out said))
        {
        }
        else if (TryAge(own, facts.Year, wrong, out said))
        {
            aged = true;
        }
        else if (TryAddYear(own, wrong, voice, out said))
        {
        }
        else
        {
            said = Say(Year(facts, key, speaker.Name, voice), facts, wrong, voice);
        }

        string closing;
        // For age tells, the report tokens are ages rather than years. For example, born 1950 with
        // a wrong year of 1945 gives W "48" and R "43".
        if (aged)
        {
            pronouns["W"] = CopyTells.Number(ThisYear - wrong);
            pronouns["R"] = CopyTells.Number(ThisYear - facts.Year);
            closing = Fill(Report(voice, CopyLines.AgeReports, CopyLines.PlainAgeReports, facts.Person + "|age"), pronouns);
        }
        else
        {
            pronouns["W"] = CopyTells.Number(wrong);
            pronouns["R"] = CopyTells.Number(facts.Year);
            closing = Fill(Report(voice, CopyLines.YearReports, CopyLines.PlainYearReports, facts.Person + "|year"), pronouns);
        }

        return new Tell(TellKind.BirthYear, key, "<WRONG>" + said, closing);
    }

    /// <summary>The single job this guard is wrong about, settled on the first asking.</summary>
    private string OtherJob(CardFacts facts, IReadOnlyList<string> occupations)
    {
        var memo = facts.Person + "|job";
        // The memo returns the same job on a later call without adding the person to that job's
        // users again.
        if (_picked.TryGetValue(memo, out var settled)) return settled;

        var others = CopyTells.OtherJobs(facts, occupations);
        if (others.Count == 0) return null;

        var from = CopyTells.Hash(facts.Person + "|job pick");
        var picked = others[(int)(from % (uint)others.Count)];
        // Starting at the hashed index, the loop takes the first job with fewer than MostSpeakers
        // users. If every job is full, the hashed pick stands.
        for (var step = 0; step < others.Count; step++)
        {
            var name = others[(int)(((uint)from + (uint)step) % (uint)others.Count)];
            if (Users("job:" + name).Count < TellWriter.MostSpeakers)
            {
                picked = name;
                break;
            }
        }

        // The person is recorded even when the pick came from the full fallback, so a job's user
        // count can pass MostSpeakers.
        Users("job:" + picked).Add(facts.Person);
        _picked[memo] = picked;
        return picked;
    }

    // ---------------------------------------------------------------------------------------
    // What he says
    // ---------------------------------------------------------------------------------------

    private Written Year(CardFacts facts, string key, string body, Voice voice)
    {
        var custom = Override(CopyLines.YearLines, facts.Person, body);
        return custom ?? new Written(
            Pick(CopyLines.Years, voice.Register, facts.Person, key, Fact.Seen), false);
    }

    private static string Say(Written written, CardFacts facts, int wrong, Voice voice)
    {
        // Only A, DATE and Y are supplied here, so pronoun tokens in a year line are left as
        // written.
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["A"] = voice.Address.Length > 0 ? ", " + voice.Address : string.Empty,

            ["DATE"] = SpokenDates.Month(facts.Month) + " " + SpokenDates.Day(facts.Day),

            // The year is quoted as he would have spoken it.
            ["Y"] = YearSaid(wrong, voice, facts.Person),
        };

        var text = Sentences(Fill(written.Text, tokens));
        return written.Said ? text : CopyVoices.Speak(text, voice.Quirk);
    }

    /// <summary>Capital after every sentence end and nowhere else, including at the start of the
    /// line.</summary>
    private static string Sentences(string text)
    {
        var cs = text.ToCharArray();
        // Starts open so the first letter is capitalised. A leading non-space mark such as a quote
        // closes it, and then the following letter keeps its case.
        var openAt = true;
        for (var i = 0; i < cs.Length; i++)
        {
            var c = cs[i];
            if (openAt && char.IsLetter(c))
            {
                cs[i] = char.ToUpperInvariant(c);
                openAt = false;
            }
            else if (openAt && c != ' ')
            {
                openAt = false;
            }

            if (c is not ('.' or '?' or '!')) continue;
            // A stop, question mark or exclamation counts only when a space follows it. A mark at
            // the very end, or one run into the next word, opens no new sentence.
            if (i + 1 >= cs.Length || cs[i + 1] != ' ') continue;

            // An ellipsis does not close a sentence.
            if (c == '.' && i > 0 && cs[i - 1] == '.') continue;
            openAt = true;
        }

        return new string(cs);
    }

    private static string Fill(string template, Dictionary<string, string> tokens)
    {
        var sb = new StringBuilder(template.Length + 32);
        var at = 0;
        foreach (Match match in Tokens.Matches(template))
        {
            sb.Append(template, at, match.Index - at);
            // An unknown token name stays in the text as written, braces included.
            sb.Append(tokens.TryGetValue(match.Groups[1].Value, out var text) ? text : match.Value);
            at = match.Index + match.Length;
        }
        return sb.Append(template, at, template.Length - at).ToString();
    }
}
