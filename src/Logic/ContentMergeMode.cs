namespace Overtime.Logic;

public enum ContentMergeMode
{
    ByKey,
    ByEntry,
    PerEntry,
}
