/*
 * Snapshots the host's StoreManager and CurrentDayManager fields into one ShiftState value, or
 * returns null when either singleton is missing. The running order of occurrences is copied into a
 * new array, capped at ShiftState.MaxOccurrences, so the snapshot does not refer to the game's
 * list.
 */
using System;
using System.Collections.Generic;
using Overtime.Logic;

namespace Overtime.Features.LateJoin.Resync;

// The host's view of where the shift stands.
internal static class ShiftStateBridge
{
    public static ShiftState? Read()
    {
        StoreManager store = StoreManager.Instance;
        CurrentDayManager day = CurrentDayManager.Instance;
        if (store == null || day == null)
        {
            return null;
        }

        return new ShiftState(
            store.actualRevenue,
            store.hygiene,
            store.stock,
            store.storeRating,
            store.secondsLeft,
            store.doppelsLetThru,
            store.diffusersActivated,
            store.amountOfCompletions,
            store.flashlightsOnAmount,
            day.curDay,
            day.curOccurrence,
            day.occurrencesCompleted,
            day.npcIndex,
            day.startedDay,
            Occurrences(day),
            day.endlessMode);
    }

    private static IReadOnlyList<string> Occurrences(CurrentDayManager day)
    {
        Il2CppSystem.Collections.Generic.List<string> list = day.listOfOccurrences;
        if (list == null)
        {
            return Array.Empty<string>();
        }

        // With a cap of 8 and 12 occurrences listed, only the first 8 are copied; a null list
        // gives an empty array instead.
        int count = Math.Min(list.Count, ShiftState.MaxOccurrences);
        string[] rows = new string[count];
        for (int i = 0; i < count; i++)
        {
            rows[i] = list[i];
        }

        return rows;
    }
}
