namespace Overtime.Logic;

/// <summary>One moment of the night scare pool: its sighting id, the first story night it is in the pool, its weight.</summary>
public sealed class ScareEntry
{
    public ScareEntry(string id, int fromNight, int weight)
    {
        Id = id;
        FromNight = fromNight;
        Weight = weight;
    }

    public string Id { get; }
    public int FromNight { get; }
    public int Weight { get; }
}
