/*
 * Moves the UIKit root's camera and canvases into a separate native window, while the pet camera
 * keeps rendering alone to the desktop window. Attach saves the original culling masks and canvas
 * scale settings, then reconfigures both URP cameras, swaps each GraphicRaycaster for a
 * NativeWindowRaycaster adapter and opens the NativeCameraWindow transport. On each LateUpdate,
 * the canvas is rescaled to the transport's render size, raycasters are re-synced and the window
 * is shown or hidden by counting visible panels. If Open throws or the transport raises Failed,
 * RestoreSingleWindow reverts Attach and destroys both components. Current is set only after Open
 * succeeds.
 */
using Kirurobo;
using QFramework;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using ObviTro.NativeWindows;

/// <summary>
/// Moves UIKit's panels into a separate native window while the pet keeps the
/// desktop window. If the native transport fails, the single Unity window is restored.
/// </summary>
public sealed class NativeUIKitWindow : MonoBehaviour
{
    /// <summary>
    /// Reused buffer that each refresh refills with every raycaster under the root, inactive ones
    /// included.
    /// </summary>
    List<UnityEngine.UI.GraphicRaycaster> mRaycasters = new List<UnityEngine.UI.GraphicRaycaster>();

    /// <summary>
    /// Maps each replaced GraphicRaycaster to its adapter, so a raycaster is converted only once
    /// and RestoreSingleWindow can undo each pair.
    /// </summary>
    readonly Dictionary<UnityEngine.UI.GraphicRaycaster, NativeWindowRaycaster> mAdapters =
        new Dictionary<UnityEngine.UI.GraphicRaycaster, NativeWindowRaycaster>();

    /// <summary>
    /// Dead dictionary keys are collected here first because mAdapters cannot be modified while it
    /// is being enumerated.
    /// </summary>
    readonly List<UnityEngine.UI.GraphicRaycaster> mRemoved =
        new List<UnityEngine.UI.GraphicRaycaster>();

    readonly List<UIPanel> mPanels = new List<UIPanel>();
    /// <summary>
    /// Panels that were active when ExitPanelMode ran. They are left out of the visible count until
    /// they are deactivated or destroyed, or until Show clears the set, so panels left open under
    /// the host do not reopen the window.
    /// </summary>
    readonly HashSet<UIPanel> mPanelsAtHostExit = new HashSet<UIPanel>();
    /// <summary>
    /// -1 means no count has been taken yet, so the first LateUpdate always triggers either a Hide
    /// (count 0) or a Show (count above 0).
    /// </summary>
    int mVisiblePanels = -1;
    /// <summary>
    /// Non-null while a host is in panel mode; a close request from the window then goes to this
    /// callback instead of closing the panels.
    /// </summary>
    Action mPanelCloseRequested;
    QFramework.UIRoot mRoot;
    Camera mPetCamera;
    /// <summary>
    /// The original culling masks are saved before Attach changes them, and RestoreSingleWindow
    /// writes them back.
    /// </summary>
    int mPetMask;
    int mUiMask;
    /// <summary>
    /// Makes RestoreSingleWindow run once, and stops LateUpdate and the content refresh from
    /// touching the root afterwards.
    /// </summary>
    bool mRestoring;
    CanvasScaler.ScaleMode mOriginalScaleMode;
    float mOriginalScaleFactor;

    public static NativeUIKitWindow Current { get; private set; }
    public static event Action<UnityEngine.UI.Button> ButtonClicked;
    /// <summary>
    /// True only in a Windows player that was not started with the -obvitro-single-window argument.
    /// </summary>
    public static bool Requested
    {
        get
        {
            return Application.platform == RuntimePlatform.WindowsPlayer &&
                   System.Array.IndexOf(Environment.GetCommandLineArgs(),
                       "-obvitro-single-window") < 0;
        }
    }
    public NativeCameraWindow Transport { get; private set; }
    readonly List<Transform> mUiTransforms = new List<Transform>();
    readonly List<Canvas> mUiCanvases = new List<Canvas>();

    public bool Owns(Component component)
    {
        // Transform.IsChildOf also returns true for the transform itself, so components on the
        // root object count as owned.
        return component != null && component.transform.IsChildOf(transform);
    }

    public static bool Contains(Component component)
    {
        // Stays false until Attach has finished, because Current is assigned last.
        return Current != null && Current.Owns(component);
    }

    public static bool TryInitialize(Camera petCamera, QFramework.UIRoot root)
    {
        // In the editor, or when the split is not requested, the caller keeps the single window.
        if (!Requested || Application.isEditor)
        {
            return false;
        }

        try
        {
            // If Attach fails after Open, RestoreSingleWindow has already undone the setup, so
            // returning false leaves the single window in use.
            Attach(petCamera, root);
            return true;
        }
        catch (Exception error)
        {
            Debug.LogException(error);
            return false;
        }
    }

    public static NativeUIKitWindow Attach(
        Camera petCamera,
        QFramework.UIRoot root,
        int width = 1280,
        int height = 720)
    {
        // A second call returns the existing instance and ignores the new arguments.
        if (Current != null)
        {
            return Current;
        }

        if (root == null || root.UICamera == null || root.Canvas == null ||
            root.CanvasScaler == null || petCamera == null ||
            EventSystem.current == null)
        {
            throw new InvalidOperationException(
                "[NativeUIKit] Pet camera, UIRoot camera/canvas and EventSystem are required.");
        }

        if (petCamera == root.UICamera)
        {
            throw new InvalidOperationException(
                "[NativeUIKit] Two distinct cameras are required.");
        }

        // The component is added to the root object so that Owns covers the whole UIKit hierarchy.
        var owner = root.gameObject.AddComponent<NativeUIKitWindow>();
        owner.mRoot = root;
        owner.mPetCamera = petCamera;
        owner.mPetMask = petCamera.cullingMask;
        owner.mUiMask = root.UICamera.cullingMask;
        owner.mOriginalScaleMode = root.CanvasScaler.uiScaleMode;
        owner.mOriginalScaleFactor = root.CanvasScaler.scaleFactor;
        // The scale mode and factor are saved first, then the mode is switched to constant pixel
        // size so RefreshCanvasScale can set scaleFactor directly.
        root.CanvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        owner.Transport = root.gameObject.AddComponent<NativeCameraWindow>();

        var uiData = root.UICamera.GetUniversalAdditionalCameraData();
        // If the UI camera was the base and the pet camera was stacked on it, the pet is removed
        // from that stack before it becomes its own base camera.
        if (uiData.renderType == CameraRenderType.Base)
        {
            uiData.cameraStack.Remove(petCamera);
        }

        var petData = petCamera.GetUniversalAdditionalCameraData();
        petData.renderType = CameraRenderType.Base;
        petData.cameraStack.Clear();
        petData.renderPostProcessing = false;
        // The pet camera clears to a fully transparent colour, so the desktop window shows only
        // the pet.
        petCamera.clearFlags = CameraClearFlags.SolidColor;
        petCamera.backgroundColor = Color.clear;
        petCamera.allowHDR = false;
        petCamera.allowMSAA = false;
        // Takes the root's layer out of the pet mask and makes the UI camera draw only that layer.
        // Example: with the root on layer 5, bit 32 is cleared from the pet mask and the UI mask
        // becomes 32.
        petCamera.cullingMask &= ~(1 << root.gameObject.layer);
        root.UICamera.cullingMask = 1 << root.gameObject.layer;
        root.ScreenSpaceCameraRenderMode();
        owner.RefreshContentOwnership();
        // Also runs before every canvas render, so panels spawned later get the UIKit layer and
        // camera before they are first drawn.
        Canvas.preWillRenderCanvases += owner.RefreshContentOwnership;
        uiData.renderType = CameraRenderType.Base;
        uiData.cameraStack.Clear();
        uiData.renderPostProcessing = false;
        root.UICamera.clearFlags = CameraClearFlags.SolidColor;
        root.UICamera.backgroundColor = new Color(0.07f, 0.08f, 0.1f, 1f);
        root.UICamera.allowHDR = false;
        root.UICamera.allowMSAA = false;
        owner.RefreshRaycasters();

        // Handlers are attached before Open, so events the transport raises during or after
        // opening reach this instance.
        owner.Transport.CloseRequested += owner.OnCloseRequested;
        owner.Transport.Clicked += owner.OnClicked;
        owner.Transport.Failed += owner.OnTransportFailed;
        try
        {
            owner.Transport.Open(root.UICamera, EventSystem.current, width, height);
        }
        catch
        {
            // RestoreSingleWindow also destroys this component and the transport. Current is still
            // null here, so a later Attach starts fresh.
            owner.RestoreSingleWindow();
            throw;
        }
        // Runs after Open because the scale is derived from the transport's render size.
        owner.RefreshCanvasScale();
        Current = owner;
        Debug.Log("[NativeUIKit] Split ready: pet and pet UI remain on desktop; UIKit uses its own camera/window.");
        return owner;
    }

    public void EnterPanelMode(Action closeRequested)
    {
        mPanelCloseRequested = closeRequested;
        Show();
    }

    public void ExitPanelMode()
    {
        mPanelCloseRequested = null;
        // Only active panels are collected, so panels opened later are not part of the exclusion
        // snapshot.
        mRoot.GetComponentsInChildren(mPanels);
        mPanelsAtHostExit.Clear();
        foreach (var panel in mPanels)
        {
            mPanelsAtHostExit.Add(panel);
        }
        // Setting the count to 0 keeps LateUpdate from hiding the window a second time, but it
        // still shows the window as soon as a new panel becomes visible.
        mVisiblePanels = 0;
        Transport.Hide();
    }

    public void Show()
    {
        // Clearing the snapshot makes every panel count toward visibility again.
        mPanelsAtHostExit.Clear();
        Transport.Show();
    }
    public void Minimize() { Transport.Minimize(); }

    /// <summary>
    /// Shows the native window again after desktop startup when a panel host
    /// is active and the window is open and not minimized.
    /// </summary>
    public void ActivateAfterDesktopStartup()
    {
        if (Transport != null && Transport.IsOpen && !Transport.IsMinimized && mPanelCloseRequested != null)
        {
            Transport.Show();
        }
    }

    public void SetMaximized(bool value) { Transport.SetMaximized(value); }

    void OnClicked(GameObject target)
    {
        // Forwards the click only when the clicked object itself carries a Button. A Button on a
        // parent object is not found.
        if (target != null && target.TryGetComponent(out UnityEngine.UI.Button button))
        {
            ButtonClicked?.Invoke(button);
        }
    }

    void OnCloseRequested()
    {
        if (mPanelCloseRequested != null)
        {
            mPanelCloseRequested();
            return;
        }

        mRoot.GetComponentsInChildren(mPanels);
        // Iterates over a copy of the list. The null check skips panels that have already been
        // destroyed.
        foreach (var panel in mPanels.ToArray())
        {
            if (panel != null)
            {
                UIKit.ClosePanel(panel);
            }
        }
        Transport.Hide();
    }

    void LateUpdate()
    {
        // Nothing runs after a restore has begun or before the transport has created its window.
        if (mRestoring || Transport == null || !Transport.IsCreated) { return; }
        RefreshCanvasScale();
        RefreshRaycasters();
        mRoot.GetComponentsInChildren(mPanels);
        // Drops destroyed or deactivated panels from the snapshot, so they count again if they are
        // reopened.
        mPanelsAtHostExit.RemoveWhere(panel =>
            panel == null || !panel.gameObject.activeInHierarchy);
        int visible = 0;
        foreach (var panel in mPanels)
        {
            if (panel is QFramework.Example.UIHintTooltip || mPanelsAtHostExit.Contains(panel))
            {
                continue;
            }
            var group = panel.GetComponent<CanvasGroup>();
            // A panel counts unless its CanvasGroup alpha is 0.001 or less. Panels without a
            // CanvasGroup always count.
            if (group == null || group.alpha > 0.001f)
            {
                visible++;
            }
        }
        // Only transitions act. Example: going from 0 to 2 panels shows the window once, going
        // from 2 to 1 does nothing, and going from 1 to 0 hides it.
        if (visible == 0 && mVisiblePanels != 0)
        {
            Transport.Hide();
        }
        else if (visible > 0 && mVisiblePanels <= 0)
        {
            Transport.Show();
        }
        mVisiblePanels = visible;
    }

    void RefreshCanvasScale()
    {
        var size = Transport.RenderSize;
        var reference = mRoot.CanvasScaler.referenceResolution;
        // Uses the smaller of the two axis ratios so the reference layout fits inside the window.
        // Example: a 1920x720 render with a 1280x720 reference gives min(1.5, 1) = 1. Max(1, …)
        // prevents division by zero when the reference is unset.
        mRoot.CanvasScaler.scaleFactor = Mathf.Min(
            size.x / Mathf.Max(1f, reference.x),
            size.y / Mathf.Max(1f, reference.y));
    }

    void RefreshRaycasters()
    {
        RefreshContentOwnership();
        mRoot.GetComponentsInChildren(true, mRaycasters);
        mRemoved.Clear();
        foreach (var pair in mAdapters)
        {
            if (pair.Key == null || pair.Value == null)
            {
                mRemoved.Add(pair.Key);
            }
        }
        foreach (var raycaster in mRemoved)
        {
            mAdapters.Remove(raycaster);
        }
        foreach (var raycaster in mRaycasters)
        {
            // Adapters derive from GraphicRaycaster, so they are found here too and are passed to
            // AddRaycaster again on every refresh.
            if (raycaster is NativeWindowRaycaster native)
            {
                Transport.AddRaycaster(native);
                continue;
            }
            if (mAdapters.ContainsKey(raycaster))
            {
                continue;
            }

            // The enabled state is read before the original is disabled, so a disabled raycaster
            // gets a disabled new adapter. An adapter that already exists keeps its own state.
            bool enabled = raycaster.enabled;
            var adapter = raycaster.GetComponent<NativeWindowRaycaster>();
            if (adapter == null)
            {
                adapter = raycaster.gameObject.AddComponent<NativeWindowRaycaster>();
                adapter.enabled = enabled;
            }
            adapter.ignoreReversedGraphics = raycaster.ignoreReversedGraphics;
            adapter.blockingObjects = raycaster.blockingObjects;
            adapter.blockingMask = raycaster.blockingMask;
            // The original is disabled so that the EventSystem does not raycast through both the
            // original and its adapter.
            raycaster.enabled = false;
            mAdapters.Add(raycaster, adapter);
            Transport.AddRaycaster(adapter);
            // Code that reads the root's GraphicRaycaster then reaches the adapter.
            if (mRoot.GraphicRaycaster == raycaster)
            {
                mRoot.GraphicRaycaster = adapter;
            }
        }
    }

    void RefreshContentOwnership()
    {
        if (mRestoring || mRoot == null) { return; }
        NormalizeContent(mRoot.transform, mRoot.UICamera, mRoot.gameObject.layer,
            mUiTransforms, mUiCanvases);
    }

    // Keep every canvas and text under the UIKit root on the UIKit camera and layer.
    internal static void NormalizeContent(Transform root, Camera camera, int layer,
        List<Transform> transforms, List<Canvas> canvases)
    {
        // Inactive objects are included, so hidden panels are already normalized before they are
        // shown. Typography is applied to every TMP text on each pass.
        root.GetComponentsInChildren(true, transforms);
        foreach (var transform in transforms)
        {
            if (transform.gameObject.layer != layer)
            {
                transform.gameObject.layer = layer;
            }
            if (transform.TryGetComponent(out TMP_Text text))
            {
                UiDesignMetrics.ApplyTypography(text);
            }
        }

        root.GetComponentsInChildren(true, canvases);
        foreach (var canvas in canvases)
        {
            if (canvas.worldCamera != camera)
            {
                canvas.worldCamera = camera;
            }
        }
    }

    void OnDestroy()
    {
        // Unsubscribing from the static Canvas event keeps a destroyed instance from being called.
        Canvas.preWillRenderCanvases -= RefreshContentOwnership;
        if (Transport != null)
        {
            Transport.CloseRequested -= OnCloseRequested;
            Transport.Clicked -= OnClicked;
            Transport.Failed -= OnTransportFailed;
        }
        if (Current == this)
        {
            Current = null;
        }
    }

    void OnTransportFailed(Exception error)
    {
        // Any transport failure falls back to the single Unity window.
        RestoreSingleWindow();
    }

    void RestoreSingleWindow()
    {
        if (mRestoring)
        {
            return;
        }
        mRestoring = true;
        Canvas.preWillRenderCanvases -= RefreshContentOwnership;
        foreach (var pair in mAdapters)
        {
            if (pair.Key == null)
            {
                continue;
            }
            // The original is re-enabled only if its adapter still exists and is enabled. If the
            // adapter was already destroyed, the original stays disabled.
            pair.Key.enabled = pair.Value != null && pair.Value.enabled;
            if (mRoot.GraphicRaycaster == pair.Value)
            {
                mRoot.GraphicRaycaster = pair.Key;
            }
            if (pair.Value != null)
            {
                Destroy(pair.Value);
            }
        }
        // Clearing the target texture makes the UI camera render to the screen again.
        mRoot.UICamera.targetTexture = null;
        mRoot.CanvasScaler.uiScaleMode = mOriginalScaleMode;
        mRoot.CanvasScaler.scaleFactor = mOriginalScaleFactor;
        mRoot.UICamera.backgroundColor = Color.clear;
        mRoot.UICamera.enabled = true;
        mRoot.UICamera.cullingMask = mUiMask;
        var uiData = mRoot.UICamera.GetUniversalAdditionalCameraData();
        uiData.renderType = CameraRenderType.Base;
        mPetCamera.cullingMask = mPetMask;
        // The pet camera goes back to being an overlay in the UI camera's stack. The Contains
        // check below prevents a duplicate stack entry.
        mPetCamera.GetUniversalAdditionalCameraData().renderType = CameraRenderType.Overlay;
        if (!uiData.cameraStack.Contains(mPetCamera))
        {
            uiData.cameraStack.Add(mPetCamera);
        }
        if (Current == this)
        {
            Current = null;
        }
        if (Transport != null)
        {
            Destroy(Transport);
        }
        // Destroy is deferred to the end of the frame. mRestoring keeps LateUpdate and the content
        // refresh inactive until then.
        Destroy(this);
        Debug.LogError("[NativeUIKit] Native UI unavailable; restored the Unity window so panels remain accessible.");
    }
}
