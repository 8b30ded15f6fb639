namespace Overtime.Logic;

/// <summary>One moment that can be fired right now, and how likely it is to be picked against the rest.</summary>
public sealed class MomentOption
{
    public MomentOption(string id, int weight)
    {
        Id = id;
        Weight = weight;
    }

    public string Id { get; }

    /// <summary>Zero or less is never picked.</summary>
    public int Weight { get; }
}
