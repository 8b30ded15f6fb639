namespace Overtime.Logic;

using System;

/// <summary>
/// The host's answer to a <see cref="RevealAsk"/> (WireMessageId.Reveal). Only an Answered status
/// carries a reveal; NotTonight and HostOff carry none.
///
/// Layout:
///   u8   version
///   u32  the speaker's network object id
///   record string
///   u8   status (RevealStatus)
///   and for Answered only:
///   bool is a copy
///   u8   source (RevealSource)
///   reason string
/// </summary>
public sealed class RevealAnswer
{
    public const byte CurrentVersion = 1;

    public RevealAnswer(uint objectId, string record, RevealStatus status, Reveal? reveal)
    {
        ObjectId = objectId;
        Record = record;
        Status = status;
        // A reveal given with another status is not sent, so it is not kept either.
        Reveal = status == RevealStatus.Answered ? reveal! : null!;
    }

    public uint ObjectId { get; }

    public string Record { get; }

    public RevealStatus Status { get; }

    /// <summary>Null unless the status is Answered.</summary>
    public Reveal Reveal { get; }

    /// <summary>An Answered status without a reveal cannot be sent, and throws.</summary>
    public byte[] Encode()
    {
        WireWriter writer = new WireWriter()
            .WriteByte(CurrentVersion)
            .WriteUInt32(ObjectId)
            .WriteString(Record)
            .WriteByte((byte)Status);
        if (Status == RevealStatus.Answered)
        {
            if (Reveal == null) throw new InvalidOperationException("an answered reveal needs the reveal itself");
            writer.WriteBool(Reveal.IsCopy).WriteByte((byte)Reveal.Source).WriteString(Reveal.Reason);
        }
        return writer.ToArray();
    }

    /// <summary>
    /// Refuses another version, a blank or oversized record, an unknown status or source, an
    /// Answered status without its reveal, and trailing bytes.
    /// </summary>
    public static bool TryDecode(byte[] payload, out RevealAnswer answer)
    {
        answer = null!;
        if (payload == null) return false;
        WireReader reader = new(payload);
        if (!reader.TryReadByte(out byte version) || version != CurrentVersion
            || !reader.TryReadUInt32(out uint objectId)
            || !reader.TryReadString(out string record)
            || string.IsNullOrEmpty(record) || record.Length > RevealAsk.MaxRecordLength
            || !reader.TryReadByte(out byte statusByte)
            || !Enum.IsDefined(typeof(RevealStatus), statusByte))
        {
            return false;
        }

        RevealStatus status = (RevealStatus)statusByte;
        Reveal? reveal = null;
        if (status == RevealStatus.Answered)
        {
            if (!reader.TryReadBool(out bool isCopy)
                || !reader.TryReadByte(out byte sourceByte)
                || !Enum.IsDefined(typeof(RevealSource), sourceByte)
                || !reader.TryReadString(out string reason))
            {
                return false;
            }
            reveal = new Reveal(isCopy, (RevealSource)sourceByte, reason);
        }
        if (!reader.AtEnd) return false;
        answer = new RevealAnswer(objectId, record, status, reveal);
        return true;
    }
}
