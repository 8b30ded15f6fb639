namespace Overtime.Logic;

/// <summary>Which one-time events have already been used.</summary>
public interface IEventLedger
{
    bool IsSpent(string id);

    void MarkSpent(string id);
}
