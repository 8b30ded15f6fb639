namespace Overtime.Logic;

/// <summary>
/// One of tonight's customers as the phone sees the queue: the slot in tonight's list, the name on
/// their record, whether they are a copy, and whether they are no ordinary customer (a thief, or
/// somebody who does not count as a customer).
/// </summary>
public readonly record struct QueuedPerson(int Slot, string Name, bool IsCopy, bool NotACustomer)
{
    public override string ToString() => Name + " (customer " + Slot + ")";
}
