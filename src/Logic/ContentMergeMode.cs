namespace Overtime.Logic;

public enum ContentMergeMode
{
    ByKey,
    ByEntry,
    /// <summary>The name the merge reads for <see cref="ByEntry"/>.</summary>
    PerEntry = ByEntry,
}
