namespace Overtime.Logic;

using System;
using System.Globalization;

/// <summary>
/// Fits a third button under the story and endless buttons. The column keeps its top edge and the
/// proportion of gap to button the game gave it; it may reach down to one gap above the back
/// button, or without a back button no lower than the endless button's bottom. The buttons are
/// never made taller than they were, and never so short that their words stick out.
/// </summary>
public static class ModeScreenLayout
{
    public static ModeScreenPlan Plan(ModeScreenGeometry g)
    {
        if (g == null) return Refused("the mode screen could not be measured");
        float height = g.ButtonHeight;
        float pitch = g.StoryY - g.EndlessY;
        if (height <= 0f) return Refused("the mode screen's buttons have no height");
        if (pitch <= 0f) return Refused("the story button is not above the endless button");

        // Buttons that already overlap are taken as touching.
        float gap = Math.Max(0f, pitch - height);
        float top = g.StoryY + height / 2f;
        float floor = g.BackTop == float.MinValue ? g.EndlessY - height / 2f : g.BackTop + gap;
        float span = top - floor;
        if (span <= 0f) return Refused("the back button sits level with the story button");

        // Three buttons and two gaps, in the game's proportion, fill the span.
        float fitted = Math.Min(height, span * height / (3f * height + 2f * gap));
        float newGap = fitted * gap / height;
        // The words stay where they are around each button's centre, so half the new height must
        // reach past both.
        float needed = 2f * Math.Max(Math.Max(g.TextTop, -g.TextBottom), 0f);
        if (fitted < needed)
        {
            return Refused("three buttons would each be " + Number(fitted) + " high, too short for their words ("
                + Number(needed) + ")");
        }

        float story = top - fitted / 2f;
        float endless = story - (fitted + newGap);
        float chaos = endless - (fitted + newGap);
        return new ModeScreenPlan
        {
            Fits = true,
            Height = fitted,
            StoryY = story,
            EndlessY = endless,
            ChaosY = chaos,
            StoryPromptY = story + g.StoryPromptOffset,
            EndlessPromptY = endless + g.EndlessPromptOffset,
            // The chaos button is a copy of the endless one, so its prompt hangs the same way.
            ChaosPromptY = chaos + g.EndlessPromptOffset,
        };
    }

    public static string Describe(ModeScreenPlan plan)
    {
        if (plan == null) return "no plan";
        if (!plan.Fits) return "does not fit: " + plan.Why;
        return "buttons " + Number(plan.Height) + " high at " + Number(plan.StoryY) + ", " + Number(plan.EndlessY)
            + " and " + Number(plan.ChaosY);
    }

    private static ModeScreenPlan Refused(string why) => new() { Fits = false, Why = why };

    private static string Number(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}
