using Overtime.Config;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Core;

/// <summary>
/// Chaos mode for the current run, tracked outside the game's save
/// file. The state is kept in the mod's config and in the threat ledger.
/// </summary>
internal static class ChaosState
{
    private static OvertimeConfig _config;

    public static bool On { get; private set; }

    public static void Bind(OvertimeConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// The flag, the ledger and the config are set together so the three do not disagree; the
    /// config is skipped until Bind has run.
    /// </summary>
    public static void Set(bool on)
    {
        On = on;
        ThreatBook.Ledger.Chaos = on;
        _config?.SetChaos(on);
    }

    public static bool IsChaosSlot(int slot)
    {
        // A negative slot means no save slot, so it is never a chaos slot.
        return slot >= 0
            && ChaosSlot.IsChaos(SaveManager.GetGameMode(slot), PlayerPrefs.GetInt(ChaosSlot.Key(slot), 0));
    }
}
