namespace Overtime.Logic;

/// <summary>One player at a wait: whether they have done what is waited for, and whether they are away.</summary>
public readonly record struct WaitSeat(int PlayerId, bool Done, bool Away);
