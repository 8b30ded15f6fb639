using BepInEx.Logging;
using Overtime.Logic;

namespace Overtime.Core;

/// <summary>
/// The real log sink, writing to BepInEx's log file and console.
///
/// Warnings go to the console as well as the file, so a problem that makes Overtime turn a mode off is visible without opening
/// LogOutput.log, which is the whole point of the Warning level.
/// </summary>
internal sealed class BepInExLogSink : ILogSink
{
    private readonly ManualLogSource _source;

    public BepInExLogSink(ManualLogSource source)
    {
        _source = source;
    }

    public void Write(OvertimeLogLevel level, string message)
    {
        switch (level)
        {
            case OvertimeLogLevel.Error:
                _source.LogError(message);
                break;

            // Warnings go to LogWarning, which BepInEx shows on the console by default.
            case OvertimeLogLevel.Warning:
                _source.LogWarning(message);
                break;

            case OvertimeLogLevel.Info:
                _source.LogInfo(message);
                break;

            // Any level not named above, Verbose included, goes to debug.
            default:
                _source.LogDebug(message);
                break;
        }
    }
}
