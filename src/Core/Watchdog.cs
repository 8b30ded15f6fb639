using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Overtime.Features.Fixes;
using Overtime.Features.Polish;
using Overtime.Logic;

namespace Overtime.Core;

/// <summary>
/// Watches the main thread from a thread of its own: the driver beats once a frame, and a beat that
/// stops moving is written to the diagnostics file with where the game and Overtime were, again
/// while it stays stopped, and once more when it comes back.
/// </summary>
internal static class Watchdog
{
    private const double StallSeconds = 5;
    private const double RepeatSeconds = 15;
    private const double HeartbeatSeconds = 300;
    private const int LookMilliseconds = 250;

    private static readonly Stopwatch Clock = new();
    private static StallWatch _watch = new(StallSeconds, RepeatSeconds);
    private static Thread? _thread;
    private static volatile bool _running;
    private static int _beat;
    private static double _lastHeartbeat;
    // What the main thread last saw, read by the watching thread when it stalls.
    private static volatile string _scene = string.Empty;
    private static volatile int _night;
    private static volatile string? _doing;
    private static int _frames;

    public static void Start()
    {
        Stop();
        _watch = new StallWatch(StallSeconds, RepeatSeconds);
        _beat = 0;
        _frames = 0;
        _lastHeartbeat = 0;
        Clock.Restart();
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "Overtime watchdog" };
        _thread.Start();
    }

    public static void Stop()
    {
        _running = false;
        _thread?.Join(LookMilliseconds * 4);
        _thread = null;
    }

    /// <summary>Called once a frame on the main thread.</summary>
    public static void Beat()
    {
        if (!_running) return;
        Interlocked.Increment(ref _beat);
        _frames++;
        _scene = GameRefs.ActiveSceneName;
        _night = GameRefs.CurrentNight;
        // What the player is doing takes more reads, so it is taken twice a second at sixty frames.
        if (_beat % 30 == 1)
        {
            var client = ClientPlayer.Instance;
            _doing = WatchdogReport.Doing(TypingBox.ReadHold(client == null ? null : client.playerMan),
                TypingBox.Shared.IsOpen, FixesModule.Locks.ScannerUp);
        }
    }

    /// <summary>The closing summary the crash archive writes.</summary>
    public static IEnumerable<string> SessionNote() =>
        WatchdogReport.SessionNote(_watch.PeakSeconds, _watch.Stalls, StallSeconds, Inside.SlowMilliseconds, Inside.SlowSummary());

    private static void Run()
    {
        while (_running)
        {
            double now = Clock.Elapsed.TotalSeconds;
            switch (_watch.Observe(Volatile.Read(ref _beat), now))
            {
                case StallNews.Stalled:
                    Diagnostics.Block(WatchdogReport.Stalled(_watch.StalledFor, DateTime.Now, Picture()));
                    break;
                case StallNews.StillStalled:
                    Diagnostics.Block(WatchdogReport.StillStalled(_watch.StalledFor, DateTime.Now, Picture()));
                    break;
                case StallNews.Recovered:
                    Diagnostics.Marker(WatchdogReport.Recovered(_watch.StalledFor, DateTime.Now));
                    break;
            }

            if (now - _lastHeartbeat >= HeartbeatSeconds)
            {
                double fps = Volatile.Read(ref _beat) == 0 ? double.NaN : _frames / (now - _lastHeartbeat);
                _frames = 0;
                _lastHeartbeat = now;
                Diagnostics.Marker(WatchdogReport.Heartbeat(DateTime.Now, now, _scene, _night, fps, GC.GetTotalMemory(false)));
            }
            Thread.Sleep(LookMilliseconds);
        }
    }

    private static StallPicture Picture() => new()
    {
        Scene = _scene,
        Night = _night,
        Doing = _doing,
        Inside = Inside.Now(),
        Breadcrumbs = Diagnostics.Breadcrumbs(),
    };
}
