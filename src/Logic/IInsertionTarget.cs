namespace Overtime.Logic;

/// <summary>A list that can only be counted and inserted into.</summary>
public interface IInsertionTarget<T>
{
    int Count { get; }

    void Insert(int index, T item);
}
