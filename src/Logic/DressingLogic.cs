using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>One thing dressed onto the store.</summary>
    public sealed class DressingPiece
    {
        public DressingPiece(DressingKind kind, byte variant, byte anchor, string name = "", string key = "", int number = 0)
        {
            Kind = kind;
            Variant = variant;
            Anchor = anchor;
            // Null name and key become empty, so ToString and Equals never see a null.
            Name = name ?? string.Empty;
            Key = key ?? string.Empty;
            Number = number;
        }

        public DressingKind Kind { get; }

        /// <summary>Which variant of the kind.</summary>
        public byte Variant { get; }

        /// <summary>Which slot of the family's list this one is.</summary>
        public byte Anchor { get; }

        public string Name { get; }

        public string Key { get; }

        public int Number { get; }

        public AnchorFamily Family => StoreLifeDressing.FamilyOf(Kind);

        public override string ToString()
        {
            var text = $"{Kind} {Variant} at {Family} {Anchor}";
            if (Name.Length > 0) text += " (" + Name + ")";
            return Key.Length > 0 ? text + " " + Key : text;
        }

        /// <summary>
        /// Equals and the hash cover the same six fields; keep them together when a field is added.
        /// </summary>
        public override bool Equals(object obj) =>
            obj is DressingPiece other && other.Kind == Kind && other.Variant == Variant
            && other.Anchor == Anchor && other.Name == Name && other.Key == Key && other.Number == Number;

        public override int GetHashCode() => HashCode.Combine(Kind, Variant, Anchor, Name, Key, Number);
    }

    /// <summary>The night's dressing.</summary>
    public sealed class DressingPlan
    {
        public DressingPlan(int night, IReadOnlyList<DressingPiece> pieces)
        {
            Night = night;
            // A null list becomes an empty one, so Describe reports an untouched store instead of
            // throwing.
            Pieces = pieces ?? Array.Empty<DressingPiece>();
        }

        public int Night { get; }
        public IReadOnlyList<DressingPiece> Pieces { get; }

        public string Describe() => Pieces.Count == 0
            ? $"night {Night}: the store is as it was"
            : $"night {Night}: " + string.Join("; ", Pieces);
    }

    /// <summary>One death of the night.</summary>
    public readonly struct DressingKill
    {
        public DressingKill(int night, string person)
        {
            Night = night;
            // A null person is stored as empty.
            Person = person ?? string.Empty;
        }

        public int Night { get; }

        public string Person { get; }
    }

    /// <summary>A day's trouble that was made an official copy of.</summary>
    public readonly struct DressingCopy
    {
        public DressingCopy(int night, string dialogueId)
        {
            Night = night;
            DialogueId = dialogueId ?? string.Empty;
        }

        public int Night { get; }
        public string DialogueId { get; }
    }

    /// <summary>
    /// One review from the night's tally, already looked up to its game key.
    /// </summary>
    public readonly struct DressingReview
    {
        public DressingReview(int night, string key, int stars, int reviewer)
        {
            Night = night;
            Key = key ?? string.Empty;
            Stars = stars;
            Reviewer = reviewer;
        }

        public int Night { get; }
        public string Key { get; }
        public int Stars { get; }
        public int Reviewer { get; }

        /// <summary>Whether the review's key is one of the perfect-day lines.</summary>
        public bool Perfect => Key.StartsWith("Perfect", StringComparison.Ordinal);
    }

    /// <summary>
    /// Everything the dressing of a night may be made from: which night, how many pieces fit,
    /// what happened, and the night's own draws.
    /// </summary>
    public sealed class DressingNight
    {
        public int Night { get; init; }
        public bool Endless { get; init; }

        /// <summary>The night stream seed for this night.</summary>
        public ulong NightSeed { get; init; }

        /// <summary>The game's random state before this night's draws.</summary>
        public ulong SaveStream { get; init; }

        /// <summary>
        /// Consecutive clean nights.
        /// </summary>
        public int CleanStreak { get; init; }

        /// <summary>
        /// The night's piece ceiling.
        /// </summary>
        public int MaxPieces { get; init; } = StoreLifeDressing.DefaultMaxPieces;

        /// <summary>The deaths of the night.</summary>
        public IReadOnlyList<DressingKill> Kills { get; init; } = Array.Empty<DressingKill>();

        /// <summary>The night's copies.</summary>
        public IReadOnlyList<DressingCopy> Copies { get; init; } = Array.Empty<DressingCopy>();

        /// <summary>The night's orders.</summary>
        public IReadOnlyList<OrderStatus> LastOrders { get; init; } = Array.Empty<OrderStatus>();

        /// <summary>The night's reviews, keys already resolved to the live table.</summary>
        public IReadOnlyList<DressingReview> Reviews { get; init; } = Array.Empty<DressingReview>();

        public UpgradeEffects Effects { get; init; } = UpgradeEffects.None;
    }
}
