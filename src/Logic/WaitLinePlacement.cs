namespace Overtime.Logic;

/// Where a hanging line goes, under or over the name card above a head.
///
/// Below is tried first at full size, then above at full size. When neither
/// fits whole, the side that fits the larger line wins, with below taking a tie,
/// and a line that would have to shrink under MinScale is hidden. Public, with
/// no Unity in it, like the rest of the wait logic.
public static class WaitLinePlacement
{
    /// How much of a character's height the gap between the two lines takes
    public const float GapShare = 0.15f;

    /// Below this the words are not worth drawing, so out of the back door
    public const float MinScale = 0.5f;

    /// A hanging line, under or over the card above the head it belongs to
    public static LinePlacement Place(UiBox anchor, LineAlign align, float width, float height, IReadOnlyList<UiBox> neighbours, UiBox room)
    {
        // Both sides are measured before choosing, because the fallback compares the two largest
        // scales; a side that fits whole returns 1 at once.
        float below = Largest(anchor, align, width, height, neighbours, room, LineSide.Below);
        float above = Largest(anchor, align, width, height, neighbours, room, LineSide.Above);

        LineSide side;
        float scale;
        if (below >= 1f)
        {
            scale = 1f;
            side = LineSide.Below;
        }
        else if (above >= 1f)
        {
            scale = 1f;
            side = LineSide.Above;
        }
        else if (below >= above)
        {
            scale = below;
            side = LineSide.Below;
        }
        else
        {
            scale = above;
            side = LineSide.Above;
        }

        // Applies to the fallback scale only, since a side that fits at full size has already set
        // scale to 1.
        if (scale < MinScale)
        {
            return new LinePlacement(LineSide.Hidden, default, 0f);
        }

        return new LinePlacement(side, Line(anchor, align, width, height, scale, side), scale);
    }

    /// The biggest line that fits one side, found by halving the gap 24 times
    static float Largest(UiBox anchor, LineAlign align, float width, float height,
        IReadOnlyList<UiBox> neighbours, UiBox room, LineSide side)
    {
        if (Fits(anchor, align, width, height, neighbours, room, side, 1f))
        {
            return 1f;
        }

        float fits = 0f;
        float nope = 1f;
        // Twenty-four halvings narrow the bracket to 1/2^24 of full size, about 6e-8, finer than a
        // float near 1 can show, so more passes change nothing.
        for (int i = 0; i < 24; i++)
        {
            float middle = (fits + nope) / 2f;
            if (Fits(anchor, align, width, height, neighbours, room, side, middle)) fits = middle;
            else nope = middle;
        }

        // Returns the last scale that fitted, never the one that did not, so the line is never
        // drawn a hair too big; 0 when even the smallest tried scale failed.
        return fits;
    }

    static bool Fits(UiBox anchor, LineAlign align, float width, float height,
        IReadOnlyList<UiBox> neighbours, UiBox room, LineSide side, float scale)
    {
        UiBox line = Line(anchor, align, width, height, scale, side);

        // The room first, and never over the anchor itself
        if (!line.Inside(room) || line.Overlaps(anchor))
        {
            return false;
        }

        // A neighbour holding the anchor's centre is the anchor's own card, so it
        // is left out
        for (int i = 0; neighbours != null && i < neighbours.Count; i++)
        {
            UiBox other = neighbours[i];
            // Without this skip the anchor's own card would always overlap its line and every
            // placement would fail.
            if (other.Contains(anchor.CenterX, anchor.CenterY)) continue;
            if (line.Overlaps(other)) return false;
        }

        return true;
    }

    /// A line of the given size under or over one of its anchors
    public static UiBox Line(UiBox anchor, LineAlign align, float width, float height, float scale, LineSide side)
    {
        float drawnWidth = width * scale;
        float drawnHeight = height * scale;
        // The gap follows the unscaled height, so a shrunken line keeps the same distance from the
        // card as a full one.
        float gap = height * GapShare;

        float x = align switch
        {
            LineAlign.Left => anchor.XMin,
            LineAlign.Right => anchor.XMax - drawnWidth,
            _ => anchor.CenterX - drawnWidth / 2f
        };

        if (side == LineSide.Above)
        {
            // Y grows upward here: above starts at the anchor's top plus the gap, below ends at
            // the anchor's bottom minus the gap.
            return new UiBox(x, anchor.YMax + gap, x + drawnWidth, anchor.YMax + gap + drawnHeight);
        }

        return new UiBox(x, anchor.YMin - gap - drawnHeight, x + drawnWidth, anchor.YMin - gap);
    }
}
