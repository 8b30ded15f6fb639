/*
 * Holds one customer's patience reading and packs a list of readings into a versioned byte
 * payload. A decoder unpacks the payload and rejects anything malformed. Running and the decoder
 * share one sanity rule for max and left.
 */
using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>One customer's remaining patience.</summary>
    public readonly struct PatienceBar
    {
        public PatienceBar(uint customerObjectId, float max, float left)
        {
            CustomerObjectId = customerObjectId;
            Max = max;
            Left = left;
        }

        public uint CustomerObjectId { get; }
        public float Max { get; }
        public float Left { get; }
    }

    /// <summary>The patience bars the host shows, and their wire form.</summary>
    public static class PatienceBars
    {
        public const byte CurrentVersion = 1;
        public const int MaxBars = 16;

        public static bool Running(bool hasPatience, bool waitingAtCounter, float max, float left)
        {
            return hasPatience && waitingAtCounter && Sane(max, left);
        }

        private static bool Sane(float max, float left)
        {
            // Both values must be finite, max must be above zero, and left must lie within 0..max;
            // a bar with exactly zero left still passes.
            return float.IsFinite(max) && float.IsFinite(left) && max > 0 && left >= 0 && left <= max;
        }

        public static byte[] Encode(IReadOnlyList<PatienceBar> bars)
        {
            if (bars == null) bars = Array.Empty<PatienceBar>();
            // The layout is one version byte, a 16-bit count, then 12 bytes per bar (id, max,
            // left), so two bars make 3 + 24 = 27 bytes.
            var w = new WireWriter().WriteByte(CurrentVersion).WriteUInt16((ushort)Math.Min(bars.Count, ushort.MaxValue));
            for (var i = 0; i < bars.Count && i < ushort.MaxValue; i++) w.WriteUInt32(bars[i].CustomerObjectId).WriteSingle(bars[i].Max).WriteSingle(bars[i].Left);
            return w.ToArray();
        }

        public static bool TryDecode(byte[] payload, out IReadOnlyList<PatienceBar> bars)
        {
            bars = Array.Empty<PatienceBar>();
            if (payload == null) return false;
            var r = new WireReader(payload);
            if (!r.TryReadByte(out var version) || version != CurrentVersion) return false;
            // The count is checked against MaxBars before the array is made.
            if (!r.TryReadUInt16(out var n) || n > MaxBars) return false;
            var read = new PatienceBar[n];
            for (var i = 0; i < n; i++)
            {
                if (!r.TryReadUInt32(out var id) || !r.TryReadSingle(out var max) || !r.TryReadSingle(out var left) || !Sane(max, left)) return false;
                read[i] = new PatienceBar(id, max, left);
            }
            // Trailing bytes fail the whole payload; on any failure, bars stays empty rather than
            // partly filled.
            if (!r.AtEnd) return false;
            bars = read;
            return true;
        }
    }
}
