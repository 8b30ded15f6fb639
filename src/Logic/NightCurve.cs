namespace Overtime.Logic;

/// <summary>How many extra customers a night carries before any setting caps it.</summary>
public static class NightCurve
{
    /// <summary>One on night 1, two on nights 2-3, three through night 6, four after.</summary>
    public static int ExtraCustomers(int night) => night <= 1 ? 1 : night <= 3 ? 2 : night <= 6 ? 3 : 4;
}
