namespace Overtime.Logic;

/// <summary>
/// Sent as a byte in Hello (values 0 to 2), so every value is fixed; None (no pack, vanilla) is zero.
/// </summary>
public enum ContentState : byte
{
    None = 0,
    Healthy = 1,
    Broken = 2,
}
