using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Overtime.Core;
using Overtime.Logic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Overtime.Features.Waiting
{
    /// <summary>
    /// A second line beside a game prompt. It is a copy of that prompt made on the
    /// prompt's own parent, so it inherits the look the game gives everything there,
    /// and its box and its neighbours are measured in that parent's frame.
    ///
    /// It goes just above the prompt when there is room and just below when there is
    /// not, at a size that keeps it clear of the other drawn text and controls there
    /// and inside the screen. If neither side has room it is not shown at all.
    /// </summary>
    internal sealed class WaitLabel
    {
        private const string CopyName = "Overtime Wait Line";

        /// <summary>A text this faded is not counted as in the way.</summary>
        private const float Invisible = 0.05f;

        private readonly ModuleLog _log;
        /// <summary>
        /// The pointer of the prompt the copy was built from, or zero when there is none.
        /// </summary>
        private nint _under;
        private GameObject _copy;
        private TMP_Text _text;
        private string _shown;
        /// <summary>
        /// The last side used, kept so that a change of side is logged only once.
        /// </summary>
        private LineSide _side;
        private readonly List<UiBox> _neighbours = new List<UiBox>();

        public WaitLabel(ModuleLog log) { _log = log; }

        /// <summary>What is being drawn, or null.</summary>
        public string Shown => _copy != null && _copy.activeSelf ? _shown : null;

        /// <summary>Draws the words beside the prompt, building the copy first when the prompt is new.</summary>
        public void Show(TMP_Text anchor, string words)
        {
            if (anchor == null || string.IsNullOrEmpty(words)) { Hide(); return; }
            if ((_copy == null || _under != anchor.Pointer) && !Build(anchor)) return;
            // Placed before it is shown, so it never flashes over the prompt.
            if (!Place(anchor, words)) { Hide(); return; }
            if (_shown != words) { _text.text = words; _shown = words; }
            if (!_copy.activeSelf) _copy.SetActive(true);
        }

        public void Hide()
        {
            if (_copy != null && _copy.activeSelf) _copy.SetActive(false);
        }

        public void Drop()
        {
            if (_copy != null) UnityEngine.Object.Destroy(_copy);
            _copy = null;
            _text = null;
            _shown = null;
            _side = LineSide.Hidden;
            _under = IntPtr.Zero;
        }

        private bool Build(TMP_Text anchor)
        {
            // Any older copy goes first, so only one line ever exists.
            Drop();
            var host = anchor.gameObject;
            var parent = host.transform.parent;
            if (parent == null || anchor.rectTransform == null) return false;

            // Made with worldPositionStays false, so it keeps the prompt's local layout inside the
            // same parent.
            var copy = UnityEngine.Object.Instantiate(host, parent, false);
            copy.name = CopyName;
            // Kept hidden until it has a place, so it never flashes over the prompt.
            copy.SetActive(false);

            // Removed at once so the game's localisation cannot write its own text over the
            // countdown.
            foreach (var follow in copy.GetComponentsInChildren<LanguageText>(true))
                UnityEngine.Object.DestroyImmediate(follow);

            var text = copy.GetComponent<TMP_Text>();
            if (text == null) { UnityEngine.Object.Destroy(copy); return false; }

            var element = copy.GetComponent<LayoutElement>() ?? copy.AddComponent<LayoutElement>();
            // Kept out of any layout group on the parent, which would otherwise move it and its
            // neighbours.
            element.ignoreLayout = true;

            // Its size is set by hand and it never wraps.
            text.enableAutoSizing = false;
            text.enableWordWrapping = false;
            // It never takes clicks that belong to the controls beneath it.
            text.raycastTarget = false;
            text.overflowMode = TextOverflowModes.Overflow;

            text.verticalAlignment = VerticalAlignmentOptions.Middle;

            _copy = copy;
            _text = text;
            _under = anchor.Pointer;
            _shown = null;
            _side = LineSide.Hidden;
            return true;
        }

        /// <summary>False when neither side has room: below next, at smaller size, or off.</summary>
        private bool Place(TMP_Text anchor, string words)
        {
            // Every box below is measured in this parent's frame.
            var parent = anchor.rectTransform.parent;
            var rect = _text.rectTransform;

            // The prompt's drawn box is what the line is placed beside. It is measured
            // the same way the neighbours are.
            anchor.ForceMeshUpdate();
            var prompt = Drawn(anchor, parent);

            // Measured at the prompt's size; the placement then returns the scale to apply.
            _text.fontSize = anchor.fontSize;
            var natural = _text.GetPreferredValues(words);

            var scale = rect.localScale;
            // The natural size times the copy's scale gives the size it fills in the parent's
            // frame.
            float width = natural.x * Mathf.Abs(scale.x), height = natural.y * Mathf.Abs(scale.y);

            Neighbours(anchor, parent);
            var placed = WaitLinePlacement.Place(
                prompt, Align(anchor), width, height, _neighbours, Room(anchor, parent));
            if (placed.Side == LineSide.Hidden)
            {
                // Said once, when the line loses its room.
                if (_side != LineSide.Hidden) _log.Verbose(
                    "no room for the countdown line next to " + anchor.name);
                _side = LineSide.Hidden;
                return false;
            }

            // Set the size first, then move the box so its centre lands where it was placed.
            _text.fontSize = anchor.fontSize * placed.Scale;

            // Keep the prompt's column and depth; only the height moves.
            var source = anchor.rectTransform;
            // Offset of the rect's centre from its pivot. Subtracting it puts the drawn centre on
            // CenterY whatever the pivot is.
            float half = rect.rect.center.y * scale.y;
            rect.localPosition = new Vector3(
                source.localPosition.x, placed.CenterY - half, source.localPosition.z);

            if (placed.Side != _side)
            {
                _side = placed.Side;
                _log.Verbose("the countdown line is "
                    + (placed.Side == LineSide.Above ? "above " : "under ") + anchor.name
                    + " at " + (placed.Scale * 100f).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                    + "% size, clear of " + _neighbours.Count + " other things");
            }
            return true;
        }

        private void Neighbours(TMP_Text anchor, Transform parent)
        {
            _neighbours.Clear();
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child == null || !child.gameObject.activeInHierarchy) continue;
                // The prompt and the copy itself are never counted as things to avoid.
                if (child.gameObject.Pointer == anchor.gameObject.Pointer) continue;
                if (child.gameObject.Pointer == _copy.Pointer) continue;

                // Boxes measured from each text's own bounds, so a line's runoff dies
                // with its glyphs. A label with no geometry falls back to its text
                // height around its middle. Every enabled selectable counts too.
                foreach (var text in child.GetComponentsInChildren<TMP_Text>(false))
                    if (text != null && text.enabled && text.alpha > Invisible
                        && !string.IsNullOrEmpty(text.text))
                        _neighbours.Add(Drawn(text, parent));
                // Controls are counted by their whole rect, even where they draw no text.
                foreach (var selectable in child.GetComponentsInChildren<Selectable>(false))
                    if (selectable != null && selectable.enabled)
                        _neighbours.Add(Box(selectable.transform.TryCast<RectTransform>(), parent));
            }
        }

        /// <summary>
        /// The glyphs it prints, not the box it occupies.
        /// </summary>
        private static UiBox Drawn(TMP_Text text, Transform parent)
        {
            var bounds = text.textBounds;
            // A text with no height or no words has nothing to measure, so it takes the fallback
            // box.
            if (bounds.size.y <= 0.01f || string.IsNullOrEmpty(text.text))
            {
                var rect = text.rectTransform.rect;
                // No glyphs: a sliver at its middle, its own text height tall.
                float half = text.fontSize * 0.6f;
                return Corners(text.transform, parent,
                    new Vector3(rect.center.x, rect.center.y - half, 0f),
                    new Vector3(rect.center.x, rect.center.y + half, 0f));
            }
            return Corners(text.transform, parent, bounds.min, bounds.max);
        }

        private static UiBox Box(RectTransform rect, Transform parent)
        {
            // A missing rect gives the default box.
            if (rect == null) return default;
            var r = rect.rect;
            return Corners(rect, parent,
                new Vector3(r.xMin, r.yMin, 0f), new Vector3(r.xMax, r.yMax, 0f));
        }

        /// <summary>The screen the anchor is drawn on, in its box's frame. No canvas means the whole plane.</summary>
        private static UiBox Room(TMP_Text anchor, Transform parent)
        {
            var canvas = anchor.canvas == null ? null : anchor.canvas.rootCanvas;
            var screen = canvas == null ? null : canvas.GetComponent<RectTransform>();
            if (screen == null)
                return new UiBox(float.MinValue / 4f, float.MinValue / 4f, float.MaxValue / 4f, float.MaxValue / 4f);
            return Box(screen, parent);
        }

        private static UiBox Corners(Transform from, Transform parent, Vector3 min, Vector3 max)
        {
            // Bounds are in the text's local space; they go to world space and then into the
            // parent's frame.
            var a = parent.InverseTransformPoint(from.TransformPoint(min));
            var b = parent.InverseTransformPoint(from.TransformPoint(max));
            return new UiBox(a.x, a.y, b.x, b.y);
        }

        private static LineAlign Align(TMP_Text text)
        {
            var alignment = text.horizontalAlignment;
            // Justified and flush text start at the left edge, so they are placed as left-aligned.
            return alignment == HorizontalAlignmentOptions.Left || alignment == HorizontalAlignmentOptions.Justified
                    || alignment == HorizontalAlignmentOptions.Flush
                ? LineAlign.Left
                : alignment == HorizontalAlignmentOptions.Right
                    ? LineAlign.Right : LineAlign.Center;
        }
    }
}
