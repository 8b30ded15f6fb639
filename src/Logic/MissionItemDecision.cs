namespace Overtime.Logic;

/// <summary>What to do about a mission item, and where to put it.</summary>
public readonly record struct MissionItemDecision(MissionItemCall Call, Vec3 At)
{
    public static MissionItemDecision Nothing => new(MissionItemCall.Nothing, default);
}
