/*
 * Swaps sprites and tints graphics on a TMP input field between a normal and an editing look,
 * following the field's select and deselect events. OnEnable caches the field, hooks the events
 * and applies the look that matches current focus. OnDisable unhooks them and forces the normal
 * look. Both appliers go through ShouldUseEditingVisual, so a selected field that is inactive or
 * not interactable keeps the normal look.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(TMP_InputField))]
public class InputTmpLaunch : MonoBehaviour
{
    /// <summary>
    /// One image and the two sprites it alternates between; a null sprite for the wanted state
    /// leaves the image's current sprite as it is.
    /// </summary>
    [Serializable]
    private class ImageEntry
    {
        public Image image;
        public Sprite normalSprite;
        public Sprite editingSprite;
    }

    [Serializable]
    private class ColorEntry
    {
        public Graphic graphic;
        /// <summary>
        /// Channel values from 0 to 255 are divided by 255 into Unity's 0–1 range, so an entry left
        /// unedited still has a fixed color pair.
        /// </summary>
        public Color normalColor = new Color(62f / 255f, 58f / 255f, 78f / 255f, 1f);
        public Color editingColor = new Color(94f / 255f, 89f / 255f, 112f / 255f, 1f);
    }

    [SerializeField]
    private ImageEntry[] mImageEntries;
    [SerializeField]
    private ColorEntry[] mColorEntries;

    /// <summary>
    /// Filled lazily by EnsureInputField; RequireComponent keeps a TMP_InputField on the same
    /// object.
    /// </summary>
    private TMP_InputField mInputField;

    private void OnEnable()
    {
        EnsureInputField();
        RegisterInputEvents();
        // Reading isFocused lets a field that is already focused when the component is enabled
        // start in the editing look instead of waiting for the next select event.
        ApplyVisualState(IsEditingState());
    }

    private void OnDisable()
    {
        UnregisterInputEvents();
        // Resetting here keeps a disabled component from leaving the editing sprites and colors
        // behind.
        ApplyVisualState(false);
    }

    private void EnsureInputField()
    {
        if (mInputField == null)
        {
            mInputField = GetComponent<TMP_InputField>();
        }
    }

    private void RegisterInputEvents()
    {
        if (mInputField == null)
        {
            return;
        }

        // Removing before adding keeps repeated OnEnable calls from registering each handler
        // twice, since UnityEvent listeners stack.
        mInputField.onSelect.RemoveListener(OnInputSelected);
        mInputField.onDeselect.RemoveListener(OnInputDeselected);
        mInputField.onSelect.AddListener(OnInputSelected);
        mInputField.onDeselect.AddListener(OnInputDeselected);
    }

    private void UnregisterInputEvents()
    {
        if (mInputField == null)
        {
            return;
        }

        mInputField.onSelect.RemoveListener(OnInputSelected);
        mInputField.onDeselect.RemoveListener(OnInputDeselected);
    }

    private void OnInputSelected(string value)
    {
        ApplyVisualState(true);
    }

    private void OnInputDeselected(string value)
    {
        ApplyVisualState(false);
    }

    private bool IsEditingState()
    {
        return mInputField != null && mInputField.isFocused;
    }

    private bool ShouldUseEditingVisual(bool isEditing)
    {
        // Example: a selected but non-interactable field gives isEditing true and interactable
        // false, so the result is false and the normal visuals stay.
        return isEditing && mInputField != null && mInputField.isActiveAndEnabled && mInputField.interactable;
    }

    private void ApplyVisualState(bool isEditing)
    {
        bool useEditingVisual = ShouldUseEditingVisual(isEditing);
        ApplyImageSprites(useEditingVisual);
        ApplyGraphicColors(useEditingVisual);
    }

    private void ApplyImageSprites(bool useEditing)
    {
        if (mImageEntries == null)
        {
            return;
        }

        for (int i = 0; i < mImageEntries.Length; i++)
        {
            ImageEntry entry = mImageEntries[i];
            if (entry == null || entry.image == null)
            {
                continue;
            }

            Sprite targetSprite = useEditing ? entry.editingSprite : entry.normalSprite;
            if (targetSprite == null)
            {
                continue;
            }

            // Assigns only when different, so repeated calls with the same state leave the image
            // untouched.
            if (entry.image.sprite != targetSprite)
            {
                entry.image.sprite = targetSprite;
            }
        }
    }

    private void ApplyGraphicColors(bool useEditing)
    {
        if (mColorEntries == null)
        {
            return;
        }

        for (int i = 0; i < mColorEntries.Length; i++)
        {
            ColorEntry entry = mColorEntries[i];
            if (entry == null || entry.graphic == null)
            {
                continue;
            }

            // Colors have no null case, unlike sprites, so every entry with a graphic gets one of
            // its two colors.
            Color targetColor = useEditing ? entry.editingColor : entry.normalColor;
            if (entry.graphic.color != targetColor)
            {
                entry.graphic.color = targetColor;
            }
        }
    }
}
