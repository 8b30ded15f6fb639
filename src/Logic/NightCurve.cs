namespace Overtime.Logic;

/// <summary>How many extra customers a night carries before any setting caps it.</summary>
public static class NightCurve
{
    /// <summary>None on night 1, then one more every three nights, four from night 10 on.</summary>
    public static int ExtraCustomers(int night) => night <= 1 ? 0 : Math.Min(4, 1 + (night - 1) / 3);
}
