/*
 * Sends the host's world texts again through each object's own remote procedure. Each Add method
 * walks every object of one kind in the scene. It appends a WorldTextSource describing that
 * object's text, along with an action that calls the object's RPC with that text.
 * WorldTextReplay.Plan then picks which indices to send, and SendAgain runs those actions and
 * counts the sends per kind. An object counts as held only when this machine has state authority
 * over it.
 */
using System;
using System.Collections.Generic;
using Overtime.Core;
using Overtime.Logic;

namespace Overtime.Features.LateJoin.Resync;

// What the host put up in the world: player names, speaker names, signs and pet names, sent again
// through the game's own remote procedures.
internal sealed class WorldTextRelay
{
    public Dictionary<WorldTextKind, int> SendAgain()
    {
        var sources = new List<WorldTextSource>();
        // sources and sends stay paired by index, so every Add method must append to both
        // together.
        var sends = new List<Action>();
        AddPlayers(sources, sends);
        AddSpeakers(sources, sends);
        AddSigns(sources, sends);
        AddPets(sources, sends);

        // Nothing is sent while the lists are built; only the indices Plan returns are run.
        IReadOnlyList<int> indices = WorldTextReplay.Plan(sources);
        var sent = new Dictionary<WorldTextKind, int>();
        if (indices.Count == 0)
        {
            return sent;
        }

        Diagnostics.Doing("late join: " + indices.Count + " of " + sources.Count + " world texts sent again");
        foreach (int index in indices)
        {
            WorldTextKind kind = sources[index].Kind;
            sends[index]();
            // For example, two player names and one pet name sent give PlayerName 2 and PetName 1,
            // and kinds with nothing sent are absent.
            sent[kind] = sent.TryGetValue(kind, out int count) ? count + 1 : 1;
        }

        return sent;
    }

    private static void AddPlayers(List<WorldTextSource> sources, List<Action> sends)
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<PlayerManager> found = UnityEngine.Object.FindObjectsOfType<PlayerManager>();
        if (found == null)
        {
            return;
        }

        foreach (PlayerManager player in found)
        {
            // Null players are still listed with a null name, which keeps both lists in step.
            string name = player == null ? null : player.playerName;
            sources.Add(new WorldTextSource(WorldTextKind.PlayerName, name, Owns(player) && player.nameText != null));
            // Each iteration has its own foreach variable, so every action captures its own player
            // and name.
            sends.Add(() => player.Rpc_SetPlayerName(name));
        }
    }

    private static void AddSpeakers(List<WorldTextSource> sources, List<Action> sends)
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<DialogueInteractable> found = UnityEngine.Object.FindObjectsOfType<DialogueInteractable>();
        if (found == null)
        {
            return;
        }

        foreach (DialogueInteractable speaker in found)
        {
            // Only speakers flagged to take a random user's name are listed.
            if (speaker == null || !speaker.setNameToRandomSteamUser)
            {
                continue;
            }

            string name = speaker.playerName;
            sources.Add(new WorldTextSource(WorldTextKind.SpeakerName, name, Owns(speaker)));
            sends.Add(() => speaker.Rpc_SetName(name));
        }
    }

    private static void AddSigns(List<WorldTextSource> sources, List<Action> sends)
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<CreatingPoster> found = UnityEngine.Object.FindObjectsOfType<CreatingPoster>();
        if (found == null)
        {
            return;
        }

        foreach (CreatingPoster sign in found)
        {
            SaveSnapshotObject state = sign == null ? null : sign.saveSnapshotObj;
            string saved = state == null ? null : state.associatedString;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<TMPro.TextMeshProUGUI> texts = sign == null ? null : sign.finalTexts;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Material> styles = sign == null ? null : sign.posterStyles;
            // The usable phrase count is the shorter of the two arrays, for example 3 with four
            // texts and three styles, and 0 when either array is missing.
            int phrases = texts == null || styles == null ? 0 : Math.Min(texts.Length, styles.Length);

            // When IsSign accepts the saved string, its first character is read as a digit that
            // picks the text slot, and that slot must exist. For example, a string starting with 2
            // checks texts[2].
            bool held = Owns(sign) && sign.pickupObj != null && sign.posterMesh != null && (!WorldTextReplay.IsSign(saved, phrases) || texts[saved[0] - '0'] != null);
            sources.Add(new WorldTextSource(WorldTextKind.Sign, saved, held, phrases, sign != null && sign.creatingCurrently));
            sends.Add(() => sign.Rpc_LoadPoster(saved));
        }
    }

    private static void AddPets(List<WorldTextSource> sources, List<Action> sends)
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Pet> found = UnityEngine.Object.FindObjectsOfType<Pet>();
        if (found == null)
        {
            return;
        }

        foreach (Pet pet in found)
        {
            string name = pet == null ? null : pet.petName;
            sources.Add(new WorldTextSource(WorldTextKind.PetName, name, Owns(pet) && pet.petNameText != null));
            sends.Add(() => pet.Rpc_SetPetName(name));
        }
    }

    /// <summary>
    /// Owned means live and under this machine's state authority.
    /// </summary>
    private static bool Owns(Fusion.NetworkBehaviour behaviour) => GameRefs.IsLive(behaviour) && behaviour.Object.HasStateAuthority;
}
