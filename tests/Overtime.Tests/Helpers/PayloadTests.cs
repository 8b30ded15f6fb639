/*
 * Tests SetPieceNotice's binary form. A round trip must keep the night, the line, the email key
 * and the net flag. TryDecode must return false for truncated, padded, null or self-contradictory
 * arrays.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Helpers;

public class PayloadTests
{
    [Theory]
    [InlineData(7, "robbery at 0.40", "OvertimeEmail InspectionPassed", true)]
    [InlineData(0, "no set piece", null, false)]
    public void SetPieceNotice_round_trips(int night, string line, string? email, bool fromNet)
    {
        // The second row checks that a null email key with the flag false survives the round trip.
        Assert.True(SetPieceNotice.TryDecode(new SetPieceNotice(night, line, email, fromNet).Encode(), out var back));
        Assert.Equal((night, line, email, fromNet), (back.Night, back.Line, back.EmailKey, back.EmailFromNet));
    }

    [Fact]
    public void SetPieceNotice_refuses_short_long_or_inconsistent_payloads()
    {
        byte[] good = new SetPieceNotice(3, "x", "key", false).Encode();
        // Both one byte fewer and one byte more are refused, so the length must match exactly.
        Assert.False(SetPieceNotice.TryDecode(good[..^1], out _));
        Assert.False(SetPieceNotice.TryDecode([.. good, 0], out _));
        Assert.False(SetPieceNotice.TryDecode(null!, out _));

        // A true flag followed by an empty key string is refused, even though every field is
        // otherwise well formed.
        byte[] flagWithoutKey = new WireWriter().WriteByte(SetPieceNotice.CurrentVersion).WriteInt32(3).WriteString("x")
            .WriteBool(true).WriteString(string.Empty).WriteBool(false).ToArray();
        Assert.False(SetPieceNotice.TryDecode(flagWithoutKey, out _));
    }
}
