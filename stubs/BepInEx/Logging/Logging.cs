// Stand-in for BepInEx.Logging (BepInEx 6): named log sources whose lines go to the console and to every listener a host adds.
namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32,
    All = Fatal | Error | Warning | Message | Info | Debug,
}

public sealed class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ManualLogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    public object Data { get; }
    public LogLevel Level { get; }
    public ManualLogSource Source { get; }

    /// <summary>The line as written out: level, source, message.</summary>
    public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
}

public interface ILogListener
{
    void LogEvent(object sender, LogEventArgs eventArgs);
}

/// <summary>Where log lines go besides the console; a host adds its listeners here.</summary>
public static class Logger
{
    public static List<ILogListener> Listeners { get; } = new();

    /// <summary>Whether lines are also written to the console.</summary>
    public static bool WriteToConsole { get; set; } = true;

    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

    internal static void Write(object sender, LogEventArgs e)
    {
        ILogListener[] listeners;
        lock (Listeners) listeners = Listeners.ToArray();
        if (WriteToConsole) Console.WriteLine(e.ToString());
        foreach (ILogListener listener in listeners) listener.LogEvent(sender, e);
    }
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void Log(LogLevel level, object data) => Logger.Write(this, new LogEventArgs(data, level, this));

    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}

/// <summary>Appends every line to a file (BepInEx's LogOutput.log), shared for reading while open.</summary>
public sealed class DiskLogListener : ILogListener, IDisposable
{
    readonly StreamWriter _writer;

    public DiskLogListener(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        _writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
    }

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        lock (_writer) _writer.WriteLine(eventArgs.ToString());
    }

    public void Dispose()
    {
        lock (_writer) _writer.Dispose();
    }
}
