namespace Overtime.Logic;

/// <summary>
/// One story night built whole: which customers come, in what order, and which face
/// each doppelganger wears. Both are drawn from the same night seed and save stream.
/// </summary>
public sealed class StoryNightBuild
{
    private StoryNightBuild(StoryNightOutcome plan, FlipNight flips,
                            System.Collections.Generic.IReadOnlyDictionary<int, string> stamps)
    { Plan = plan; Flips = flips; Stamps = stamps; }

    /// <summary>Which customers come and in what order.</summary>
    public StoryNightOutcome Plan { get; }

    /// <summary>The faces, on their own.</summary>
    public FlipNight Flips { get; }

    /// <summary>
    /// The face each flipping doppelganger wears, by customer index, as a generated cast id
    /// built from the customer's body and the drawn number.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<int, string> Stamps { get; }

    /// <summary>The slate the faces were drawn for.</summary>
    public System.Collections.Generic.IReadOnlyList<int> Slate => Flips.Slate;

    public static StoryNightBuild Make(System.Collections.Generic.IReadOnlyList<StoryCustomer> pool,
                                       System.Collections.Generic.IReadOnlyList<string> bodies,
                                       System.Collections.Generic.IReadOnlyList<int> slate,
                                       StoryNight night, StoryLevers levers, FlipSettings flips,
                                       System.Collections.Generic.ISet<string> story,
                                       GeneratedCastIndex cast,
                                       ulong nightSeed, ulong saveStream)
    {
        // Both lists are read by the same index, so neither may be null; a null slate, levers or
        // story set is passed on to the planners as it stands.
        if (pool == null || bodies == null)
            throw new System.ArgumentNullException(pool == null ? nameof(pool) : nameof(bodies));
        // A missing cast index is replaced by an empty one, so the tells lookup still has
        // something to ask.
        cast ??= new GeneratedCastIndex();

        var plan = StoryNightPlan.Plan(pool, slate, night, levers, story, nightSeed, saveStream);
        // Faces are drawn for the slate the plan chose, not the slate passed in, so a doppelganger
        // moved by the plan gets its face at its new place.
        var faces = IdentityFlips.Plan(pool, plan.Slate, night, flips, story,
            index => index >= 0 && index < pool.Count && index < bodies.Count && pool[index] != null
                ? cast.TellsFor(pool[index].Doppel, bodies[index]) : 0,
            nightSeed, saveStream);

        var stamps = new System.Collections.Generic.Dictionary<int, string>();
        foreach (var face in faces.Stamps)
            if (face.Key >= 0 && face.Key < bodies.Count && bodies[face.Key] != null)
                stamps[face.Key] = GeneratedCast.IdFor(bodies[face.Key], face.Value);

        return new StoryNightBuild(plan, faces, stamps);
    }
}
