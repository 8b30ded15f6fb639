/*
 * Tests the wire format and the router built on it. Wire.Encode builds a frame carrying a message
 * id and a payload, and TryDecode checks a frame step by step, reporting the first failure as a
 * WireDecodeError. MessageRouter decodes each incoming frame, checks whether this side may receive
 * that message, and passes the sender and payload to the registered handler. Each refusal or
 * handler failure asserted here reaches the warning callback, except foreign frames, which are
 * dropped silently.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Logic;

public class WireTests
{
    [Fact]
    public void A_frame_decodes_to_its_id_and_a_copy_of_its_payload()
    {
        // A stray leading byte shifts the frame, so the offset-and-length overload decodes from
        // index 1.
        byte[] frame = [0xEE, .. Wire.Encode(WireMessageId.Say, [1, 2, 3])];

        Assert.True(Wire.TryDecode(frame, 1, frame.Length - 1, out var message, out var error));
        // The buffer is changed after decoding, and the payload must stay 1, 2, 3, so the payload
        // is a copy rather than a view of the frame.
        frame[^1] = 9;
        Assert.Equal((WireDecodeError.None, WireMessageId.Say), (error, message.Id));
        Assert.Equal(new byte[] { 1, 2, 3 }, message.Payload);
    }

    public static TheoryData<byte[], WireDecodeError> BadFrames
    {
        get
        {
            byte[] good = Wire.Encode(WireMessageId.Say, [1, 2]);
            byte[] oldVersion = (byte[])good.Clone();
            // The tampering shows that byte 2 holds the version and byte 3 the message id.
            oldVersion[2] = Wire.CurrentVersion - 1;
            byte[] unknownId = (byte[])good.Clone();
            unknownId[3] = 200;
            // A frame without the expected marker is Foreign. One byte, or a header cut off at
            // five bytes, is TooShort. Dropping the last payload byte leaves the header claiming
            // more than follows, which is a LengthMismatch.
            return new()
            {
                { new byte[] { (byte)'X', (byte)'Y', 2, 7, 0, 0 }, WireDecodeError.Foreign },
                { new byte[] { (byte)'O' }, WireDecodeError.TooShort },
                { good[..5], WireDecodeError.TooShort },
                { oldVersion, WireDecodeError.UnsupportedVersion },
                { unknownId, WireDecodeError.UnknownMessageId },
                { good[..^1], WireDecodeError.LengthMismatch },
            };
        }
    }

    [Theory]
    [MemberData(nameof(BadFrames))]
    public void Bad_frames_are_refused_with_the_reason(byte[] frame, WireDecodeError expected)
    {
        Assert.False(Wire.TryDecode(frame, out _, out var error));
        Assert.Equal(expected, error);
    }

    private static (List<(int, byte[])> Got, List<string> Warnings, MessageRouter Router) Router(bool isHost, params WireMessageId[] handled)
    {
        var got = new List<(int, byte[])>();
        var warnings = new List<string>();
        // Handlers record each sender and payload, and the warning callback collects text so tests
        // can match its ending.
        var router = new MessageRouter(isHost, warnings.Add);
        foreach (var id in handled) router.Handle(id, (sender, payload) => got.Add((sender, payload)));
        return (got, warnings, router);
    }

    private static void Send(MessageRouter router, int sender, WireMessageId id)
    {
        byte[] frame = Wire.Encode(id, [5]);
        router.Dispatch(sender, frame, 0, frame.Length);
    }

    /// <summary>
    /// A host may receive Say, and a client may receive ChatLine and Roadside.
    /// </summary>
    [Theory]
    [InlineData(true, WireMessageId.Say)]
    [InlineData(false, WireMessageId.ChatLine)]
    [InlineData(false, WireMessageId.Roadside)]
    public void A_message_its_receiver_may_get_reaches_its_handler(bool isHost, WireMessageId id)
    {
        var (got, warnings, router) = Router(isHost, id);

        Send(router, 4, id);

        Assert.Equal(4, Assert.Single(got).Item1);
        Assert.Empty(warnings);
    }

    /// <summary>
    /// Each warning ends with its reason: a host receiving ChatLine, a client receiving Say, or an
    /// id with no handler.
    /// </summary>
    [Theory]
    [InlineData(true, WireMessageId.ChatLine, "only the host sends it")]
    [InlineData(false, WireMessageId.Say, "only the host receives it")]
    [InlineData(true, WireMessageId.PingRequest, "nothing handles it")]
    public void A_message_from_the_wrong_side_or_unhandled_is_dropped(bool isHost, WireMessageId id, string why)
    {
        var (got, warnings, router) = Router(isHost, WireMessageId.ChatLine, WireMessageId.Say);

        Send(router, 2, id);

        Assert.Empty(got);
        Assert.EndsWith(why, Assert.Single(warnings));
    }

    [Fact]
    public void Bad_frames_warn_foreign_ones_pass_quietly_and_a_failing_handler_is_contained()
    {
        var warnings = new List<string>();
        var router = new MessageRouter(true, warnings.Add);
        router.Handle(WireMessageId.Say, (_, _) => throw new InvalidOperationException("boom"));

        // A frame without the marker is ignored without a warning. A short frame that has the
        // marker warns with TooShort.
        router.Dispatch(1, [(byte)'X', (byte)'Y', 0, 0, 0, 0], 0, 6);
        Assert.Empty(warnings);
        router.Dispatch(1, [(byte)'O', (byte)'V', 9], 0, 3);
        Assert.Contains("TooShort", Assert.Single(warnings));
        // The handler's exception is caught and becomes the second warning instead of escaping
        // Dispatch.
        Send(router, 1, WireMessageId.Say);
        Assert.Contains("boom", warnings[1]);
    }
}
