/*
 * Keeps the shared main-panel window frame: a normal (restored) scale, size, size delta and
 * anchored position, plus the current values and a maximized flag. OnInit resets everything to
 * neutral defaults, then reloads the last saved frame from setting storage. InitializeDefault
 * fills in a fallback only when nothing was loaded. UpdateState validates its input, skips
 * unchanged input, then stores the values, persists the normal values as JSON and raises Changed.
 */
using System;
using UnityEngine;
using QFramework;

public class MainPanelWindowFrameModel : AbstractModel
{
    const string StorageKey = "Window_SharedFrame_v1";

    /// <summary>
    /// Only the normal values and the maximized flag are written; the current values are rebuilt on
    /// load. Version must stay 1 or LoadState rejects the entry.
    /// </summary>
    [Serializable]
    sealed class SavedFrame
    {
        public int Version = 1;
        public bool Maximized;
        public Vector3 Scale;
        public Vector2 Size;
        public Vector2 SizeDelta;
        public Vector2 Position;
    }

    ISettingStorage mStorage;
    public event Action Changed;

    /// <summary>
    /// False until a valid save is loaded or UpdateState succeeds. InitializeDefault relies on it
    /// so that it does not overwrite a restored frame.
    /// </summary>
    public bool HasState { get; private set; }
    public Vector3 NormalScale { get; private set; }
    public Vector2 NormalSize { get; private set; }
    public Vector2 NormalSizeDelta { get; private set; }
    public Vector2 NormalAnchoredPos { get; private set; }
    public Vector3 CurrentScale { get; private set; }
    public Vector2 CurrentSize { get; private set; }
    public Vector2 CurrentAnchoredPos { get; private set; }
    public bool IsMaximized { get; private set; }

    protected override void OnInit()
    {
        HasState = false;
        NormalScale = Vector3.one;
        NormalSize = Vector2.zero;
        NormalSizeDelta = Vector2.zero;
        NormalAnchoredPos = Vector2.zero;
        CurrentScale = Vector3.one;
        CurrentSize = Vector2.zero;
        CurrentAnchoredPos = Vector2.zero;
        IsMaximized = false;
        // Storage must be fetched before LoadState, which reads through mStorage and loads nothing
        // when it is null.
        mStorage = this.GetUtility<ISettingStorage>();
        LoadState();
    }

    public void InitializeDefault()
    {
        if (HasState)
            return;

        // Example: half scale (0.5, 0.5, 1) with a 1920x1080 size at the origin, not maximized.
        // The same size also serves as the normal size delta.
        var defaultScale = new Vector3(0.5f, 0.5f, 1f);
        var defaultSize = new Vector2(1920, 1080);
        UpdateState(defaultScale, defaultSize, Vector2.zero,
                    defaultScale, defaultSize, defaultSize, Vector2.zero, false);
    }

    public void UpdateState(Vector3 currentScale, Vector2 currentSize, Vector2 currentAnchoredPos,
                            Vector3 normalScale, Vector2 normalSize, Vector2 normalSizeDelta, Vector2 normalAnchoredPos, bool isMaximized)
    {
        // Any non-finite value, or any size or scale component of zero or below, throws before
        // state changes, so a rejected call leaves the model and storage as they were.
        if (!ValidPositive(currentSize.x) || !ValidPositive(currentSize.y)
            || !ValidPositive(normalSize.x) || !ValidPositive(normalSize.y)
            || !ValidPositive(currentScale.x) || !ValidPositive(currentScale.y) || !ValidPositive(currentScale.z)
            || !ValidPositive(normalScale.x) || !ValidPositive(normalScale.y) || !ValidPositive(normalScale.z)
            || !Finite(currentAnchoredPos.x) || !Finite(currentAnchoredPos.y)
            || !Finite(normalAnchoredPos.x) || !Finite(normalAnchoredPos.y)
            || !Finite(normalSizeDelta.x) || !Finite(normalSizeDelta.y))
        {
            throw new ArgumentException("Window frame must have finite positions and positive sizes/scales.");
        }
        // Identical input returns early without saving or raising Changed. Unity's vector ==
        // tolerates tiny differences, so near-identical frames are skipped too.
        if (HasState &&
            CurrentScale == currentScale && CurrentSize == currentSize &&
            CurrentAnchoredPos == currentAnchoredPos && NormalScale == normalScale &&
            NormalSize == normalSize && NormalSizeDelta == normalSizeDelta &&
            NormalAnchoredPos == normalAnchoredPos && IsMaximized == isMaximized) return;

        HasState = true;
        CurrentScale = currentScale;
        CurrentSize = currentSize;
        CurrentAnchoredPos = currentAnchoredPos;
        NormalScale = normalScale;
        NormalSize = normalSize;
        NormalSizeDelta = normalSizeDelta;
        NormalAnchoredPos = normalAnchoredPos;
        IsMaximized = isMaximized;
        SaveState();
        Changed?.Invoke();
    }

    void LoadState()
    {
        var json = mStorage?.Load(StorageKey, string.Empty);
        if (string.IsNullOrEmpty(json))
            return;
        try
        {
            var saved = JsonUtility.FromJson<SavedFrame>(json);
            // A missing, mismatched or out-of-range entry is ignored, which keeps the OnInit
            // defaults and leaves HasState false.
            if (saved == null || saved.Version != 1
                || !ValidPositive(saved.Scale.x) || !ValidPositive(saved.Scale.y) || !ValidPositive(saved.Scale.z)
                || !ValidPositive(saved.Size.x) || !ValidPositive(saved.Size.y)
                || !Finite(saved.SizeDelta.x) || !Finite(saved.SizeDelta.y)
                || !Finite(saved.Position.x) || !Finite(saved.Position.y))
            {
                return;
            }
            NormalScale = saved.Scale;
            NormalSize = saved.Size;
            NormalSizeDelta = saved.SizeDelta;
            NormalAnchoredPos = saved.Position;
            // A maximized frame restores with scale one at the origin, while the normal values are
            // kept for un-maximizing. Example: saved Scale (0.8, 0.8, 1) and Position (100, 50)
            // with Maximized give CurrentScale (1, 1, 1) and CurrentAnchoredPos zero. In both
            // cases the current size takes the normal size.
            CurrentScale = saved.Maximized ? Vector3.one : NormalScale;
            CurrentSize = NormalSize;
            CurrentAnchoredPos = saved.Maximized ? Vector2.zero : NormalAnchoredPos;
            IsMaximized = saved.Maximized;
            // Loading does not raise Changed, so listeners read the properties directly after
            // init.
            HasState = true;
        }
        catch (ArgumentException)
        {
            // JsonUtility raises ArgumentException for malformed JSON. The warning is logged and
            // the defaults stay in place.
            Debug.LogWarning("[WindowFrame] 窗口记忆无效，将使用默认布局。");
        }
    }

    void SaveState()
    {
        mStorage?.Save(StorageKey, JsonUtility.ToJson(new SavedFrame
        {
            Maximized = IsMaximized,
            Scale = NormalScale,
            Size = NormalSize,
            SizeDelta = NormalSizeDelta,
            Position = NormalAnchoredPos
        }));
    }

    static bool ValidPositive(float value)
    {
        return Finite(value) && value > 0f;
    }

    static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
