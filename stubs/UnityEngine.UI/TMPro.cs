// Stand-in for TextMeshPro (TMPro) as the plugin uses it: texts that keep their words, font, sizes, alignment and
// wrapping, and measure them with a plain metric (each character half the font size wide, a line 1.2 sizes tall),
// so code that reads preferred sizes and text bounds gets consistent answers; and TMP_Dropdown with its options.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro;

public enum HorizontalAlignmentOptions { Left = 0x1, Center = 0x2, Right = 0x4, Justified = 0x8, Flush = 0x10 }

public enum VerticalAlignmentOptions { Top = 0x100, Middle = 0x200, Bottom = 0x400 }

// Each alignment is a horizontal and a vertical option together.
public enum TextAlignmentOptions { TopLeft = 0x101, Top = 0x102, Center = 0x202 }

public enum TextWrappingModes { NoWrap, Normal }

public enum TextOverflowModes { Overflow }

public class TMP_FontAsset : ScriptableObject { }

public abstract class TMP_Text : Graphic
{
    private const float Advance = 0.5f, LineHeight = 1.2f;
    private string _text = string.Empty;

    public string text { get => _text; set => _text = value ?? string.Empty; }
    public TMP_FontAsset font { get; set; }
    public float fontSize { get; set; } = 36f;
    public float fontSizeMin { get; set; } = 18f;
    public float fontSizeMax { get; set; } = 72f;
    public bool enableAutoSizing { get; set; }
    public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    public TextOverflowModes overflowMode { get; set; }
    public bool richText { get; set; } = true;
    public float alpha { get; set; } = 1f;
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

    public bool enableWordWrapping
    {
        get => textWrappingMode != TextWrappingModes.NoWrap;
        set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
    }

    public HorizontalAlignmentOptions horizontalAlignment
    {
        get => (HorizontalAlignmentOptions)((int)alignment & 0xFF);
        set => alignment = (TextAlignmentOptions)((int)value | ((int)alignment & 0xFF00));
    }

    public VerticalAlignmentOptions verticalAlignment
    {
        get => (VerticalAlignmentOptions)((int)alignment & 0xFF00);
        set => alignment = (TextAlignmentOptions)((int)value | ((int)alignment & 0xFF));
    }

    // The stand-in measures on every read, so there is no mesh to bring up to date.
    public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

    public Vector2 GetPreferredValues(string text) =>
        Measure(text, enableAutoSizing ? fontSizeMax : fontSize, enableWordWrapping ? rectTransform.rect.width : 0f);

    public Vector2 GetPreferredValues(string text, float width, float height) =>
        Measure(text, enableAutoSizing ? fontSizeMax : fontSize, enableWordWrapping ? width : 0f);

    // The drawn glyphs in the text's own space, placed in its rect by the alignment; empty text draws nothing.
    public Bounds textBounds
    {
        get
        {
            if (Plain(_text).Length == 0) return default;
            Rect rect = rectTransform.rect;
            float size = DrawnSize(rect);
            Vector2 used = Measure(_text, size, enableWordWrapping ? rect.width : 0f);
            float x = horizontalAlignment switch
            {
                HorizontalAlignmentOptions.Center => rect.center.x,
                HorizontalAlignmentOptions.Right => rect.xMax - used.x / 2f,
                _ => rect.xMin + used.x / 2f,
            };
            float y = verticalAlignment switch
            {
                VerticalAlignmentOptions.Middle => rect.center.y,
                VerticalAlignmentOptions.Bottom => rect.yMin + used.y / 2f,
                _ => rect.yMax - used.y / 2f,
            };
            return new Bounds(new Vector3(x, y, 0f), new Vector3(used.x, used.y, 0f));
        }
    }

    // With auto sizing the text is drawn at the largest size from max down to min that fits its rect.
    private float DrawnSize(Rect rect)
    {
        if (!enableAutoSizing) return fontSize;
        for (float size = fontSizeMax; size > fontSizeMin; size -= 1f)
        {
            Vector2 used = Measure(_text, size, enableWordWrapping ? rect.width : 0f);
            if (used.x <= rect.width + 0.01f && used.y <= rect.height + 0.01f) return size;
        }
        return fontSizeMin;
    }

    private string Plain(string words)
    {
        words ??= string.Empty;
        if (!richText) return words;
        return Regex.Replace(Regex.Replace(words, "<br>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", string.Empty);
    }

    // Width of the longest line and height of all lines; with a wrap width, words move to a new line once a line is full.
    private Vector2 Measure(string words, float size, float wrapWidth)
    {
        float advance = size * Advance;
        int perLine = wrapWidth > 0f && advance > 0f ? Math.Max(1, (int)(wrapWidth / advance)) : int.MaxValue;
        int lines = 0, longest = 0;
        foreach (string paragraph in Plain(words).Split('\n'))
        {
            int length = 0;
            lines++;
            foreach (string word in paragraph.Split(' '))
            {
                int needed = length == 0 ? word.Length : length + 1 + word.Length;
                if (length > 0 && needed > perLine)
                {
                    longest = Math.Max(longest, length);
                    lines++;
                    needed = word.Length;
                }
                length = needed;
            }
            longest = Math.Max(longest, length);
        }
        return new Vector2(longest * advance, lines * size * LineHeight);
    }
}

public class TextMeshProUGUI : TMP_Text { }

public class TMP_Dropdown : Selectable
{
    private Kept<Il2CppSystem.Collections.Generic.List<OptionData>> _options;
    private Kept<DropdownEvent> _onValueChanged;
    private int _value;

    public TMP_Dropdown()
    {
        _options.Set(this, new());
        _onValueChanged.Set(this, new DropdownEvent());
    }

    public TMP_Text captionText { get; set; }
    public TMP_Text itemText { get; set; }

    public Il2CppSystem.Collections.Generic.List<OptionData> options
    {
        get => _options.Get(this, list => new(list.Select(o => new OptionData(o.text))));
        set => _options.Set(this, value);
    }

    public DropdownEvent onValueChanged
    {
        get => _onValueChanged.Get(this, UiEvents.Copy);
        set => _onValueChanged.Set(this, value);
    }

    public int value { get => _value; set => Set(value, true); }

    public void SetValueWithoutNotify(int input) => Set(input, false);

    // The value stays an index into the options; a change shows the picked option and, unless told not to, is announced.
    private void Set(int input, bool notify)
    {
        int index = Math.Max(0, Math.Min(input, options.Count - 1));
        if (index == _value) return;
        _value = index;
        RefreshShownValue();
        if (notify) onValueChanged.Invoke(_value);
    }

    public void RefreshShownValue()
    {
        if (captionText != null) captionText.text = _value < options.Count ? options[_value].text : string.Empty;
    }

    public void ClearOptions()
    {
        options.Clear();
        _value = 0;
        RefreshShownValue();
    }

    public void AddOptions(Il2CppSystem.Collections.Generic.List<string> options)
    {
        foreach (string option in options) this.options.Add(new OptionData(option));
        RefreshShownValue();
    }

    public class OptionData : Il2CppSystem.Object
    {
        public OptionData(string text) { this.text = text; }

        public string text { get; set; }
    }

    public class DropdownEvent : UnityEvent<int> { }
}
