/*
 * Loads, swaps and unloads the pet model and the pet's UI prefabs under the scene's anchors.
 * TrySwitchModel builds the new model inactive under a hidden preparation root and validates it
 * before touching current state. It then commits it into PetAssetModel and PetRuntimeModel,
 * destroys the old instance and recycles the old loader, and its finally block frees whatever was
 * not handed over. LoadPet wraps it and refreshes presentation, while UnloadCurrentPet undoes a
 * commit. The UI loaders share mResLoader from OnInit, reuse an existing singleton where there is
 * one, and re-stack siblings so the menu ends on top.
 */
using System;
using DG.Tweening;
using IngameDebugConsole;
using Miss;
using Newtonsoft.Json;
using QFramework;
using QFramework.Example;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using ObviTro;
using Newtonsoft.Json.Linq;
using Debug = UnityEngine.Debug;
public class PetLoadSystem : AbstractSystem
{
    private PetAssetModel mAssetModel;
    private PetRuntimeModel mRuntimeModel;
    private PetMovementSystemFullScreen mMovementSystemFullScreen;
    private PetWindowSystem mWindowSystem;
    private ConfigSystem mConfigSystem;
    /// <summary>
    /// Shared loader for every UI prefab load below; allocated once in OnInit, so no UI method may
    /// run before initialization.
    /// </summary>
    private ResLoader mResLoader;
    /// <summary>
    /// Owns the assets of the committed model only; it is replaced on a successful switch and
    /// recycled on replacement or unload.
    /// </summary>
    private ResLoader mModelLoader;
    /// <summary>
    /// Re-entrancy guard: true only while TrySwitchModel is between its check and its finally
    /// block.
    /// </summary>
    private bool mIsTransitioning;

    /// <summary>
    /// Returns true when the requested model is active afterwards; on false, error holds the
    /// exception message and the previously loaded pet is left in place, because every failure
    /// check runs before the commit.
    /// </summary>
    public bool TrySwitchModel(
        string modelId,
        Func<PetView, bool> validate,
        out string error)
    {
        error = null;
        // Same id already loaded with a live view: nothing to do, and no loader or instance is
        // created.
        if (mAssetModel.IsLoaded &&
            mAssetModel.CurrentPetId == modelId &&
            mAssetModel.CurrentPetView != null)
            return true;
        // A nested call made during a switch, for example from validate or from event listeners,
        // fails here instead of starting a second switch.
        if (mIsTransitioning)
        {
            error = "Model switch already in progress";
            return false;
        }

        mIsTransitioning = true;

        // These three are tracked outside the try so finally can release them; each is set to null
        // once ownership passes to the committed state.
        ResLoader newLoader = null;
        GameObject preparationRoot = null;
        GameObject candidateInstance = null;

        try
        {
            var config = mConfigSystem.GetById<PetModelConfigRow>(
                "PetModelCfg", modelId);
            if (config == null || !config.enabled)
                throw new InvalidOperationException(
                    "Invalid model " + modelId);

            var parent = SceneController.Default != null
                ? SceneController.Default.PetPos_Init
                : null;
            if (parent == null)
                throw new InvalidOperationException(
                    "Pet parent is not ready");

            // An empty or null modelResKey falls back to prefabName as the resource key.
            string resKey = string.IsNullOrEmpty(
                config.modelResKey)
                    ? config.prefabName
                    : config.modelResKey;
            newLoader = ResLoader.Allocate();
            var prefab = newLoader.LoadSync<GameObject>(resKey);
            if (prefab == null)
                throw new InvalidOperationException(
                    "Missing prefab " + resKey);

            // The inactive root keeps the fresh copy inactive in the hierarchy, so its enable
            // callbacks wait until it is committed and activated.
            preparationRoot = new GameObject(
                "PetModelPreparation");
            preparationRoot.SetActive(false);
            candidateInstance = UnityEngine.Object.Instantiate(
                prefab,
                preparationRoot.transform,
                false);
            var candidate = candidateInstance
                .GetComponent<PetView>();
            // Any of a missing PetView, a false Prepare or a rejecting validate throws; the catch
            // turns it into error, and finally destroys the candidate and root and recycles the
            // new loader.
            if (candidate == null ||
                !candidate.Prepare() ||
                (validate != null && !validate(candidate)))
                throw new InvalidOperationException(
                    "Model validation failed " + modelId);

            var oldInstance = mAssetModel.CurrentPetInstance;
            var oldLoader = mModelLoader;
            float scale = config.modelScale;
            // Carries the old model's horizontal flip across the swap: an old x scale of -0.8
            // gives -1, so a new modelScale of 1.2 becomes (-1.2, 1.2, 1).
            float oldFacing = oldInstance != null &&
                              oldInstance.transform.localScale.x < 0f
                ? -1f
                : 1f;

            // Quiesces everything tied to the old model before it goes away: ends a drag (which
            // may snap to an edge), restores hit testing and clicks, interrupts timers, clears the
            // switch block and cancels playback.
            mMovementSystemFullScreen?.EndDragWindow();
            mWindowSystem?.SetAutoHitTestEnabled(true);
            mWindowSystem?.SetClickThrough(false);
            this.GetSystem<PetTimerSystem>()
                ?.InterruptAllOwnedTimers(
                    this.GetSystem<PetAnimationLogicSystem>());
            this.GetSystem<PetInteractionSystem>()
                ?.ClearInteractionBlock("model_switch");
            mAssetModel.CurrentPetView?.CancelPlayback();
            if (oldInstance != null)
                oldInstance.SetActive(false);
            // Deactivated before leaving the inactive root so it does not become active under the
            // real parent before its position, sorting and scale are set.
            candidateInstance.SetActive(false);
            candidateInstance.transform.SetParent(
                parent,
                false);
            candidateInstance.transform.localPosition =
                new Vector3(
                    config.offsetX,
                    config.offsetY,
                    0f);
            // The true argument includes renderers on inactive children, so they get the
            // configured order too.
            foreach (var renderer in candidateInstance
                .GetComponentsInChildren<Renderer>(true))
                renderer.sortingOrder = config.sortingOrder;

            mAssetModel.CurrentPetId = modelId;
            mAssetModel.CurrentPetModelConfig = config;
            mAssetModel.CurrentPetResKey = resKey;
            mAssetModel.CurrentPetInstance =
                candidateInstance;
            mAssetModel.CurrentPetView = candidate;
            mAssetModel.IsLoaded = true;
            // PetScale stores where modelScale sits between scaleMin and scaleMax, clamped to
            // 0..1: min 0.5, max 1.5, scale 1.0 gives 0.5; equal min and max give 0.
            mRuntimeModel.PetScale.Value =
                Mathf.InverseLerp(
                    config.scaleMin,
                    config.scaleMax,
                    scale);
            candidateInstance.transform.localScale =
                new Vector3(
                    oldFacing * scale,
                    scale,
                    1f);
            // Hands the loader to the committed state; nulling the local stops finally from
            // recycling it.
            mModelLoader = newLoader;
            newLoader = null;
            mRuntimeModel.IsDragging = false;
            mRuntimeModel.IsDragAngry = false;
            mRuntimeModel.State = PetState.Idle;
            mRuntimeModel.CurrentAnimationKey =
                string.Empty;
            // Activation happens last, after all state is set; nulling the local stops finally
            // from destroying the live pet.
            candidateInstance.SetActive(true);
            candidateInstance = null;

            // The old instance is destroyed and its loader recycled only after the new one is
            // committed.
            if (oldInstance != null)
                UnityEngine.Object.Destroy(oldInstance);
            oldLoader?.Recycle2Cache();
            // Sent after the models are updated, so listeners read the new pet state.
            this.SendEvent(new PetViewLoadedEvent
            {
                PetId = modelId,
                PetView = candidate
            });
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
        finally
        {
            // Runs on success and failure alike; on success only the empty preparation root is
            // still set, and the guard is always cleared.
            if (candidateInstance != null)
                UnityEngine.Object.Destroy(candidateInstance);
            if (preparationRoot != null)
                UnityEngine.Object.Destroy(preparationRoot);
            if (newLoader != null)
                newLoader.Recycle2Cache();
            mIsTransitioning = false;
        }
    }

    /// <summary>
    /// Caches models and sibling systems for the methods below and allocates the loader shared by
    /// the UI methods.
    /// </summary>
    protected override void OnInit()
    {
        mAssetModel = this.GetModel<PetAssetModel>();
        mRuntimeModel = this.GetModel<PetRuntimeModel>();
        mMovementSystemFullScreen =
            this.GetSystem<PetMovementSystemFullScreen>();
        mWindowSystem = this.GetSystem<PetWindowSystem>();
        mConfigSystem = this.GetSystem<ConfigSystem>();
        mResLoader = ResLoader.Allocate();
    }

    /// <summary>
    /// Failures only log a warning; PetPresentationSystem is refreshed only after a successful
    /// switch.
    /// </summary>
    public void LoadPet(string petId)
    {
        string error;
        if (!TrySwitchModel(petId, null, out error))
        {
            Debug.LogWarning(error);
            return;
        }
        this.GetSystem<PetPresentationSystem>()?.Refresh();
    }

    /// <summary>
    /// Mirrors the commit in TrySwitchModel in reverse: stops presentation and drag, cancels
    /// playback, deactivates, recycles the model loader and destroys the instance. It then resets
    /// asset state and runtime flags, including edge data that a switch leaves alone.
    /// </summary>
    public void UnloadCurrentPet()
    {
        this.GetSystem<PetPresentationSystem>()?.Stop();
        mMovementSystemFullScreen?.EndDragWindow();
        mWindowSystem?.SetAutoHitTestEnabled(true);
        mAssetModel.CurrentPetView?.CancelPlayback();

        if (mAssetModel.CurrentPetInstance != null)
            mAssetModel.CurrentPetInstance.SetActive(false);

        mModelLoader?.Recycle2Cache();
        mModelLoader = null;
        if (mAssetModel.CurrentPetInstance != null)
            UnityEngine.Object.Destroy(
                mAssetModel.CurrentPetInstance);

        mAssetModel.CurrentPetId = string.Empty;
        mAssetModel.CurrentPetModelConfig = null;
        mAssetModel.CurrentPetResKey = string.Empty;
        mAssetModel.CurrentPetInstance = null;
        mAssetModel.CurrentPetView = null;
        mAssetModel.IsLoaded = false;

        var runtime = this.GetModel<PetRuntimeModel>();
        runtime.IsDragging = false;
        runtime.IsDragAngry = false;
        runtime.State = PetState.Idle;
        runtime.CurrentEdge = ScreenEdge.None;
        runtime.CurrentEdgeInfo = default;
        runtime.CurrentAnimationKey = string.Empty;
    }

    /// <summary>
    /// When the menu already exists only sibling order is fixed; otherwise its prefab is loaded and
    /// placed under UIPos_Init, which requires SceneController.Default to be set.
    /// </summary>
    public void LoadPetShellUI()
    {
        if (PetUIMenuController.Default != null)
        {
            NormalizePetUiSiblingOrder();
            return;
        }

		GameObject go = mResLoader.LoadSync<GameObject>("PetUIMenuController");
		if(go != null)
        {
			go.InstantiateWithParent(SceneController.Default.UIPos_Init);
            NormalizePetUiSiblingOrder();
		}
		else
		{
			LogUtilits.LogError("SceneController: 宠物菜单预制体加载失败，abName = PetUIMenuController");
		}
	}

    public void UnloadPetShellUI()
    {
        var shellUI = PetUIMenuController.Default;
        if (shellUI != null)
            UnityEngine.Object.Destroy(shellUI.gameObject);
    }

    /// <summary>
    /// An existing PetUIController is taken to mean the whole set exists, so only the memo
    /// notification is ensured, order fixed and the UI shown. Otherwise each prefab loads on its
    /// own and a failure is logged without stopping the rest.
    /// </summary>
    public void LoadAuthenticatedPetUI()
    {
        if (PetUIController.Default != null)
        {
            LoadPetMemoNotification();
            NormalizePetUiSiblingOrder();
            PetUIController.Default.Show();
            return;
        }

        var petUIGo = mResLoader.LoadSync<GameObject>("PetUIController");
        if (petUIGo != null)
        {
            petUIGo.InstantiateWithParent(SceneController.Default.UIPos_Init);
        }
        else
        {
            LogUtilits.LogError("SceneController: 宠物UI预制体加载失败，abName = PetUIController");
        }

        LoadPetChatPanel();
        LoadPetMemoNotification();

        var petUIEmotionGo = mResLoader.LoadSync<GameObject>("PetUIEmotionController");
        if (petUIEmotionGo != null)
        {
            petUIEmotionGo.InstantiateWithParent(SceneController.Default.UIPos_Init);
        }
        else
        {
            LogUtilits.LogError("SceneController: 宠物表情气泡预制体加载失败，abName = PetUIEmotionController");
        }

        var petUIFloatingBubbleGo = mResLoader.LoadSync<GameObject>("PetUIFloatingBubbleController");
        if (petUIFloatingBubbleGo != null)
        {
            petUIFloatingBubbleGo.InstantiateWithParent(SceneController.Default.UIPos_Init);
            // Sibling order is normalized here only when the floating bubble prefab loads.
            NormalizePetUiSiblingOrder();
        }
        else
        {
            LogUtilits.LogError("SceneController: 宠物浮动文字气泡预制体加载失败，abName = PetUIFloatingBubbleController");
        }
    }

    /// <summary>
    /// Sessions of the five bubble and feed systems are reset before their UI objects are
    /// destroyed; none of the GetSystem results is null-checked.
    /// </summary>
    public void UnloadAuthenticatedPetUI()
    {
        this.GetSystem<PetFloatingBubbleSystem>().ResetSession();
        this.GetSystem<PetEmotionBubbleSystem>().ResetSession();
        this.GetSystem<PetBubbleSocketSystem>().ResetSession();
        this.GetSystem<TravelEventSocketSystem>().ResetSession();
        this.GetSystem<NewsFeedSystem>().ResetSession();

		UnloadPetChatPanel();
        UnloadPetMemoNotification();

        var petUI = PetUIController.Default;
        if (petUI != null)
        {
            UnityEngine.Object.Destroy(petUI.gameObject);
        }

        var petEmotionUI = PetUIEmotionController.Default;
        if (petEmotionUI != null)
        {
            UnityEngine.Object.Destroy(petEmotionUI.gameObject);
        }

        var petFloatingBubbleUI = PetUIFloatingBubbleController.Default;
        if (petFloatingBubbleUI != null)
        {
            UnityEngine.Object.Destroy(petFloatingBubbleUI.gameObject);
        }
	}

    /// <summary>
    /// An existing panel is only hidden; a new one is loaded by bundle and asset name, renamed,
    /// reset to the local origin, and destroyed again if it lacks UIChatPanel.
    /// </summary>
    private void LoadPetChatPanel()
    {
        if (UIChatPanel.Default != null)
        {
            UIChatPanel.Default.HideChatPanel(true);
            return;
        }

        GameObject chatPanelAsset = mResLoader.LoadSync<GameObject>("uichatpanel_prefab", "UIChatPanel");
        if (chatPanelAsset == null)
        {
            LogUtilits.LogError("SceneController: 聊天面板预制体加载失败，abName = uichatpanel_prefab");
            return;
        }

        GameObject chatPanelGo = chatPanelAsset.InstantiateWithParent(SceneController.Default.UIPos_Init);
        if (chatPanelGo == null)
        {
            LogUtilits.LogError("SceneController: 聊天面板预制体实例化失败。");
            return;
        }

        chatPanelGo.name = "UIChatPanel";
        chatPanelGo.transform.localPosition = Vector3.zero;
        chatPanelGo.transform.localRotation = Quaternion.identity;

        UIChatPanel chatPanel = chatPanelGo.GetComponent<UIChatPanel>();
        if (chatPanel == null)
        {
            LogUtilits.LogError("SceneController: 聊天面板缺少 UIChatPanel 组件。");
            UnityEngine.Object.Destroy(chatPanelGo);
            return;
        }

        chatPanel.HideChatPanel(true);
    }

    /// <summary>
    /// Finds the notification by object name under UIPos_Init first, else takes the
    /// UIMemoNotification singleton. A same-named object without the component is destroyed and
    /// rebuilt. The panel ends active, hidden, named, and at the local origin.
    /// </summary>
    private void LoadPetMemoNotification()
    {
        var notificationGo = FindExistingPetMemoNotificationObject();
        var notification = notificationGo != null
            ? notificationGo.GetComponent<UIMemoNotification>()
            : UIMemoNotification.Default;
        if (notification != null)
        {
            notificationGo = notification.gameObject;
        }
        else if (notificationGo != null)
        {
            UnityEngine.Object.Destroy(notificationGo);
            notificationGo = null;
        }

        if (notificationGo == null)
        {
            GameObject notificationAsset = mResLoader.LoadSync<GameObject>("UIMemoNotification");
            if (notificationAsset == null)
            {
                LogUtilits.LogError("SceneController: 备忘录提醒面板预制体加载失败，abName = UIMemoNotification");
                return;
            }

            // Created inactive so its components do not enable before the name, parent and
            // transform are set; it is activated at the end.
            notificationGo = InstantiatePetUiInactive(
                notificationAsset,
                SceneController.Default.UIPos_Init);
            if (notificationGo == null)
            {
                LogUtilits.LogError("SceneController: 备忘录提醒面板实例化失败。");
                return;
            }
        }

        notificationGo.name = "UIMemoNotification";
        // Only a parentless object, such as a singleton found at the scene root, is moved under
        // UIPos_Init.
        if (SceneController.Default != null &&
            SceneController.Default.UIPos_Init != null &&
            notificationGo.transform.parent == null)
            notificationGo.transform.SetParent(
                SceneController.Default.UIPos_Init,
                false);
        notificationGo.transform.localPosition = Vector3.zero;
        notificationGo.transform.localRotation = Quaternion.identity;

        UIMemoNotification notificationPanel =
            notificationGo.GetComponent<UIMemoNotification>();
        if (notificationPanel == null)
        {
            LogUtilits.LogError("SceneController: 备忘录提醒面板缺少 UIMemoNotification 组件。");
            UnityEngine.Object.Destroy(notificationGo);
            return;
        }

        notificationGo.SetActive(true);
        notificationPanel.HideNotification();
    }

    /// <summary>
    /// Searches UIPos_Init and all descendants, inactive ones included, and returns the first
    /// object with the exact name.
    /// </summary>
    private static GameObject FindExistingPetMemoNotificationObject()
    {
        if (SceneController.Default == null ||
            SceneController.Default.UIPos_Init == null)
            return null;

        var transforms = SceneController.Default.UIPos_Init
            .GetComponentsInChildren<Transform>(true);
        foreach (var transform in transforms)
        {
            if (transform != null &&
                transform.name == "UIMemoNotification")
                return transform.gameObject;
        }
        return null;
    }

    /// <summary>
    /// Temporarily clears the prefab's active flag so the clone starts inactive, then puts the
    /// prefab's own flag back.
    /// </summary>
    private static GameObject InstantiatePetUiInactive(
        GameObject prefab,
        Transform parent)
    {
        if (prefab == null)
            return null;
        var wasActive = prefab.activeSelf;
        prefab.SetActive(false);
        var instance = UnityEngine.Object.Instantiate(
            prefab,
            parent,
            false);
        prefab.SetActive(wasActive);
        return instance;
    }

    private void UnloadPetMemoNotification()
    {
        var notification = UIMemoNotification.Default;
        if (notification != null)
            UnityEngine.Object.Destroy(notification.gameObject);
    }

	/// <summary>
	/// 卸载聊天面板（仅在退出账号登录时调用）
	/// </summary>
	private void UnloadPetChatPanel()
	{
		var chatPanel = UIChatPanel.Default;
		if (chatPanel != null)
		{
			UnityEngine.Object.Destroy(chatPanel.gameObject);
		}
	}

    /// <summary>
    /// Each call moves one object to the end of its parent, so siblings that share a parent end up
    /// ordered as listed, with the menu last.
    /// </summary>
    private static void NormalizePetUiSiblingOrder()
    {
        SetPetUiSiblingLast(PetUIController.Default);
        SetPetUiSiblingLast(PetUIEmotionController.Default);
        SetPetUiSiblingLast(PetUIFloatingBubbleController.Default);
        SetPetUiSiblingLast(UIMemoNotification.Default);
        SetPetUiSiblingLast(UIChatPanel.Default);
        SetPetUiSiblingLast(PetUIMenuController.Default);
    }

    /// <summary>
    /// Null components and objects without a RectTransform are skipped.
    /// </summary>
    private static void SetPetUiSiblingLast(Component component)
    {
        var rectTransform = component != null ? component.transform as RectTransform : null;
        if (rectTransform != null)
            rectTransform.SetAsLastSibling();
    }


}
