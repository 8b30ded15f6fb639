/*
 * Decides whether a player who has just joined is admitted, admitted as a spectator, refused, or
 * left to the game's normal handling, using a snapshot of the session and the host's late-join
 * settings. Decide runs its checks in a fixed order and returns at the first one that matches:
 * mode off, then scene, then capacity, then day complete, then cutscene, then hunt. The three
 * structs are immutable carriers for its inputs and result. CountAfterJoin is a separate helper
 * that reconciles two player counts.
 */
using System;

namespace Overtime.Logic
{
    /// <summary>
    /// Error is NetworkErrorKey.None for every outcome Decide returns except Refuse.
    /// </summary>
    public readonly struct AdmissionDecision
    {
        public AdmissionDecision(AdmissionOutcome outcome, AdmissionReason reason, NetworkErrorKey error)
        {
            Outcome = outcome;
            Reason = reason;
            Error = error;
        }

        public AdmissionOutcome Outcome { get; }
        public AdmissionReason Reason { get; }
        public NetworkErrorKey Error { get; }
    }

    public readonly struct SessionSnapshot
    {
        public SessionSnapshot(
            string activeSceneName,
            int playersAfterJoin,
            int maxPlayers,
            bool dayCompleteAwaitingReport,
            bool inCutscene,
            bool huntInProgress)
        {
            ActiveSceneName = activeSceneName;
            PlayersAfterJoin = playersAfterJoin;
            MaxPlayers = maxPlayers;
            DayCompleteAwaitingReport = dayCompleteAwaitingReport;
            InCutscene = inCutscene;
            HuntInProgress = huntInProgress;
        }

        public string ActiveSceneName { get; }
        public int PlayersAfterJoin { get; }
        public int MaxPlayers { get; }
        public bool DayCompleteAwaitingReport { get; }
        public bool InCutscene { get; }
        public bool HuntInProgress { get; }
    }

    public readonly struct AdmissionSettings
    {
        public AdmissionSettings(
            LateJoinMode mode,
            bool allowMidHunt,
            bool allowDuringCutscene,
            bool allowAfterDayComplete)
        {
            Mode = mode;
            AllowMidHunt = allowMidHunt;
            AllowDuringCutscene = allowDuringCutscene;
            AllowAfterDayComplete = allowAfterDayComplete;
        }

        public LateJoinMode Mode { get; }
        public bool AllowMidHunt { get; }
        public bool AllowDuringCutscene { get; }
        public bool AllowAfterDayComplete { get; }
    }

    /// <summary>
    /// Post-join late-join admission/refusal policy extracted for pure net tests.
    /// </summary>
    public static class AdmissionPolicy
    {
        public const string GameSceneName = "Game";
        /// <summary>
        /// Caps the player limit at 7 even when the session reports a larger maximum.
        /// </summary>
        public const int HardCeiling = 7;

        /// <summary>
        /// Players after a join: the lobby's count where it is positive and below Fusion's,
        /// otherwise Fusion's.
        /// </summary>
        public static int CountAfterJoin(int fusionCount, int lobbyMembers)
        {
            // The lobby count can only lower the result, never raise it. With Fusion at 5, a lobby
            // of 3 gives 3, while a lobby of 0 or 6 gives 5.
            if (lobbyMembers <= 0 || lobbyMembers >= fusionCount)
            {
                return fusionCount;
            }

            return lobbyMembers;
        }

        public static AdmissionDecision Decide(SessionSnapshot session, AdmissionSettings settings)
        {
            // Mode Off returns before any other check, so even a full lobby falls through to
            // Vanilla here rather than being refused.
            if (settings.Mode == LateJoinMode.Off)
            {
                return new AdmissionDecision(AdmissionOutcome.Vanilla, AdmissionReason.ModeOff, NetworkErrorKey.None);
            }

            // The scene name must match "Game" exactly and by case; a null or differently cased
            // name returns Vanilla.
            if (!string.Equals(session.ActiveSceneName, GameSceneName, StringComparison.Ordinal))
            {
                return new AdmissionDecision(
                    AdmissionOutcome.Vanilla,
                    AdmissionReason.SceneIsNotGame,
                    NetworkErrorKey.None);
            }

            // A MaxPlayers of 4 gives 4, 10 gives 7, and 0 or a negative value gives 7.
            var max = session.MaxPlayers > 0 ? Math.Min(session.MaxPlayers, HardCeiling) : HardCeiling;
            // The comparison is strict, so reaching the limit is allowed. With a limit of 7, seven
            // players after the join pass and eight are refused.
            if (session.PlayersAfterJoin > max)
            {
                return new AdmissionDecision(
                    AdmissionOutcome.Refuse,
                    AdmissionReason.LobbyFull,
                    NetworkErrorKey.LobbyFull);
            }

            // When several states hold at once, the reason reported is the first that refuses in
            // this order: day complete, then cutscene, then hunt.
            if (session.DayCompleteAwaitingReport && !settings.AllowAfterDayComplete)
            {
                return new AdmissionDecision(
                    AdmissionOutcome.Refuse,
                    AdmissionReason.DayComplete,
                    NetworkErrorKey.GameInSession);
            }

            if (session.InCutscene && !settings.AllowDuringCutscene)
            {
                return new AdmissionDecision(
                    AdmissionOutcome.Refuse,
                    AdmissionReason.Cutscene,
                    NetworkErrorKey.GameInSession);
            }

            // A hunt never gives a plain Admit. Both branches carry the HuntInProgress reason, and
            // only the outcome and error key tell them apart.
            if (session.HuntInProgress)
            {
                if (!settings.AllowMidHunt)
                {
                    return new AdmissionDecision(
                        AdmissionOutcome.Refuse,
                        AdmissionReason.HuntInProgress,
                        NetworkErrorKey.GameInSession);
                }

                return new AdmissionDecision(
                    AdmissionOutcome.AdmitAsSpectator,
                    AdmissionReason.HuntInProgress,
                    NetworkErrorKey.None);
            }

            // This is reached only in the Game scene, within capacity, and with every active state
            // either absent or allowed.
            return new AdmissionDecision(AdmissionOutcome.Admit, AdmissionReason.Clear, NetworkErrorKey.None);
        }
    }
}
