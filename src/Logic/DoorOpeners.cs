using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Overtime.Logic
{
    /// <summary>Who or what a door said opened it.</summary>
    public enum DoorOpenerKind
    {
        /// <summary>A player.</summary>
        Player,

        /// <summary>A pet, with its kind and name.</summary>
        Pet,

        /// <summary>Something passing through that is not a named person.</summary>
        Passer,

        Monster,

        Unknown,
    }

    /// <summary>One door's opener.</summary>
    public readonly struct DoorOpener
    {
        public DoorOpener(DoorOpenerKind kind, int playerId = -1, string petKind = null, string petName = null,
            string what = null)
        {
            Kind = kind;
            PlayerId = playerId;
            // The kind is read from the pet name, not given separately; the petKind argument is
            // what is searched.
            PetKind = DoorOpeners.PetKindOf(petKind);
            PetName = DoorOpeners.CleanName(petName);
            What = what ?? string.Empty;
        }

        public DoorOpenerKind Kind { get; }
        public int PlayerId { get; }
        public string PetKind { get; }
        public string PetName { get; }
        public string What { get; }

        /// <summary>Nobody heard at the door; prints "nobody the host saw".</summary>
        public static DoorOpener Unknown => new DoorOpener(DoorOpenerKind.Unknown);

        public override string ToString()
        {
            switch (Kind)
            {
                case DoorOpenerKind.Player:
                    return "player " + PlayerId.ToString(CultureInfo.InvariantCulture);
                case DoorOpenerKind.Pet:
                    return "the " + (PetKind.Length == 0 ? "pet" : PetKind)
                        + (PetName.Length == 0 ? string.Empty : " " + PetName);
                case DoorOpenerKind.Passer:
                    return "something passing through" + (What.Length == 0 ? string.Empty : " (" + What + ")");
                case DoorOpenerKind.Monster:
                    return "a monster" + (What.Length == 0 ? string.Empty : " (" + What + ")");
                default:
                    return "nobody the host saw";
            }
        }
    }

    /// <summary>
    /// The host's record of who has been at each door tonight, so that an opening can still be credited
    /// when the messages about it arrive a little late.
    /// </summary>
    public sealed class DoorOpeners
    {
        /// <summary>How long before a door was last seen shut an opener heard at it is still credited.</summary>
        public const double Slack = 0.1;

        /// <summary>The pet kinds a name is matched against.</summary>
        public static readonly IReadOnlyList<string> PetKinds = new[] { "cat", "duck", "husky", "puppy" };

        /// <summary>The longest pet name kept; a longer one is cut rather than refused.</summary>
        public const int LongestName = 20;

        /// <summary>The first pet kind the name contains, ignoring case, or an empty string.</summary>
        public static string PetKindOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            foreach (string kind in PetKinds)
            {
                // Checked in the list order, so a name holding two kinds gets the earlier one.
                if (name.IndexOf(kind, StringComparison.OrdinalIgnoreCase) >= 0) return kind;
            }
            return string.Empty;
        }

        /// <summary>
        /// Keeps what can be shown of a name: angle brackets and control characters are dropped, the
        /// result is trimmed and cut to <see cref="LongestName"/>, and the default pet name counts as none.
        /// </summary>
        public static string CleanName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;

            StringBuilder kept = new StringBuilder();
            string trimmed = name.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (c == '<')
                {
                    continue;
                }
                if (c == '>') continue;
                if (char.IsControl(c)) continue;
                kept.Append(c);
            }

            // Trimmed again because dropping brackets or control characters can leave spaces at
            // the ends.
            string cleaned = kept.ToString().Trim();
            if (cleaned.Length > LongestName)
            {
                // Cut to 20 characters then trimmed again, so the result can be shorter than 20.
                cleaned = cleaned.Substring(0, LongestName).TrimEnd();
            }
            // The default pet name is not a name worth printing.
            return string.Equals(cleaned, DefaultPetName, StringComparison.OrdinalIgnoreCase) ? string.Empty : cleaned;
        }

        /// <summary>The game's default pet name.</summary>
        public const string DefaultPetName = "Pet";

        private readonly Dictionary<string, List<(double At, DoorOpener Opener)>> _heard
            = new Dictionary<string, List<(double, DoorOpener)>>(StringComparer.Ordinal);

        /// <summary>Remembers who has been at a door, keeping only the latest sixteen.</summary>
        public void Heard(string door, DoorOpener opener, double at)
        {
            if (!_heard.TryGetValue(door, out List<(double At, DoorOpener Opener)> list))
            {
                list = new List<(double At, DoorOpener Opener)>();
                _heard[door] = list;
            }
            list.Add((at, opener));

            // Only the newest sixteen entries per door are kept, so older ones are lost on a busy
            // door.
            if (list.Count > 16) list.RemoveRange(0, list.Count - 16);
        }

        /// <summary>
        /// Who opened a door: the first opener heard no earlier than <see cref="Slack"/> before the door
        /// was last seen shut. What was heard at the door is forgotten afterwards.
        /// </summary>
        /// <param name="lastSeenShut">When the host found the door shut, in relay time.</param>
        public DoorOpener Opened(string door, double lastSeenShut)
        {
            if (!_heard.TryGetValue(door, out List<(double At, DoorOpener Opener)> list)) return DoorOpener.Unknown;
            if (list.Count == 0) return DoorOpener.Unknown;

            DoorOpener first = DoorOpener.Unknown;
            // The list is in the order entries were heard, so the earliest qualifying opener wins.
            foreach ((double at, DoorOpener opener) in list)
            {
                // Example: shut last seen at 12.0, an opener heard at 11.95 still counts; one at
                // 11.8 does not.
                if (at >= lastSeenShut - Slack)
                {
                    first = opener;
                    break;
                }
            }

            // The next crossing is the next opening of the same door.
            list.Clear();
            // Unknown is returned when nothing qualifies, and the list is still cleared either
            // way.
            return first;
        }

        /// <summary>Forgets every door.</summary>
        public void Clear()
        {
            _heard.Clear();
        }

        /// <summary>Whether an opener counts towards the crew: players, and openers nobody saw.</summary>
        public static bool TheCrews(DoorOpenerKind opener)
        {
            // An opener nobody saw counts towards the crew rather than being let off.
            return opener == DoorOpenerKind.Player || opener == DoorOpenerKind.Unknown;
        }
    }
}
