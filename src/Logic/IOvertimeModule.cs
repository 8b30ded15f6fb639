/*
 * Contract for a named unit that reports whether it is enabled and can be loaded and unloaded.
 */
namespace Overtime.Logic;

public interface IOvertimeModule
{
    string Name { get; }
    bool Enabled { get; }
    void Load();
    void Unload();
}
