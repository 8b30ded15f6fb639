using Overtime.Logic;
using Overtime.Net;

namespace Overtime.Features.Content
{
    /// <summary>
    /// Whether the pack's tables are usable for a feature. Says once when it closes,
    /// and once more when it opens again.
    /// </summary>
    internal sealed class PackGate
    {
        private readonly ModuleLog _log;
        private readonly string[] _tables;
        private bool _everyPeer;
        private string _told;

        public PackGate(ModuleLog log, params string[] tables)
        {
            _log = log;
            _tables = tables;
        }

        /// <summary>
        /// Also keeps the gate closed while any peer in the session cannot read the pack.
        /// </summary>
        public PackGate OnEveryMachine()
        {
            _everyPeer = true;
            return this;
        }

        public bool Open
        {
            get
            {
                // Pack health is asked first; the peer check is consulted only when health is fine
                // and this gate watches every machine.
                string reason = ContentHealth.Current.WhyNot(_tables)
                    ?? (_everyPeer
                        ? ChannelModule.Live?.WhyPackPeopleAreHeld()
                        : null);
                if (reason is null)
                {
                    // _told is non-null only after a close was logged, so the reopen line is
                    // written once per close.
                    if (_told is not null)
                    {
                        _log.Info("the pack is in, back on");
                        _told = null;
                    }
                    return true;
                }

                // One line the first time it goes out and again only if the reason
                // changes.
                if (reason != _told)
                {
                    _told = reason;
                    _log.Warning("sitting out, " + reason);
                }
                return false;
            }
        }
    }
}
