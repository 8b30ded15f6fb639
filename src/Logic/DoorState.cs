/*
 * Holds one night's door situation as an immutable snapshot and turns it to and from a versioned
 * byte payload. Encode writes the fields in a fixed order through a chained WireWriter: version,
 * night, serial, a door count and each door's record, then the last step's door, kind, cue and
 * penalty, the email key, the hunt door and its flag. TryDecode reads the same order back through
 * WireReader and rejects the payload at the first field that fails to read or to validate. It also
 * requires the reader to finish exactly at the last byte, then passes the values through the
 * constructor, which normalises nulls.
 */
using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>The doors of one night as they stand, in a compact form that can be sent and stored.</summary>
public sealed class DoorState
{
    /// <summary>
    /// Written as the first byte; TryDecode refuses any payload whose first byte differs, so a
    /// payload written under another value is never read field by field.
    /// </summary>
    public const byte FormatVersion = 2;
    /// <summary>
    /// Upper bound on an accepted payload length, checked by TryDecode before any read; Encode does
    /// not check it.
    /// </summary>
    public const int MaxBytes = 600;

    public DoorState(int night, int serial, IReadOnlyList<DoorShown> doors, string lastDoor, DoorStepKind lastKind,
        DoorCue lastCue, DoorPenalty lastPenalty, string emailKey, string huntDoor = null, bool huntBrought = false)
    {
        Night = night;
        Serial = serial;
        // A null list or door name becomes empty, so Encode can iterate and write without null
        // checks.
        Doors = doors ?? Array.Empty<DoorShown>();
        LastDoor = lastDoor ?? string.Empty;
        LastKind = lastKind;
        LastCue = lastCue;
        LastPenalty = lastPenalty;
        EmailKey = emailKey;
        // An unknown hunt door is dropped to null, and the next line then forces HuntBrought
        // false, so a true HuntBrought always comes with a hunt door the catalogue knows.
        HuntDoor = DoorCatalogue.Find(huntDoor) == null ? null : huntDoor;
        HuntBrought = HuntDoor != null && huntBrought;
    }

    public int Night { get; }
    public int Serial { get; }
    public IReadOnlyList<DoorShown> Doors { get; }
    public string LastDoor { get; }
    public DoorStepKind LastKind { get; }
    public DoorCue LastCue { get; }
    public DoorPenalty LastPenalty { get; }
    public string EmailKey { get; }
    public string HuntDoor { get; }
    public bool HuntBrought { get; }

    public byte[] Encode()
    {
        // The door count goes out as a single byte, capped at 255.
        WireWriter writer = new WireWriter()
            .WriteByte(FormatVersion)
            .WriteInt32(Night)
            .WriteInt32(Serial)
            .WriteByte((byte)Math.Min(Doors.Count, 255));
        foreach (DoorShown door in Doors)
        {
            // Stage is clamped into 0–255 before being stored as a byte, so a stage of -1 is
            // written as 0 and 300 as 255; ladder is cast straight to a byte.
            writer.WriteString(door.Door)
                .WriteBool(door.Open)
                .WriteByte((byte)Math.Max(0, Math.Min(255, door.Stage)))
                .WriteByte((byte)door.Ladder)
                .WriteSingle(door.LightsOutSeconds)
                .WriteBool(door.Trail);
        }
        return writer.WriteString(LastDoor)
            .WriteByte((byte)LastKind)
            .WriteByte((byte)LastCue)
            .WriteByte((byte)LastPenalty)
            .WriteString(EmailKey ?? string.Empty)
            .WriteString(HuntDoor ?? string.Empty)
            .WriteBool(HuntBrought)
            .ToArray();
    }

    public static bool TryDecode(byte[] payload, out DoorState state)
    {
        state = null;
        // Null, empty and oversized payloads fail before anything is read.
        if (payload == null || payload.Length == 0 || payload.Length > MaxBytes)
        {
            return false;
        }
        WireReader reader = new WireReader(payload);
        if (!reader.TryReadByte(out byte version) || version != FormatVersion
            || !reader.TryReadInt32(out int night)
            || !reader.TryReadInt32(out int serial)
            || !reader.TryReadByte(out byte count) || count > DoorCatalogue.All.Count)
        {
            return false;
        }
        List<DoorShown> doors = new List<DoorShown>(count);
        for (int i = 0; i < count; i++)
        {
            if (!TryReadDoor(reader, out DoorShown door))
            {
                return false;
            }
            doors.Add(door);
        }
        if (!reader.TryReadString(out string lastDoor) || !IsDoorOrEmpty(lastDoor))
        {
            return false;
        }
        // The step kind, cue and penalty are checked as raw bytes against their enums.
        if (!reader.TryReadByte(out byte kind) || !Enum.IsDefined(typeof(DoorStepKind), kind))
        {
            return false;
        }
        if (!reader.TryReadByte(out byte cue) || !Enum.IsDefined(typeof(DoorCue), cue))
        {
            return false;
        }
        if (!reader.TryReadByte(out byte penalty) || !Enum.IsDefined(typeof(DoorPenalty), penalty))
        {
            return false;
        }
        // An empty email key is allowed; a non-empty one must be a key DoorContent.OwnsEmail
        // accepts.
        if (!reader.TryReadString(out string emailKey) || (emailKey.Length > 0 && !DoorContent.OwnsEmail(emailKey)))
        {
            return false;
        }
        if (!reader.TryReadString(out string huntDoor) || !IsDoorOrEmpty(huntDoor))
        {
            return false;
        }
        // The AtEnd check makes a payload with any bytes after the final flag fail as a whole.
        if (!reader.TryReadBool(out bool huntBrought) || !reader.AtEnd)
        {
            return false;
        }
        // Empty strings map back to null here, and the constructor checks the hunt door against
        // the catalogue again.
        state = new DoorState(night, serial, doors, lastDoor, (DoorStepKind)kind, (DoorCue)cue, (DoorPenalty)penalty,
            emailKey.Length == 0 ? null : emailKey, huntDoor.Length == 0 ? null : huntDoor, huntBrought);
        return true;
    }

    /// <summary>
    /// Reads one door record in Encode's order (key, open, stage, ladder, lights-out seconds,
    /// trail) and fails on the first bad field.
    /// </summary>
    private static bool TryReadDoor(WireReader reader, out DoorShown door)
    {
        door = null;
        if (!reader.TryReadString(out string key) || DoorCatalogue.Find(key) == null)
        {
            return false;
        }
        if (!reader.TryReadBool(out bool open) || !reader.TryReadByte(out byte stage))
        {
            return false;
        }
        // The ladder byte is checked against DoorPenalty, the enum Encode casts it from.
        if (!reader.TryReadByte(out byte ladder) || !Enum.IsDefined(typeof(DoorPenalty), ladder))
        {
            return false;
        }
        // Lights-out must lie in 0–600 seconds; NaN fails explicitly, and both infinities fall
        // outside the range.
        if (!reader.TryReadSingle(out float lightsOut) || float.IsNaN(lightsOut) || lightsOut < 0f || lightsOut > 600f)
        {
            return false;
        }
        if (!reader.TryReadBool(out bool trail))
        {
            return false;
        }
        door = new DoorShown(key, open, stage, (DoorPenalty)ladder, lightsOut, trail);
        return true;
    }

    /// <summary>
    /// Accepts an empty string or a door the catalogue finds.
    /// </summary>
    private static bool IsDoorOrEmpty(string door) => door.Length == 0 || DoorCatalogue.Find(door) != null;
}
