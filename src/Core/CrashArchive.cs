using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Il2CppInterop.Runtime;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Overtime.Core;

/// <summary>
/// Moves the last session's logs into their own folder at launch, and
/// copies the BepInEx log into the current session's folder as scenes
/// load and at a clean exit.
///
/// The previous session's diagnostics file is only read at its ends
/// (4 KiB head, 64 KiB tail) to tell when it launched and how it ended,
/// which names its folder. Player-prev.log is copied beside it, and old
/// folders are cleared out on a background thread so launch is not held up.
/// </summary>
internal static class CrashArchive
{
    public const string FolderName = "Overtime-logs";
    private const string CurrentName = "current";
    private const string NoteName = "session.txt";
    private const string BepInExLogName = "LogOutput.log";
    private const string PlayerPrevName = "Player-prev.log";
    private const int HeadBytes = 4 * 1024;
    private const int TailBytes = 64 * 1024;

    private static readonly object CopyGate = new();
    private static readonly ConcurrentQueue<string> Problems = new();

    private static string _current;
    private static string _bepinexLog;
    private static bool _closed;
    private static UnityEngine.Events.UnityAction<Scene, LoadSceneMode> _sceneListener;
    private static Il2CppSystem.Action _quitListener;

    private static ModuleLog Log => Overtime.Core.Log.For("Archive");

    /// <summary>The current session's logs folder, set by <see cref="Rotate"/>.</summary>
    public static string CurrentFolder => _current;

    /// <summary>
    /// Lines the closing session note takes, each also written as a
    /// diagnostics marker at a clean exit.
    /// </summary>
    public static Func<IEnumerable<string>> ClosingNotes { get; set; }

    /// <summary>
    /// Files the last session's logs under a folder named from its launch
    /// time and how it ended, then starts the current session's folder.
    /// </summary>
    public static Filed Rotate(string bepinexRoot, DateTime launched)
    {
        Filed filed = null;
        try
        {
            string root = Path.Combine(bepinexRoot, FolderName);
            Directory.CreateDirectory(root);
            _current = Path.Combine(root, CurrentName);
            _bepinexLog = Path.Combine(bepinexRoot, BepInExLogName);

            string diagnostics = Path.Combine(bepinexRoot, Diagnostics.FileName);
            // The last session is filed before the current folder is recreated, because filing
            // moves the old current folder away.
            filed = FileLastSession(root, diagnostics);

            Directory.CreateDirectory(_current);
            File.WriteAllText(
                Path.Combine(_current, NoteName),
                "launched " + launched.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\n");

            string playerPrev = filed?.PlayerPrev;
            string folder = filed == null ? null : Path.Combine(root, filed.Folder);
            // Copying the player log and deleting old folders can be slow, so they run on a
            // background thread and report only through the Problems queue.
            new Thread(() => FinishFiling(root, folder, playerPrev)) { IsBackground = true, Name = "Overtime log archive" }.Start();
        }
        catch (Exception ex)
        {
            Log.Warning($"could not file the last session's logs: {ex.Message}");
        }
        // Null when there was nothing to file or filing failed partway.
        return filed;
    }

    /// <summary>
    /// Hooks scene loads and the game's quit, once each.
    /// </summary>
    public static void Listen()
    {
        try
        {
            // Kept in statics so the Il2Cpp delegate wrappers are not collected.
            if (_sceneListener == null)
            {
                _sceneListener = DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<Scene, LoadSceneMode>>(
                    new Action<Scene, LoadSceneMode>(OnSceneLoaded));
                SceneManager.sceneLoaded += _sceneListener;
            }

            if (_quitListener == null)
            {
                _quitListener = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>((Action)Close);
                Application.quitting += _quitListener;
            }
        }
        catch (Exception ex)
        {
            Log.Warning($"could not listen for scene loads and quit, so this session will read as crashed: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes the closing notes and "clean exit" into the session note and
    /// the diagnostics file, then takes a last copy of the BepInEx log.
    /// Runs once; later calls are dropped.
    /// </summary>
    public static void Close()
    {
        // Without a current folder Rotate never succeeded, so there is nowhere to write a clean
        // exit.
        if (_closed || _current == null) return;
        _closed = true;

        // Warnings from the background work are drained first so they reach the log before the
        // clean-exit marker.
        TellProblems();

        var notes = new StringBuilder();
        try
        {
            foreach (string note in ClosingNotes?.Invoke() ?? Array.Empty<string>())
            {
                Diagnostics.Marker(note);
                notes.Append(note).Append('\n');
            }
        }
        catch (Exception ex)
        {
            Log.Warning($"could not gather the closing notes: {ex.Message}");
        }
        // The marker is written even if gathering the notes failed, because its absence is what
        // makes a session read as crashed.
        Diagnostics.Marker("clean exit");
        notes.Append("clean exit").Append('\n');

        try
        {
            File.AppendAllText(Path.Combine(_current, NoteName), notes.ToString());
        }
        catch (Exception ex)
        {
            Log.Warning($"could not write the clean exit to the session note: {ex.Message}");
        }

        CopyBepInExLog();
        TellProblems();
    }

    private static Filed FileLastSession(string root, string diagnosticsPath)
    {
        bool hasLog = File.Exists(diagnosticsPath);
        bool hasCurrent = Directory.Exists(_current);
        string playerPrev = PlayerPrevLog();
        // With no diagnostics file, no current folder and no player log there is no last session
        // to file.
        if (!hasLog && !hasCurrent && playerPrev == null) return null;

        string ends = hasLog ? ReadEnds(diagnosticsPath) : null;
        string note = Path.Combine(_current, NoteName);
        string declared = File.Exists(note) ? File.ReadAllText(note) : null;
        // Launch time comes from the diagnostics log, then the session note, then a file's last
        // write time.
        DateTime launched = CrashArchivePlan.LaunchedAt(ends)
            ?? CrashArchivePlan.LaunchedAt(declared)
            ?? File.GetLastWriteTime(hasLog ? diagnosticsPath : (playerPrev ?? _current));
        SessionEnd end = CrashArchivePlan.Judge(ends, declared);
        string folderName = CrashArchivePlan.Unique(
            CrashArchivePlan.FolderName(launched, end),
            name => Directory.Exists(Path.Combine(root, name)));
        string folder = Path.Combine(root, folderName);

        // Moving keeps whatever the last session copied into its current folder; otherwise an
        // empty folder is made to hold the diagnostics file.
        if (hasCurrent) Directory.Move(_current, folder);
        else Directory.CreateDirectory(folder);

        if (hasLog) File.Move(diagnosticsPath, Path.Combine(folder, Diagnostics.FileName));
        return new Filed(folderName, end, playerPrev);
    }

    /// <summary>
    /// Runs on a background thread after launch: every failure is queued
    /// and reported as a warning later.
    /// </summary>
    private static void FinishFiling(string root, string folder, string playerPrev)
    {
        if (folder != null && playerPrev != null)
        {
            try { CopyShared(playerPrev, Path.Combine(folder, PlayerPrevName)); }
            catch (Exception ex) { Problems.Enqueue($"could not copy {playerPrev}: {ex.Message}"); }
        }

        try
        {
            var names = new List<string>();
            foreach (string dir in Directory.GetDirectories(root))
                names.Add(Path.GetFileName(dir));
            // Expired picks the folders to delete when there are more than 10.
            foreach (string expired in CrashArchivePlan.Expired(names, 10))
                Directory.Delete(Path.Combine(root, expired), recursive: true);
        }
        catch (Exception ex) { Problems.Enqueue($"could not clear out old session folders: {ex.Message}"); }

        CopyBepInExLog();
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Runs on the main thread, which is where queued background warnings get logged.
        TellProblems();
        if (_closed || _current == null) return;
        // The copy runs off the main thread so a large log does not stall the scene load.
        Task.Run(CopyBepInExLog);
    }

    /// <summary>
    /// Serialised because the scene-load path and the quit path can overlap,
    /// two writers on one destination.
    /// </summary>
    private static void CopyBepInExLog()
    {
        lock (CopyGate)
        {
            try
            {
                if (File.Exists(_bepinexLog) && Directory.Exists(_current))
                    CopyShared(_bepinexLog, Path.Combine(_current, BepInExLogName));
            }
            catch (Exception ex)
            {
                Problems.Enqueue($"could not copy {BepInExLogName}: {ex.Message}");
            }
        }
    }

    private static void TellProblems()
    {
        while (Problems.TryDequeue(out string text))
            Log.Warning(text);
    }

    private static string PlayerPrevLog()
    {
        foreach (string directory in PlayerLogDirectories())
        {
            if (string.IsNullOrEmpty(directory)) continue;
            string candidate = Path.Combine(directory, PlayerPrevName);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static IEnumerable<string> PlayerLogDirectories()
    {
        string consoleLog = null;
        string persistent = null;
        try { consoleLog = Application.consoleLogPath; } catch (Exception) { }
        try { persistent = Application.persistentDataPath; } catch (Exception) { }

        if (!string.IsNullOrEmpty(consoleLog)) yield return Path.GetDirectoryName(consoleLog);
        yield return persistent;

        string profile = Environment.GetEnvironmentVariable("USERPROFILE");
        if (string.IsNullOrEmpty(profile))
            profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(profile))
            yield return Path.Combine(profile, "AppData", "LocalLow", "Kwalee", "ShiftAtMidnight");
    }

    private static void CopyShared(string from, string to)
    {
        // The BepInEx log and player log are still open for writing, so the source is opened with
        // ReadWrite and Delete sharing.
        using var input = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var output = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.Read);
        input.CopyTo(output);
    }

    private static string ReadEnds(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A file no larger than head plus tail, 4 KiB + 64 KiB = 68 KiB, is read whole.
        if (stream.Length <= HeadBytes + TailBytes)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        var head = new byte[HeadBytes];
        var tail = new byte[TailBytes];
        ReadFully(stream, head);
        stream.Seek(-TailBytes, SeekOrigin.End);
        ReadFully(stream, tail);
        // A UTF-8 character split at either cut decodes as a replacement character, which the
        // launch and end markers can survive.
        return Encoding.UTF8.GetString(head) + "\n" + Encoding.UTF8.GetString(tail);
    }

    private static void ReadFully(Stream stream, byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int justRead = stream.Read(buffer, read, buffer.Length - read);
            // Read returning 0 means end of stream; the buffer then keeps zeros past what was
            // read.
            if (justRead == 0) break;
            read += justRead;
        }
    }

    /// <summary>
    /// Where the last session was filed and how it ended.
    /// </summary>
    public sealed class Filed
    {
        public Filed(string folder, SessionEnd end, string playerPrev)
        {
            Folder = folder;
            End = end;
            PlayerPrev = playerPrev;
        }

        public string Folder { get; }
        public SessionEnd End { get; }
        public string PlayerPrev { get; }
    }
}
