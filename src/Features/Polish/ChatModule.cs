using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;
using Overtime.Net;
using UnityEngine;

namespace Overtime.Features.Polish;

/// <summary>
///     A chat the whole lobby shares and a command console the host keeps.
///     The channel carries no request ids, so each side watches for the reply it
///     triggered rather than matching one by number.
/// </summary>
internal sealed class ChatModule : ModuleBase
{
    private readonly OvertimeConfig _config;
    private readonly ChannelModule _channel;
    private readonly Action<string> _runCommand;
    private readonly Action _tick;
    private readonly Action<string> _send;
    /// <summary>
    /// Allows a burst of three lines per player, refilled at one per second; a host that goes over
    /// drops the line with a verbose log rather than queueing it.
    /// </summary>
    private readonly SendRate _rate = new(1d, 3);
    private readonly KeyEdge _openEdge = new();
    private readonly ChatVerdict _verdict;
    private KeyCode _openKey = KeyCode.Y;

    public ChatModule(OvertimeConfig config, ChannelModule channel,
        Action<string> runCommand) : base("Chat")
    {
        _config = config;
        _channel = channel;
        _runCommand = runCommand;
        // The delegates are kept in fields so the same instance is handed to the driver and the
        // typing box, and removal by reference finds it again.
        _tick = Tick;
        _send = OnTyped;
        _verdict = ChatStandDown.Evaluate(
            config.GetBool("70 Polish", "Text Chat"),
            IL2CPPChainloader.Instance?.Plugins?.Keys);
        // Only this verdict is logged; when chat is switched off in settings the module stays
        // quiet.
        if (_verdict is ChatVerdict.AnotherChatIsLoaded)
            Log.Info("Chatter is installed, so this chat stays out of its way");
    }

    /// <summary>
    ///     Off when another chat is doing the job, so nothing is published twice or
    ///     intercepted by two arbiters.
    /// </summary>
    public override bool Enabled => _verdict is ChatVerdict.Active;

    protected override IEnumerable<Type> PatchTypes => Array.Empty<Type>();

    protected override void Apply()
    {
        _channel.Handle(WireMessageId.Say, OnSaid);
        _channel.Handle(WireMessageId.ChatLine, OnLine);
        _channel.SessionClosed += OnSessionClosed;
        _config.Watch("70 Polish", "Chat Key", ReadOpenKey);
        ReadOpenKey();
        OvertimeDriver.AddSlow(_tick);
    }

    protected override void Revert()
    {
        // Only a box this module opened is closed, so a box another feature owns survives
        // unloading.
        if (TypingBox.Shared.IsOpen && TypingBox.Shared.Kind == BoxKind.Chat)
            TypingBox.Shared.Close("chat unloading", false);
        OvertimeDriver.RemoveSlow(_tick);
        _config.Unwatch("70 Polish", "Chat Key", ReadOpenKey);
        _channel.SessionClosed -= OnSessionClosed;
        // Handlers are dropped after the driver stops ticking, so no late tick can send on a
        // channel that no longer listens.
        _channel.Forget(WireMessageId.Say);
        _channel.Forget(WireMessageId.ChatLine);
    }

    /// <summary>
    ///     Reads the key from the settings file instead of registering it as a game
    ///     input. Runs again when the setting changes, so the key can be rebound from
    ///     the file without a restart.
    /// </summary>
    private void ReadOpenKey()
    {
        _openKey = Enum.TryParse(_config.GetText("70 Polish", "Chat Key"), true,
            out KeyCode key) ? key : KeyCode.Y;
        // After a rebind the key may already be held, and suppressing the edge keeps that from
        // opening the box as if freshly pressed.
        _openEdge.Suppress();
    }

    private void OnSessionClosed()
    {
        // Rate history from one session must not count against the same player ids in the next.
        _rate.Clear();
    }

    private void Tick()
    {
        // The edge is read on every slow tick even when the box is open, so holding the key while
        // it closes does not reopen it at once.
        if (!_openEdge.WentDown(Input.GetKey(_openKey)) || TypingBox.Shared.IsOpen)
            return;
        TypingBox.Shared.TryOpen(BoxKind.Chat, "> ", _send);
    }

    /// <summary>
    ///     A command line goes to the console when the console feature is on.
    ///     Everything else is chat and travels the channel.
    /// </summary>
    private void OnTyped(string typed)
    {
        // With no command runner, a line that looks like a command is sent as ordinary chat.
        if (_runCommand != null && ConsoleCommands.IsCommandLine(typed))
        {
            _runCommand(typed);
            return;
        }

        Send(typed);
    }

    private void Send(string typed)
    {
        string text = ChatLine.Clean(typed);
        // Clean returns null for a line with nothing left to send, and then nothing is sent at
        // all.
        if (text == null)
            return;
        // The host has no server to ask, so it publishes straight away and is not rate limited.
        if (GameRefs.IsHost)
        {
            Publish(GameRefs.LocalPlayerId, text);
            return;
        }

        _channel.SendToServer(WireMessageId.Say, new SaidLine(text).Encode());
    }

    /// <summary>
    ///     Host side: speaks for one of its own players and puts the line where
    ///     everyone can see it.
    /// </summary>
    private void OnSaid(int senderPlayerId, byte[] payload)
    {
        // Clients ignore Say, so only the host decides what is published.
        if (!GameRefs.IsHost)
            return;
        if (!_rate.Allow(senderPlayerId, Time.unscaledTime))
        {
            Log.Verbose(
                $"player {senderPlayerId} is talking faster than the channel will carry");
            return;
        }

        // The rate budget is spent before decoding, so malformed payloads still count against the
        // sender.
        if (SaidLine.TryDecode(payload, out SaidLine said))
            Publish(senderPlayerId, said.Text);
    }

    private void Publish(int speakerPlayerId, string line)
    {
        ChatMessage message = new(
            Gamertags.Of(speakerPlayerId) ?? "Player " + speakerPlayerId, line);
        _channel.Broadcast(WireMessageId.ChatLine, message.Encode());
        // The host shows its own copy here because the broadcast is not relied on to come back to
        // it.
        Show(message);
    }

    private void OnLine(int senderPlayerId, byte[] payload)
    {
        if (ChatMessage.TryDecode(payload, out ChatMessage message))
            Show(message);
    }

    /// <summary>
    ///     Shown through the dialogue history rather than the speech subtitle, because
    ///     the subtitle only ever holds one line. Chat needs to stack up and move on
    ///     while people are talking.
    /// </summary>
    private static void Show(ChatMessage message)
    {
        HistoryLines.Show(message.Speaker, message.Text);
    }
}

/// <summary>
///     Puts a line into the game's own dialogue history, the log behind the subtitle.
/// </summary>
internal static class HistoryLines
{
    public const string Overtime = "Overtime";

    /// <summary>
    ///     How many frames the writing is repeated for, so a later write by the game
    ///     does not clear it.
    /// </summary>
    private const int ReassertFrames = 30;

    private static readonly List<Pending> Waiting = new();
    private static readonly Action LateTick = Reassert;
    private static bool _ticking;
    private static readonly ModuleLog Line = Log.For("History");

    /// <summary>
    ///     Places the line as the newest entry in the game's own list, so it sits between
    ///     the nodes already in it and is removed with them when the nodes are.
    /// </summary>
    public static bool Show(string speaker, string text)
    {
        SpeakingManager speaking = SpeakingManager.Instance;
        // Outside a level the history objects are absent, and the line is dropped rather than
        // queued.
        if (speaking == null || speaking.chatLogNode == null || speaking.chatLogNodeHolder == null)
        {
            Line.Verbose("there is no dialogue history in this scene, so the line has nowhere to go");
            return false;
        }

        GameObject made = UnityEngine.Object.Instantiate(speaking.chatLogNode, speaking.chatLogNodeHolder, false);
        ChatLogNode node = made == null ? null : made.GetComponent<ChatLogNode>();
        if (node == null)
            return false;
        // Joining the game's queue lets the game retire this node along with its own.
        speaking.chatQueue?.Enqueue(node);
        Write(node, speaker, text);
        // Each line is written back until thirty frames from now; a line shown on frame 100 is
        // rewritten through frame 130.
        Waiting.Add(new Pending(node, speaker, text, Time.frameCount + ReassertFrames));
        // One late-update hook serves every pending line; it is added only on the first.
        if (!_ticking)
        {
            _ticking = true;
            // LateUpdate runs after the game's own Update writes, so the rewrite lands last in the
            // frame.
            OvertimeDriver.Add(null, LateTick);
        }

        return true;
    }

    /// <summary>
    ///     Forgets anything still being written back, which has to happen when the data
    ///     the writing points at is thrown away.
    /// </summary>
    public static void Clear()
    {
        Waiting.Clear();
        Stop();
    }

    private static void Write(ChatLogNode node, string speaker, string text)
    {
        if (node.nameText != null)
        {
            // Rich text is off so a name or line cannot carry markup into the history.
            node.nameText.richText = false;
            node.nameText.text = speaker;
        }

        if (node.subtitleText != null)
        {
            node.subtitleText.richText = false;
            node.subtitleText.text = text;
        }
    }

    private static void Reassert()
    {
        // Walking backwards lets entries be removed while iterating.
        for (int index = Waiting.Count - 1; index >= 0; index--)
        {
            Pending pending = Waiting[index];
            // A destroyed node compares equal to null and is dropped before any write touches it.
            if (pending.Node == null || Time.frameCount > pending.UntilFrame)
                Waiting.RemoveAt(index);
            else
                Write(pending.Node, pending.Speaker, pending.Text);
        }

        // The hook is removed once nothing is waiting, so the driver can release its object when
        // idle.
        if (Waiting.Count == 0)
            Stop();
    }

    private static void Stop()
    {
        if (!_ticking)
            return;
        _ticking = false;
        OvertimeDriver.Remove(null, LateTick);
    }

    private readonly struct Pending
    {
        public Pending(ChatLogNode node, string speaker, string text, int untilFrame)
        {
            Node = node;
            Speaker = speaker;
            Text = text;
            UntilFrame = untilFrame;
        }

        public ChatLogNode Node { get; }
        public string Speaker { get; }
        public string Text { get; }
        public int UntilFrame { get; }
    }
}
