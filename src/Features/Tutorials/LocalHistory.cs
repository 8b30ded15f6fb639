using System.Collections.Generic;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Features.Tutorials;

/// <summary>Reads the game's save data. Nothing here is our own invention.</summary>
internal static class LocalHistory
{
    private const int SaveSlots = 3;

    /// <summary>PlayerPrefs key read as the achievement flag (1 when set).</summary>
    private const string CheckedIdKey = "CheckedID";

    /// <summary>PlayerPrefs key read as the computer flag (1 when set).</summary>
    private const string CheckedComputerKey = "CheckedComputer";

    public static IReadOnlyList<SlotDay> Slots()
    {
        var slots = new List<SlotDay>(SaveSlots);

        for (int i = 0; i < SaveSlots; i++)
        {
            int day = 0;
            float money = 0f;

            // A slot that cannot be read is reported as day 0, never left out, so the list always
            // has one entry per slot.
            slots.Add(new SlotDay(i, SaveSystem.TryGetDayAndMoney(i, ref day, ref money) ? day : 0,
                SaveManager.GetGameMode(i)));
        }

        return slots;
    }

    public static TutorialHistory Read()
    {
        int highestNight = 0;

        // The highest day reached in any story-mode slot.
        for (int i = 0; i < SaveSlots; i++)
        {
            // Any mode above 0 is skipped, so endless slots never count toward story progress.
            if (SaveManager.GetGameMode(i) > 0) continue;

            int day = 0;
            float money = 0f;

            // An unreadable slot leaves highestNight unchanged; with no story saves the result is
            // 0.
            if (SaveSystem.TryGetDayAndMoney(i, ref day, ref money) && day > highestNight)
                highestNight = day;
        }

        return new TutorialHistory(
            highestNight,
            SaveManager.EndlessModeUnlocked > 0,
            PlayerPrefs.GetInt(CheckedIdKey, 0) == 1,
            PlayerPrefs.GetInt(CheckedComputerKey, 0) == 1);
    }
}
