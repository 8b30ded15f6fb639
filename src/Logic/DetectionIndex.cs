namespace Overtime.Logic;

/// <summary>
/// A null length drops every index. The unsigned cast makes a negative index compare as huge, so -1
/// is dropped too.
/// </summary>
public static class DetectionIndex
{
    /// <returns>
    /// True when the index cannot name an entry: the length is unknown, or the index lies outside it.
    /// </returns>
    public static bool ShouldDrop(int index, int? length) => !length.HasValue || (uint)index >= (uint)length.Value;
}
