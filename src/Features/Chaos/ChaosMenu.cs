using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Core;
using Overtime.Logic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Overtime.Features.Chaos;

/// <summary>
/// Adds a chaos mode button to the game's mode screen. The button is a copy of the endless button placed directly below it in the same
/// panel, and the story and endless buttons are shortened and moved by <see cref="ModeScreenLayout"/> so all three fit. When the layout
/// does not fit, or building throws, everything is put back and the screen stays as the game made it.
/// </summary>
internal static class ChaosMenu
{
    private const string ButtonName = "Overtime Chaos Mode";
    private const string PromptName = "Overtime Chaos Mode Prompt";
    private const string TooltipName = "Overtime Chaos Mode Tooltip";
    private const string EndlessTooltipName = "EndlessModeTooltip";

    private static readonly ModuleLog Log = Overtime.Core.Log.For("Chaos");
    private static readonly Dictionary<int, Record> Screens = new();

    /// <summary>Whether the chaos button is currently forwarding its click to the endless button.</summary>
    internal static bool Armed { get; private set; }

    private sealed class Record
    {
        public SaveFileManager Instance;

        public RectTransform Story;
        public RectTransform Endless;
        public RectTransform Chaos;

        public RectTransform StoryPrompt;
        public RectTransform EndlessPrompt;
        public RectTransform ChaosPrompt;

        public Button EndlessButton;
        public Button ChaosButton;
        public Button Back;

        public GameObject ChaosLocked;
        public string LockedPath;

        public GameObject ChaosTooltip;

        public Vector2 StoryHome;
        public Vector2 EndlessHome;
        public Vector2 StoryPromptHome;
        public Vector2 EndlessPromptHome;

        public readonly List<(RectTransform Rect, Vector2 Size)> Resized = new();

        public Navigation EndlessNav;
        public Navigation BackNav;
        public bool Rewired;

        public bool GaveUp;
    }

    public static void Show(SaveFileManager screen)
    {
        if (screen == null || screen.selectModeMenu == null || !screen.selectModeMenu.activeInHierarchy) { return; }

        int id = screen.GetInstanceID();

        if (!Screens.TryGetValue(id, out Record record))
        {
            // Records are keyed by instance ID. Pruning only when a new screen appears drops
            // records whose screen Unity has since destroyed.
            Prune();

            record = new Record { Instance = screen };
            Screens[id] = record;

            // A throw part way through Build can leave copies, moved buttons or rewired links
            // behind, so GiveUp undoes whatever the record has collected by then. The record stays
            // in Screens with GaveUp set, so this screen is never built again.
            try { Build(record); }
            catch (Exception e)
            {
                GiveUp(record, $"building the chaos button threw {e.GetType().Name}: {e.Message}");
            }
        }

        // Building happens once per screen, but the interactable state, the lock and the words are
        // refreshed on every Show.
        if (!record.GaveUp && record.ChaosButton != null) { Mirror(record); }
    }

    /// <summary>Relabels each shown save slot whose stored mode has a chaos label.</summary>
    public static void Label(SaveFileManager screen)
    {
        Il2CppReferenceArray<TextMeshProUGUI> texts = screen == null ? null : screen.modeTexts;
        Il2CppReferenceArray<GameObject> holders = screen == null ? null : screen.saveFileExistsHolders;
        if (texts == null) { return; }

        for (int slot = 0; slot < texts.Length; slot++)
        {
            TextMeshProUGUI text = texts[slot];
            // The holder array may be shorter than the text array; a slot with no active holder
            // shows no save and keeps the game's text.
            GameObject holder = holders != null && slot < holders.Length ? holders[slot] : null;
            if (text == null || holder == null || !holder.activeSelf) { continue; }

            // A missing pref reads as 0. A null key keeps the game's own label.
            string key = ChaosSlot.SlotLabel(SaveManager.GetGameMode(slot), PlayerPrefs.GetInt(ChaosSlot.Key(slot), 0));
            if (key != null) { text.text = Words(key); }
        }
    }

    private static void Prune()
    {
        List<int> gone = new();
        foreach (var kv in Screens)
        {
            if (kv.Value.Instance == null) { gone.Add(kv.Key); }
        }

        foreach (int id in gone) { Screens.Remove(id); }
    }

    private static void Build(Record record)
    {
        SaveFileManager screen = record.Instance;

        RectTransform panel = Rect(screen.selectModeMenu.transform);
        Button endless = screen.endlessModeButton;
        Button story = screen.storyModeButton;

        if (panel == null || endless == null || story == null)
        {
            GiveUp(record, "the mode screen has no story or endless button");
            return;
        }

        RectTransform endlessRect = RectChild(panel, endless.transform);
        RectTransform storyRect = RectChild(panel, story.transform);
        // Both anchors at the panel centre make every anchoredPosition.y a distance from the same
        // point, so the plan can compare the buttons' positions directly.
        if (endlessRect == null || storyRect == null || !Centred(endlessRect) || !Centred(storyRect))
        {
            GiveUp(record, "the mode screen's buttons are not laid out in a column");
            return;
        }

        Button back = BackOf(panel, storyRect, endlessRect);
        RectTransform endlessButton = Rect(endless.transform);
        // This is the height as drawn, after the button's own vertical scale.
        float buttonHeight = endlessButton.rect.height * endlessButton.localScale.y;
        RectTransform storyPrompt = PromptUnder(panel, storyRect);
        RectTransform endlessPrompt = PromptUnder(panel, endlessRect);

        // measured from the laid out text rather than from the text's rect
        TextExtent(story, out float storyTop, out float storyBottom);
        TextExtent(endless, out float endlessTop, out float endlessBottom);

        ModeScreenPlan plan = ModeScreenLayout.Plan(new ModeScreenGeometry
        {
            StoryY = storyRect.anchoredPosition.y,
            EndlessY = endlessRect.anchoredPosition.y,
            ButtonHeight = buttonHeight,
            TextTop = Mathf.Max(storyTop, endlessTop),
            TextBottom = Mathf.Min(storyBottom, endlessBottom),
            BackTop = back == null ? float.MinValue
                : Rect(back.transform).anchoredPosition.y + Rect(back.transform).rect.height * Rect(back.transform).localScale.y / 2f,
            StoryPromptOffset = storyPrompt == null ? 0f : storyPrompt.anchoredPosition.y - storyRect.anchoredPosition.y,
            EndlessPromptOffset = endlessPrompt == null ? 0f : endlessPrompt.anchoredPosition.y - endlessRect.anchoredPosition.y,
        });

        if (!plan.Fits)
        {
            // nothing has been moved yet and nothing has been added, so this leaves the screen exactly as the game made it
            GiveUp(record, plan.Why);
            return;
        }

        record.Story = storyRect;
        record.Endless = endlessRect;
        record.StoryPrompt = storyPrompt;
        record.EndlessPrompt = endlessPrompt;
        record.EndlessButton = endless;
        record.Back = back;
        record.StoryHome = storyRect.anchoredPosition;
        record.EndlessHome = endlessRect.anchoredPosition;
        record.StoryPromptHome = storyPrompt == null ? Vector2.zero : storyPrompt.anchoredPosition;
        record.EndlessPromptHome = endlessPrompt == null ? Vector2.zero : endlessPrompt.anchoredPosition;

        RectTransform chaos = Rect(UnityEngine.Object.Instantiate(endlessRect.gameObject, panel).transform);
        chaos.name = ButtonName;
        // The copy sits right after the endless button among its siblings, and its prompt right
        // after the copy.
        chaos.SetSiblingIndex(endlessRect.GetSiblingIndex() + 1);
        record.Chaos = chaos;

        if (endlessPrompt != null)
        {
            // a copy of the endless button's controller prompt for our button
            RectTransform prompt = Rect(UnityEngine.Object.Instantiate(endlessPrompt.gameObject, panel).transform);
            prompt.name = PromptName;
            prompt.SetSiblingIndex(chaos.GetSiblingIndex() + 1);
            record.ChaosPrompt = prompt;
        }

        // shorten each button and every child that makes up the button's height to the height the plan worked out
        foreach (RectTransform root in new[] { storyRect, endlessRect, chaos })
        {
            Shorten(record, root, buttonHeight, plan.Height);
        }

        storyRect.anchoredPosition = new Vector2(storyRect.anchoredPosition.x, plan.StoryY);
        endlessRect.anchoredPosition = new Vector2(endlessRect.anchoredPosition.x, plan.EndlessY);
        // The copy uses the endless button's x so all three buttons stay in one column.
        chaos.anchoredPosition = new Vector2(endlessRect.anchoredPosition.x, plan.ChaosY);
        Place(storyPrompt, plan.StoryPromptY);
        Place(endlessPrompt, plan.EndlessPromptY);
        Place(record.ChaosPrompt, plan.ChaosPromptY);

        record.ChaosButton = chaos.GetComponentInChildren<Button>(true);
        if (record.ChaosButton == null)
        {
            GiveUp(record, "the endless button's copy has no button");
            return;
        }

        // the locked message lives under the endless button, so our copy has one of its own at the same path
        GameObject lockedMessage = screen.lockedEndlessModeObj;
        // PathFrom is only meaningful for an object under the endless button, because otherwise it
        // would climb past the panel.
        if (lockedMessage != null && lockedMessage.transform.IsChildOf(endlessRect))
        {
            record.LockedPath = PathFrom(endlessRect, lockedMessage.transform);
            // Find gives null when the copy has nothing at that path; Mirror then leaves the
            // locked state alone.
            record.ChaosLocked = chaos.Find(record.LockedPath)?.gameObject;
        }

        // Instantiate copies the endless button's persistent click listeners along with it. A
        // fresh event drops them, so clicking the copy reaches the endless path only through Pick,
        // with Armed set.
        record.ChaosButton.onClick = new Button.ButtonClickedEvent();
        record.ChaosButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => Pick(record))));

        Words(record);
        Tooltip(record, panel);
        Navigate(record);

        Log.Info($"the mode screen has chaos: {ModeScreenLayout.Describe(plan)}");
    }

    /// <summary>The endless path with chaos armed while it runs.</summary>
    private static void Pick(Record record)
    {
        Button endless = record.EndlessButton;
        if (endless == null || !endless.IsInteractable()) { return; }

        // Anything that reads Armed while the endless handlers run sees true, and at no other
        // time. The finally clears it even when a handler throws, so a failed click cannot leave
        // the next endless click treated as chaos.
        Armed = true;
        try { endless.onClick.Invoke(); }
        finally { Armed = false; }
    }

    private static void Mirror(Record record)
    {
        // The copy is clickable exactly when the endless button is.
        record.ChaosButton.interactable = record.EndlessButton != null && record.EndlessButton.interactable;

        // whether endless is locked can change while the screen is open, so re read it every time
        GameObject real = record.Instance.lockedEndlessModeObj;
        if (record.ChaosLocked != null && real != null) { record.ChaosLocked.SetActive(real.activeSelf); }

        Words(record);
    }

    /// <summary>
    /// The words of our controls, read from the game's misc text rows through <see cref="GameText"/>, with English as the fallback.
    /// </summary>
    private static void Words(Record record)
    {
        Il2CppArrayBase<TMP_Text> texts = record.ChaosButton.GetComponentsInChildren<TMP_Text>(true);

        // keep the game's localisation components from replacing the words we set
        FontOnly(record.ChaosButton.gameObject);

        if (texts.Length > 0) { texts[0].text = Words("Chaos Mode"); }
        if (texts.Length > 1) { texts[1].text = Words("Chaos Mode Sub"); }

        if (record.ChaosTooltip != null)
        {
            TMP_Text tip = record.ChaosTooltip.GetComponent<TMP_Text>();
            if (tip != null) { tip.text = Words("Chaos Mode Tooltip"); }
        }
    }

    /// <summary>
    /// When the game's misc text has no row for the key, the English words are used.
    /// </summary>
    internal static string Words(string key) => GameText.MiscRow("UI Text 3", key) ?? ChaosWords.English(key);

    /// <summary>
    /// Switches every localisation component under <paramref name="root"/> that is not yet font only to font only, so it keeps
    /// setting the font but no longer the words, and lets it settle once in that state.
    /// </summary>
    private static void FontOnly(GameObject root)
    {
        Il2CppArrayBase<LanguageText> texts = root.GetComponentsInChildren<LanguageText>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            LanguageText text = texts[i];
            // Components that are already font only are skipped, so calling this again on every
            // Show changes nothing the second time.
            if (!text.fontOnly)
            {
                text.enabled = false;
                text.fontOnly = true;
                text.OnEnable();
                text.SetText();
            }
        }
    }

    /// <summary>
    /// A copy of the endless button's tooltip for our button.
    ///
    /// The copied <c>EventTrigger</c> still targets the endless tooltip, so those calls are switched off, and each trigger that had
    /// one gets a listener that shows our tooltip on enter or select and hides it otherwise.
    /// </summary>
    private static void Tooltip(Record record, RectTransform panel)
    {
        Transform present = panel.Find(EndlessTooltipName);
        EventTrigger triggers = record.ChaosButton.GetComponent<EventTrigger>();

        if (present == null || triggers == null || triggers.triggers == null) { return; }

        GameObject tip = UnityEngine.Object.Instantiate(present.gameObject, panel);
        tip.name = TooltipName;
        tip.SetActive(false);
        FontOnly(tip);
        record.ChaosTooltip = tip;

        int forTip = present.gameObject.GetInstanceID();

        for (int i = 0; i < triggers.triggers.Count; i++)
        {
            EventTrigger.Entry entry = triggers.triggers[i];
            EventTrigger.TriggerEvent callback = entry?.callback;
            if (callback == null) { continue; }

            bool belongs = false;
            for (int j = 0; j < callback.GetPersistentEventCount(); j++)
            {
                UnityEngine.Object target = callback.GetPersistentTarget(j);
                GameObject gameObject = target == null ? null : target.TryCast<GameObject>();
                // Only calls whose target is the endless tooltip's own GameObject are switched
                // off; calls aimed at anything else keep running.
                if (gameObject != null && gameObject.GetInstanceID() == forTip)
                {
                    callback.SetPersistentListenerState(j, UnityEventCallState.Off);
                    belongs = true;
                }
            }

            if (belongs)
            {
                // Each entry captures its own show value, so every event other than enter or
                // select hides our tooltip.
                bool show = entry.eventID == EventTriggerType.PointerEnter || entry.eventID == EventTriggerType.Select;
                callback.AddListener(DelegateSupport.ConvertDelegate<UnityAction<BaseEventData>>(new Action<BaseEventData>((_) => { if (record.ChaosTooltip != null) { record.ChaosTooltip.SetActive(show); } })));
            }
        }
    }

    /// <summary>
    /// Splices our button into the column below the endless button. This only happens when the endless button has explicit links;
    /// otherwise the navigation is left alone.
    /// </summary>
    private static void Navigate(Record record)
    {
        Button top = record.EndlessButton;
        Button bottom = record.ChaosButton;

        Navigation upper = top.navigation;
        if (upper.mode != Navigation.Mode.Explicit) { return; }

        // The original links are saved before anything changes, and Rewired tells GiveUp that
        // there is something to restore.
        record.EndlessNav = upper;
        record.Rewired = true;

        // Whatever the endless button used to lead down to now sits below our button, so the
        // column keeps its original end.
        Selectable below = upper.selectOnDown;
        upper.selectOnDown = bottom;
        top.navigation = upper;

        Navigation middle = bottom.navigation;
        middle.mode = Navigation.Mode.Explicit;
        middle.selectOnUp = top;
        middle.selectOnDown = below;
        bottom.navigation = middle;

        // if Back went up to the endless button, it now goes up to ours, which sits between them
        if (record.Back != null)
        {
            record.BackNav = record.Back.navigation;
            Navigation back = record.Back.navigation;
            // Back is relinked only when it pointed up at the endless button; any other link is
            // left as it was.
            if (back.mode == Navigation.Mode.Explicit && back.selectOnUp != null && back.selectOnUp.GetInstanceID() == top.GetInstanceID())
            {
                back.selectOnUp = bottom;
                record.Back.navigation = back;
            }
        }
    }

    private static void GiveUp(Record record, string why)
    {
        record.GaveUp = true;

        // leave the screen exactly as the game made it: restore every panel and size we changed, put the panels back where they were,
        // and remove everything we added
        foreach ((RectTransform rect, Vector2 size) in record.Resized)
        {
            if (rect != null) { rect.sizeDelta = size; }
        }
        // Positions go back to the homes recorded before the plan was applied. Rects that are
        // already gone are skipped.
        if (record.Story != null) { record.Story.anchoredPosition = record.StoryHome; }
        if (record.Endless != null) { record.Endless.anchoredPosition = record.EndlessHome; }
        if (record.StoryPrompt != null) { record.StoryPrompt.anchoredPosition = record.StoryPromptHome; }
        if (record.EndlessPrompt != null) { record.EndlessPrompt.anchoredPosition = record.EndlessPromptHome; }
        if (record.Rewired && record.EndlessButton != null)
        {
            record.EndlessButton.navigation = record.EndlessNav;
            if (record.Back != null) { record.Back.navigation = record.BackNav; }
        }

        foreach (GameObject added in new[] { record.Chaos?.gameObject, record.ChaosPrompt?.gameObject, record.ChaosTooltip })
        {
            // Destroy takes effect at the end of the frame. Clearing ChaosButton is what stops
            // Mirror straight away.
            if (added != null) { UnityEngine.Object.Destroy(added); }
        }
        // Show only mirrors while ChaosButton is set, so this stops all further updates for this
        // screen.
        record.ChaosButton = null;

        Log.Warning(why + ", so the mode screen is left as the game made it and there is no chaos button");
    }

    /// <summary>
    /// Gives <paramref name="root"/> the height the plan worked out.
    ///
    /// The root itself is scaled by <paramref name="to"/> / <paramref name="from"/>; a child is set to <paramref name="to"/> when it
    /// has the button's full height and is not stretched vertically. Every original size is recorded so it can be put back.
    /// </summary>
    private static void Shorten(Record record, RectTransform root, float from, float to)
    {
        Il2CppArrayBase<RectTransform> rects = root.GetComponentsInChildren<RectTransform>(true);
        for (int i = 0; i < rects.Length; i++)
        {
            RectTransform rect = rects[i];
            Vector2 size = rect.sizeDelta;

            float height;
            if (rect.GetInstanceID() == root.GetInstanceID())
            {
                // The root keeps its proportion. With from 100 and to 80, a sizeDelta height of
                // 100 becomes 80, and one of 60 becomes 48.
                height = size.y * to / from;
            }
            else if (Mathf.Abs(size.y - from) < 0.5f && Mathf.Abs(rect.anchorMin.y - rect.anchorMax.y) < 0.01f)
            {
                height = to;
            }
            else
            {
                continue;
            }

            // The original size is stored before it is changed, so GiveUp can restore every rect
            // that was touched.
            record.Resized.Add((rect, size));
            rect.sizeDelta = new Vector2(size.x, height);
        }
    }

    /// <summary>
    /// The highest and lowest point of the active text on the button, from each text's <see cref="TMP_Text.textBounds"/> scaled and
    /// offset by that text's own rect.
    /// </summary>
    private static void TextExtent(Button button, out float top, out float bottom)
    {
        // Both extents start at zero, so top is never below 0 and bottom never above 0. A button
        // with no active text gives 0 and 0.
        top = 0f;
        bottom = 0f;

        Il2CppArrayBase<TMP_Text> texts = button.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text text = texts[i];
            if (!text.gameObject.activeInHierarchy) { continue; }

            // textBounds reflects the current words only once the mesh has been rebuilt.
            text.ForceMeshUpdate();

            Bounds lines = text.textBounds;
            RectTransform rect = Rect(text.transform);
            float unscale = rect.localScale.y;
            // With a rect at y 10, bounds centred at 2 with extent 8, and scale 1, up is 10 + 10 =
            // 20 and down is 10 - 6 = 4.
            float up = rect.anchoredPosition.y + (lines.center.y + lines.extents.y) * unscale;
            float down = rect.anchoredPosition.y + (lines.center.y - lines.extents.y) * unscale;

            top = Mathf.Max(top, up);
            bottom = Mathf.Min(bottom, down);
        }
    }

    /// <summary>
    /// The nearest ancestor of <paramref name="descendant"/> directly under the panel.
    /// </summary>
    private static RectTransform RectChild(RectTransform panel, Transform descendant)
    {
        Transform step = descendant;
        // When the descendant is not under the panel, the loop climbs to the scene root and
        // returns null.
        while (step != null && step.parent != null && step.parent.GetInstanceID() != panel.GetInstanceID()) { step = step.parent; }
        return step == null || step.parent == null ? null : Rect(step);
    }

    /// <summary>The lowest button on the panel other than the story and endless ones.</summary>
    private static Button BackOf(RectTransform panel, RectTransform story, RectTransform endless)
    {
        Button back = null;
        float best = float.MaxValue;

        for (int i = 0; i < panel.childCount; i++)
        {
            RectTransform child = Rect(panel.GetChild(i));
            Button button = child == null ? null : child.GetComponent<Button>();
            if (button == null || child.GetInstanceID() == story.GetInstanceID() || child.GetInstanceID() == endless.GetInstanceID()) { continue; }

            // The lowest y wins, and on a tie the first child in order is kept.
            if (child.anchoredPosition.y < best)
            {
                best = child.anchoredPosition.y;
                back = button;
            }
        }

        return back;
    }

    /// <summary>
    /// The controller prompt that belongs with a button: below it, no further than <see cref="PromptReach"/>, and on the button's own
    /// column.
    /// </summary>
    private static RectTransform PromptUnder(RectTransform panel, RectTransform button)
    {
        for (int i = 0; i < panel.childCount; i++)
        {
            RectTransform child = Rect(panel.GetChild(i));
            if (child == null || child.GetComponent<ControllerButtonPrompt>() == null) { continue; }

            float below = button.anchoredPosition.y - child.anchoredPosition.y;
            // A prompt must be within 4 units of the button's x and from just above 0 to 110 units
            // below it. The first match in child order is used.
            if (Mathf.Abs(child.anchoredPosition.x - button.anchoredPosition.x) < 4f && below > 0f && below <= PromptReach) { return child; }
        }

        return null;
    }

    /// <summary>How far below its button a prompt may sit.</summary>
    private const float PromptReach = 110f;

    private static void Place(RectTransform rect, float y)
    {
        if (rect != null) { rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, y); }
    }

    /// <summary>Where <paramref name="child"/> sits below <paramref name="root"/>, written the way <see cref="Transform.Find"/> reads it.</summary>
    private static string PathFrom(Transform root, Transform child)
    {
        string path = child.name;
        Transform step = child.parent;
        while (step != null && step.GetInstanceID() != root.GetInstanceID())
        {
            path = step.name + "/" + path;
            step = step.parent;
        }
        return path;
    }

    private static RectTransform Rect(Transform transform) => transform == null ? null : transform.GetComponent<RectTransform>();

    private static bool Centred(RectTransform rect) => rect.anchorMin == rect.anchorMax
        && Mathf.Abs(rect.anchorMin.x - 0.5f) < 0.01f
        && Mathf.Abs(rect.anchorMin.y - 0.5f) < 0.01f;
}
