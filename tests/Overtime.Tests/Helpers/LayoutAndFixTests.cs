using Overtime.Logic;
using Xunit;

namespace Overtime.Tests.Helpers;

public class LayoutAndFixTests
{
    [Theory]
    [InlineData(float.MinValue, 20f, true, 64.706f)] // no back button: the column keeps its own span
    [InlineData(-400f, 20f, true, 100f)]           // room enough below: the buttons keep their height
    [InlineData(float.MinValue, 40f, false, 0f)]   // words taller than the shortened buttons
    [InlineData(200f, 20f, false, 0f)]             // the back button sits above the column
    public void ModeScreenLayout_fits_three_buttons_or_says_why_not(float backTop, float textTop, bool fits, float height)
    {
        var plan = ModeScreenLayout.Plan(new ModeScreenGeometry
        {
            StoryY = 100f, EndlessY = -20f, ButtonHeight = 100f, TextTop = textTop, TextBottom = -10f,
            BackTop = backTop, EndlessPromptOffset = -60f,
        });
        Assert.Equal(fits, plan.Fits);
        Assert.Equal(!fits, plan.Why != null);
        if (!fits) return;
        Assert.Equal(height, plan.Height, 3);
        Assert.Equal(150f - height / 2f, plan.StoryY, 3);
        Assert.Equal(plan.EndlessY - plan.StoryY, plan.ChaosY - plan.EndlessY, 3);
        Assert.Equal(plan.ChaosY - 60f, plan.ChaosPromptY, 3);
    }

    [Theory]
    [InlineData(-400f, 2, 0, false)]  // room for both rows, buttons stacked
    [InlineData(-140f, 2, 0, true)]   // stacked buttons would leave the screen: side by side
    [InlineData(-80f, 1, 1, true)]    // one row has to stay in the settings menu
    public void LobbyRowLayout_moves_the_buttons_down_only_as_far_as_the_rows_need(
        float screenBottom, int placed, int refused, bool sideBySide)
    {
        var g = new LobbyScreenGeometry
        {
            StripWidth = 500f, ScreenBottom = screenBottom, MaxPlayersY = 50f, RowTop = 17f, RowBottom = -17f,
            StartX = 0f, StartY = -10f, BackX = 0f, BackY = -70f, ButtonHalfHeight = 20f, ButtonWidth = 200f,
            TemplateWidth = 300f,
        };
        var plan = LobbyRowLayout.Plan(g, new List<string> { "Scares", "Humour" });
        Assert.Equal((placed, refused, sideBySide), (plan.Placed.Count, plan.Refused.Count, plan.ButtonsSideBySide));
        // Each row is one pitch (34 + a 6 gap) under the last; Start sits a gap under the last row.
        Assert.Equal(50f - 40f * placed, plan.Placed[^1].Y);
        Assert.Equal(50f - 40f * placed - 17f - 6f - 20f, plan.StartY);
        Assert.True(Math.Min(plan.StartY, plan.BackY) - 20f >= screenBottom);
    }

    [Fact]
    public void EventPlacements_keep_their_tokens_through_later_inserts_and_map_ordinals_to_slots()
    {
        var tokens = new List<string> { "NPC", "EVENT", "NPC", "NPC", "END DAY" };
        var placements = new EventPlacements();
        Assert.Equal(3, placements.InsertAt(tokens, 3, 2));
        Assert.Equal(1, placements.InsertLike(tokens, early: true, place: 0.0, earliest: 1, atlasSlot: 9));
        Assert.Equal(-1, placements.InsertAt(tokens, 9, 2));       // past the END DAY token
        Assert.Equal(-1, placements.InsertAt(tokens, 2, 400));     // a slot with no marker

        Assert.Equal(2, placements.Count);
        Assert.Equal(new Dictionary<int, int> { [1] = 9, [3] = 2 }, placements.Ordinals(tokens));
        Assert.Equal(3, placements.OrdinalOf(tokens, 0));
        Assert.Equal(0, placements.OrdinalOf(tokens, 5));
    }

    [Fact]
    public void RestockLedger_counts_what_went_on_and_tops_up_only_to_the_slot_limit()
    {
        var ledger = new RestockLedger();
        Assert.Equal(0, ledger.Observe(0, 3)); // not following yet
        ledger.Begin(new List<int> { 1, 0 });
        Assert.Equal(2, ledger.Observe(0, 3));
        Assert.Equal(0, ledger.Observe(0, 2)); // taken off, not placed
        Assert.Equal(1, ledger.Observe(0, 3));
        Assert.Equal(0, ledger.Observe(5, 9));

        Assert.Equal(2, RestockLedger.Owed(4, 1, 0, 2));
        Assert.Equal(1, RestockLedger.Owed(4, 2, 1, 2));
        Assert.Equal(0, RestockLedger.Owed(4, 3, 2, 1));
    }

    [Fact]
    public void MissionItemWatch_puts_a_lost_item_back_where_it_belongs()
    {
        var home = new Vec3(1, 0, 1);
        var picked = new Vec3(5, 0, 5);
        var watch = new MissionItemWatch();
        Assert.Equal(MissionItemCall.Nothing, watch.Look(true, 1, home, 0, 0).Call);

        // Picked up and never reached anybody's hands: back where it was picked up, after the grace.
        watch.PickedUp(picked);
        Assert.Equal(MissionItemCall.Nothing, watch.Look(true, 0, default, 0, 10).Call);
        var putBack = watch.Look(true, 0, default, 0, 13);
        Assert.Equal((MissionItemCall.PutBack, 5f), (putBack.Call, putBack.At.X));
        watch.CameBack();

        // Carried, then gone without a pour: back where the game first put it.
        watch.PickedUp(picked);
        watch.Look(true, 0, default, 1, 20);
        watch.Look(true, 0, default, 0, 21);
        var respawn = watch.Look(true, 0, default, 0, 24);
        Assert.Equal((MissionItemCall.Respawn, 1f), (respawn.Call, respawn.At.X));

        // Poured, or the shrine full: no loss.
        watch.PickedUp(picked);
        watch.Poured(30);
        watch.Look(true, 0, default, 0, 30);
        Assert.Equal(MissionItemCall.Nothing, watch.Look(true, 0, default, 0, 40).Call);
        watch.PickedUp(picked);
        watch.Look(false, 0, default, 0, 50); // the shrine needs nothing more: the trip is over
        watch.Look(true, 0, default, 0, 60);
        Assert.Equal(MissionItemCall.Nothing, watch.Look(true, 0, default, 0, 70).Call);
    }

    [Fact]
    public void MissionItemWatch_stops_after_the_ceiling()
    {
        var watch = new MissionItemWatch();
        for (int i = 0; i < MissionItemWatch.Ceiling; i++) watch.CameBack();
        watch.PickedUp(new Vec3(1, 1, 1));
        watch.Look(true, 0, default, 0, 0);
        Assert.Equal(MissionItemCall.Nothing, watch.Look(true, 0, default, 0, 10).Call);
        watch.Reset();
        watch.PickedUp(new Vec3(1, 1, 1));
        watch.Look(true, 0, default, 0, 0);
        Assert.Equal(MissionItemCall.PutBack, watch.Look(true, 0, default, 0, 10).Call);
    }

    [Theory]
    [InlineData(new[] { InteractKind.Vent, InteractKind.Trash }, new[] { false, true }, 1, 1)]  // its own behaviour
    [InlineData(new[] { InteractKind.Trash, InteractKind.Trash }, new[] { false, true }, 5, 1)] // the one on the object first
    [InlineData(new[] { InteractKind.Vent, InteractKind.Vent }, new[] { true, true }, 1, -1)]   // none of its kind
    public void ReplayTarget_picks_the_behaviour_that_takes_the_press(InteractKind[] kinds, bool[] onRoot, int pressedOn, int picked)
    {
        var candidates = kinds.Select((kind, i) => new ReplayCandidate(i, kind, onRoot[i])).ToList();
        Assert.Equal(picked, ReplayTarget.Pick(candidates, new PendingInteract(InteractKind.Trash, 9u, 2, pressedOn)));
    }

    [Theory]
    [InlineData(true, true, false, false, false, "Computer")]
    [InlineData(false, false, true, false, false, "IDCard")]
    [InlineData(true, true, false, true, false, null)]
    [InlineData(true, true, false, false, true, null)]
    [InlineData(false, true, false, false, false, null)]
    public void InteractionInput_gives_back_the_held_view_map_unless_something_else_has_the_player(
        bool looking, bool inUse, bool card, bool paused, bool chat, string? map)
    {
        Assert.Equal(map, InteractionInput.MapToRestore(InteractionInput.Held(looking, inUse, card), "InGame", paused, chat));
    }

    [Theory]
    [InlineData(0f, -80f)]
    [InlineData(0.1f, -20f)]
    public void SavedVolume_turns_slider_levels_into_mixer_decibels(float level, float decibels)
    {
        Assert.Equal(decibels, SavedVolume.ToDecibels(level), 3);
    }
}
