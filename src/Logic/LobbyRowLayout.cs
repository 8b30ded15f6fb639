namespace Overtime.Logic;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Lays rows out under the max players row, one under another, and moves Start and Back down only
/// as far as the rows need, keeping a gap. When the buttons would leave the screen, Back goes next
/// to Start if the board is wide enough for both; rows that still do not fit are refused, last
/// asked first.
/// </summary>
public static class LobbyRowLayout
{
    /// <summary>The space kept between rows, and between the last row and the buttons.</summary>
    public const float Gap = 6f;

    public static LobbyRowPlan Plan(LobbyScreenGeometry g, List<string> titles)
    {
        titles ??= new List<string>();
        bool sideBySide = Math.Abs(g.StartY - g.BackY) < g.ButtonHalfHeight;
        float centre = sideBySide ? (g.StartX + g.BackX) / 2f : g.StartX;
        bool roomForTwo = 2f * g.ButtonWidth + Gap <= g.StripWidth;

        for (int rows = titles.Count; rows >= 0; rows--)
        {
            float startY = StartYFor(g, rows);
            float delta = startY - g.StartY;
            // Stacked as the game had them (or already side by side), both buttons move together.
            if (Fits(g, Math.Min(startY, g.BackY + delta)))
            {
                return Made(g, titles, rows, centre, g.StartX, startY, g.BackX, g.BackY + delta, sideBySide);
            }
            if (!sideBySide && roomForTwo && Fits(g, startY))
            {
                float offset = (g.ButtonWidth + Gap) / 2f;
                return Made(g, titles, rows, centre, centre - offset, startY, centre + offset, startY, true);
            }
        }
        // Even with no rows the buttons stay where the game put them.
        return Made(g, titles, 0, centre, g.StartX, g.StartY, g.BackX, g.BackY, sideBySide);
    }

    public static string Describe(LobbyRowPlan plan, LobbyScreenGeometry g)
    {
        string text = plan.Placed.Count + " row" + (plan.Placed.Count == 1 ? string.Empty : "s")
            + " under max players, Start at " + Number(plan.StartY) + " (was " + Number(g.StartY) + ")"
            + (plan.ButtonsSideBySide ? " with Back beside it" : ", Back at " + Number(plan.BackY));
        return plan.Refused.Count == 0 ? text : text + "; no room for " + string.Join(", ", plan.Refused);
    }

    private static float Pitch(LobbyScreenGeometry g) => g.RowTop - g.RowBottom + Gap;

    private static float RowY(LobbyScreenGeometry g, int index) => g.MaxPlayersY - (index + 1) * Pitch(g);

    /// <summary>Start stays put while the rows fit above it, and otherwise sits a gap under the last.</summary>
    private static float StartYFor(LobbyScreenGeometry g, int rows)
    {
        if (rows == 0) return g.StartY;
        float lastBottom = RowY(g, rows - 1) + g.RowBottom;
        return Math.Min(g.StartY, lastBottom - Gap - g.ButtonHalfHeight);
    }

    private static bool Fits(LobbyScreenGeometry g, float lowestButtonY) => lowestButtonY - g.ButtonHalfHeight >= g.ScreenBottom;

    private static LobbyRowPlan Made(LobbyScreenGeometry g, List<string> titles, int rows, float centre,
        float startX, float startY, float backX, float backY, bool sideBySide)
    {
        float width = Math.Min(g.TemplateWidth, g.StripWidth);
        List<PlacedControl> placed = new();
        for (int i = 0; i < rows; i++) placed.Add(new PlacedControl(centre, RowY(g, i), width));
        List<string> refused = new();
        for (int i = rows; i < titles.Count; i++) refused.Add(titles[i]);
        return new LobbyRowPlan
        {
            Placed = placed,
            Refused = refused,
            StartX = startX,
            StartY = startY,
            BackX = backX,
            BackY = backY,
            ButtonsSideBySide = sideBySide,
        };
    }

    private static string Number(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}
