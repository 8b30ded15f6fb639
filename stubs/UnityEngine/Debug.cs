// Stand-in for UnityEngine.Debug: log lines go to the console.
namespace UnityEngine;

public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

public static class Debug
{
    public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString(), null);
    public static void LogError(object message) => Write(LogType.Error, message?.ToString(), null);
    public static void LogException(Exception exception) => Write(LogType.Exception, exception?.GetType().Name + ": " + exception?.Message + Environment.NewLine + exception?.StackTrace, null);

    private static void Write(LogType type, string message, string stack)
    {
        // The stack argument is dropped; Unity keeps a stack trace with each entry.
        Console.WriteLine(type == LogType.Log ? message : $"[{type}] {message}");
    }
}
