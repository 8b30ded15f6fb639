// Stand-in for UnityEngine.UI as the plugin uses it: graphics (Image), selectables with their navigation, Button with
// onClick, LayoutElement and LayoutRebuilder.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public class Graphic : UIBehaviour
{
    public bool raycastTarget { get; set; } = true;

    // A UI object's transform is a RectTransform; a plain one is turned into one when first asked for.
    public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();

    public Canvas canvas => GetComponentInParent<Canvas>(true);
}

public class Image : Graphic
{
    private float _fillAmount = 1f;

    public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
}

public struct Navigation
{
    public enum Mode { None, Automatic, Explicit }

    public Mode mode { get; set; }
    public Selectable selectOnUp { get; set; }
    public Selectable selectOnDown { get; set; }
    public Selectable selectOnLeft { get; set; }
    public Selectable selectOnRight { get; set; }
}

public class Selectable : UIBehaviour
{
    // A new selectable finds its neighbours itself until given explicit ones.
    public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
    public bool interactable { get; set; } = true;

    public bool IsInteractable() => interactable;
}

public class Button : Selectable
{
    private Kept<ButtonClickedEvent> _onClick;

    public Button() { _onClick.Set(this, new ButtonClickedEvent()); }

    public ButtonClickedEvent onClick
    {
        get => _onClick.Get(this, UiEvents.Copy);
        set => _onClick.Set(this, value);
    }

    public class ButtonClickedEvent : UnityEvent { }
}

public class LayoutElement : UIBehaviour
{
    public bool ignoreLayout { get; set; }
    // Below zero means not set, leaving the height to the object's own rect.
    public float minHeight { get; set; } = -1f;
    public float preferredHeight { get; set; } = -1f;
}

public static class LayoutRebuilder
{
    // The stand-in lays out as a column that sizes its children's heights: each child taking part in layout gets its
    // LayoutElement's preferred height (at least its minimum); children without one keep their own.
    public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
    {
        if (layoutRoot == null) return;
        foreach (RectTransform rect in layoutRoot.GetComponentsInChildren<RectTransform>(true))
        {
            LayoutElement element = rect.GetComponent<LayoutElement>();
            if (rect == layoutRoot || element == null || !element.enabled || element.ignoreLayout) continue;
            float height = Math.Max(element.minHeight, element.preferredHeight);
            if (height >= 0f) rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
        }
    }
}
