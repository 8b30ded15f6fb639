/*
 * Schedules the mod's own lines on the game's single objective line from a Tick that is called
 * over and over. Each tick compares what is actually shown (LineView) with what this class put up,
 * and returns a LineAction telling the caller to show a line, wait or take one down. Offered lines
 * wait in a queue, are said once per id until Reset, and go stale after StaleSeconds. Claimed
 * lines are shown by the caller itself, and they end only on Release, a block or their maximum.
 * _last keeps the most recent line so it can still be taken down after it outlives its maximum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Overtime.Logic
{
    /// <summary>The mod's own lines on the game's objective line: one at a time, held long enough to read, then taken down again.</summary>
    public sealed class ObjectiveLine
    {
        public const double RevealDelaySeconds = 0.5;
        public const double SecondsPerLetter = 0.03;
        public const double ReadSeconds = 6d;
        public const double MinSeconds = 4d;
        public const double SlackSeconds = 5d;
        public const double CoverAfterSeconds = 20d;
        public const double StaleSeconds = 90d;
        public const double DoorSeconds = 6d;

        private readonly List<Pending> _pending = new List<Pending>();
        private readonly HashSet<string> _said = new HashSet<string>(StringComparer.Ordinal);
        private Up _current;
        private Up _last;
        private bool _warnedLast;
        /// <summary>
        /// Negative infinity means no door window is open until DoorWarning is called.
        /// </summary>
        private double _doorUntil = double.NegativeInfinity;

        public LineNotice Current => _current?.Notice;

        /// <summary>
        /// Example: a 100-letter line holds 0.5 + 3 + 6 = 9.5 s, and MaxFor gives it 14.5 s before
        /// it counts as stuck.
        /// </summary>
        public static double HoldFor(string text) => RevealDelaySeconds + SecondsPerLetter * (text?.Length ?? 0) + ReadSeconds;

        public static double MaxFor(string text) => HoldFor(text) + SlackSeconds;

        /// <summary>Queues a line once per id. False if it was already said.</summary>
        public bool Offer(LineNotice notice, double now)
        {
            if (notice == null || !_said.Add(notice.Id)) return false;
            _pending.Add(new Pending(notice, now));
            return true;
        }

        public bool Said(string id) => id != null && _said.Contains(id);

        /// <summary>A line the caller put up itself, held until released or until its maximum runs out.</summary>
        public void Claimed(LineNotice notice, LineView before, double now, double maxSeconds)
        {
            if (notice == null) return;
            _said.Add(notice.Id);
            _pending.RemoveAll(p => p.Notice.Id == notice.Id);
            // The replaced line needs restoring only if the view held a known game line rather
            // than the mod's own current line.
            var covered = before.Up && before.GameLineKnown && (_current == null || before.Text != _current.Notice.Text);
            _current = new Up(notice, now, maxSeconds, maxSeconds, covered, task: true);
            _last = _current;
            _warnedLast = false;
        }

        public LineAction Release(string id, LineView view)
        {
            _pending.RemoveAll(p => p.Notice.Id == id);
            if (_current == null || _current.Notice.Id != id) return LineAction.Wait;
            return End(view, true);
        }

        public void DoorWarning(double now)
        {
            _doorUntil = now + DoorSeconds;
        }

        public LineAction EndOfNight(LineView view)
        {
            _pending.Clear();
            // Lines ended here never get the covered line restored, unlike lines ended by Release;
            // queued lines are dropped, but their ids stay said until Reset.
            return _current != null ? End(view, false) : LineAction.Wait;
        }

        public void Reset()
        {
            _pending.Clear();
            _said.Clear();
            _current = null;
            _last = null;
            _warnedLast = false;
            _doorUntil = double.NegativeInfinity;
        }

        public LineAction Tick(LineView view, double now)
        {
            if (_current != null)
            {
                if (Showing(view, _current)) return Hold(view, now);
                // The shown text no longer matches, so something else replaced the line; it is
                // forgotten without a TakeDown.
                _current = null;
            }

            // A line that outlived its maximum and is still shown is taken down again on each
            // tick, but its warning is reported only once.
            if (_last != null && Showing(view, _last) && now - _last.At >= _last.Max)
            {
                var warning = _warnedLast ? null : Stuck(_last, now);
                _warnedLast = true;
                return LineAction.TakeDown(_last.Notice, false, warning);
            }

            _pending.RemoveAll(p => now - p.At >= StaleSeconds);
            if (_pending.Count == 0 || view.Blocked) return LineAction.Wait;

            // The line with the highest Source goes first; among equal sources, the oldest offer
            // goes first.
            var next = _pending.OrderByDescending(p => p.Notice.Source).ThenBy(p => p.At).First();
            if (next.Notice.Source == LineSource.Order && now < _doorUntil) return LineAction.Wait;

            bool cover;
            // When the line is free, show without covering; over a known game line, cover only
            // once the line has waited CoverAfterSeconds, otherwise keep waiting.
            if (!view.Up) cover = false;
            else if (view.GameLineKnown && now - next.At >= CoverAfterSeconds) cover = true;
            else return LineAction.Wait;

            _pending.Remove(next);
            var hold = HoldFor(next.Notice.Text);
            _current = new Up(next.Notice, now, hold, hold + SlackSeconds, cover, task: false);
            _last = _current;
            _warnedLast = false;
            return LineAction.Show(next.Notice, cover);
        }

        private LineAction Hold(LineView view, double now)
        {
            var up = _current;
            var shown = now - up.At;
            if (view.Blocked) return End(view, true);
            if (shown >= up.Max) return End(view, true, Stuck(up, now));
            if (up.Task) return LineAction.Wait;

            // A door warning window, or a queued line with a higher Source, lets a line end early,
            // but never before MinSeconds.
            var pressed = now < _doorUntil || _pending.Any(p => p.Notice.Source > up.Notice.Source);
            if (shown >= up.Hold || pressed && shown >= MinSeconds) return End(view, true);
            return LineAction.Wait;
        }

        private LineAction End(LineView view, bool restore, string warning = null)
        {
            var up = _current;
            _current = null;
            // If something else has already replaced the line, there is nothing to take down.
            if (!Showing(view, up)) return LineAction.Wait;
            _warnedLast = warning != null;
            // Restore is asked for only when this line covered a game line.
            return LineAction.TakeDown(up.Notice, restore && up.Covered, warning);
        }

        private static bool Showing(LineView view, Up up)
        {
            // The text comparison is ordinal, so a game line with identical text counts as this
            // one.
            return up != null && view.Up && string.Equals(view.Text, up.Notice.Text, StringComparison.Ordinal);
        }

        private static string Stuck(Up up, double now)
        {
            return up.Notice.Id + " was still on the objective line after " + (now - up.At).ToString("0", CultureInfo.InvariantCulture) + " s, so it was taken down";
        }

        private sealed class Pending
        {
            public Pending(LineNotice notice, double at)
            {
                Notice = notice;
                At = at;
            }

            public LineNotice Notice { get; }
            public double At { get; }
        }

        private sealed class Up
        {
            public Up(LineNotice notice, double at, double hold, double max, bool covered, bool task)
            {
                Notice = notice;
                At = at;
                Hold = hold;
                Max = max;
                Covered = covered;
                Task = task;
            }

            public LineNotice Notice { get; }
            public double At { get; }
            public double Hold { get; }
            public double Max { get; }
            public bool Covered { get; }
            public bool Task { get; }
        }
    }
}
