/*
 * Contract for reading, writing and deleting an integer seed stored under a numbered slot.
 */
namespace Overtime.Logic;

public interface INightOneSeedStore
{
    bool TryRead(int slot, out int seed);
    void Write(int slot, int seed);
    void Delete(int slot);
}
