/*
 * Holds an object id, a dialogue id and an optional plate, and round-trips them as a version byte,
 * a uint32 and two strings, written in that order. TryDecode reads fields in the same order and
 * rejects a wrong version, trailing bytes, an empty dialogue id or an overlong field.
 */
using System;

namespace Overtime.Logic
{
    public readonly struct CutStamp : IEquatable<CutStamp>
    {
        public const byte CurrentVersion = 1;

        /// <summary>
        /// Encode does not check this or MaxPlateLength; only TryDecode does.
        /// </summary>
        public const int MaxDialogueIdLength = 32;

        public const int MaxPlateLength = 16;

        public CutStamp(uint objectId, string dialogueId, string plate)
        {
            ObjectId = objectId;
            DialogueId = dialogueId;
            // A null plate becomes empty, so Plate.Length in ToString is safe to read; DialogueId
            // may still be null.
            Plate = plate ?? string.Empty;
        }

        public uint ObjectId { get; }
        public string DialogueId { get; }
        public string Plate { get; }

        public byte[] Encode()
        {
            return new WireWriter()
                .WriteByte(CurrentVersion)
                .WriteUInt32(ObjectId)
                .WriteString(DialogueId)
                .WriteString(Plate)
                .ToArray();
        }

        public static bool TryDecode(byte[] payload, out CutStamp stamp)
        {
            // Every failure path leaves stamp as default.
            stamp = default;
            if (payload == null)
            {
                return false;
            }
            var reader = new WireReader(payload);
            // The checks short-circuit in write order, and AtEnd rejects payloads with extra
            // bytes.
            if (!reader.TryReadByte(out var version)
                || version != CurrentVersion
                || !reader.TryReadUInt32(out var objectId)
                || !reader.TryReadString(out var dialogueId)
                || !reader.TryReadString(out var plate)
                || !reader.AtEnd)
            {
                return false;
            }
            // A stamp names what it stamps; an empty id is a card nobody wrote, not a committed fact.
            if (string.IsNullOrEmpty(dialogueId)
                || dialogueId.Length > MaxDialogueIdLength
                || plate.Length > MaxPlateLength)
            {
                return false;
            }
            stamp = new CutStamp(objectId, dialogueId, plate);
            return true;
        }

        public bool Equals(CutStamp other)
        {
            return ObjectId == other.ObjectId
                && string.Equals(DialogueId, other.DialogueId, StringComparison.Ordinal)
                && string.Equals(Plate, other.Plate, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is CutStamp other && Equals(other);
        }

        public override int GetHashCode()
        {
            // A null DialogueId hashes like an empty one, so a default stamp can be hashed.
            return HashCode.Combine(ObjectId, DialogueId ?? string.Empty, Plate);
        }

        public override string ToString()
        {
            // For example, 7, "intro", "A1" gives "object 7 is intro, plate A1"; with an empty
            // plate the suffix is dropped.
            return $"object {ObjectId} is {DialogueId}"
                + (Plate.Length == 0 ? string.Empty : $", plate {Plate}");
        }
    }
}
