/*
 * Turns a night's orders, decor pieces and manager note into a versioned byte payload and rebuilds
 * it, rejecting any payload that does not fit the layout. Encode writes fields in a fixed order
 * through WireWriter, and TryDecode reads them back in that same order through WireReader, so the
 * two must change together. Caps are applied on write (four orders, ten pieces, note 0-8), and
 * TryDecode checks the same caps.
 */
namespace Overtime.Logic;

/// <summary>
/// The night's full life, one byte string: the orders being worked and the
/// decor standing in the shop.
/// </summary>
public sealed class StoreLifeState
{
    /// <summary>
    /// Written first and checked first by TryDecode, which rejects any other value, so a change to
    /// the layout needs a new value here.
    /// </summary>
    public const byte Version = 2;
    public const int MostOrders = 4;

    public StoreLifeState(
        int night,
        int revision,
        IReadOnlyList<OrderState> orders,
        IReadOnlyList<DressingPiece> pieces,
        int note = 0)
    {
        Night = night;
        Revision = revision;
        // Null lists become empty, so Encode and any comparison can count and walk them without
        // null checks.
        Orders = orders ?? Array.Empty<OrderState>();
        Pieces = pieces ?? Array.Empty<DressingPiece>();
        Note = note;
    }

    public int Night { get; }
    public int Revision { get; }
    public IReadOnlyList<OrderState> Orders { get; }
    public IReadOnlyList<DressingPiece> Pieces { get; }

    /// <summary>
    /// The night's manager note row, 0-8. 0 means none.
    /// </summary>
    public int Note { get; }

    public byte[] Encode()
    {
        var writer = new WireWriter()
            .WriteByte(Version)
            .WriteInt32(Night)
            .WriteInt32(Revision)
            .WriteByte((byte)Math.Min(Orders.Count, MostOrders));
        foreach (var state in Orders.Take(MostOrders))
        {
            writer.WriteByte((byte)state.Order.Kind)
                .WriteInt32(state.Order.Target)
                .WriteByte((byte)state.Order.Moment)
                .WriteByte((byte)state.Order.Wording)
                .WriteInt32(state.Order.Reward)
                .WriteInt32(state.Order.Dock)
                .WriteByte((byte)state.Status)
                .WriteInt32(state.Count);
        }
        // Pieces are capped at ten the same way, matching the pieceCount > 10 check in TryDecode.
        writer.WriteByte((byte)Math.Min(Pieces.Count, 10));
        foreach (var piece in Pieces.Take(10))
        {
            writer.WriteByte((byte)piece.Kind)
                .WriteByte(piece.Variant)
                .WriteByte(piece.Anchor)
                .WriteString(piece.Name)
                .WriteString(piece.Key)
                .WriteInt32(piece.Number);
        }
        // The note is clamped so decoding always accepts it: 12 is written as 8 and -1 as 0.
        return writer.WriteByte((byte)Math.Clamp(Note, 0, 8)).ToArray();
    }

    public static bool TryDecode(byte[] payload, out StoreLifeState state)
    {
        // Every false return leaves state null.
        state = null;
        if (payload == null) return false;
        var reader = new WireReader(payload);

        // Reads short-circuit in write order, so any check failing stops before later fields are
        // read; a negative night is rejected while revision may be any value.
        if (!reader.TryReadByte(out var version) || version != Version
            || !reader.TryReadInt32(out var night) || night < 0
            || !reader.TryReadInt32(out var revision)
            || !reader.TryReadByte(out var orderCount) || orderCount > MostOrders)
        {
            return false;
        }
        var orders = new List<OrderState>();
        for (var index = 0; index < orderCount; index++)
        {
            // Kind and moment are checked as defined before the casts in WordingsFor, which gives
            // the wording's upper bound; wording must lie from 1 to that bound.
            if (!reader.TryReadByte(out var kind) || !Enum.IsDefined(typeof(OrderKind), kind)
                || !reader.TryReadInt32(out var target)
                || !reader.TryReadByte(out var moment) || !Enum.IsDefined(typeof(OrderMoment), moment)
                || !reader.TryReadByte(out var wording)
                || wording < 1 || wording > StoreLifeOrders.WordingsFor((OrderKind)kind, (OrderMoment)moment)
                || !reader.TryReadInt32(out var reward)
                || !reader.TryReadInt32(out var dock)
                || !reader.TryReadByte(out var status) || !Enum.IsDefined(typeof(OrderStatus), status)
                || !reader.TryReadInt32(out var count))
            {
                return false;
            }
            orders.Add(new OrderState(
                new Order((OrderKind)kind, target, wording, reward, dock, (OrderMoment)moment),
                (OrderStatus)status,
                count));
        }

        if (!reader.TryReadByte(out var pieceCount) || pieceCount > 10)
        {
            return false;
        }
        var pieces = new List<DressingPiece>();
        for (var index = 0; index < pieceCount; index++)
        {
            // Variant and anchor must be below the counts StoreLifeDressing gives for the kind and
            // its family.
            if (!reader.TryReadByte(out var kind)
                || !Enum.IsDefined(typeof(DressingKind), kind)
                || !reader.TryReadByte(out var variant)
                || variant >= StoreLifeDressing.Variants((DressingKind)kind)
                || !reader.TryReadByte(out var anchor)
                || anchor >= StoreLifeDressing.Slots(StoreLifeDressing.FamilyOf((DressingKind)kind))
                || !reader.TryReadString(out var name)
                || !reader.TryReadString(out var key)
                || !reader.TryReadInt32(out var number))
            {
                return false;
            }
            pieces.Add(new DressingPiece((DressingKind)kind, variant, anchor, name, key, number));
        }
        // AtEnd makes trailing bytes after the note a failure, so the payload has to be consumed
        // exactly.
        if (!reader.TryReadByte(out var note) || note > 8 || !reader.AtEnd)
        {
            return false;
        }

        state = new StoreLifeState(night, revision, orders, pieces, note);
        return true;
    }
}
