using Overtime.Logic;

namespace Overtime.Core;

/// <summary>
/// Keeps tonight's threat ledger.
/// </summary>
internal static class ThreatBook
{
    /// <summary>What has been written down tonight.</summary>
    public static ThreatLedger Ledger { get; } = new ThreatLedger();

    /// <summary>Starts the ledger on the given day's night and returns it.</summary>
    public static ThreatLedger Tonight(CurrentDayManager day)
    {
        // A null day returns the ledger unchanged, without starting a night.
        if (day != null) Ledger.StartNight(day.curDay, day.gameObject.scene.handle);
        return Ledger;
    }
}
