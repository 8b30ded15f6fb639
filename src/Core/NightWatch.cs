using HarmonyLib;
using Overtime.Logic;
using UnityEngine;

namespace Overtime.Core;

/// <summary>
/// Knows what night it is and whether a night is running at the instant a behaviour asks.
/// </summary>
internal static class NightWatch
{
    private static int _night = -1;
    private static float _startedAt; // Time.time at the moment the night began, not Time.timeSinceLevelLoad, which resets between games.

    /// <summary>The night, or -1 outside a game.</summary>
    public static int Night => _night;

    /// <summary>Notes the start of a night and starts its clock.</summary>
    public static bool NoteNight(int night)
    {
        // The same night noted again leaves the clock running and returns false, so a night is
        // started once.
        if (_night == night) return false;
        _night = night;
        _startedAt = Time.time;
        Diagnostics.NightStarted(night);
        return true;
    }

    /// <summary>Gives up the night, for a session that has gone away without finishing one.</summary>
    public static void Forget()
    {
        _night = -1;
        _startedAt = 0f;
    }

    private const string ReportSceneName = "EndMenu";
    private const string ReportAlternateSceneName = "EODReport";

    /// <summary>Every fact the decisions are made from, read the way the game is right now.</summary>
    public static NightMoment Moment()
    {
        string scene = GameRefs.ActiveSceneName;
        HuntManager hunt = GameRefs.Hunt;

        // Time.time keeps running across scenes, so the elapsed time counts from the note and not
        // from the scene load.
        return new NightMoment(
            Time.time - _startedAt,
            scene == "Game" && _night >= 0,
            hunt != null && hunt.huntInProgress,
            scene == ReportSceneName || scene == ReportAlternateSceneName);
    }

    /// <summary>The network shutting down ends the session.</summary>
    [HarmonyPatch(typeof(FusionNetworkManager), nameof(FusionNetworkManager.OnShutdown))]
    internal static class SessionEndPatch
    {
        private static void Postfix()
        {
            Forget();
            Diagnostics.SessionEnded();
        }
    }
}
