/*
 * Writes a module's log lines to a shared sink with the module name as a prefix. Lines are
 * filtered by a threshold that is read on every check, and a per-log floor can raise that
 * threshold. Every line that is not Off first goes to an optional mirror, which is looked up again
 * on each write.
 */
using System;

namespace Overtime.Logic
{
    public sealed class ModuleLog
    {
        public ModuleLog(ILogSink sink, Func<OvertimeLogLevel> threshold, string moduleName, Func<IMirrorSink> mirror = null)
        {
            _sink = sink;
            _threshold = threshold;
            _mirror = mirror;
            _prefix = "[Overtime." + moduleName + "] ";
            ModuleName = moduleName;
        }

        public string ModuleName { get; }

        /// <summary>A floor this log can never drop below whatever the user has picked.</summary>
        public OvertimeLogLevel Floor { get; set; }

        private readonly ILogSink _sink;
        private readonly Func<OvertimeLogLevel> _threshold;
        private readonly Func<IMirrorSink> _mirror;
        private readonly string _prefix;

        public void Error(string message) { Write(OvertimeLogLevel.Error, message); }
        public void Warning(string message) { Write(OvertimeLogLevel.Warning, message); }
        public void Info(string message) { Write(OvertimeLogLevel.Info, message); }
        public void Verbose(string message) { Write(OvertimeLogLevel.Verbose, message); }

        /// <summary>True if a line at this level would be written.</summary>
        public bool IsEnabled(OvertimeLogLevel level)
        {
            var threshold = _threshold();
            // The floor only ever widens what passes: when the picked threshold is lower than
            // Floor, Floor is used instead, so a Floor of Info lets Info lines through even if the
            // user picked less.
            if (Floor > threshold) threshold = Floor;
            return level != OvertimeLogLevel.Off && level <= threshold;
        }

        private void Write(OvertimeLogLevel level, string message)
        {
            if (level == OvertimeLogLevel.Off) return;

            // This runs before the level check and without the prefix, so the mirror also gets
            // lines that the sink drops or that have no sink at all.
            _mirror?.Invoke()?.Mirror(level, ModuleName, message);

            if (_sink == null || !IsEnabled(level)) return;
            _sink.Write(level, _prefix + message);
        }
    }
}
