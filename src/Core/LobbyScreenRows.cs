using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Logic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Overtime.Core;

/// <summary>
/// Where the create lobby screen's own controls are.
///
/// Overtime measures the parent every control on this screen shares and puts its own rows where the plan from
/// `LobbyRowLayout` says there is room, moving Start and Back, and the prompts that hang under them, to make way. Anchors
/// are all middle centre throughout, which is what the measurement checks for.
///
/// The keyboard chain threads the rows between the max players dropdown and Start and Back, but only when the screen already
/// uses explicit navigation. If any row or button ends up outside the screen, every change is undone and the log says why,
/// because a lobby whose buttons are gone is worse than one without the setting running.
/// </summary>
internal static class LobbyScreenRows
{
    // How far off the screen a control may reach before the rows are dropped.
    private const float Slack = 8f;
    // How far below its button a prompt may sit and still be taken as that button's.
    private const float PromptReach = 60f;

    private static readonly ModuleLog Log = Core.Log.For("Lobby");
    private static readonly Dictionary<int, ScreenRecord> Screens = new();

    /// <summary>One per screen, so it is measured only once.</summary>
    private sealed class ScreenRecord
    {
        public CreateLobbySettings Instance;
        public RectTransform Parent;
        public RectTransform Canvas;
        public RectTransform Template;
        public RectTransform MaxPlayers;
        public RectTransform Start;
        public RectTransform Back;
        public Vector2 StartHome;
        public Vector2 BackHome;
        // Lifted with Start and Back and put back when a lobby gives up, since the game's prompts sit under its own buttons.
        public readonly List<(RectTransform Prompt, Vector2 Home, bool UnderStart)> Prompts = new();
        public Navigation MaxPlayersNav;
        public Navigation StartNav;
        public Navigation BackNav;
        public LobbyScreenGeometry Geometry;
        public readonly List<LobbyChoiceRow> Rows = new();
        public string LastSummary;
        public bool GaveUp;
    }

    /// <summary>
    /// Shows a row with the create lobby screen, measuring it once and laying out every row that asked.
    /// </summary>
    public static void Show(CreateLobbySettings? screen, LobbyChoiceRow row)
    {
        // A null screen is dropped before anything is recorded, so it never takes a slot in
        // Screens.
        if (screen == null) return;

        // Declared outside the try so the catch can tell a failed measurement (still null) from a
        // failed layout.
        ScreenRecord? record = null;
        try
        {
            record = RecordFor(screen);
            if (record == null || record.GaveUp) return; // The rows are already off.
            // Show can be called again for the same row, so a row is added once and every call
            // re-lays the whole set.
            if (!record.Rows.Contains(row)) record.Rows.Add(row);
            Layout(record);
        }
        catch (Exception e)
        {
            if (record != null) GiveUp(record, $"laying out the create lobby screen threw {e.GetType().Name}: {e.Message}");
            else
            {
                Log.Warning($"reading the create lobby screen threw {e.GetType().Name}: {e.Message}, " +
                    "so Overtime's settings are in the settings menu only");
                // A screen whose reading threw is stored as given up, so later rows return at once
                // instead of measuring again.
                Screens[screen.GetInstanceID()] = new ScreenRecord { Instance = screen, GaveUp = true };
            }
            return;
        }

        // Outside the try so a failing row cannot be blamed on the screen.
        row.Refresh();
    }

    /// <summary>
    /// The measurement for this screen, taken once, or null when it cannot be taken. A screen that cannot be measured is
    /// remembered as given up, so it is not measured again.
    /// </summary>
    private static ScreenRecord? RecordFor(CreateLobbySettings screen)
    {
        int id = screen.GetInstanceID();
        // A given up record is returned too, which is what keeps a refused screen from being
        // measured a second time.
        if (Screens.TryGetValue(id, out ScreenRecord? record)) return record;

        // Pruned only when a new screen is measured, which is the only time the dictionary grows.
        Prune();
        ScreenRecord? measured = Measure(screen);
        // Null from Measure is turned into a given up record, but null is still what the caller
        // gets back.
        Screens[id] = measured ?? new ScreenRecord { Instance = screen, GaveUp = true };
        return measured;
    }

    /// <summary>The screens that have been destroyed, so `Screens` does not hold one the game let go.</summary>
    private static void Prune()
    {
        List<int>? gone = null;
        foreach (KeyValuePair<int, ScreenRecord> pair in Screens)
        {
            // Unity's overloaded null check is true for a destroyed object, so this finds screens
            // the game has torn down.
            if (pair.Value.Instance == null) (gone ??= new List<int>()).Add(pair.Key);
        }
        // Removal waits until after the loop, since a Dictionary cannot change while it is being
        // enumerated.
        if (gone != null) foreach (int id in gone) Screens.Remove(id);
    }

    /// <summary>Reads the parent every control on the screen shares and where its rows leave room between them.</summary>
    private static ScreenRecord? Measure(CreateLobbySettings screen)
    {
        RectTransform? row = Rect(screen.maxPlayersDropdown != null ? screen.maxPlayersDropdown.transform.parent : null);
        RectTransform? template = Rect(screen.lobbyDropdown != null ? screen.lobbyDropdown.transform.parent : null);
        RectTransform? parent = row != null ? Rect(row.parent) : null;
        if (row == null || template == null || parent == null)
        {
            return Refuse("the create lobby screen has no max players row");
        }
        // Rows are cloned from the room type row and placed beside the max players row, so both
        // must share a parent and a middle centre anchor for the positions to mean the same thing.
        if (row.parent != template.parent || !Centred(row) || !Centred(template))
        {
            return Refuse("the create lobby screen is not laid out in rows");
        }

        Canvas? ownCanvas = screen.GetComponentInParent<Canvas>();
        // The root canvas, not the nearest one, since its rect is what on-screen is checked
        // against.
        RectTransform? canvas = ownCanvas != null ? Rect(ownCanvas.rootCanvas.transform) : null;
        if (canvas == null) return Refuse("the create lobby screen is not on a canvas");

        RectTransform? strip = Strip(parent);
        if (strip == null) return Refuse("the create lobby screen has no board behind the column");

        List<RectTransform> buttons = CentredButtons(parent);
        // Anything other than exactly two buttons means the column is not the one the plan was
        // written for.
        if (buttons.Count != 2)
        {
            return Refuse($"the create lobby screen has {buttons.Count} buttons in the column, not two");
        }
        // Screen space is y up, so the one to work away from is the one above.
        RectTransform start = buttons[0].anchoredPosition.y > buttons[1].anchoredPosition.y ? buttons[0] : buttons[1];
        // ReferenceEquals picks the other of the two, even when both sit at the same height.
        RectTransform back = ReferenceEquals(start, buttons[0]) ? buttons[1] : buttons[0];

        // The dropdown itself, whose width the rows are sized from.
        RectTransform dropdownRow = Rect(screen.lobbyDropdown.transform)!;
        // A stretched dropdown takes its width from its row, so its sizeDelta.x would not be a
        // width the rows could be sized from.
        if (Mathf.Abs(dropdownRow.anchorMin.x - dropdownRow.anchorMax.x) > 0.01f)
            return Refuse("the create lobby screen's dropdown is stretched to its row");

        ScreenRecord record = new()
        {
            Instance = screen, Parent = parent, Canvas = canvas, Template = template, MaxPlayers = row, Start = start, Back = back,
            StartHome = start.anchoredPosition, BackHome = back.anchoredPosition,
            MaxPlayersNav = screen.maxPlayersDropdown.navigation,
            StartNav = start.GetComponent<Selectable>().navigation,
            BackNav = back.GetComponent<Selectable>().navigation
        };

        // A prompt hangs off the button it labels, so when the button moves to make room the prompt moves with it and keeps its
        // place under it rather than being left behind.
        foreach (RectTransform child in PromptsOf(parent))
        {
            Vector2 at = child.anchoredPosition;
            // A prompt is taken by Start first, so one that fits under both is never moved twice.
            if (Under(at, record.StartHome)) record.Prompts.Add((child, at, true));
            else if (Under(at, record.BackHome)) record.Prompts.Add((child, at, false));
        }

        // Extent starts from zero, so the row's top is never below its centre and its bottom never
        // above it.
        Extent(template, out float top, out float bottom);
        record.Geometry = new LobbyScreenGeometry
        {
            StripWidth = strip.rect.width * strip.localScale.x,
            ScreenBottom = canvas.rect.yMin,
            MaxPlayersY = row.anchoredPosition.y,
            RowTop = top, RowBottom = bottom,
            StartX = record.StartHome.x, StartY = record.StartHome.y, BackX = record.BackHome.x, BackY = record.BackHome.y,
            ButtonHalfHeight = start.rect.height * start.localScale.y / 2,
            ButtonWidth = start.rect.width * start.localScale.x,
            TemplateWidth = dropdownRow.sizeDelta.x
        };
        return record;
    }

    /// <summary>
    /// Lays out the rows asked for on this screen where the plan puts them, drops those it has no room for, and moves Start and
    /// Back to where the plan leaves them.
    /// </summary>
    private static void Layout(ScreenRecord record)
    {
        List<string> titles = new();
        foreach (LobbyChoiceRow row in record.Rows) titles.Add(row.Title);

        LobbyRowPlan plan = LobbyRowLayout.Plan(record.Geometry, titles);
        List<RectTransform> placed = new();

        for (int i = 0; i < record.Rows.Count; i++)
        {
            LobbyChoiceRow row = record.Rows[i];
            // Rows past the plan's placed count are the ones it had no room for; the plan's order
            // matches Rows.
            if (i >= plan.Placed.Count)
            {
                Drop(row, record.Parent);
                continue;
            }

            // Attach runs only once per row; Built stays true afterwards so a later Layout only
            // moves and resizes.
            if (!row.Built && !row.Attach(record.Parent, record.Template, record.MaxPlayers))
            {
                GiveUp(record, "the create lobby screen's room type row has no dropdown to clone");
                return;
            }

            PlacedControl at = plan.Placed[i];
            RectTransform root = row.Root;
            root.anchoredPosition = new Vector2(at.X, at.Y);
            // Resize gets the template width as well, so a row narrower than the dropdown can be
            // told from one the same size.
            row.Resize(at.Width, record.Geometry.TemplateWidth);
            placed.Add(root);
        }

        MoveButton(record.Start, record.StartHome, new Vector2(plan.StartX, plan.StartY), record, true);
        MoveButton(record.Back, record.BackHome, new Vector2(plan.BackX, plan.BackY), record, false);
        // Start and Back are checked with the rows, since moving them is what can push them off
        // the bottom.
        placed.Add(record.Start);
        placed.Add(record.Back);

        // Standing off the screen means a control has been left where it cannot be pressed, which is the one outcome the rows
        // must not have, so the change is undone.
        RectTransform? off = Outside(record.Canvas, placed);
        if (off != null)
        {
            GiveUp(record, $"{off.name} would sit off the screen");
            return;
        }

        Navigate(record, plan);

        string summary = LobbyRowLayout.Describe(plan, record.Geometry);
        // Logged only when the plan changes, so a screen re-laid for each row does not repeat
        // itself.
        if (summary != record.LastSummary)
        {
            record.LastSummary = summary;
            if (plan.Refused.Count > 0) Log.Warning(summary + "; the rest stays in the settings menu");
            else Log.Verbose(summary);
        }
    }

    /// <summary>Takes a row off a screen that can no longer hold it, by name.</summary>
    private static void Drop(LobbyChoiceRow row, Transform parent)
    {
        Transform existing = parent.Find(row.RowName);
        // Found by name under the parent, so a row the game already destroyed is skipped without
        // error.
        if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);
        row.Forget();
    }

    /// <summary>
    /// Takes a button and the prompt that labels it to a position, keeping the prompt its distance below the button, so the two
    /// stay together and the labels on the neighbours are left where they are.
    /// </summary>
    private static void MoveButton(RectTransform button, Vector2 home, Vector2 to, ScreenRecord record, bool isStart)
    {
        button.anchoredPosition = to;
        Vector2 moved = to - home;
        // The offset is from home, not from the last position, so moving again never piles up and
        // a move to home puts the prompts back exactly.
        foreach ((RectTransform prompt, Vector2 from, bool underStart) in record.Prompts)
        {
            if (underStart == isStart) prompt.anchoredPosition = from + moved;
        }
    }

    /// <summary>
    /// Leaves the screen as the game made it: the buttons, their prompts and the navigation are put back and the rows are
    /// dropped, so a row that cannot be laid out costs nothing but the row.
    /// </summary>
    private static void GiveUp(ScreenRecord record, string why)
    {
        record.GaveUp = true;
        // These null checks cover a record that gave up before Measure filled it in.
        if (record.Start != null)
        {
            // Moving to home with home as the start puts the button and its prompts back where
            // Measure found them.
            MoveButton(record.Start, record.StartHome, record.StartHome, record, true);
            record.Start.GetComponent<Selectable>().navigation = record.StartNav;
        }
        if (record.Back != null)
        {
            MoveButton(record.Back, record.BackHome, record.BackHome, record, false);
            record.Back.GetComponent<Selectable>().navigation = record.BackNav;
        }
        if (record.Instance != null && record.Instance.maxPlayersDropdown != null)
        {
            record.Instance.maxPlayersDropdown.navigation = record.MaxPlayersNav;
        }

        if (record.Parent != null)
        {
            foreach (LobbyChoiceRow row in record.Rows) Drop(row, record.Parent);
        }

        Log.Warning($"{why}, so the create lobby screen is left as the game made it and Overtime's settings are in the settings " +
            "menu only");
    }

    /// <summary>The first control bounds that stand outside the screen, or null when every corner is on it.</summary>
    private static RectTransform? Outside(RectTransform canvas, List<RectTransform> boxes)
    {
        var corners = new Il2CppStructArray<Vector3>(4);
        Rect area = canvas.rect;
        foreach (RectTransform box in boxes)
        {
            // Corners are in world space, so each is brought into the canvas's own space before
            // the comparison with its rect.
            box.GetWorldCorners(corners);
            for (int i = 0; i < 4; i++)
            {
                Vector3 local = canvas.InverseTransformPoint(corners[i]);
                // With Slack at 8, a corner 8 units past an edge still counts as on the screen;
                // 8.1 does not.
                if (local.y < area.yMin - Slack || local.y > area.yMax + Slack ||
                    local.x < area.xMin - Slack || local.x > area.xMax + Slack) return box;
            }
        }
        return null;
    }

    /// <summary>
    /// Threads the controls the plan placed into the chain the screen already had, between the max players dropdown above and
    /// Start and Back below, the rows side to side. Nothing is touched when the screen does not use explicit navigation. The
    /// rows that were left off the screen are left out of the chain.
    /// </summary>
    private static void Navigate(ScreenRecord record, LobbyRowPlan plan)
    {
        TMP_Dropdown? above = record.Instance.maxPlayersDropdown;
        Selectable? start = record.Start.GetComponent<Selectable>();
        Selectable? back = record.Back.GetComponent<Selectable>();
        // Only an explicit chain is threaded; an automatic one is left to find the rows itself.
        if (above == null || start == null || back == null || above.navigation.mode != Navigation.Mode.Explicit) return;

        // The controls actually on the screen, in the order the plan put them in.
        List<Selectable> chained = new();
        // Bounded by both counts, so rows the plan refused are never threaded in.
        for (int i = 0; i < plan.Placed.Count && i < record.Rows.Count; i++)
        {
            Selectable? selectable = record.Rows[i].Control;
            if (selectable != null) chained.Add(selectable);
        }
        if (chained.Count == 0) return; // Nothing placed has a control, and the chain is already as the game left it.

        Selectable first = chained[0];
        Selectable last = chained[^1];

        Link(above, down: first);
        for (int i = 0; i < chained.Count; i++)
        {
            // Every row goes up to the max players dropdown; the first goes down to Start and the
            // rest to Back.
            Link(chained[i], above, i == 0 ? start : back);
            Sides(chained[i], i > 0 ? chained[i - 1] : null, i + 1 < chained.Count ? chained[i + 1] : null);
        }
        // Start goes up to the first row and Back to the last, so up from either lands on the
        // column.
        Link(start, up: first);
        Link(back, up: last);

        if (plan.ButtonsSideBySide) // side to side between the two
        {
            Sides(start, null, back);
            Sides(back, start, null);
        }
    }

    /// <summary>Sets what one movement reaches, leaving the rest of the control's navigation as it was.</summary>
    private static void Link(Selectable who, Selectable? up = null, Selectable? down = null)
    {
        // Navigation is a struct, so it is copied, changed and assigned back or the change is
        // lost.
        Navigation n = who.navigation;
        n.mode = Navigation.Mode.Explicit;
        if (up != null) n.selectOnUp = up;
        if (down != null) n.selectOnDown = down;
        who.navigation = n;
    }

    /// <summary>Sets the left and right neighbours of a control, clearing whichever side has none.</summary>
    private static void Sides(Selectable who, Selectable? left, Selectable? right)
    {
        Navigation n = who.navigation;
        n.mode = Navigation.Mode.Explicit;
        // Null clears a side, so an end of the chain does not keep a neighbour the game set.
        n.selectOnLeft = left;
        n.selectOnRight = right;
        who.navigation = n;
    }

    /// <summary>Says why the screen cannot take the rows, and leaves it alone.</summary>
    private static ScreenRecord? Refuse(string why)
    {
        Log.Warning($"{why} in this build, so Overtime's settings are in the settings menu only");
        return null;
    }

    private static RectTransform? Rect(Transform? transform)
    {
        if (transform == null) return null;
        return transform.GetComponent<RectTransform>();
    }

    private static bool Centred(RectTransform rect)
    {
        return rect.anchorMin == rect.anchorMax &&
               Mathf.Abs(rect.anchorMin.x - 0.5f) < 0.01f &&
               Mathf.Abs(rect.anchorMin.y - 0.5f) < 0.01f;
    }

    /// <summary>The tall backing panel the screen's column sits on.</summary>
    private static RectTransform? Strip(RectTransform parent)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            RectTransform? child = Rect(parent.GetChild(i));
            if (child == null || child.GetComponent<Image>() == null) continue;
            if (Mathf.Abs(child.anchorMin.x - child.anchorMax.x) >= 0.01f) continue;
            // Only a child stretched over more than half the parent's height counts as the board
            // behind the column.
            if (child.anchorMax.y - child.anchorMin.y <= 0.5f) continue;
            return child;
        }
        return null;
    }

    private static List<RectTransform> CentredButtons(RectTransform parent)
    {
        List<RectTransform> found = new();
        for (int i = 0; i < parent.childCount; i++)
        {
            RectTransform? child = Rect(parent.GetChild(i));
            if (child == null || !Centred(child)) continue;
            if (child.GetComponent<Button>() == null) continue;
            found.Add(child);
        }
        return found;
    }

    /// <summary>
    /// Every controller prompt pinned in the column, each of which hangs off the button it labels.
    /// </summary>
    private static IEnumerable<RectTransform> PromptsOf(RectTransform parent)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            RectTransform? child = Rect(parent.GetChild(i));
            if (child == null || !Centred(child) || child.GetComponent<ControllerButtonPrompt>() == null) continue;
            yield return child;
        }
    }

    /// <summary>True when a prompt sits under the button it labels rather than somewhere unconnected.</summary>
    private static bool Under(Vector2 prompt, Vector2 button)
    {
        // With PromptReach at 60 and a button at y 100, a prompt at x within 4 and y from 40 up to
        // but not including 100 is its prompt.
        return Mathf.Abs(prompt.x - button.x) < 4f &&
               button.y - prompt.y > 0f && button.y - prompt.y <= PromptReach;
    }

    /// <summary>The top and bottom of what is in a row's children, in the parent's units.</summary>
    private static void Extent(RectTransform row, out float top, out float bottom)
    {
        top = 0f;
        bottom = 0f;
        for (int i = 0; i < row.childCount; i++)
        {
            RectTransform? child = Rect(row.GetChild(i));
            // Hidden children are skipped so they do not stretch the measured row.
            if (child == null || !child.gameObject.activeSelf) continue;
            float half = child.rect.height * child.localScale.y / 2;
            // Child positions are in the row's space, so they are scaled by the row to give the
            // parent's units.
            top = Mathf.Max(top, (child.anchoredPosition.y + half) * row.localScale.y);
            bottom = Mathf.Min(bottom, (child.anchoredPosition.y - half) * row.localScale.y);
        }
    }
}
