/*
 * Declares four enums that number from zero in declaration order; OvertimePhase runs from Skeleton
 * at 0 to NotYetBuilt at 8.
 */
namespace Overtime.Logic;

public enum OvertimePhase
{
    Skeleton,
    Channel,
    LateJoin,
    LateJoinGaps,
    Fixes,
    CapAndIntegrity,
    Content,
    Polish,
    NotYetBuilt,
}

public enum ProbeResult
{
    Unknown,
    Passed,
    Failed,
}

public enum PackHoldReason
{
    NeverSaidHello,
    OtherVersion,
    OtherPack,
}

public enum PeerReach
{
    NeverHeard,
    Greeted,
    OtherVersion,
    Local,
}
