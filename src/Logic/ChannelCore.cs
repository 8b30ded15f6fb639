using System;
using System.Collections.Generic;

namespace Overtime.Logic;

/// <summary>
/// The channel protocol: routing a received frame to its handler, the hello exchange that settles
/// the channel's state, and the proof that it works before we lean on it for a useful message.
/// </summary>
/// <remarks>
/// A channel counts as live only once a message has crossed it.
///
/// This class is pure decision logic with no Fusion, Unity, or clock dependency of its own: the
/// transport sends raw frames, handlers are registered per WireMessageId, and now arrives as a
/// number.
/// </remarks>
public sealed class ChannelCore
{
    /// <summary>How long a host waits for its own hello to come back before reporting it.</summary>
    public const double HostSelfTestSeconds = 3d;

    /// <summary>How long a guest waits for the host's hello before reporting it.</summary>
    public const double GuestReplySeconds = 10d;

    /// <summary>The most bytes one frame may carry.</summary>
    public const int MaxFrameBytes = 16384;

    /// <summary>
    /// Sent in every hello, so a peer whose string differs is held as a version mismatch.
    /// </summary>
    private readonly string modVersion;
    private readonly Func<uint> configHash;
    private readonly Func<ContentStamp> content;
    private readonly Action<OvertimeLogLevel, string> log;
    private readonly bool loudSelfCheck;

    private MessageRouter? router;
    private IChannelTransport? transport;
    private bool sawFirstFrame;

    private readonly Dictionary<WireMessageId, Action<int, byte[]>> handlers = new();
    private readonly HandshakeWatch selfTest = new(HostSelfTestSeconds);
    private readonly HandshakeWatch reply = new(GuestReplySeconds);
    private readonly HashSet<string> saidThisSession = new(StringComparer.Ordinal);
    private int gameThread = -1;

    public ChannelCore(
        string modVersion,
        Func<uint> configHash,
        Func<ContentStamp> content,
        Action<OvertimeLogLevel, string> log,
        bool loudSelfCheck)
    {
        // Null arguments fall back to harmless defaults, so later calls never need a null check.
        this.modVersion = modVersion ?? string.Empty;
        this.configHash = configHash ?? (() => 0);
        this.content = content ?? (() => default);
        this.log = log ?? ((_, _) => { });
        this.loudSelfCheck = loudSelfCheck;
    }

    /// <summary>
    /// Unknown until a session opens, Passed on the first hello heard, Failed once a send fails; a
    /// pass can still follow a failure.
    /// </summary>
    public ProbeResult Probe { get; private set; } = ProbeResult.Unknown;

    public bool IsHost { get; private set; }

    /// <summary>This side's own player id, as the session gave it.</summary>
    public int LocalPlayerId { get; private set; } = -1;

    /// <summary>Peers whose hello was answered and who run a matching version.</summary>
    public HashSet<int> GreetedPeers { get; } = new HashSet<int>();

    /// <summary>Peers on a different version.</summary>
    public HashSet<int> MismatchedPeers { get; } = new HashSet<int>();

    /// <summary>Peers carrying different content.</summary>
    public HashSet<int> ContentMismatchedPeers { get; } = new HashSet<int>();

    /// <summary>Whether the host has answered this guest's hello.</summary>
    /// <remarks>Cleared when a session opens or closes.</remarks>
    public bool HostAnswered { get; private set; }

    /// <summary>Raised once a guest's hello has been answered, with the peer that sent it. Version mismatches do not raise it.</summary>
    public event Action<int>? GuestGreeted;

    /// <summary>Raised on a guest once the host's hello arrives. Not raised on a version mismatch.</summary>
    public event Action? HostGreeted;

    /// <summary>
    /// Registers a handler for a message type. Registering replaces, never adds, and works whether
    /// or not a session is already open.
    /// </summary>
    public void Handle(WireMessageId id, Action<int, byte[]> handler)
    {
        handlers[id] = handler ?? throw new ArgumentNullException(nameof(handler));
        if (router != null)
        {
            RebuildRouter();
        }
    }

    /// <summary>
    /// Drops a handler for a message type.
    /// </summary>
    public void Forget(WireMessageId id)
    {
        if (handlers.Remove(id) && router != null)
        {
            RebuildRouter();
        }
    }

    /// <summary>
    /// Opens a session and starts the probe: the host tests its own runner and the guest
    /// announces itself.
    /// </summary>
    public void OnSessionReady(IChannelTransport transport, bool isHost, int localPlayerId, double now)
    {
        // Every session field is reset here before the hello goes out, so a reopened session
        // starts from nothing learned in the last one.
        this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        IsHost = isHost;
        LocalPlayerId = localPlayerId;
        Probe = ProbeResult.Unknown;
        HostAnswered = false;
        sawFirstFrame = false;
        // Recorded before any send: MaySend refuses anything from a thread other than this one.
        gameThread = Environment.CurrentManagedThreadId;
        // Rebuilt after IsHost is set, since the router is constructed with the host flag.
        RebuildRouter();

        var hello = Wire.Encode(WireMessageId.Hello, MyHello().Encode());

        if (isHost)
        {
            // Started before the send so that a failed send can stop the watch at once and Tick
            // reports nothing twice.
            selfTest.Sent(now);
            if (!MaySend(WireMessageId.Hello, hello.Length)
                || !this.transport.SendToPlayer(localPlayerId, hello))
            {
                // Stops the timer so Tick never adds a timeout warning on top of the failure
                // already logged.
                selfTest.Answered();
                Fail("the hello to this host's own player could not be sent");
            }
        }
        else
        {
            reply.Sent(now);
            if (!MaySend(WireMessageId.Hello, hello.Length) || !this.transport.SendToServer(hello))
            {
                reply.Answered();
                Fail("the hello could not be sent");
            }
        }
    }

    /// <summary>
    /// Forgets a peer whose player has gone.
    /// </summary>
    public void OnPlayerLeft(int playerId)
    {
        // Non-short-circuit | so the player is removed from all three sets even when an earlier
        // set held them.
        if (GreetedPeers.Remove(playerId) | MismatchedPeers.Remove(playerId)
            | ContentMismatchedPeers.Remove(playerId))
        {
            log(OvertimeLogLevel.Verbose, $"player {playerId} left, so their hello no longer counts for that slot");
        }
    }

    public void OnSessionClosed()
    {
        GreetedPeers.Clear();
        MismatchedPeers.Clear();
        ContentMismatchedPeers.Clear();
        saidThisSession.Clear();
        // Answering both watches stops any pending timeout from firing after the session has gone.
        selfTest.Answered();
        reply.Answered();
        Probe = ProbeResult.Unknown;
        HostAnswered = false;
        sawFirstFrame = false;
        // With no game thread and no transport, every send is refused until the next
        // OnSessionReady.
        gameThread = -1;
        transport = null;
        router = null;
    }

    public void Fail(string why)
    {
        // Only the first failure is logged; later ones keep the state and stay quiet.
        if (Probe == ProbeResult.Failed)
        {
            return;
        }

        Probe = ProbeResult.Failed;
        log(OvertimeLogLevel.Warning, $"self check: {why}");
    }

    /// <summary>Feeds a frame in and lets it go</summary>
    public void Deliver(int senderPlayerId, byte[] frame, int offset, int count)
    {
        // Logged before the router check, so even a frame that comes too early shows in the log
        // once per session.
        if (!sawFirstFrame)
        {
            sawFirstFrame = true;

            log(OvertimeLogLevel.Info,
                $"first frame this session: from player {senderPlayerId}, {count} bytes, magic {(Wire.IsOurs(frame, offset, count) ? "ok" : "missing")}");
        }

        if (router == null)
        {
            log(OvertimeLogLevel.Warning,
                $"a frame from player {senderPlayerId} arrived before the session was ready, dropped");
            return;
        }

        router.Dispatch(senderPlayerId, frame, offset, count);
    }

    /// <summary>The watch the host and the guest each run against their own silence</summary>
    public void Tick(double now)
    {
        // Overdue is asked on every tick; how often it reports is up to HandshakeWatch.
        if (IsHost && selfTest.Overdue(now))
        {
            log(
                OvertimeLogLevel.Warning,
                $"self test: the hello this host sent to its own player did not come back within {HostSelfTestSeconds} s, so Fusion is not delivering on the reliable path; nothing of Overtime's will cross to a guest this session");
        }

        if (!IsHost && reply.Overdue(now))
        {
            log(
                OvertimeLogLevel.Warning,
                $"no answer to our hello within {GuestReplySeconds} s: the host never answered on Overtime's channel; host settings (late join, story variety, skip tutorials, scares, new content and the rest marked [Host]) are the host's, whatever yours say. Either the host has no Overtime, or its channel is down (its log says which)");
        }
    }

    /// <summary>
    /// Sends a typed payload to one player, framed. Refuses locally, and says so once a session,
    /// if the transport has no live runner or the frame is over the cap.
    /// </summary>
    public bool SendToPlayer(int playerId, WireMessageId id, byte[] payload)
        => MaySend(id, FrameLength(payload))
            && transport!.SendToPlayer(playerId, Wire.Encode(id, payload));

    public bool SendToServer(WireMessageId id, byte[] payload)
        => MaySend(id, FrameLength(payload))
            && transport!.SendToServer(Wire.Encode(id, payload));

    public int Broadcast(WireMessageId id, byte[] payload)
        => MaySend(id, FrameLength(payload)) ? transport!.Broadcast(Wire.Encode(id, payload)) : 0;

    /// <summary>
    /// Six bytes of framing plus the payload; a null payload is six bytes, a 16378 byte payload
    /// reaches the 16384 cap exactly.
    /// </summary>
    private static int FrameLength(byte[]? payload) => 6 + (payload?.Length ?? 0);

    /// <summary>
    /// Refuses on, in order, no transport, wrong thread, a transport that says why it is not live,
    /// and an oversize frame; only the first reason found is reported.
    /// </summary>
    private bool MaySend(WireMessageId id, int frameLength)
    {
        if (transport == null)
        {
            // No session, no log: this refusal is silent.
            return false;
        }

        string? why = null;
        if (Environment.CurrentManagedThreadId != gameThread)
        {
            why = "a send came from off the game's main thread";
        }
        else if (transport is IChannelTransportState state && state.WhyNotLive is { } heard)
        {
            why = heard;
        }
        else if (frameLength > MaxFrameBytes)
        {
            why = $"a frame of {frameLength} bytes is over the {MaxFrameBytes} byte cap";
        }

        if (why == null)
        {
            return true;
        }

        // Size refusals share one key, so frames of different sizes are reported once.
        if (saidThisSession.Add("refused: " + (frameLength > MaxFrameBytes ? "size" : why)))
        {
            log(OvertimeLogLevel.Warning, $"channel send refused ({id}): {why}; nothing was sent");
        }

        return false;
    }

    public string WhyPackPeopleAreHeld(IEnumerable<int> activeGuestIds, Func<int, string>? nameOf = null)
        => PackPeopleGate.WhyHeld(activeGuestIds, GreetedPeers, MismatchedPeers, ContentMismatchedPeers, nameOf);

    public int WithoutOvertime(IEnumerable<int> activeGuestIds)
        => PackPeopleGate.WithoutOvertime(activeGuestIds, GreetedPeers, MismatchedPeers);

    public PackHold PackHoldOn(IEnumerable<int> activeGuestIds)
        => PackPeopleGate.Holding(activeGuestIds, GreetedPeers, MismatchedPeers, ContentMismatchedPeers);

    private Hello MyHello() => new(modVersion, configHash(), IsHost, content());

    /// <summary>
    /// Hello goes in first, so a registered handler for Hello replaces the built-in one.
    /// </summary>
    private void RebuildRouter()
    {
        // Rebuilt whole, so the router holds exactly the current handlers.
        router = new MessageRouter(IsHost, message => log(OvertimeLogLevel.Warning, message));
        router.Handle(WireMessageId.Hello, OnHello);
        foreach (var (id, handler) in handlers)
        {
            router.Handle(id, handler);
        }
    }

    private void OnHello(int senderPlayerId, byte[] payload)
    {
        if (!Hello.TryDecode(payload, out var hello))
        {
            log(OvertimeLogLevel.Warning, $"dropped a malformed hello from player {senderPlayerId}");
            return;
        }

        // Only a host sees a host hello as its own loopback; a guest treats one as the host's
        // reply.
        if (hello.FromHost && IsHost)
        {
            // Our own runner answering, exactly what OnSessionReady asked about, so the
            // symmetric check below it never hears this one.
            selfTest.Answered();
            Pass();
            return;
        }

        // Any hello that decodes proves the channel, even one whose verdict is a mismatch.
        Pass();

        var mine = MyHello();

        var verdict = HelloCheck.Compare(mine, hello);

        string who = IsHost ? $"player {senderPlayerId}" : "the host";

        switch (verdict)
        {
            case HelloVerdict.VersionMismatch:
                // A version mismatch outranks a content one.
                ContentMismatchedPeers.Remove(senderPlayerId);
                if (MismatchedPeers.Add(senderPlayerId))
                {
                    log(OvertimeLogLevel.Warning,
                        $"{who} is on Overtime {hello.ModVersion} and this machine is on {modVersion}, so the game runs as it shipped between us");
                }

                break;

            case HelloVerdict.ContentMismatch:
                // Each verdict leaves the peer in at most one mismatch set, so a peer that changes
                // between hellos is moved, not double-counted.
                MismatchedPeers.Remove(senderPlayerId);
                if (ContentMismatchedPeers.Add(senderPlayerId))
                {
                    log(
                        OvertimeLogLevel.Warning,
                        $"{who} carries content {hello.Content} and this machine carries {mine.Content}, so {(IsHost ? "the pack's people stay off the list while they are here" : "the host is not adding the pack's people tonight")}");
                }

                break;

            case HelloVerdict.SettingsDiffer:
                MismatchedPeers.Remove(senderPlayerId);
                ContentMismatchedPeers.Remove(senderPlayerId);
                log(OvertimeLogLevel.Verbose, $"{who} has different host settings, the host's values win");
                break;
            default:
                MismatchedPeers.Remove(senderPlayerId);
                ContentMismatchedPeers.Remove(senderPlayerId);
                log(OvertimeLogLevel.Verbose, $"{who} matches on version, content and settings");
                break;
        }

        // The guest path ends here; only a host goes on to answer.
        if (hello.FromHost)
        {
            HostAnswered = true;
            reply.Answered();
            if (verdict != HelloVerdict.VersionMismatch)
            {
                HostGreeted?.Invoke();
            }

            return;
        }

        if (!IsHost)
        {
            log(OvertimeLogLevel.Warning,
                $"a guest hello from player {senderPlayerId} reached this guest, which should not be possible in host mode; dropped");
            return;
        }

        var answer = Wire.Encode(WireMessageId.Hello, mine.Encode());
        if (MaySend(WireMessageId.Hello, answer.Length)
            && transport!.SendToPlayer(senderPlayerId, answer))
        {
            // Greeted only once the answer was handed to the transport.
            if (verdict != HelloVerdict.VersionMismatch)
            {
                // A version mismatch is still answered, but the peer never counts as greeted.
                GreetedPeers.Add(senderPlayerId);
                GuestGreeted?.Invoke(senderPlayerId);
            }
        }
        else
        {
            log(OvertimeLogLevel.Warning,
                $"could not answer player {senderPlayerId}'s hello: the transport refused it, so they are not in this session's player list");
        }
    }

    /// <summary>
    /// Live is logged once a session at Warning level, whether loud or not.
    /// </summary>
    private void Pass()
    {
        if (Probe == ProbeResult.Passed)
        {
            return;
        }

        Probe = ProbeResult.Passed;
        // Said once until the session closes.
        if (saidThisSession.Add("live"))
        {
            log(OvertimeLogLevel.Warning,
                loudSelfCheck
                    ? "self check: the channel is live, a message went end to end"
                    : "the channel is live");
        }
    }
}
