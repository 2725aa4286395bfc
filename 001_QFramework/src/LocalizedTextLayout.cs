/*
 * Captures a TMP text's font metrics after applying design typography, then on each Apply either
 * restores those metrics or fits the text to one line. English, Japanese and texts with design
 * typography get fitted: auto-sizing is turned off at the captured size. Outside input fields,
 * wrapping is also disabled and the box may widen to its preferred width. Inside a Selectable,
 * that widening is bounded by the Selectable's edges and neighbouring graphics. The widened size
 * and position are recorded so the next Apply can undo them first.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Applies explicit design metrics to fixed-size localized text targets.
/// </summary>
public sealed class LocalizedTextLayout
{
    private readonly TMP_Text target;
    private readonly float fontSize;
    private readonly float minSize;
    private readonly float maxSize;
    private readonly float characterSpacing;
    private readonly bool autoSize;
    private readonly bool wrapping;
    private readonly bool inputText;
    private readonly bool expandStandaloneLabels;
    /// <summary>
    /// A reused buffer, so BoundsIn allocates no array per call.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];
    /// <summary>
    /// Set once a fit has changed auto-size or wrapping, so the restore branch touches those
    /// settings only after a fit.
    /// </summary>
    private bool fitted;
    private bool expanded;
    /// <summary>
    /// The previous values are the rect before the last widening; the expanded values are the rect
    /// right after it, compared later to detect outside changes.
    /// </summary>
    private Vector2 previousSize;
    private Vector2 previousPosition;
    private Vector2 expandedSize;
    private Vector2 expandedPosition;

    public LocalizedTextLayout(TMP_Text text, bool expandStandaloneLabels = true)
    {
        // Typography is applied before the snapshot, so the stored metrics are the design metrics.
        UiDesignMetrics.ApplyTypography(text);
        target = text;
        this.expandStandaloneLabels = expandStandaloneLabels;
        fontSize = text.fontSize;
        minSize = text.fontSizeMin;
        maxSize = text.fontSizeMax;
        autoSize = text.enableAutoSizing;
        wrapping = text.enableWordWrapping;
        characterSpacing = text.characterSpacing;
        // Text inside an input field, inactive parents included, is only resized, never unwrapped
        // or widened.
        inputText = text.GetComponentInParent<TMP_InputField>(true) != null;
    }

    public void Apply(string locale)
    {
        // Any earlier widening is undone first, so every measurement below starts from the
        // unexpanded rect.
        RestoreOwnedWidth();
        // English means exactly "en", or any locale starting with "en-" in any case; "EN-US"
        // counts as English, but "EN" alone does not.
        bool english = locale == "en" || (locale != null && locale.StartsWith("en-", System.StringComparison.OrdinalIgnoreCase));
        if (!english && locale != "ja" && !UiDesignMetrics.HasTypography(target))
        {
            target.characterSpacing = characterSpacing;
            if (!fitted) return;
            target.enableAutoSizing = autoSize;
            target.fontSizeMin = minSize;
            target.fontSizeMax = maxSize;
            target.fontSize = fontSize;
            target.enableWordWrapping = wrapping;
            fitted = false;
            return;
        }

        // English never gets positive tracking: a spacing of 3 becomes 0, while -1 stays -1.
        target.characterSpacing = english ? Mathf.Min(0f, characterSpacing) : characterSpacing;
        RectTransform rect = target.rectTransform;
        ContentSizeFitter fitter = target.GetComponent<ContentSizeFitter>();
        bool verticalContent = fitter != null && fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained;
        // A fixed box is no taller than 1.8 times the captured size; at 20 pt that means heights
        // greater than 0 and up to 36.
        bool fixedBox = rect.rect.height > 0f && rect.rect.height <= fontSize * 1.8f;
        // Tall or vertically fitted boxes are left unchanged unless they sit in an input field.
        if (!inputText && (!fixedBox || verticalContent)) return;

        target.enableAutoSizing = false;
        target.fontSize = fontSize;
        if (!inputText)
        {
            target.enableWordWrapping = false;
            ExpandWidth(fitter);
        }
        fitted = true;
    }

    private void RestoreOwnedWidth()
    {
        RectTransform rect = target.rectTransform;
        // The rect is reverted only if it still has exactly the size and position set here; if
        // other code moved it since, that change is kept.
        if (expanded && rect.sizeDelta == expandedSize && rect.anchoredPosition == expandedPosition)
        {
            rect.sizeDelta = previousSize;
            rect.anchoredPosition = previousPosition;
        }
        expanded = false;
    }

    private Rect BoundsIn(RectTransform rect, RectTransform owner)
    {
        // Returns the axis-aligned bounds of the four world corners in owner space, so rotation or
        // scaling between the two rects enlarges the box.
        rect.GetWorldCorners(corners);
        Vector2 min = owner.InverseTransformPoint(corners[0]);
        Vector2 max = min;
        for (int index = 1; index < 4; index++)
        {
            Vector2 point = owner.InverseTransformPoint(corners[index]);
            min = Vector2.Min(min, point);
            max = Vector2.Max(max, point);
        }
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    private void ExpandWidth(ContentSizeFitter fitter)
    {
        RectTransform rect = target.rectTransform;
        Selectable button = target.GetComponentInParent<Selectable>(true);
        RectTransform owner = button != null ? button.transform as RectTransform : null;
        // A label that is itself the Selectable has no separate container to fit into.
        if (owner == rect) return;
        // Standalone labels widen only when allowed, and only when no horizontal fitter and no
        // active parent LayoutGroup controls their width.
        if (owner == null && (!expandStandaloneLabels || HasDrivenLayout(rect, fitter))) return;

        // An unbounded preferred width is the single-line width of the whole text; button labels
        // also add their left and right margins.
        float preferred = target.GetPreferredValues(target.text, float.PositiveInfinity, float.PositiveInfinity).x;
        if (owner != null) preferred += target.margin.x + target.margin.z;
        if (preferred <= rect.rect.width + 0.5f) return;

        bool centered = target.horizontalAlignment == HorizontalAlignmentOptions.Center;
        bool alignedRight = target.horizontalAlignment == HorizontalAlignmentOptions.Right;
        // pivotX is the edge the alignment holds still: left-aligned text grows rightward,
        // right-aligned text grows leftward, and centred text grows both ways.
        float pivotX = centered ? 0.5f : alignedRight ? 1f : 0f;
        float desiredWidth = preferred + 2f;
        // Inside a button, the width is capped by the free space; if the cap is no wider than the
        // current rect, nothing changes.
        if (owner != null) desiredWidth = Mathf.Min(desiredWidth, GetAvailableButtonWidth(button, owner, centered, alignedRight));
        if (desiredWidth <= rect.rect.width + 0.5f) return;

        previousSize = rect.sizeDelta;
        previousPosition = rect.anchoredPosition;
        float delta = desiredWidth - rect.rect.width;
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, desiredWidth);
        // Example: pivot 0.5, left-aligned (pivotX 0), delta 40 and scale 1 move the rect 20 to
        // the right, so its left edge stays put.
        rect.anchoredPosition += Vector2.right * (delta * (rect.pivot.x - pivotX) * rect.localScale.x);
        expandedSize = rect.sizeDelta;
        expandedPosition = rect.anchoredPosition;
        expanded = true;
    }

    private bool HasDrivenLayout(RectTransform rect, ContentSizeFitter fitter)
    {
        if (fitter != null && fitter.horizontalFit != ContentSizeFitter.FitMode.Unconstrained) return true;
        // A parent LayoutGroup counts only when it is active and enabled, and not when the text's
        // LayoutElement ignores layout.
        LayoutGroup group = rect.parent != null ? rect.parent.GetComponent<LayoutGroup>() : null;
        if (group == null || !group.isActiveAndEnabled) return false;
        LayoutElement element = target.GetComponent<LayoutElement>();
        return element == null || !element.ignoreLayout;
    }

    private float GetAvailableButtonWidth(Selectable button, RectTransform owner,
        bool centered, bool alignedRight)
    {
        RectTransform rect = target.rectTransform;
        Rect bounds = BoundsIn(rect, owner);
        // The ratio of owner units to text units, floored to avoid dividing by zero.
        float scale = bounds.width / Mathf.Max(0.001f, rect.rect.width);
        float left = owner.rect.xMin + 8f;
        float right = owner.rect.xMax - 8f;
        // Each other graphic that overlaps the text's vertical band by more than 2 units narrows
        // the free span on its side, leaving a 4-unit gap. The target graphic, the text's own
        // ancestors and children, and graphics spanning at least 80% of the owner's width are
        // skipped.
        Graphic[] graphics = button.GetComponentsInChildren<Graphic>();
        for (int index = 0; index < graphics.Length; index++)
        {
            Graphic graphic = graphics[index];
            if (graphic == target || graphic == button.targetGraphic || graphic.transform.IsChildOf(rect.transform) || rect.transform.IsChildOf(graphic.transform)) continue;
            Rect other = BoundsIn(graphic.rectTransform, owner);
            if (other.width >= owner.rect.width * 0.8f) continue;
            float overlap = Mathf.Min(other.yMax, bounds.yMax) - Mathf.Max(other.yMin, bounds.yMin);
            if (overlap <= 2f) continue;
            // A graphic that straddles the text's centre limits neither side.
            if (other.xMax <= bounds.center.x) left = Mathf.Max(left, other.xMax + 4f);
            else if (other.xMin >= bounds.center.x) right = Mathf.Min(right, other.xMin - 4f);
        }
        // Centred text gets twice the nearer side's distance; for example, centre 0, left -60 and
        // right 100 give 120.
        float available = centered ? 2f * Mathf.Min(bounds.center.x - left, right - bounds.center.x)
            : alignedRight ? bounds.xMax - left : right - bounds.xMin;
        return available / Mathf.Max(0.001f, scale);
    }
}
