namespace Overtime.Logic;

/// <summary>Where a module's log lines end up (the loader's log in the game).</summary>
public interface ILogSink
{
    void Write(OvertimeLogLevel level, string message);
}
