/*
 * Tests client plumbing helpers. KeyEdge turns held-key samples into single presses.
 * LobbyKeyStateMachine turns shift, night and mode events into ordered lobby writes. RetryQueue
 * bounds and ages pending items, PaperWatch orders known notes, and PlayerCap maps dropdown rows
 * to capped player counts. LobbyKeyStateMachine keeps state between calls: it writes nothing
 * before OnShiftStarted, and OnSessionEnded puts it back into that waiting state.
 */
using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Helpers;

public class InfrastructureTests
{
    /// <summary>
    /// The samples true, true, false, true fire on the first press and on the press after the
    /// release. After Suppress, the key already held at the start fires only once it has been let
    /// go and pressed again.
    /// </summary>
    [Theory]
    [InlineData(false, new[] { true, true, false, true }, new[] { true, false, false, true })]
    [InlineData(true, new[] { true, true, false, true }, new[] { false, false, false, true })]
    public void KeyEdge_fires_once_per_press_and_a_suppressed_held_key_must_be_let_go(
        bool suppress, bool[] held, bool[] fired)
    {
        var edge = new KeyEdge();
        if (suppress) edge.Suppress();
        // WentDown is fed each sample in order. The second true does not fire, which shows that
        // each answer depends on the sample before it.
        Assert.Equal(fired, held.Select(edge.WentDown).ToArray());
    }

    [Fact]
    public void LobbyKeyStateMachine_opens_a_shift_to_the_mode_and_follows_its_changes()
    {
        // In Invites mode, the expected writes open the shift as a friends-only, joinable lobby.
        var lobby = new LobbyKeyStateMachine(LateJoinMode.Invites);
        Assert.Empty(lobby.OnNightChanged(2)); // no shift yet, nothing is written

        // OnShiftStarted must return its writes in exactly this order: type, joinability, then the
        // three data keys, with the night written as its decimal text.
        Assert.Equal(new[]
        {
            LobbyOp.Type(SteamLobbyType.FriendsOnly),
            LobbyOp.Joinability(true),
            LobbyOp.Data(LobbyKeys.OvertimeStarted, "1"),
            LobbyOp.Data(LobbyKeys.BrowserVisible, "0"),
            LobbyOp.Data(LobbyKeys.Night, "3"),
        }, lobby.OnShiftStarted(3));

        // Repeating the current night writes nothing. A new night writes only the night key.
        Assert.Empty(lobby.OnNightChanged(3));
        Assert.Equal(new[] { LobbyOp.Data(LobbyKeys.Night, "4") }, lobby.OnNightChanged(4));
        Assert.Contains(LobbyOp.Type(SteamLobbyType.Public), lobby.OnModeChanged(LateJoinMode.Open));
        // While the lobby is open, a rewrite of the lobby data replays the keys, including the
        // current night 4.
        Assert.Contains(LobbyOp.Data(LobbyKeys.Night, "4"), lobby.OnLobbyDataRewritten());

        // Off closes joinability. After that, rewrites and night changes both produce no writes.
        var closed = lobby.OnModeChanged(LateJoinMode.Off);
        Assert.Contains(LobbyOp.Joinability(false), closed);
        Assert.Empty(lobby.OnLobbyDataRewritten());
        Assert.Empty(lobby.OnNightChanged(5));

        // Ending the session resets Night to 0 and waits again. A mode change writes nothing until
        // the next OnShiftStarted, which again returns its five writes.
        lobby.OnSessionEnded();
        Assert.Equal(0, lobby.Night);
        Assert.Empty(lobby.OnModeChanged(LateJoinMode.Open)); // waits for the next shift
        Assert.Equal(5, lobby.OnShiftStarted(6).Count);
    }

    [Fact]
    public void RetryQueue_drops_the_oldest_when_full_and_expired_items_on_reading()
    {
        // Each item is queued with a time, here its own value. Items live 8 seconds and at most 3
        // are held.
        var queue = new RetryQueue<int>(8.0, capacity: 3);
        for (int i = 1; i <= 4; i++) queue.Enqueue(i, i);
        Assert.Equal(3, queue.Count); // 1 made way for 4

        // At 10.5, item 2 (queued at 2) is older than 8 s and goes; odd items are ready.
        Assert.Equal(new[] { 3 }, queue.TakeReady(i => i % 2 == 1, 10.5));
        // Item 3 was taken and item 2 expired, which leaves only 4. An item whose predicate fails
        // stays in the queue.
        Assert.Equal(1, queue.Count);
        Assert.Empty(queue.TakeReady(_ => false, 10.5));
        // At 12.0, item 4 (queued at 4) is exactly 8 s old and is still returned, so an age equal
        // to the lifetime has not yet expired.
        Assert.Equal(new[] { 4 }, queue.TakeReady(_ => true, 12.0));
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public void PaperWatch_puts_the_read_note_first_and_a_new_scene_replaces_the_rest()
    {
        // Names compare without regard to case, so "B" from Seen matches "b" from the scene and is
        // not added a second time.
        var watch = new PaperWatch<string>(StringComparer.OrdinalIgnoreCase);
        watch.NewScene(new List<string> { "a", "b" });
        watch.Seen(new List<string> { "B", "c" });
        watch.Read("c");
        // Read moves "c" to the front, and "a" and "b" keep their scene order behind it.
        Assert.Equal(new[] { "c", "a", "b" }, watch.Known);

        // Forget also ignores case. The later NewScene replaces the whole list anyway.
        watch.Forget("A");
        watch.NewScene(new List<string> { "d" });
        Assert.Equal(new[] { "d" }, watch.Known);
    }

    /// <summary>
    /// Row 9 gives 7 and row -2 gives 3, so rows outside the dropdown are held to those counts.
    /// Turning a count into a row and back gives the same count.
    /// </summary>
    [Theory]
    [InlineData(9, 7)]
    [InlineData(-2, 3)]
    public void PlayerCap_maps_dropdown_rows_to_counts_within_the_ceiling(int row, int count)
    {
        Assert.Equal(count, PlayerCap.CountForDropdownIndex(row));
        Assert.Equal(count, PlayerCap.CountForDropdownIndex(PlayerCap.DropdownIndexForCount(count)));
    }

    /// <summary>
    /// RaiseOnly keeps 6 when 3 is wanted. A wanted 9 is first clamped to 7, which then raises 3.
    /// </summary>
    [Theory]
    [InlineData(6, 3, 6)]
    [InlineData(3, 9, 7)]
    public void PlayerCap_only_ever_raises_a_limit_to_the_clamped_count(int current, int wanted, int result)
    {
        Assert.Equal(result, PlayerCap.RaiseOnly(current, PlayerCap.Clamp(wanted)));
    }
}
