/*
 * Compares two Hello records and hashes a set of named settings. Compare checks mod version, then
 * content stamp, then config hash, and returns at the first difference, so only one verdict is
 * ever reported. ConfigHash.Of folds name/value pairs, sorted by name, into a 32-bit FNV-1a hash,
 * and Format renders any hash as eight lowercase hex digits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Overtime.Logic
{
    public static class HelloCheck
    {
        public static HelloVerdict Compare(Hello mine, Hello theirs)
        {
            if (!string.Equals(mine.ModVersion, theirs.ModVersion, StringComparison.Ordinal))
            {
                return HelloVerdict.VersionMismatch;
            }

            // Reached only when the versions are equal; differing content reports ContentMismatch
            // even if the config hashes also differ.
            if (!ContentStamp.Agree(mine.Content, theirs.Content))
            {
                return HelloVerdict.ContentMismatch;
            }

            if (mine.ConfigHash != theirs.ConfigHash)
            {
                return HelloVerdict.SettingsDiffer;
            }

            return HelloVerdict.Match;
        }
    }

    /// <summary>A hash of a set of settings, independent of their order.</summary>
    public static class ConfigHash
    {
        private const uint FnvOffsetBasis = 2166136261u;
        private const uint FnvPrime = 16777619u;

        /// <summary>FNV-1a over the settings sorted by name, each written as "name=value" and a newline.</summary>
        public static uint Of(IEnumerable<KeyValuePair<string, string>> settings)
        {
            uint hash = FnvOffsetBasis;
            // Ordinal sorting makes the result independent of input order.
            foreach (KeyValuePair<string, string> pair in settings.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                hash = Mix(hash, pair.Key);
                hash = Mix(hash, "=");
                // A null value hashes the same as an empty one.
                hash = Mix(hash, pair.Value ?? string.Empty);
                hash = Mix(hash, "\n");
            }
            // With no settings the loop never runs and the result is the offset basis, which
            // Format renders as 811c9dc5.
            return hash;
        }

        public static string Format(uint hash)
        {
            return hash.ToString("x8", CultureInfo.InvariantCulture);
        }

        private static uint Mix(uint hash, string text)
        {
            foreach (byte value in Encoding.UTF8.GetBytes(text))
            {
                hash ^= value;
                hash *= FnvPrime;
            }
            return hash;
        }
    }
}
