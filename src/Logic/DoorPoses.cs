namespace Overtime.Logic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>The doors, the loading bay gate and its switch as the comparison and the wire see
    /// them: which animator states mean open or shut, the corrections against the host's posture,
    /// and the packet of door and barricade poses.</summary>
    public static class DoorPoses
    {
        /// <summary>
        /// Only door controllers with this exact name are kept for syncing; the match is ordinal
        /// and case-sensitive.
        /// </summary>
        public const string SwingController = "SM_Bld_Door_03";

        public const string GatePath = "Store/Loading Bay Gate";

        /// <summary>The Store's garage door switch, which moves with the gate.</summary>
        public const string GateSwitchPath = "Store/Garage Door Switch";

        /// <summary>The door's idle and closing state hashes.</summary>
        public const int DoorIdle = -1329989287;
        public const int DoorClosing = -21991284;

        /// <summary>The gate's closed and closing state hashes.</summary>
        public const int GateClosed = 840012385;
        public const int GateClosing = -928625980;

        /// <summary>The switch's state hashes.</summary>
        public const int SwitchUp = 1442305188;
        public const int SwitchDown = 1067933681;

        /// <summary>The most doors and barricades one packet carries.</summary>
        public const int MaxDoors = 64;
        public const int MaxBarricades = 32;

        /// <summary>A barricade's Health difference smaller than this is not corrected.</summary>
        public const float HealthSlack = 0.5f;

        /// <summary>The packet format's version byte.</summary>
        private const byte Format = 1;

        /// <summary>
        /// The active flag does not affect the result.
        /// </summary>
        public static bool Kept(string controllerName, bool active)
            => string.Equals(controllerName, SwingController, StringComparison.Ordinal);

        /// <summary>Whether a local door's state hash says open or shut; any other state (an open or
        /// close animation under way) names nothing.</summary>
        public static DoorReading Read(DoorWorks works, int shortNameHash)
        {
            if (works == DoorWorks.Gate)
            {
                // Gate hashes that count as open; they sit next to the named closed and closing
                // hashes.
                if (shortNameHash == 1363332486 || shortNameHash == -1814989389)
                    return DoorReading.Open;
                if (shortNameHash == GateClosed || shortNameHash == GateClosing)
                    return DoorReading.Shut;
                return DoorReading.Unknown;
            }
            // Swing door hashes that count as open. The first one is also the open resting state
            // used by RestingState.
            if (shortNameHash == -923938840 || shortNameHash == -1513664517)
                return DoorReading.Open;
            if (shortNameHash == DoorIdle || shortNameHash == DoorClosing)
                return DoorReading.Shut;
            return DoorReading.Unknown;
        }

        /// <summary>The state hash a door rests in when open or shut.</summary>
        public static int RestingState(DoorWorks works, bool open)
        {
            if (works != DoorWorks.Gate)
                return !open ? DoorIdle : -923938840;
            return !open ? GateClosed : 1363332486;
        }

        /// <summary>The switch's state hash for a gate state.</summary>
        public static int LeverState(bool gateOpen) => gateOpen ? SwitchDown : SwitchUp;

        /// <summary>The correction for one door against the host's posture. A door whose state names
        /// nothing is left alone.</summary>
        public static DoorFix Decide(DoorWorks works, int localShortNameHash, bool hostOpen)
        {
            DoorReading local = Read(works, localShortNameHash);
            // A door in the middle of moving is left alone, so a correction never snaps a door
            // that is already animating.
            if (local == DoorReading.Unknown)
                return DoorFix.LeaveAlone;
            bool open = local == DoorReading.Open;
            if (open == hostOpen)
                return DoorFix.None;
            // The local state is snapped to the host's posture. The host is always taken as
            // correct.
            return hostOpen ? DoorFix.SnapOpen : DoorFix.SnapShut;
        }

        /// <summary>The same for a barricade panel.</summary>
        public static BarricadeFix Decide(bool localBuilt, bool hostBuilt)
        {
            if (localBuilt == hostBuilt)
                return BarricadeFix.None;
            return hostBuilt ? BarricadeFix.Build : BarricadeFix.Clear;
        }

        /// <summary>Whether the host's Health is a finite value that differs from the local one by
        /// more than <see cref="HealthSlack"/>.</summary>
        public static bool TakesHealth(float local, float host)
            => !float.IsNaN(host) && !float.IsInfinity(host) && Math.Abs(local - host) > HealthSlack;

        /// <summary>FNV-1a over the door panel's scene path: the same path means the same panel.</summary>
        public static uint Key(string scenePath)
        {
            // This is the FNV-1a 32-bit offset basis. Null hashes the same as an empty path, which
            // gives the basis itself.
            uint key = 2166136261;
            string path = scenePath ?? string.Empty;
            for (int i = 0; i < path.Length; i++)
            {
                // Each UTF-16 code unit is XORed in whole, not byte by byte, so keys differ from
                // FNV over UTF-8 for non-ASCII paths.
                key ^= path[i];
                // The multiply wraps modulo 2^32 in the default unchecked context.
                key *= 16777619;
            }
            return key;
        }

        /// <summary>One packet: the format byte, the door count (one byte), each door key (4) plus
        /// open flag (1), the barricade count (one byte), each barricade key (4) plus built flag (1)
        /// plus Health (4). Keys are little-endian; each list is capped at
        /// <see cref="MaxDoors"/>/<see cref="MaxBarricades"/>.</summary>
        public static byte[] Encode(IReadOnlyList<DoorPose> poses, IReadOnlyList<BarricadePose> barricades = null)
        {
            int doors = Math.Min(poses?.Count ?? 0, MaxDoors);
            int boards = Math.Min(barricades?.Count ?? 0, MaxBarricades);
            // The 3 fixed bytes are the format byte, the door count and the barricade count. For
            // example, 2 doors and 1 barricade give 3 + 10 + 9 = 22 bytes.
            byte[] bytes = new byte[3 + doors * 5 + boards * 9];
            bytes[0] = Format;
            bytes[1] = (byte)doors;
            int at = 2;
            for (int i = 0; i < doors; i++)
            {
                WriteKey(bytes, at, poses[i].Key);
                bytes[at + 4] = (byte)(poses[i].Open ? 1 : 0);
                at += 5;
            }
            bytes[at++] = (byte)boards;
            for (int i = 0; i < boards; i++)
            {
                WriteKey(bytes, at, barricades[i].Key);
                bytes[at + 4] = (byte)(barricades[i].Built ? 1 : 0);
                // Health is written in BitConverter's machine byte order, unlike the keys, which
                // are always little-endian.
                System.BitConverter.TryWriteBytes(new Span<byte>(bytes, at + 5, 4), barricades[i].Health);
                at += 9;
            }
            return bytes;
        }

        /// <summary>Doors only, for callers that carry no boards.</summary>
        public static bool TryDecode(byte[] payload, out List<DoorPose> poses)
            => TryDecode(payload, out poses, out _);

        /// <summary>False on a wrong length, format or flag, or a Health that is not finite.</summary>
        public static bool TryDecode(byte[] payload, out List<DoorPose> poses, out List<BarricadePose> barricades)
        {
            poses = null;
            barricades = null;
            if (payload == null || payload.Length < 3 || payload[0] != Format)
                return false;
            int doors = payload[1];
            int after = 2 + doors * 5;
            // Lengths are checked before any reads, so a short payload is rejected and never
            // throws.
            if (doors > MaxDoors || payload.Length < after + 1)
                return false;
            int boards = payload[after];
            // The length must match exactly; trailing bytes make the packet invalid.
            if (boards > MaxBarricades || payload.Length != after + 1 + boards * 9)
                return false;
            List<DoorPose> list = new List<DoorPose>(doors);
            for (int i = 0; i < doors; i++)
            {
                int at = 2 + i * 5;
                byte flag = payload[at + 4];
                // Any single bad entry rejects the whole packet, and both lists stay null.
                if (flag > 1)
                    return false;
                list.Add(new DoorPose(ReadKey(payload, at), flag == 1));
            }
            List<BarricadePose> slabs = new List<BarricadePose>(boards);
            for (int i = 0; i < boards; i++)
            {
                int at = after + 1 + i * 9;
                byte flag = payload[at + 4];
                float health = System.BitConverter.ToSingle(payload, at + 5);
                if (flag > 1 || float.IsNaN(health) || float.IsInfinity(health))
                    return false;
                slabs.Add(new BarricadePose(ReadKey(payload, at), flag == 1, health));
            }
            poses = list;
            barricades = slabs;
            return true;
        }

        private static void WriteKey(byte[] bytes, int at, uint key)
        {
            bytes[at] = (byte)key;
            bytes[at + 1] = (byte)(key >> 8);
            bytes[at + 2] = (byte)(key >> 16);
            bytes[at + 3] = (byte)(key >> 24);
        }

        private static uint ReadKey(byte[] payload, int at)
            => (uint)(payload[at] | (payload[at + 1] << 8) | (payload[at + 2] << 16) | (payload[at + 3] << 24));

        /// <summary>The line for doors ("the doors (front open, 2 shut)").</summary>
        public static string Describe(IReadOnlyList<(string Name, bool Open)> doors)
        {
            if (doors == null || doors.Count == 0)
                return "the doors (none found)";
            List<string> open = doors.Where(d => d.Open).Select(d => d.Name + " open").ToList();
            int closed = doors.Count - open.Count;
            // Shut doors are counted rather than named. For example, 1 open of 3 gives "the doors
            // (front open, 2 shut)".
            if (closed > 0)
                open.Add(closed == doors.Count ? "all " + closed + " shut" : closed + " shut");
            return "the doors (" + string.Join(", ", open) + ")";
        }

        /// <summary>The same for the barricades.</summary>
        public static string DescribeBarricades(IReadOnlyList<(string Name, bool Built)> barricades)
        {
            if (barricades == null || barricades.Count == 0)
                return "the barricades (none found)";
            List<string> standing = barricades.Where(b => b.Built).Select(b => b.Name + " boarded").ToList();
            int down = barricades.Count - standing.Count;
            if (down > 0)
                standing.Add(down == barricades.Count ? "all " + down + " down" : down + " down");
            return "the barricades (" + string.Join(", ", standing) + ")";
        }

        public static readonly string[] SwingTriggers = { "Interact", "Open", "CloseDoor" };
        public static readonly string[] GateTriggers = { "Toggle" };
        public static readonly string[] SwitchTriggers = { "Toggle", "On", "Off" };
    }
}
