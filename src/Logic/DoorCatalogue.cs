using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// A three-dimensional point on the building's map, kept out of Unity types so the geometry half
    /// of the feature can be tested without loading a game.
    /// </summary>
    public readonly struct DoorPoint
    {
        public DoorPoint(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        public float DistanceTo(DoorPoint other)
        {
            // Straight-line distance in all three axes, so height counts too.
            float dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    /// <summary>One door, as the shop knows it.</summary>
    public sealed class DoorSpot
    {
        public DoorSpot(string key, string name, string scenePath, DoorWorks works,
            DoorPoint inside, DoorPoint outside, float lightReach)
        {
            Key = key;
            Name = name;
            ScenePath = scenePath;
            Works = works;
            Inside = inside;
            Outside = outside;
            LightReach = lightReach;
        }

        /// <summary>What the save remembers the door as.</summary>
        public string Key { get; }

        /// <summary>The name the door is called by when it is described.</summary>
        public string Name { get; }

        /// <summary>The scene path of the door's object.</summary>
        public string ScenePath { get; }

        /// <summary>How it moves — see <see cref="DoorWorks"/>.</summary>
        public DoorWorks Works { get; }

        /// <summary>A point on the building's side of the door.</summary>
        public DoorPoint Inside { get; }

        /// <summary>A point on the parking side of the door.</summary>
        public DoorPoint Outside { get; }

        /// <summary>A point in the middle of the way through, 1.4 above the inside point.</summary>
        public DoorPoint Middle => new DoorPoint(
            (Inside.X + Outside.X) / 2f, Inside.Y + 1.4f, (Inside.Z + Outside.Z) / 2f);

        /// <summary>How far a light may be from this door and still be counted as near it.</summary>
        public float LightReach { get; }

        public override string ToString() => Name;
    }

    /// <summary>The three doors the shop has after closing, and no others.</summary>
    public static class DoorCatalogue
    {
        /// <summary>Animator short-name hash of a hinged door's opening state.</summary>
        public const int DoorOpening = -1513664517;

        /// <summary>Animator short-name hash of a hinged door's open state.</summary>
        public const int DoorOpen = -923938840;

        /// <summary>Animator short-name hash of the gate's opening state.</summary>
        public const int GateOpening = -1814989389;

        /// <summary>Animator short-name hash of the gate's open state.</summary>
        public const int GateOpen = 1363332486;

        /// <summary>
        /// The key strings are what a save stores, so changing one orphans every incident recorded
        /// under it.
        /// </summary>
        public static readonly DoorSpot Back = new DoorSpot(
            key: "back",
            name: "the back door",
            scenePath: "Doors/outsideDoorObj",
            works: DoorWorks.Swing,
            inside: new DoorPoint(10.1f, -1.3f, 3.6f),
            outside: new DoorPoint(10.1f, -1.3f, 6.4f),
            lightReach: 7f);

        public static readonly DoorSpot Side = new DoorSpot(
            key: "side",
            name: "the side door",
            scenePath: "Doors/outsideDoorObj (1)",
            works: DoorWorks.Swing,
            inside: new DoorPoint(-3.6f, -1.3f, 15.2f),
            outside: new DoorPoint(-1f, -1.3f, 15.2f),
            lightReach: 7f);

        /// <summary>The gate.</summary>
        public static readonly DoorSpot Bay = new DoorSpot(
            key: "bay",
            name: "the loading bay",
            scenePath: "Store/Loading Bay Gate",
            works: DoorWorks.Gate,
            inside: new DoorPoint(-8.4f, -1.3f, -10.1f),
            outside: new DoorPoint(-12.2f, -1.3f, -10.1f),
            lightReach: 12f);

        /// <summary>
        /// The order here fixes each door's review row, so adding or reordering doors shifts every
        /// row after it.
        /// </summary>
        public static readonly IReadOnlyList<DoorSpot> All = new[] { Back, Side, Bay };

        public static DoorSpot Find(string key)
        {
            foreach (DoorSpot spot in All)
            {
                // Keys match case-sensitively; an unknown or null key gives null.
                if (string.Equals(spot.Key, key, System.StringComparison.Ordinal)) return spot;
            }
            return null;
        }

        /// <summary>Whether an animator state, given by its short-name hash, shows the door opening or open.</summary>
        public static bool ReadsOpen(DoorWorks works, int shortNameHash)
        {
            // A gate and a hinged door use different animator states, so each only matches its own
            // pair of hashes.
            if (works == DoorWorks.Gate)
            {
                return shortNameHash == GateOpen || shortNameHash == GateOpening;
            }
            return shortNameHash == DoorOpen || shortNameHash == DoorOpening;
        }
    }
}
