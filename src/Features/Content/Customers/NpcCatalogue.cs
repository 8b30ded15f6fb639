using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Content.Customers;

// One entry per dialogue id, naming the entry that brings that body through the door. It
// carries the day's story bodies as well, because a story customer has no table row of its
// own and otherwise has nothing to borrow.
internal sealed class NpcCatalogue
{
    /// <summary>
    /// Keys compare ordinally, so "07" and "7" are two different ids.
    /// </summary>
    private readonly Dictionary<string, Npc> _byDialogueId =
        new(StringComparer.Ordinal);
    private int _everyday;

    public int Count => _byDialogueId.Count;

    /// <summary>Refills from the live generation's two pools, clearing what was there.</summary>
    public void Build(EndlessGenerationManager generation)
    {
        // Cleared before the null check, so a missing generation leaves the catalogue empty rather
        // than stale.
        _byDialogueId.Clear();
        if (generation == null) return;

        Read(generation.allRandomSpawningNpcs);
        Read(generation.endlessGenSpawningNpcs);
        // Taken after both pools and before any story bodies, so it counts pool entries only;
        // AddStoryBodies must come after Build to keep that true.
        _everyday = _byDialogueId.Count;
    }

    /// <summary>Adds the bodies the day's props spawn, which the pools do not carry.</summary>
    public void AddStoryBodies(CurrentDayManager day)
    {
        if (day == null) return;
        AddDayObjects(day.presetDayObjs);
        AddDayObjects(day.randomOccurringDayObjs);
    }

    /// <summary>Every prop under the given roots that spawns a speaking body, active or not.</summary>
    private void AddDayObjects(
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject>? objects)
    {
        if (objects == null) return;

        for (var i = 0; i < objects.Length; i++)
        {
            var root = objects[i];
            if (root == null) continue;

            foreach (var prop in root.GetComponentsInChildren<DayObjectManager>(true))
            {
                // Inactive children are included, so a prop that switches on later in the day is
                // still catalogued.
                if (prop == null || !prop.spawnsNpc || prop.npcToSpawn == null) continue;

                var npc = prop.npcToSpawn;
                var speaker = Speaker(npc);
                var id = speaker == null ? null : speaker.dialogueId;
                // A pool entry already holding the id wins over a story body.
                if (string.IsNullOrEmpty(id) || _byDialogueId.ContainsKey(id)) continue;

                // The made-up entry only wraps the body; the other fields are fixed values, not
                // read from the game.
                var invented = ScriptableObject.CreateInstance<Npc>();
                invented.name = "Overtime story body " + id;
                invented.id = "overtime-story-" + id;
                invented.prefab = npc;
                invented.entertainment = 5;
                invented.difficulty = 2;
                _byDialogueId[id] = invented;
            }
        }
    }

    public int EverydayCount => _everyday;

    /// <summary>Ascending by number, an id that is not a number counting as zero.</summary>
    public string Ids()
    {
        var ids = new List<string>(_byDialogueId.Keys);
        // Non-numeric ids all sort as zero, so their order among themselves and against "0" is not
        // fixed; for example "12 abc 3" becomes "abc 3 12".
        ids.Sort((left, right) => (int.TryParse(left, out var x) ? x : 0)
                          .CompareTo(int.TryParse(right, out var y) ? y : 0));
        return string.Join(" ", ids);
    }

    public IEnumerable<KeyValuePair<string, Npc>> Entries => _byDialogueId;

    public Npc? Donor(string? dialogueId)
        => dialogueId != null && _byDialogueId.TryGetValue(dialogueId, out var npc) ? npc : null;

    /// <summary>The dialogue a body speaks through, found on it or its children, active or not.</summary>
    public static DialogueInteractable? Speaker(GameObject? body)
        => body == null ? null : body.GetComponentInChildren<DialogueInteractable>(true);

    private void Read(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Npc>? pool)
    {
        if (pool == null) return;
        for (var i = 0; i < pool.Length; i++) Add(pool[i]);
    }

    /// <summary>
    /// Only ids that are present and not yet seen are added, so Count never holds empty or
    /// duplicate keys.
    /// </summary>
    private void Add(Npc npc)
    {
        if (npc == null) return;

        // A body without a dialogue id cannot be looked up.
        var speaker = Speaker(npc.prefab);
        var id = speaker == null ? null : speaker.dialogueId;
        if (string.IsNullOrEmpty(id)) return;

        // A body said by two entries is one body. The first one wins.
        if (!_byDialogueId.ContainsKey(id)) _byDialogueId[id] = npc;
    }
}
