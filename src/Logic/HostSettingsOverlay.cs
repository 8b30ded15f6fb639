using System;
using System.Collections.Generic;

namespace Overtime.Logic
{
    /// <summary>
    /// A guest's effective settings while the host's values are applied: host-sent entries override
    /// the local readers until they are cleared or an empty host payload replaces them.
    /// </summary>
    public sealed class HostSettingsOverlay
    {
        private readonly Dictionary<string, string> _fromHost =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public bool Active { get { return _fromHost.Count > 0; } }

        public int Count { get { return _fromHost.Count; } }

        /// <summary>
        /// Replaces the overlay with this payload; true when the effective set changed. The same
        /// payload applied again changes nothing.
        /// </summary>
        public bool Apply(IEnumerable<KeyValuePair<string, string>> values)
        {
            if (values == null)
            {
                // A null payload clears the overlay, the same as an empty one.
                return Clear();
            }
            Dictionary<string, string> incoming = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in values)
            {
                // Entries with no name are dropped, and for a repeated name the last one wins.
                if (string.IsNullOrEmpty(pair.Key))
                {
                    continue;
                }
                incoming[pair.Key] = pair.Value ?? string.Empty;
            }
            // An unchanged payload does not count as an application.
            if (Same(incoming))
            {
                return false;
            }
            _fromHost.Clear();
            foreach (KeyValuePair<string, string> pair in incoming)
            {
                _fromHost[pair.Key] = pair.Value;
            }
            Applications++;
            Changed?.Invoke();
            return true;
        }

        /// <summary>True when the overlay had settings and no longer does; idempotent otherwise.</summary>
        public bool Clear()
        {
            if (_fromHost.Count == 0)
            {
                return false;
            }
            _fromHost.Clear();
            Applications++;
            Changed?.Invoke();
            return true;
        }

        /// <summary>Whether the host's values decide this setting right now.</summary>
        public bool IsDecidedByHost(string name)
        {
            return name != null && _fromHost.ContainsKey(name);
        }

        /// <summary>The host's text for <paramref name="name"/> while overlaying, else the local reader's.</summary>
        public string ValueOr(string name, string localValue)
        {
            if (name == null || !_fromHost.TryGetValue(name, out string hostValue))
            {
                return localValue;
            }
            return hostValue;
        }

        /// <summary>Raised each time the overlay's content changed.</summary>
        public event Action Changed;

        /// <summary>How many times the overlay's content changed.</summary>
        public int Applications { get; private set; }

        /// <summary>Name:value pairs the overlay currently replaces.</summary>
        public IEnumerable<KeyValuePair<string, string>> Entries => _fromHost;

        /// <summary>
        /// Order-insensitive ordinal comparison of names and values.
        /// </summary>
        private bool Same(Dictionary<string, string> incoming)
        {
            if (incoming.Count != _fromHost.Count)
            {
                return false;
            }
            foreach (KeyValuePair<string, string> pair in incoming)
            {
                if (!_fromHost.TryGetValue(pair.Key, out string value)
                    || !string.Equals(value, pair.Value, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
