namespace Overtime.Logic;

/// <summary>
/// A guest asking the host who the customer behind a record is (WireMessageId.RevealAsk).
///
/// Layout:
///   u8   version
///   u32  the speaker's network object id
///   record string (the database name the guest's computer shows)
/// </summary>
public sealed class RevealAsk
{
    public const byte CurrentVersion = 1;

    /// <summary>Longer than any database name the game writes; anything longer is refused.</summary>
    public const int MaxRecordLength = 64;

    public RevealAsk(uint objectId, string record)
    {
        ObjectId = objectId;
        Record = record;
    }

    public uint ObjectId { get; }

    public string Record { get; }

    public byte[] Encode() => new WireWriter()
        .WriteByte(CurrentVersion)
        .WriteUInt32(ObjectId)
        .WriteString(Record)
        .ToArray();

    /// <summary>Refuses another version, a blank or oversized record, and trailing bytes.</summary>
    public static bool TryDecode(byte[] payload, out RevealAsk ask)
    {
        ask = null!;
        if (payload == null) return false;
        WireReader reader = new(payload);
        if (!reader.TryReadByte(out byte version) || version != CurrentVersion
            || !reader.TryReadUInt32(out uint objectId)
            || !reader.TryReadString(out string record)
            || !reader.AtEnd
            || string.IsNullOrEmpty(record) || record.Length > MaxRecordLength)
        {
            return false;
        }
        ask = new RevealAsk(objectId, record);
        return true;
    }
}
