namespace Overtime.Logic
{
    /*
       Host to every client: one beat of a turned customer's sighting, which
       sighting it is, which tell, the host's ordinal for it, and the
       position the host has for it.
    */
    public sealed class TurnMessage
    {
        /// <summary>
        /// This is the first byte on the wire. A decoder refuses any other value, so changing the
        /// layout means bumping it.
        /// </summary>
        public const byte Format = 1;

        /// <summary>Which beat of the account this is.</summary>
        public TurnPhase Phase { get; }
        /// <summary>The sighting's id, never empty on the wire.</summary>
        public string SightingId { get; }
        /// <summary>Which tell the sighting carries.</summary>
        public TurnTell Tell { get; }
        /// <summary>The sighting's ordinal on the host's schedule.</summary>
        public int Witness { get; }
        /// <summary>The host's position for this beat.</summary>
        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        public TurnMessage(TurnPhase phase, string sightingId, TurnTell tell, int witness, float x, float y, float z)
        {
            Phase = phase;
            // A null id is stored as empty, but TryDecode rejects an empty id, so encoding such a
            // message produces a payload that cannot be read.
            SightingId = sightingId ?? string.Empty;
            Tell = tell;
            Witness = witness;
            X = x;
            Y = y;
            Z = z;
        }

        public byte[] Encode()
            => new WireWriter().WriteByte(Format).WriteByte((byte)Phase).WriteString(SightingId).WriteByte((byte)Tell)
                .WriteInt32(Witness).WriteSingle(X).WriteSingle(Y).WriteSingle(Z).ToArray();

        public static bool TryDecode(byte[] payload, out TurnMessage message)
        {
            message = null;
            if (payload == null) return false;

            var r = new WireReader(payload);
            if (!r.TryReadByte(out byte format) || format != Format
                || !r.TryReadByte(out byte phase) || phase == 0 || phase > (byte)TurnPhase.Cut
                || !r.TryReadString(out string id) || id == null || id.Length == 0
                || !r.TryReadByte(out byte tell) || tell > 2
                || !r.TryReadInt32(out int witness)
                || !r.TryReadSingle(out float x) || !r.TryReadSingle(out float y) || !r.TryReadSingle(out float z))
                return false;

            // Trailing bytes after z are ignored.
            message = new TurnMessage((TurnPhase)phase, id, (TurnTell)tell, witness, x, y, z);
            return true;
        }
    }
}
