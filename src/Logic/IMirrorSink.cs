namespace Overtime.Logic;

/// <summary>A second copy of every log line, kept with the module's name (the diagnostics file).</summary>
public interface IMirrorSink
{
    void Mirror(OvertimeLogLevel level, string module, string message);
}
