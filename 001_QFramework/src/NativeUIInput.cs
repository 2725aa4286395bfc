/*
 * A lightweight value that routes input queries either to the native window hosting a UI owner or
 * to Unity's global Input, Screen and EventSystem. For picks the window once, and each member then
 * branches on whether that window is null. SyncImePosition uses the same branches to place the IME
 * composition window at the caret of a focused TMP input field, converted into the coordinates the
 * chosen backend expects.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using ObviTro.NativeWindows;

/// <summary>
/// UIKit input access that follows the native pet WndProc when a UI owner says
/// it belongs to that window, while preserving Unity input everywhere else.
/// </summary>
public readonly struct NativeUIInput
{
    /// <summary>
    /// Null means the owner is outside the native UIKit window, and Unity input is used.
    /// </summary>
    private readonly NativeCameraWindow mWindow;

    private NativeUIInput(NativeCameraWindow window) { mWindow = window; }

    public static NativeUIInput For(Component owner)
    {
        // The window is decided at creation; if the owner later moves between windows, a fresh
        // value from For is needed.
        return new NativeUIInput(NativeUIKitWindow.Contains(owner)
            ? NativeUIKitWindow.Current.Transport : null);
    }

    public bool isFocused
    {
        get { return mWindow != null ? mWindow.IsForeground : Application.isFocused; }
    }

    public Vector3 mousePosition
    {
        get { return mWindow != null ? (Vector3)mWindow.PointerPosition : Input.mousePosition; }
    }

    public Vector2 mouseScrollDelta
    {
        get { return mWindow != null ? mWindow.ScrollDelta : Input.mouseScrollDelta; }
    }

    public float width
    {
        get { return mWindow != null ? mWindow.RenderSize.x : Screen.width; }
    }

    public float height
    {
        get { return mWindow != null ? mWindow.RenderSize.y : Screen.height; }
    }

    public float pixelsPerDip
    {
        get
        {
            return mWindow != null
                ? mWindow.RenderPixelsPerDip
                : WindowDisplayMetrics.DesktopDpiScale;
        }
    }

    /// <summary>
    /// The native window only tracks left (0) and right (1) buttons, so any other index reads false
    /// there while Unity still answers it. GetMouseButtonUp and GetMouseButton follow the same
    /// rule.
    /// </summary>
    public bool GetMouseButtonDown(int button)
    {
        if (mWindow == null) return Input.GetMouseButtonDown(button);
        if (button == 0) return mWindow.MouseDown;
        return button == 1 && mWindow.RightMouseDown;
    }

    public bool GetMouseButtonUp(int button)
    {
        if (mWindow == null) return Input.GetMouseButtonUp(button);
        if (button == 0) return mWindow.MouseUp;
        return button == 1 && mWindow.RightMouseUp;
    }

    public bool GetMouseButton(int button)
    {
        if (mWindow == null) return Input.GetMouseButton(button);
        if (button == 0) return mWindow.MouseHeld;
        return button == 1 && mWindow.RightMouseHeld;
    }

    public bool GetKeyDown(KeyCode key)
    {
        return mWindow != null ? mWindow.GetKeyDown(key) : Input.GetKeyDown(key);
    }

    public bool GetKeyUp(KeyCode key)
    {
        return mWindow != null ? mWindow.GetKeyUp(key) : Input.GetKeyUp(key);
    }

    public bool GetKey(KeyCode key)
    {
        return mWindow != null ? mWindow.GetKey(key) : Input.GetKey(key);
    }

    public void SyncImePosition(TMP_InputField field)
    {
        // There is nothing to place unless both the input source and the field have focus and the
        // field is editable and active.
        if (!isFocused || !field.isFocused || field.readOnly
            || !field.isActiveAndEnabled)
        {
            return;
        }
        // Native input that is suspended, or a closed window, gets no IME update.
        if (mWindow != null
            && (NativeCameraWindow.InputSuspended || !mWindow.IsOpen))
        {
            return;
        }

        var text = field.textComponent;
        var canvas = text.canvas;
        if (canvas == null)
        {
            return;
        }
        // Overlay canvases convert with a null camera. Other render modes need the canvas camera
        // and are skipped without one.
        var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null
            : canvas.worldCamera;
        if (canvas.renderMode != RenderMode.ScreenSpaceOverlay
            && camera == null)
        {
            return;
        }

        // Refreshes the mesh first so textInfo matches the current text before character geometry
        // is read.
        if (text.havePropertiesChanged)
        {
            text.ForceMeshUpdate(false, false);
        }

        var textInfo = text.textInfo;
        // With no characters, the caret sits at the bottom-left corner of the text rect and the
        // field's font size serves as the line height.
        var local = (Vector3)text.rectTransform.rect.min;
        var fontSize = text.fontSize;
        if (textInfo.characterCount > 0)
        {
            // The caret may sit after the last character. With 5 characters and caret 5, index 5
            // reads character 4 and uses its xAdvance; caret 2 uses the origin of character 2. The
            // line height spans the character's ascender to descender, with a minimum of 1.
            var index = Mathf.Clamp(
                field.caretPosition,
                0,
                textInfo.characterCount);
            var character = textInfo.characterInfo[
                Mathf.Min(index, textInfo.characterCount - 1)];
            local = new Vector3(index < textInfo.characterCount
                    ? character.origin
                    : character.xAdvance,
                character.descender,
                0f);
            fontSize = Mathf.Max(1f, character.ascender - character.descender);
        }

        // Clamping into the viewport keeps the IME on the visible area when the caret is scrolled
        // out of view.
        var viewport = field.textViewport;
        var world = text.rectTransform.TransformPoint(local);
        var point = viewport.InverseTransformPoint(world);
        point.x = Mathf.Clamp(point.x, viewport.rect.xMin, viewport.rect.xMax);
        point.y = Mathf.Clamp(point.y, viewport.rect.yMin, viewport.rect.yMax);
        var clippedScreen = RectTransformUtility.WorldToScreenPoint(
            camera,
            viewport.TransformPoint(point));
        var linePixels = RectTransformUtility.WorldToScreenPoint(
            camera,
            text.rectTransform.TransformPoint(local + Vector3.up * fontSize));
        // Screen y runs upward from the bottom, so it is flipped against the source height: with
        // height 1080 and screen y 200, the IME gets y 880.
        var imePosition = new Vector2(clippedScreen.x, height - clippedScreen.y);

        // The native window also receives the line height in screen pixels: the vertical distance
        // between the caret point and a point one font size above it, at least 1.
        if (mWindow != null)
        {
            mWindow.SetImePosition(
                imePosition,
                Mathf.Max(1f, Mathf.Abs(linePixels.y - clippedScreen.y)));
        }
        else
        {
            Input.compositionCursorPos = imePosition;
        }
    }

    public void RaycastAll(PointerEventData pointer,
                           System.Collections.Generic.List<RaycastResult> hits)
    {
        // Native windows do their own raycast; otherwise the current EventSystem casts across all
        // raycasters.
        if (mWindow != null) { mWindow.RaycastAt(pointer, hits); }
        else EventSystem.current.RaycastAll(pointer, hits);
    }
}
