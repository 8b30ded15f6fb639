using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// The shoplifter at the till the moment the host says what it is.
/// </summary>
/// <remarks>
/// <para>
/// Everything a late joiner needs in order to stand at the customer's till without being given the basket itself. A late joiner makes their own
/// from the seed, which is the whole scheme, and that produces the literal trolley: the actor rolled a separate five-to-eight-items basket, and
/// basketTransform.items is keyed to the customer by reference, so the till shows whichever list was generated for the customer in front of it.
/// The item-generation prefab is a separate trap list, which cannot explain how the rendered item forms match: the till renders four straight
/// closed-sandwich icons, and those items sit third, fourth, sixth and eighth in the customer's own list.
/// </para>
/// <para>
/// The items are therefore ids into a catalogue this mod also carries, rather than actor objects, and the revenue is computed here without the
/// actor's rounding. The actor rounds each price to the whole dollar before summing and then prints that rounded sum round again, so a basket of
/// $2.99, $2.99 and $0.99 read 7 once and 4 twice.
/// </para>
/// </remarks>
public readonly struct CheckoutState
{
    /// <summary>
    /// Decoding refuses any other version byte, so both sides must agree on it.
    /// </summary>
    public const byte CurrentVersion = 1;

    /// <summary>
    /// The most items a basket is let carry.
    /// </summary>
    public const int MaxItems = 64;

    /// <summary>
    /// The longest a name is let be.
    /// </summary>
    /// <remarks>
    /// Kept in step with the longest a push says of itself, because the words are sent too and an audit compares the words against the thing
    /// they name rather than against a bare identifier. Four times the longest the simulation's own table has.
    /// </remarks>
    public const int MaxNameLength = 64;

    public CheckoutState(uint customerObjectId, string databaseName, IReadOnlyList<int> items, int scanned, int revenue)
    {
        CustomerObjectId = customerObjectId;
        DatabaseName = databaseName;
        // A null list becomes empty so Count and Encode never meet null.
        Items = items ?? Array.Empty<int>();
        Scanned = scanned;
        Revenue = revenue;
    }

    public uint CustomerObjectId { get; }

    public string DatabaseName { get; }

    public IReadOnlyList<int> Items { get; }

    public int Scanned { get; }

    public int Revenue { get; }

    public byte[] Encode()
    {
        // Field order is version, customer id, name, count, items, scanned, revenue; TryDecode
        // reads the same order.
        var writer = new WireWriter()
            .WriteByte(CurrentVersion)
            .WriteUInt32(CustomerObjectId)
            .WriteString(DatabaseName ?? string.Empty)
            .WriteUInt16((ushort)Math.Min(Items.Count, ushort.MaxValue));
        for (var i = 0; i < Items.Count && i < ushort.MaxValue; i++)
        {
            writer.WriteInt32(Items[i]);
        }

        return writer.WriteInt32(Scanned).WriteInt32(Revenue).ToArray();
    }

    public static bool TryDecode(byte[]? payload, out CheckoutState state)
    {
        state = default;
        if (payload == null)
        {
            return false;
        }

        var reader = new WireReader(payload);
        if (!reader.TryReadByte(out var version) || version != CurrentVersion ||
            !reader.TryReadUInt32(out var customerObjectId) ||
            !reader.TryReadString(out var databaseName) ||
            !reader.TryReadUInt16(out var count) || count > MaxItems ||
            string.IsNullOrEmpty(databaseName) || databaseName.Length > MaxNameLength)
        {
            return false;
        }

        // Safe to allocate because count is at most 64 here.
        var items = new int[count];
        for (var i = 0; i < count; i++)
        {
            if (!reader.TryReadInt32(out items[i]))
            {
                return false;
            }
        }

        // Trailing bytes are refused, and scanned must lie between zero and the item count;
        // revenue is not range checked.
        if (!reader.TryReadInt32(out var scanned) || !reader.TryReadInt32(out var revenue) || !reader.AtEnd ||
            scanned < 0 || scanned > count)
        {
            return false;
        }

        state = new CheckoutState(customerObjectId, databaseName, items, scanned, revenue);
        return true;
    }

    public override string ToString() => DatabaseName + " at the till, " + Scanned + " of " + Items.Count + " scanned, $" + Revenue;
}
