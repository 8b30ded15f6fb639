/*
 * Registers a handler for the Settings message, hooks the channel's greeting and session-closed
 * events, and watches every host-only setting up to the Polish phase. On the host, a greeted guest
 * gets the encoded block directly, and any watched change broadcasts it to all guests. On a guest,
 * a received block is decoded into HostOverrides. Revert reverses each registration, using the
 * remembered spec strings to unwatch, and then clears the overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;

namespace Overtime.Net;

// The host's settings reach guests over the mod channel: the block goes to each
// guest once it is greeted and to everyone whenever a host setting changes, and a
// guest goes back to its own settings when the session ends.
internal sealed class SettingsSyncModule : ModuleBase
{
    private readonly OvertimeConfig _config;
    private readonly ChannelModule _channel;
    /// <summary>
    /// Limits the one-time differences warning to the first applied block of a session. It is reset
    /// on session close.
    /// </summary>
    private bool _noticed;
    /// <summary>
    /// Holds each watched spec in its ToString form, which Revert splits back into section and key.
    /// </summary>
    private readonly List<string> _watched = new();

    public SettingsSyncModule(OvertimeConfig config, ChannelModule channel)
        : base("Settings")
    {
        _config = config;
        _channel = channel;
    }

    protected override IEnumerable<Type> PatchTypes => Array.Empty<Type>();

    protected override void Apply()
    {
        _channel.Handle(WireMessageId.Settings, OnSettings);
        _channel.GuestGreeted += OnGuestGreeted;
        _channel.SessionClosed += OnSessionClosed;

        // Everything the host joins in on rides one block, so a behaviour added later
        // in the chain reaches guests without this file changing.
        foreach (ConfigEntrySpec spec in ConfigSchema.EntriesThrough(OvertimePhase.Polish)
                     .Where(spec => spec.HostOnly))
        {
            _watched.Add(spec.ToString());
            _config.Watch(spec.Section, spec.Key, OnHostSettingChanged);
        }
    }

    protected override void Revert()
    {
        _channel.Forget(WireMessageId.Settings);
        _channel.GuestGreeted -= OnGuestGreeted;
        _channel.SessionClosed -= OnSessionClosed;
        foreach (string spec in _watched)
        {
            // Splits at most once, so a key that itself contains " / " stays whole in the second
            // part.
            string[] sectionKey = spec.Split(new[] { " / " }, 2, StringSplitOptions.None);
            if (sectionKey.Length == 2)
            {
                _config.Unwatch(sectionKey[0], sectionKey[1], OnHostSettingChanged);
            }
        }

        _watched.Clear();
        _config.HostOverrides.Clear();
    }

    private void OnGuestGreeted(PlayerRef player)
    {
        // Only the host sends the block.
        if (!GameRefs.IsHost)
        {
            return;
        }

        if (_channel.SendToPlayer(player, WireMessageId.Settings, Block()))
        {
            Log.Verbose("sent the host settings to player " + player.PlayerId);
        }
    }

    private void OnHostSettingChanged()
    {
        if (!GameRefs.IsHost)
        {
            return;
        }

        // Returns how many guests the send succeeded for. Zero, for example with no guests, logs
        // nothing.
        int sent = _channel.Broadcast(WireMessageId.Settings, Block());
        if (sent > 0)
        {
            Log.Info("a host setting changed, " + sent + " sent the new block");
        }
    }

    private void OnSettings(int senderPlayerId, byte[] payload)
    {
        // A host ignores Settings blocks, so its own values are never replaced through this path.
        if (GameRefs.IsHost)
        {
            return;
        }

        if (!SettingsBlock.TryDecode(payload, out IReadOnlyList<KeyValuePair<string, string>>? pairs))
        {
            Log.Warning("dropped a malformed settings block from the host");
            return;
        }

        // When Apply returns false, nothing is logged and no notice is given.
        if (!_config.HostOverrides.Apply(pairs))
        {
            return;
        }

        Log.Info("the host decides " + _config.HostOverrides.Count +
                 " settings in this session: " +
                 string.Join(", ", _config.HostOverrides.Entries.Select(pair => pair.Key + " = " + pair.Value)));

        if (!_noticed)
        {
            _noticed = true;
            // Compares what HostAuthoritativeValues reports on this machine with the pairs the
            // host sent.
            Log.Warning(HostSettingsNotice.Summary(
                HostSettingsNotice.Differences(_config.HostAuthoritativeValues(), pairs)));
        }
    }

    private void OnSessionClosed()
    {
        _noticed = false;
        // The message appears only when Clear reports that there was something to clear.
        if (_config.HostOverrides.Clear())
        {
            Log.Info("the session ended, your own settings are back");
        }
    }

    private byte[] Block() => SettingsBlock.Encode(_config.HostAuthoritativeValues());
}
