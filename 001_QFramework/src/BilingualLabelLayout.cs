/*
 * Positions a translated title and its English subtitle for the displayed language. The
 * constructor captures the title's starting position and width, and whether the subtitle starts
 * active. Apply reads only those captured values, so switching languages back and forth returns
 * the title to its authored layout instead of drifting. For English the subtitle is hidden.
 * Optionally the title is also widened to fit its row and moved down to the midpoint between the
 * two authored labels.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Updates a native-label plus English-subtitle pair for the displayed language; the
/// subtitle is hidden while English is shown.
/// </summary>
public sealed class BilingualLabelLayout
{
    private readonly TMP_Text title;
    private readonly TMP_Text subtitle;
    private readonly Vector2 authoredPosition;
    private readonly bool authoredSubtitleActive;
    private readonly bool centerTitle;
    private readonly bool fitTitleWidth;
    private readonly float authoredWidth;
    private readonly RectTransform widthOwner;
    private readonly float singleTitleY;

    public BilingualLabelLayout(TMP_Text title, TMP_Text subtitle, bool centerTitle = false,
        bool fitTitleWidth = false, RectTransform widthOwner = null)
    {
        this.title = title;
        this.subtitle = subtitle;
        this.centerTitle = centerTitle;
        this.fitTitleWidth = fitTitleWidth;
        this.widthOwner = widthOwner;
        authoredPosition = title.rectTransform.anchoredPosition;
        authoredWidth = title.rectTransform.rect.width;
        // A subtitle that starts inactive stays hidden for every language; Apply can only hide a
        // subtitle that starts active.
        authoredSubtitleActive = subtitle.gameObject.activeSelf;
        // Preserve the authored midpoint of the label and its English subtitle instead
        // of hard-coding a button height or row spacing.
        singleTitleY = (authoredPosition.y + subtitle.rectTransform.anchoredPosition.y) * 0.5f;
    }

    public void Apply(LanguageType language)
    {
        bool english = language == LanguageType.English;
        subtitle.gameObject.SetActive(authoredSubtitleActive && !english);
        if (fitTitleWidth)
        {
            // Restore the authored width for every other locale so longer native strings
            // retain their designed wrapping.
            if (english) FitInsideNavigationRow();
            else
            {
                title.rectTransform.SetSizeWithCurrentAnchors(
                    RectTransform.Axis.Horizontal, authoredWidth);
                // Only x is restored here, because the centering step below owns y.
                Vector2 restored = title.rectTransform.anchoredPosition;
                restored.x = authoredPosition.x;
                title.rectTransform.anchoredPosition = restored;
            }
        }
        if (!centerTitle) return;

        Vector2 target = title.rectTransform.anchoredPosition;
        target.y = english ? singleTitleY : authoredPosition.y;
        title.rectTransform.anchoredPosition = target;
    }

    private void FitInsideNavigationRow()
    {
        Selectable owner = title.GetComponentInParent<Selectable>(true);
        // An explicit widthOwner wins over the nearest Selectable ancestor, inactive ones
        // included; with neither, the title keeps its width.
        RectTransform row = widthOwner != null ? widthOwner
            : owner != null ? owner.transform as RectTransform : null;
        if (row == null) return;

        RectTransform rect = title.rectTransform;
        float left = row.InverseTransformPoint(rect.TransformPoint(
            new Vector3(rect.rect.xMin, 0f, 0f))).x;
        float scale = row.InverseTransformVector(rect.TransformVector(
            Vector3.right)).magnitude;
        // The space from the title's left edge to 8 units inside the row's right edge, converted
        // to title units by the relative scale. Example: xMax 200, left 50, scale 0.5 gives
        // (200-8-50)/0.5 = 284.
        float available = (row.rect.xMax - 8f - left) / Mathf.Max(0.001f, scale);
        // The title is never narrower than its authored width; otherwise it takes the preferred
        // text width plus 2, capped by the available space.
        float desired = Mathf.Max(authoredWidth,
            Mathf.Min(title.GetPreferredValues().x + 2f, available));
        float delta = desired - rect.rect.width;
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, desired);
        Vector2 position = rect.anchoredPosition;
        // Shifting by delta times pivot keeps the left edge fixed: with pivot 0.5, delta 40 and
        // scale 1, the centre moves 20 to the right.
        position.x += delta * rect.pivot.x * rect.localScale.x;
        rect.anchoredPosition = position;
    }
}
