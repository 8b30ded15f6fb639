/*
 * Contract for a two-level table in which named entries hold string-keyed values that carry text.
 * Callers walk entries by index below EntryCount and each entry's values by index below
 * ValueCount, and can add at either level.
 */
namespace Overtime.Logic;

public interface IReplayTable<TEntry, TValue>
    where TEntry : class
    where TValue : class
{
    int EntryCount { get; }

    TEntry EntryAt(int index);
    string NameOf(TEntry entry);

    TEntry AddEntry(string name);

    bool HasValues(TEntry entry);
    int ValueCount(TEntry entry);
    TValue ValueAt(TEntry entry, int index);
    string KeyOf(TValue value);

    void SetValue(TValue value, string text);
    TValue AddValue(TEntry entry, string key, string text);
}
