/*
 * Contract for writing one stored night number and reading it back, with the bool result reporting
 * whether the read succeeded.
 */
namespace Overtime.Logic;

public interface IPlayedToStore
{
    bool TryRead(out int night);
    void Write(int night);
}
