/*
 * Packs a customer's object id, spawn index, dialogue id and database name into a versioned byte
 * payload and reads it back. Encode writes the fields in the layout order through WireWriter, and
 * TryDecode reads them in the same order with WireReader. Equality compares all four fields, with
 * strings compared ordinally.
 */
using System;

namespace Overtime.Logic;

/// <summary>
/// Identifies a generated customer: its network object, its spawn index and the dialogue it speaks.
///
/// Layout:
///   u8   version
///   u32  customer ObjectId
///   u16  customer spawn index
///   dialogueId string
///   databaseName string
/// </summary>
public readonly struct CustomerStamp : IEquatable<CustomerStamp>
{
    /// <summary>
    /// TryDecode rejects any payload whose first byte differs from this value.
    /// </summary>
    public const byte CurrentVersion = 1;

    public const int MaxDialogueIdLength = 16;

    public const int MaxDatabaseNameLength = 64;

    public CustomerStamp(uint objectId, int spawnIndex, string dialogueId, string databaseName)
    {
        ObjectId = objectId;
        SpawnIndex = spawnIndex;
        DialogueId = dialogueId;
        DatabaseName = databaseName;
    }

    public uint ObjectId { get; }

    public int SpawnIndex { get; }

    public string DialogueId { get; }

    public string DatabaseName { get; }

    /// <summary>
    /// The spawn index is clamped to 0..65535 for the u16 field. For example, -3 is written as 0,
    /// so the decoded stamp will not equal the original.
    /// </summary>
    public byte[] Encode() => new WireWriter()
        .WriteByte(CurrentVersion)
        .WriteUInt32(ObjectId)
        .WriteUInt16((ushort)Math.Clamp(SpawnIndex, 0, ushort.MaxValue))
        .WriteString(DialogueId)
        .WriteString(DatabaseName)
        .ToArray();

    public static bool TryDecode(byte[] payload, out CustomerStamp stamp)
    {
        // On failure, the caller receives a default stamp.
        stamp = default;
        if (payload is null)
        {
            return false;
        }

        var reader = new WireReader(payload);
        // The chain short-circuits at the first failed read or check, and it requires the payload
        // to end exactly after the database name. The final assignment inside Equals(stamp)
        // compares the stamp with itself, so it is always true.
        return reader.TryReadByte(out var version) &&
               version == CurrentVersion &&
               reader.TryReadUInt32(out var objectId) &&
               reader.TryReadUInt16(out var spawnIndex) &&
               reader.TryReadString(out var dialogueId) &&
               reader.TryReadString(out var databaseName) &&
               reader.AtEnd &&
               // Empty or oversized identifiers are rejected.
               !string.IsNullOrEmpty(dialogueId) && dialogueId.Length <= MaxDialogueIdLength &&
               !string.IsNullOrEmpty(databaseName) && databaseName.Length <= MaxDatabaseNameLength &&
               (stamp = new CustomerStamp(objectId, spawnIndex, dialogueId, databaseName)).Equals(stamp);
    }

    public bool Equals(CustomerStamp other) =>
        ObjectId == other.ObjectId &&
        SpawnIndex == other.SpawnIndex &&
        string.Equals(DialogueId, other.DialogueId, StringComparison.Ordinal) &&
        string.Equals(DatabaseName, other.DatabaseName, StringComparison.Ordinal);

    public override bool Equals(object obj) => obj is CustomerStamp other && Equals(other);

    /// <summary>
    /// Null strings hash as empty, so a default stamp can still be hashed.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ObjectId, SpawnIndex, DialogueId ?? string.Empty, DatabaseName ?? string.Empty);

    public override string ToString() =>
        $"customer {SpawnIndex} is speaker {DialogueId}, {DatabaseName}, on object {ObjectId}";
}
