/*
 * Maps body id strings to a Voice (register, form of address, quirk and a female flag), and
 * rewrites dialogue lines to match a quirk. The static constructor fills one shared dictionary
 * through Add, and every id in a single Add call gets the same Voice instance. For reads that
 * table and falls back to Voice.Default. Speak sends each line to a quirk helper, and Hiccup and
 * Shout both use SecondSentence to find where their marker goes.
 */
namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>The voice for each copied passer-by.</summary>
public static class CopyVoices
{
	/// <summary>
	/// Ids match exactly and case-sensitively. The table is written only during static construction
	/// and is only read after that.
	/// </summary>
	static readonly Dictionary<string, Voice> ByBody = new(StringComparer.Ordinal);

	/// <summary>
	/// Each Add call groups the ids that share one voice. If an id appears in more than one call,
	/// the last call wins, because Add assigns through the indexer.
	/// </summary>
	static CopyVoices()
	{
		Add(Register.Blunt, "", Quirk.Hic, false, "2");
		Add(Register.Casual, "", Quirk.None, true, "3");
		Add(Register.Blunt, "bud", Quirk.None, false, "7");
		Add(Register.Nervous, "", Quirk.Stammer, false, "8");
		Add(Register.Elderly, "dear", Quirk.None, true, "13", "17");
		Add(Register.Friendly, "amigo", Quirk.None, false, "20");
		Add(Register.Young, "man", Quirk.None, false, "21", "22");
		Add(Register.Formal, "", Quirk.None, false, "23");
		Add(Register.Blunt, "bitch", Quirk.None, true, "25", "26");
		Add(Register.Flirty, "darling", Quirk.None, true, "27", "28", "152");
		Add(Register.Casual, "kid", Quirk.None, true, "29");
		Add(Register.Casual, "dude", Quirk.Hic, true, "30");
		Add(Register.Nervous, "", Quirk.Stammer, true, "32");
		Add(Register.Casual, "", Quirk.None, true, "33", "34");
		Add(Register.Casual, "dude", Quirk.None, true, "35", "36");
		Add(Register.Formal, "", Quirk.None, true, "37");
		Add(Register.Friendly, "buddy", Quirk.None, false, "44", "45", "84");
		Add(Register.Blunt, "", Quirk.None, true, "46", "47");
		Add(Register.Casual, "", Quirk.None, true, "48", "49", "149");
		Add(Register.Friendly, "", Quirk.None, false, "50");
		Add(Register.Friendly, "boss", Quirk.None, false, "51", "52");
		Add(Register.Casual, "mate", Quirk.None, false, "54", "57");
		Add(Register.Friendly, "friend", Quirk.None, false, "58", "59");
		Add(Register.Casual, "", Quirk.Lisp, false, "61");
		Add(Register.Casual, "", Quirk.None, false, "62");
		Add(Register.Flirty, "", Quirk.None, true, "66", "67");
		Add(Register.Casual, "man", Quirk.None, false, "69", "70");
		Add(Register.Broken, "boss", Quirk.None, false, "73", "74", "75");
		Add(Register.Broken, "my friend", Quirk.None, false, "76", "77");
		Add(Register.Casual, "", Quirk.None, true, "78", "79");
		Add(Register.Blunt, "buddy", Quirk.None, false, "81", "82");
		Add(Register.Blunt, "dumbass", Quirk.None, true, "85", "86");
		Add(Register.Casual, "my guy", Quirk.None, true, "87", "88");
		Add(Register.Nervous, "love", Quirk.None, true, "89");
		Add(Register.Nervous, "man", Quirk.None, false, "91", "92");
		Add(Register.Casual, "man", Quirk.None, false, "98", "153");
		Add(Register.Formal, "", Quirk.None, false, "99");
		Add(Register.Casual, "baby", Quirk.None, true, "101");
		Add(Register.Young, "brah", Quirk.None, false, "103");
		Add(Register.Formal, "", Quirk.None, false, "105");
		Add(Register.Blunt, "", Quirk.None, false, "106");
		Add(Register.Casual, "", Quirk.None, true, "108", "109");
		Add(Register.Flirty, "", Quirk.Purr, false, "115");
		Add(Register.Blunt, "", Quirk.None, true, "116");
		Add(Register.Casual, "chap", Quirk.None, false, "118");
		Add(Register.Casual, "", Quirk.None, false, "119");
		Add(Register.Casual, "", Quirk.None, false, "123", "124", "125", "150");
		Add(Register.Formal, "", Quirk.None, false, "126");
		Add(Register.Young, "", Quirk.None, true, "127");
		Add(Register.Blunt, "", Quirk.None, false, "130");
		Add(Register.Nervous, "", Quirk.None, false, "131");
		Add(Register.Formal, "", Quirk.None, false, "148");
		Add(Register.Blunt, "", Quirk.None, false, "158", "374");
		Add(Register.Young, "", Quirk.None, false, "161", "162");
		Add(Register.Casual, "", Quirk.None, true, "163");
		Add(Register.Blunt, "dickhead", Quirk.None, true, "164");
		Add(Register.Blunt, "", Quirk.None, false, "165", "166");
		Add(Register.Formal, "", Quirk.None, false, "167");
		Add(Register.Formal, "dear", Quirk.None, true, "168");
		Add(Register.Blunt, "pal", Quirk.None, false, "169", "170");
		Add(Register.Flirty, "", Quirk.None, false, "171");
		Add(Register.Blunt, "", Quirk.None, false, "172", "173");
		Add(Register.Elderly, "my friend", Quirk.Ahem, false, "174", "175");
		Add(Register.Casual, "", Quirk.Shout, true, "176", "202");
		Add(Register.Casual, "dude", Quirk.None, false, "177", "196");
		Add(Register.Blunt, "", Quirk.None, false, "178", "203");
		Add(Register.Blunt, "", Quirk.None, false, "179");
		Add(Register.Casual, "", Quirk.None, true, "180", "201");
		Add(Register.Flirty, "", Quirk.Giggle, false, "181");
		Add(Register.Formal, "", Quirk.None, false, "182");
		Add(Register.Nervous, "", Quirk.StammerCapital, true, "184", "204");
		Add(Register.Friendly, "", Quirk.None, true, "185");
		Add(Register.Casual, "", Quirk.None, false, "186");
		Add(Register.Friendly, "", Quirk.None, false, "187");
		Add(Register.Flirty, "darling", Quirk.None, true, "188", "197");
		Add(Register.Blunt, "", Quirk.None, false, "191", "198");
		Add(Register.Casual, "kid", Quirk.None, false, "192", "205");
		Add(Register.Casual, "man", Quirk.None, false, "193", "199");
		Add(Register.Casual, "", Quirk.None, false, "194", "200");
		Add(Register.Elderly, "dear", Quirk.None, true, "195");
	}

	static void Add(Register register, string address, Quirk quirk, bool female, params string[] bodies)
	{
		var voice = new Voice(register, address, quirk, female);
		foreach (var body in bodies)
		{
			// Assigning through the indexer overwrites a repeated id instead of throwing, as
			// Dictionary.Add would.
			ByBody[body] = voice;
		}
	}

	/// <summary>The voice for a person's body, or <see cref="Voice.Default"/> for one that is not a copy.</summary>
	public static Voice For(string? body)
	{
		// A null body is checked first because TryGetValue throws on a null key.
		return body != null && ByBody.TryGetValue(body, out var voice) ? voice : Voice.Default;
	}

	/// <summary>Applies a quirk's delivery to one dialogue line.</summary>
	public static string Speak(string line, Quirk quirk)
	{
		// Null or empty lines come back unchanged. This guard matters because Stammer reads
		// line[0] without checking the length.
		if (string.IsNullOrEmpty(line)) return line;

		// Quirk.None and any quirk not listed here return the line untouched.
		return quirk switch
		{
			Quirk.Hic => Hiccup(line),
			Quirk.Stammer => Stammer(line, capitalI: false),
			Quirk.StammerCapital => Stammer(line, capitalI: true),
			Quirk.Shout => Shout(line),
			Quirk.Lisp => Lisp(line),
			Quirk.Ahem => "Ahem. " + line,
			Quirk.Purr => "Mmm... " + line,
			Quirk.Giggle => "Ehehe... " + line + " Ehehehe...",
			_ => line,
		};
	}

	/// <summary>'*Hic*' opens the second sentence when there is one, else follows the second word (or opens a short line).</summary>
	static string Hiccup(string line)
	{
		var second = SecondSentence(line);
		if (second > 0)
		{
			// For "Hold on. Wait here." SecondSentence returns 9 (the 'W'), so the result is "Hold
			// on. *Hic* Wait here."
			return line[..second] + "*Hic* " + line[second..];
		}
		var words = line.Split(' ');
		return words.Length < 4 ? "*Hic* " + line : string.Join(" ", words[..2]) + " *hic* " + string.Join(" ", words[2..]);
	}

	/// <summary>Repeats the first letter with a dash; the repeated word keeps its capital only for the pronoun I or when asked to.</summary>
	static string Stammer(string line, bool capitalI)
	{
		var first = line[0];
		// A line that opens with a quote, a digit or a symbol is left alone.
		if (!char.IsLetter(first))
		{
			return line;
		}
		var rest = first == 'I' && (line.Length == 1 || !char.IsLetter(line[1])) || capitalI
			? line
			: char.ToLowerInvariant(first) + line[1..];
		return char.ToUpperInvariant(first) + "-" + rest;
	}

	/// <summary>Upper-cases the line, with '*pants*...' before the second sentence or at the start.</summary>
	static string Shout(string line)
	{
		var upper = line.ToUpperInvariant();
		var second = SecondSentence(upper);
		// Both indexes come from the upper-cased text, so the splice lines up with that text and
		// not with the original line.
		return second > 0
			? upper[..second] + "*pants*... " + upper[second..]
			: "*pants*... " + upper;
	}

	/// <summary>Turns each 's' into 'th'.</summary>
	static string Lisp(string line)
	{
		var builder = new System.Text.StringBuilder(line.Length + 8);
		for (var index = 0; index < line.Length; index++)
		{
			var ch = line[index];
			// "Yes sir" becomes "Yeth thir". In "Mission" the second s is swallowed, giving
			// "Mithion". "she" becomes "the", because only a lowercase 'h' is swallowed and not
			// 'H'.
			if (ch == 's' || ch == 'S')
			{
				// A following 's' or 'h' is swallowed into the one 'th'.
				if (index + 1 < line.Length && (line[index + 1] == 's' || line[index + 1] == 'S' || line[index + 1] == 'h'))
				{
					index++;
				}
				// The capital case is taken from the first s only, so "Ss" gives "Th".
				builder.Append(ch == 'S' ? "Th" : "th");
				continue;
			}
			builder.Append(ch);
		}
		return builder.ToString();
	}

	/// <summary>Index of the second sentence's first letter, or -1 when there is only one sentence.</summary>
	static int SecondSentence(string line)
	{
		// The loop starts at 1 and stops three characters from the end, so index + 2 always stays
		// in range. Punctuation in the first position is never treated as a sentence end.
		for (var index = 1; index < line.Length - 2; index++)
		{
			// A break needs the punctuation, exactly one space and then a letter. "Well... okay"
			// matches on its last dot and returns the index of the 'o'. "Go!  Now" (two spaces) or
			// a quote after the space does not match.
			if (line[index] is '.' or '?' or '!' && line[index + 1] == ' ' && char.IsLetter(line[index + 2]))
			{
				return index + 2;
			}
		}
		// A found index is always at least 3, so callers can test second > 0 to tell a match from
		// this -1.
		return -1;
	}
}
