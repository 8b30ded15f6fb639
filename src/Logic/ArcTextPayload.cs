/*
 * Carries the story pages the host laid out for one night as a compact text payload and parses it
 * back. ArcShown records one page id, a new flag and the names it fills in. ArcTextPayload holds
 * any number of mails plus at most one paper and one note. Encode writes a header line, a night
 * line, then one tab-separated line per page in the form kind, id, 0 or 1, and names joined by
 * semicolons. TryDecode is strict: a bad line, an unknown or wrongly placed id, or a repeated
 * paper or note rejects the whole payload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Overtime.Logic
{
    /// <summary>
    /// One story page a player may not have read, as the host laid it for the day.
    /// </summary>
    public sealed class ArcShown
    {
        public ArcShown(string textId, bool isNew, IReadOnlyList<string> names)
        {
            // Nulls become empty values so Line can read Names.Count and TextId without null
            // checks.
            TextId = textId ?? string.Empty;
            IsNew = isNew;
            Names = names ?? Array.Empty<string>();
        }

        public string TextId { get; }
        public bool IsNew { get; }

        /// <summary>The recorded missing, in the order they were found, for the page that names them.</summary>
        public IReadOnlyList<string> Names { get; }

        /// <summary>
        /// The catalogue is searched on every access. The result is null when the id is not
        /// catalogued, and TryDecode treats null as a refusal.
        /// </summary>
        public ArcText Text => ArcTexts.Find(TextId);
    }

    /// <summary>
    /// The arc pages the host laid for a day, sent to every player. Tab-separated UTF-8 with a
    /// version line; a page whose id is not in the catalogue for its surface is refused.
    /// </summary>
    public sealed class ArcTextPayload
    {
        public const int FormatVersion = 1;
        /// <summary>
        /// MaxBytes bounds both directions: Encode will not produce more than this, and TryDecode
        /// refuses longer input before decoding it.
        /// </summary>
        public const int MaxBytes = 4000;

        private const string Header = "arc text";

        public ArcTextPayload(int night)
        {
            Night = night;
        }

        public int Night { get; }

        public List<ArcShown> Mail { get; } = new List<ArcShown>();
        public ArcShown Paper { get; set; }
        public ArcShown Note { get; set; }

        public bool Any => Mail.Count > 0 || Paper != null || Note != null;

        public byte[] Encode()
        {
            var text = new StringBuilder();
            // The first line is "arc text", a tab, and the version. TryDecode compares this line
            // exactly, so a payload with a different FormatVersion is rejected.
            text.Append(Header).Append('\t').Append(FormatVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("night\t").Append(Night.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (var shown in Mail)
            {
                Line(text, "mail", shown);
            }

            if (Paper != null)
            {
                Line(text, "paper", Paper);
            }

            if (Note != null)
            {
                Line(text, "note", Note);
            }

            var bytes = Encoding.UTF8.GetBytes(text.ToString());
            // When the full text is too long, every page is dropped rather than the text being
            // cut. The header-and-night payload that remains still decodes, to a payload whose Any
            // is false.
            if (bytes.Length > MaxBytes)
            {
                return Encoding.UTF8.GetBytes(Header + '\t' + FormatVersion.ToString(CultureInfo.InvariantCulture) + '\n'
                                              + "night\t" + Night.ToString(CultureInfo.InvariantCulture) + '\n');
            }

            return bytes;
        }

        public static bool TryDecode(byte[] bytes, out ArcTextPayload payload)
        {
            payload = null;
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxBytes)
            {
                return false;
            }

            string text;
            try
            {
                // With throwOnInvalidBytes set, malformed UTF-8 throws an exception instead of
                // being silently replaced. DecoderFallbackException derives from
                // ArgumentException, so the catch below handles it.
                text = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (ArgumentException)
            {
                // Arc text that does not answer as UTF-8 is not this payload.
                return false;
            }

            var lines = text.Split('\n');
            // Substring(6) skips the six characters of "night" plus the tab, so "night\t12" yields
            // 12.
            if (lines.Length < 2
                || lines[0] != Header + '\t' + FormatVersion.ToString(CultureInfo.InvariantCulture)
                || !lines[1].StartsWith("night\t", StringComparison.Ordinal)
                || !int.TryParse(lines[1].Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out var night))
            {
                return false;
            }

            var decoded = new ArcTextPayload(night);
            for (var i = 2; i < lines.Length; i++)
            {
                if (lines[i].Length == 0)
                {
                    // The encoder's final newline: nothing to read, nothing to refuse.
                    continue;
                }

                var fields = lines[i].Split('\t');
                // Exactly four fields are required. The names field may be empty, but the new flag
                // must be the literal "0" or "1".
                if (fields.Length != 4 || (fields[2] != "0" && fields[2] != "1"))
                {
                    return false;
                }

                // Splitting on ';' is sound because Clean turns any ';' inside a name into a space
                // when encoding.
                var shown = new ArcShown(fields[1], fields[2] == "1", fields[3].Length == 0 ? Array.Empty<string>() : fields[3].Split(';'));
                var catalogued = shown.Text;
                switch (fields[0])
                {
                    case "mail":
                        if (catalogued == null || catalogued.Surface != ArcSurface.Email)
                        {
                            return false;
                        }

                        decoded.Mail.Add(shown);
                        break;
                    case "paper":
                        // Mail may repeat, but a second paper or a second note rejects the
                        // payload.
                        if (catalogued == null || catalogued.Surface != ArcSurface.Paper || decoded.Paper != null)
                        {
                            return false;
                        }

                        decoded.Paper = shown;
                        break;
                    case "note":
                        if (catalogued == null || catalogued.Surface != ArcSurface.Note || decoded.Note != null)
                        {
                            return false;
                        }

                        decoded.Note = shown;
                        break;
                    default:
                        // A line of a kind this build does not know: refuse the payload whole.
                        return false;
                }
            }

            payload = decoded;
            return true;
        }

        private static void Line(StringBuilder text, string kind, ArcShown shown)
        {
            text.Append(kind).Append('\t').Append(Clean(shown.TextId)).Append('\t').Append(shown.IsNew ? '1' : '0').Append('\t');
            for (var i = 0; i < shown.Names.Count; i++)
            {
                text.Append(i == 0 ? string.Empty : ";").Append(Clean(shown.Names[i]));
            }

            text.Append('\n');
        }

        private static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Control characters and the name separator are the wire's own.
            var clean = new StringBuilder(value.Length);
            foreach (var character in value)
            {
                // char.IsControl also matches tab and newline, so an id or name cannot add a field
                // or a line. The result is then trimmed at both ends.
                clean.Append(char.IsControl(character) || character == ';' ? ' ' : character);
            }

            return clean.ToString().Trim();
        }
    }
}
