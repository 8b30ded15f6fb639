using System;
using System.Collections.Generic;
using System.Linq;

namespace Overtime.Logic
{
    /// <summary>
    /// The host's settings block: one data packet of key/value entries announcing the host's settings.
    /// </summary>
    public static class SettingsBlock
    {
        /// <summary>A great many entries would be a malformed packet rather than a settings block.</summary>
        public const int MaxEntries = 256;

        /// <summary>Encodes the entries in key order (a stable format).</summary>
        public static byte[] Encode(IEnumerable<KeyValuePair<string, string>> values)
        {
            // Entries with a null or empty key are dropped here, so a decoded block never carries
            // one and the count written below counts only kept entries.
            List<KeyValuePair<string, string>> sorted = new List<KeyValuePair<string, string>>();
            if(values != null)
                foreach(KeyValuePair<string, string> pair in values)
                    if(!string.IsNullOrEmpty(pair.Key))
                        sorted.Add(pair);
            // Checked after filtering and before writing, because the count goes out as a 16-bit
            // value and the decoder rejects anything above MaxEntries.
            if(sorted.Count > MaxEntries)
                throw new ArgumentOutOfRangeException("values", "a settings block holds at most " + MaxEntries + " entries");
            // Ordinal ordering makes the bytes identical for the same settings on every machine
            // and culture, whatever order the caller enumerated them in.
            sorted.Sort(delegate(KeyValuePair<string, string> left, KeyValuePair<string, string> right)
            {
                return string.CompareOrdinal(left.Key, right.Key);
            });
            WireWriter writer = new WireWriter().WriteUInt16((ushort)sorted.Count);
            foreach(KeyValuePair<string, string> pair in sorted)
                writer.WriteString(pair.Key).WriteString(pair.Value == null ? string.Empty : pair.Value);
            return writer.ToArray();
        }

        /// <summary>Decodes a packet written by <see cref="Encode"/>; empty entries were dropped before they travelled.</summary>
        public static bool TryDecode(byte[] payload, out IReadOnlyList<KeyValuePair<string, string>> values)
        {
            // On any failure the out value is left empty, never partly filled.
            values = Array.Empty<KeyValuePair<string, string>>();
            WireReader reader = new WireReader(payload);
            ushort count;
            // A count above MaxEntries is refused before the list is sized, so a corrupt header
            // cannot force a large allocation.
            if(!reader.TryReadUInt16(out count) || count > MaxEntries)
                return false;
            List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>(count);
            for(int i = 0; i < count; i++)
            {
                string key, value;
                if(!reader.TryReadString(out key) || !reader.TryReadString(out value))
                    return false;
                entries.Add(new KeyValuePair<string, string>(key, value));
            }
            // Trailing bytes mean the packet is not exactly one block, so it is rejected even
            // though every entry read well.
            if(!reader.AtEnd)
                return false;
            values = entries;
            return true;
        }
    }

    /// <summary>
    /// The "the host decides this" notice: a listing of the host's keys where the host's value differs from yours.
    /// </summary>
    public static class HostSettingsNotice
    {
        /// <summary>The line for a host that never answered.</summary>
        public const string NeverAnswered = "the host never answered on Overtime's channel; host settings (late join, story variety, skip tutorials, scares, new content and the rest marked [Host]) are the host's, whatever yours say";

        /// <summary>
        /// The keys where the host's value is not yours, or that you do not have, sorted by key.
        /// </summary>
        public static IReadOnlyList<string> Differences(IEnumerable<KeyValuePair<string, string>> mine, IEnumerable<KeyValuePair<string, string>> host)
        {
            Dictionary<string, string> ours = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach(KeyValuePair<string, string> pair in mine ?? Enumerable.Empty<KeyValuePair<string, string>>())
                ours[pair.Key] = pair.Value ?? string.Empty;
            List<string> lines = new List<string>();
            IEnumerable<KeyValuePair<string, string>> theirs = host ?? Enumerable.Empty<KeyValuePair<string, string>>();
            // Host entries are walked in ordinal key order so the listing is stable; keys only you
            // have are not reported.
            foreach(KeyValuePair<string, string> pair in theirs.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                string announced = pair.Value ?? string.Empty;
                string own;
                if(!ours.TryGetValue(pair.Key, out own))
                    lines.Add(ShortName(pair.Key) + ": the host's " + announced + ", nothing of yours");
                else if(!string.Equals(own, announced, StringComparison.Ordinal))
                    lines.Add(ShortName(pair.Key) + ": yours " + own + ", the host's " + announced);
            }
            return lines;
        }

        /// <summary>One reviewable line.</summary>
        public static string Summary(IReadOnlyList<string> differences)
        {
            if(differences == null || differences.Count == 0)
                return "the host's settings are the same as yours";
            return "the host decides " + differences.Count + " of your host-only settings differently: " + string.Join("; ", differences);
        }

        /// <summary>The label part of "Group / Label".</summary>
        private static string ShortName(string key)
        {
            int split = key.LastIndexOf(" / ", StringComparison.Ordinal);
            // Adding 3 skips the " / " separator, e.g. "Game / Late join" gives "Late join"; a key
            // without one is shown whole.
            return split >= 0 ? key.Substring(split + 3) : key;
        }
    }
}
