/*
 * Describes a small fixed set of customers by asset, prefab and dialogue id. Their spawn
 * conditions are lists of required persons and prior spawns, plus an optional day threshold. Find
 * picks one spec by dialogue id, and Available filters the set through a caller predicate on
 * prefab names. IsDougDuplicate tests for one exact asset name and asset id pair, and the other
 * constants are fixed strings exposed for callers.
 */
using System.Collections.Generic;

namespace Overtime.Logic {
    public sealed class CutCustomerSpec {
        public CutCustomerSpec(string assetId, string prefabName, string dialogueId, string person,
            bool doppelganger, int entertainment, int difficulty,
            string[] mustBeAlive = null, string[] mustHaveSpawnedBefore = null, int onlySpawnAfterThisDay = -1) {
            AssetId = assetId;
            PrefabName = prefabName;
            DialogueId = dialogueId;
            Person = person;
            Doppelganger = doppelganger;
            Entertainment = entertainment;
            Difficulty = difficulty;
            // Null condition arrays become empty arrays, so callers can iterate MustBeAlive and
            // MustHaveSpawnedBefore without null checks; onlySpawnAfterThisDay defaults to -1.
            MustBeAlive = mustBeAlive ?? new string[0];
            MustHaveSpawnedBefore = mustHaveSpawnedBefore ?? new string[0];
            OnlySpawnAfterThisDay = onlySpawnAfterThisDay;
        }

        public string AssetId { get; }

        public string PrefabName { get; }

        public string DialogueId { get; }
        public string Person { get; }

        public bool Doppelganger { get; }

        public int Entertainment { get; }
        public int Difficulty { get; }

        public string[] MustBeAlive { get; }
        public string[] MustHaveSpawnedBefore { get; }
        public int OnlySpawnAfterThisDay { get; }

        public override string ToString() {
            return Person + " (" + DialogueId + ")";
        }
    }

    public static class CutCustomers {
        public const string DougAssetName = "Doug Kramer 1";

        public const string DougPrefabName = "Doug Kramer";

        public const string DougDialogueId = "50";
        public const string DougPerson = "Doug Kramer";

        public const string DerrickAssetId = "Derrick Vaughn 1";

        public static readonly IReadOnlyList<CutCustomerSpec> All = new CutCustomerSpec[] {
            new CutCustomerSpec("Marjorie Cole 2", "Marjorie Cole 2", "26", "Marjorie Cole", false, 5, 2,
                mustBeAlive: new[] { "Marjorie Cole" }, mustHaveSpawnedBefore: new[] { "Marjorie Cole 1" }),
            new CutCustomerSpec("Diana Volkov 2", "Diana Volkov 2", "28", "Diana Volkov", false, 4, 1,
                mustBeAlive: new[] { "Diana Volkov" }, mustHaveSpawnedBefore: new[] { "Diana Volkov 1" }),
            new CutCustomerSpec("Karen Whitfield Doppel 1", "Karen Whitfield Doppel", "31", "Karen Whitfield", true, 2, 3,
                mustBeAlive: new[] { "Karen Whitfield" }, onlySpawnAfterThisDay: 4),
            new CutCustomerSpec("Dimitri Markou 1", "Dimitri Markou 1", "165", "Dimitri Markou", false, 3, 1,
                mustBeAlive: new[] { "Dimitri Markou" }),
        };

        /// <summary>
        /// Ordinal, case-sensitive match on DialogueId, returning the first spec in All order or
        /// null. For example, "28" finds the second entry, while "50", although a constant in this
        /// class, finds nothing.
        /// </summary>
        public static CutCustomerSpec Find(string dialogueId) {
            foreach (CutCustomerSpec spec in All) {
                if (string.Equals(spec.DialogueId, dialogueId, System.StringComparison.Ordinal)) return spec;
            }

            return null;
        }

        /// <summary>
        /// True only when both strings equal their constants exactly; a null argument, a different
        /// letter case or only one match gives false.
        /// </summary>
        public static bool IsDougDuplicate(string assetName, string assetId) {
            return string.Equals(assetName, DougAssetName, System.StringComparison.Ordinal)
                && string.Equals(assetId, DerrickAssetId, System.StringComparison.Ordinal);
        }

        public const string PlazaDayObject = "PARKSIDE PLAZA";
        public const string PlazaPrefabName = "Aaliyah Johnson 1";
        public const string PlazaDialogueId = "116";

        /// <summary>
        /// A null predicate keeps every spec; otherwise only specs whose PrefabName the predicate
        /// accepts are kept, in All order, in a new list each call. The predicate sees PrefabName,
        /// not AssetId, and the two differ for the third entry.
        /// </summary>
        public static IReadOnlyList<CutCustomerSpec> Available(System.Func<string, bool> prefabExists) {
            List<CutCustomerSpec> available = new List<CutCustomerSpec>();
            foreach (CutCustomerSpec spec in All) {
                if (prefabExists == null || prefabExists(spec.PrefabName)) available.Add(spec);
            }

            return available;
        }
    }
}
