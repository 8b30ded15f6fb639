using System;

namespace Overtime.Logic
{
    /// <summary>
    /// What a peer's HLG survival pack looks like, as far as this client is concerned:
    /// the pack's manifest version, its hash and whether it loaded healthy.
    ///
    /// It carries no behaviour beyond comparing two stamps.
    /// </summary>
    public readonly struct ContentStamp : IEquatable<ContentStamp>
    {
        public ContentStamp(int version, string hash, ContentState state)
        {
            Version = version;
            Hash = hash ?? string.Empty;
            State = state;
        }

        /// <summary>The pack's manifest version, 0 when no pack is involved.</summary>
        public int Version { get; }

        /// <summary>The pack hash, empty when no pack is involved.</summary>
        public string Hash { get; }

        public ContentState State { get; }

        /// <summary>
        /// Builds a stamp from HLG's answer about the local pack. A null health, or one
        /// with neither a manifest version nor a pack hash, is a Vanilla stamp.
        /// </summary>
        public static ContentStamp From(ContentHealth health)
        {
            // A pack with version 0 but a hash still counts as a pack.
            if (health == null || (health.ManifestVersion == 0 && string.IsNullOrEmpty(health.PackHash)))
            {
                // default skips the constructor, so Hash here is null rather than empty; only the
                // constructor turns a null hash into empty.
                return default;
            }

            return new ContentStamp(
                health.ManifestVersion,
                health.PackHash,
                health.Healthy ? ContentState.Healthy : ContentState.Broken);
        }

        /// <summary>
        /// Whether two peers' content should be considered the same.
        ///
        /// Both vanilla          -> agree, trivially.
        /// Otherwise             -> both healthy, same manifest version, same pack
        ///                         hash. One side vanilla and the other not
        ///                         disagrees.
        /// </summary>
        public static bool Agree(ContentStamp mine, ContentStamp theirs)
        {
            // Checked first because vanilla stamps are not Healthy and the rule below would reject
            // them.
            if (mine.State == ContentState.None && theirs.State == ContentState.None)
            {
                return true;
            }

            // A Broken pack disagrees with everything, even an identical pack, and a pack never
            // agrees with a vanilla peer.
            return mine.State == ContentState.Healthy
                && theirs.State == ContentState.Healthy
                && mine.Version == theirs.Version
                && string.Equals(mine.Hash, theirs.Hash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Exact equality, stricter in state than Agree: two identical Broken stamps are Equal, yet
        /// Agree still rejects them.
        /// </summary>
        public bool Equals(ContentStamp other)
        {
            return Version == other.Version
                && string.Equals(Hash, other.Hash, StringComparison.Ordinal)
                && State == other.State;
        }

        public override bool Equals(object obj)
        {
            return obj is ContentStamp other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Version, Hash, State);
        }

        public override string ToString()
        {
            if (State == ContentState.None)
            {
                return "no pack";
            }

            // Version 3 with hash "abc", unhealthy, prints "pack v3 abc (broken)".
            return $"pack v{Version} {Hash}" + (State == ContentState.Healthy ? string.Empty : " (broken)");
        }
    }
}
