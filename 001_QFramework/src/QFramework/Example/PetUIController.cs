/*
 * Places a cluster of entry buttons beside the current desktop pet and shows them only while the
 * pointer is near the pet or the buttons, hiding them after a short grace period once it leaves.
 * Each LateUpdate moves the controller to an anchor computed from the pet's transform, scale and
 * screen side, builds a screen-space rect from the pet's 2D colliders plus the visible buttons,
 * and tests the pointer, mapped from pet-window coordinates, against it. Button clicks toggle a
 * chat panel, an expandable area animated by tweening its layout pivot, a pomodoro panel loaded on
 * demand from an asset bundle, a memo view and a Zhaozhao open flow. While that flow runs, the
 * controller listens for deployment progress, shows a cancellable install popup, and removes both
 * the subscription and the popup when the open finishes or the object is destroyed. Start must
 * resolve references and bind buttons before Show runs.
 */
using System.Collections.Generic;
using System;
using DG.Tweening;
using Miss;
using QFramework;
using UnityEngine;
using UnityEngine.UI;
using ObviTro.HotUpdate.Bootstrap;

namespace QFramework.Example
{
	/// <summary>
	/// Implementing IController lets GetModel, GetSystem, SendCommand and RegisterEvent resolve
	/// through the architecture returned at the end of the class.
	/// </summary>
	public class PetUIController : ViewController, IController
	{
		/// <summary>
		/// With a camera, these offsets are multiplied by offsetScale, 108 and the desktop DPI
		/// scale to become screen pixels; without one they are used directly as world units.
		/// </summary>
		private const float EntryOffsetX = 0.9f;
		private const float EntryOffsetY = 0.9f;
		/// <summary>
		/// Lerp weight between 1 and the pet's applied scale, so a pet shown at twice its
		/// configured scale moves the entries by 1.5 times the base offset.
		/// </summary>
		private const float EntryScaleFollowWeight = 0.5f;
		/// <summary>
		/// Scales the on-screen size of the pet's collider box around its center; a 100x200 px box
		/// becomes 250x500 px.
		/// </summary>
		private const float EntryProximityScale = 2.5f;
		/// <summary>
		/// Margin in dips added on every side of the proximity rect; it is converted to pixels with
		/// pixelsPerDip.
		/// </summary>
		private const float EntryRangePaddingPixels = 16f;
		/// <summary>
		/// Time in unscaled seconds the pointer may stay outside the proximity rect before the
		/// entries hide.
		/// </summary>
		private const float EntryExitDelaySeconds = 0.15f;
		/// <summary>
		/// The expand tween takes the base time plus the per-button time for each active child
		/// beyond the first, with the count clamped to 1..6, so it lasts 0.18 to 0.255 seconds.
		/// </summary>
		private const float ExpandBaseAnimationDuration = 0.18f;
		private const float ExpandExtraDurationPerButton = 0.015f;
		private const int ExpandMaxDurationButtonCount = 6;
		/// <summary>
		/// The asset name also names the spawned instance, so a later child lookup by this name
		/// finds an instance that already exists.
		/// </summary>
		private const string PomodoroPanelBundleName = "uipomodoropanel_prefab";
		private const string PomodoroPanelAssetName = "UIPomodoroPanel";
		private static PetUIController mDefault;
		/// <summary>
		/// Visibility requested through Show and Hide. It is kept separate from the drag flag, so
		/// ending a drag cannot show entries that were hidden on purpose.
		/// </summary>
		private bool mEntryVisibleRequested = true;
		/// <summary>
		/// Unscaled time at which the pointer first left the proximity rect; -1 means no exit is
		/// pending.
		/// </summary>
		private float mEntryExitTime = -1f;
		/// <summary>
		/// Reused buffers that avoid allocating on every frame in the proximity and layout passes.
		/// </summary>
		private readonly List<Collider2D> mProximityColliders = new List<Collider2D>();
		private readonly Vector3[] mEntryCorners = new Vector3[4];
		private readonly List<Button> mEntryButtons = new List<Button>();
		/// <summary>
		/// Resolved scene references. Each one comes from its inspector field when that is set, and
		/// otherwise from a search by name under this object.
		/// </summary>
		private GameObject mEntryRoot;
		private GameObject mBtnChatObject;
		private GameObject mBtnExpandObject;
		private GameObject mBtnPomodoroObject;
		private GameObject mBtnMemoObject;
		private GameObject mBtnZhaozhaoObject;
		private RectTransform mExpandAreaLayoutRect;
		private Button mBtnChatButton;
		private Button mBtnExpandButton;
		private Button mBtnPomodoroButton;
		private Button mBtnMemoButton;
		private Button mBtnZhaozhaoButton;
		/// <summary>
		/// The running pivot tween; it is killed before a new one starts, so only one tween drives
		/// the pivot at a time.
		/// </summary>
		private Tweener mExpandTweener;
		private ResLoader mPomodoroPanelResLoader;
		private GameObject mPomodoroPanelObject;
		/// <summary>
		/// Only this controller sets this flag, so it tracks what this controller opened and not
		/// whether the chat panel is actually visible.
		/// </summary>
		private bool mIsChatPanelOpen;
		private bool mDragHidesEntries;
		private bool mIsExpandAreaOpen;
		private bool mIsExpandAnimating;
		/// <summary>
		/// True from a successful OpenClaw call until its finish callback. It blocks repeat opens
		/// and makes OnDestroy send a cancel.
		/// </summary>
		private bool mIsZhaozhaoOpening;
		private IUnRegister mClawDeploymentSubscription;
		/// <summary>
		/// The popup and the data it was opened with. IsShowing(data) tells whether this exact
		/// popup is still on screen.
		/// </summary>
		private UIPopUpSingleBtn mClawInstallPopup;
		private UIPopUpSingleBtnData mClawInstallPopupData;
		/// <summary>
		/// Inspector-assigned references; when one is null, ResolveEntryReferences searches by
		/// child name instead.
		/// </summary>
		public GameObject BtnExpand;
		public UnityEngine.UI.Image ImgExpand;
		public UnityEngine.UI.Image ImgSpread;
		public Button BtnChat;
		public GameObject BtnPomodoro;
		public GameObject BtnMemo;
		public GameObject BtnZhaoZhaoClow;

		/// <summary>
		/// 获取默认宠物 UI 控制器（单例）。
		/// </summary>
		public static PetUIController Default
		{
			get
			{
				// Falls back to a scene search when no instance has claimed the reference in
				// Awake, for example when Default is read before Awake has run. The result stays
				// cached until OnDestroy clears it.
				if (mDefault == null)
				{
					mDefault = FindObjectOfType<PetUIController>();
				}
				return mDefault;
			}
		}

		/// <summary>
		/// 唤醒阶段设置单例引用。
		/// </summary>
		private void Awake()
		{
			// Only the first instance to wake claims Default; later instances leave it untouched.
			if (mDefault == null)
			{
				mDefault = this;
			}
		}

		/// <summary>
		/// 初始化入口按钮绑定。
		/// </summary>
		private void Start()
		{
			DesktopUiScaleBinding.Attach(this, 0.82f);
			// References must be resolved before binding, because BindEntryButtons reads the
			// resolved objects; Show then positions the entries and evaluates visibility.
			ResolveEntryReferences();
			BindEntryButtons();
			Show();
		}

		/// <summary>
		/// 释放按钮绑定。
		/// </summary>
		private void OnDestroy()
		{
			// Cancels a deployment that is still in progress so it does not outlive the controller
			// that started it.
			if (mIsZhaozhaoOpening)
			{
				this.SendCommand(new CancelZhaozhaoDeploymentCommand());
			}
			// Unregisters the progress listener and closes the install popup, with its dismiss
			// callback cleared, before the buttons are unbound.
			DisposeClawInstallationPopup();
			UnbindEntryButtons();
			mExpandTweener?.Kill();
			mExpandTweener = null;
			// Returns the pomodoro loader to the QFramework cache; nulling it prevents a second
			// recycle.
			mPomodoroPanelResLoader?.Recycle2Cache();
			mPomodoroPanelResLoader = null;
			// Clears the singleton only when it points to this instance, so another controller's
			// reference survives.
			if (mDefault == this)
			{
				mDefault = null;
			}
		}

		/// <summary>
		/// 每帧根据桌宠碰撞体包围盒（放大后并入入口按钮区域，再加 dip 外边距）
		/// 判断指针是否靠近，刷新起始界面的显示状态。仅维护激活态。
		/// </summary>
		private void LateUpdate()
		{
			RefreshEntryVisibility();
		}

		/// <summary>
		/// Hides the entries when they are not requested, while dragging, or when there is no pet
		/// rect. It shows them at once when the pointer is inside the rect, and otherwise hides
		/// them after the delay. For example, if the pointer leaves at t=10.00, the exit time is
		/// set to 10.00; at 10.10 the gap of 0.10 keeps them shown, and at 10.15 they hide.
		/// Re-entering the rect resets the exit time to -1.
		/// </summary>
		private void RefreshEntryVisibility()
		{
			if (!mEntryVisibleRequested || mDragHidesEntries)
			{
				mEntryExitTime = -1f;
				SetEntryRootActive(false);
				return;
			}

			// Repositions before measuring so the button rects merged below reflect this frame's
			// position.
			SetPositionByPet(transform);
			if (!TryGetEntryProximityRect(out var range))
			{
				mEntryExitTime = -1f;
				SetEntryRootActive(false);
				return;
			}

			if (range.Contains(GetEntryPointerPosition()))
			{
				mEntryExitTime = -1f;
				SetEntryRootActive(true);
				return;
			}

			if (mEntryExitTime < 0f)
			{
				mEntryExitTime = Time.unscaledTime;
			}
			if (Time.unscaledTime - mEntryExitTime >= EntryExitDelaySeconds)
			{
				SetEntryRootActive(false);
			}
		}

		/// <summary>
		/// Returns false when there is no active pet, no main camera, or no enabled collider on an
		/// active object under the pet.
		/// </summary>
		private bool TryGetEntryProximityRect(out Rect range)
		{
			range = new Rect();
			GameObject pet = this.GetModel<PetAssetModel>().CurrentPetInstance;
			Camera camera = Camera.main;
			if (pet == null || !pet.activeInHierarchy || camera == null)
			{
				return false;
			}

			// Includes colliders on inactive objects; the loop below filters them by enabled and
			// activeInHierarchy.
			pet.GetComponentsInChildren(true, mProximityColliders);
			bool hasAny = false;
			Bounds max = new Bounds();
			for (int i = 0; i < mProximityColliders.Count; i++)
			{
				Collider2D col = mProximityColliders[i];
				if (col == null || !col.enabled || !col.gameObject.activeInHierarchy)
				{
					continue;
				}
				// The first collider seeds the box. Encapsulating into a default Bounds would
				// stretch the box to include the world origin.
				if (!hasAny)
				{
					max = col.bounds;
				}
				else
				{
					max.Encapsulate(col.bounds);
				}

				hasAny = true;
			}

			if (!hasAny)
			{
				return false;
			}

			// Only the two opposite corners are projected; Abs keeps the size non-negative
			// whatever order they land in on screen.
			Vector2 screenMin = camera.WorldToScreenPoint(max.min);
			Vector2 screenMax = camera.WorldToScreenPoint(max.max);
			Vector2 screenCenter = (screenMin + screenMax) * 0.5f;
			Vector2 screenSize = new Vector2(Mathf.Abs(screenMax.x - screenMin.x), Mathf.Abs(screenMax.y - screenMin.y))
				* EntryProximityScale;
			range = new Rect(
				screenCenter - screenSize * 0.5f,
				screenSize);

			// The chat, expand and Zhaozhao buttons always join the rect when active. Pomodoro and
			// memo join only while the expand area is open or animating, so hidden children cannot
			// keep the entries visible.
			IncludeEntryButtonRect(ref range, mBtnChatObject);
			IncludeEntryButtonRect(ref range, mBtnExpandObject);
			IncludeEntryButtonRect(ref range, mBtnZhaozhaoObject);
			if (mIsExpandAreaOpen || mIsExpandAnimating)
			{
				IncludeEntryButtonRect(ref range, mBtnPomodoroObject);
				IncludeEntryButtonRect(ref range, mBtnMemoObject);
			}

			float padding = EntryRangePaddingPixels * NativeUIInput.For(this).pixelsPerDip;
			range.min -= Vector2.one * padding;
			range.max += Vector2.one * padding;
			return true;
		}

		/// <summary>
		/// Skips null or inactive objects and objects without a RectTransform. Overlay canvases
		/// pass a null camera, as RectTransformUtility expects; other canvases use their world
		/// camera or fall back to Camera.main. The range grows to contain all four projected
		/// corners.
		/// </summary>
		private void IncludeEntryButtonRect(ref Rect range, GameObject button)
		{
			if (button == null || !button.activeSelf || !(button.transform is RectTransform rect))
			{
				return;
			}

			Canvas canvas = button.GetComponentInParent<Canvas>();
			Camera camera = canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay
				? null
				: canvas != null && canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
			rect.GetWorldCorners(mEntryCorners);
			for (int i = 0; i < mEntryCorners.Length; i++)
			{
				Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, mEntryCorners[i]);
				range.min = Vector2.Min(range.min, point);
				range.max = Vector2.Max(range.max, point);
			}
		}
		/// <summary>
		/// Maps the OS cursor from pet-window coordinates to Unity screen pixels. For example, a
		/// 400x300 window on an 800x600 screen with the cursor at (100,50) inside the window gives
		/// (200,100). When the window size is not positive, the method falls back to
		/// Input.mousePosition.
		/// </summary>
		private Vector2 GetEntryPointerPosition()
		{
			PetWindowSystem petWindow = this.GetSystem<PetWindowSystem>();
			Vector2 windowSize = petWindow.GetWindowSize();
			if (windowSize.x > 0f && windowSize.y > 0f)
			{
				Vector2 petCursorPosition = petWindow.GetCursorPosition() - petWindow.GetWindowPosition();
				return new Vector2(
					petCursorPosition.x * Screen.width / windowSize.x,
					petCursorPosition.y * Screen.height / windowSize.y);
			}

			Vector2 mousePosition = Input.mousePosition;
			return mousePosition;
		}

		/// <summary>
		/// 显示入口按钮。
		/// </summary>
		public void Show()
		{
			mEntryVisibleRequested = true;
			SetPositionByPet(transform);
			// Starts from a hidden root, so the entries appear only if the pointer test below
			// passes.
			SetEntryRootActive(false);
			RefreshEntryButtons();
			RefreshEntryVisibility();
		}

		/// <summary>
		/// 隐藏入口按钮。
		/// </summary>
		public void Hide()
		{
			// Unlike Toggle, Hide leaves the chat panel as it is.
			mEntryVisibleRequested = false;
			SetEntryRootActive(false);
		}

		/// <summary>
		/// 切换入口显示状态。
		/// </summary>
		public void Toggle()
		{
			if (mEntryVisibleRequested)
			{
				Hide();
				// Closing through Toggle also closes the chat panel and clears its flag, so a
				// later EndDrag will not reopen it.
				if (mIsChatPanelOpen)
				{
					UIChatPanel.Default?.HideChatPanel(false);
					mIsChatPanelOpen = false;
				}
			}
			else
			{
				Show();
			}
		}

		/// <summary>
		/// 开始桌宠拖拽时，临时隐藏入口按钮。
		/// </summary>
		public void StartDrag()
		{
			// Repeated calls do nothing until EndDrag runs.
			if (mDragHidesEntries)
			{
				return;
			}

			mDragHidesEntries = true;
			mEntryExitTime = -1f;
			SetEntryRootActive(false);
			// The chat panel is hidden but mIsChatPanelOpen stays true, so EndDrag can reopen it
			// at the new position.
			if (mIsChatPanelOpen)
			{
				UIChatPanel.Default?.HideChatPanel(false);
			}
		}

		/// <summary>
		/// 拖拽结束后恢复入口按钮。
		/// </summary>
		/// <param name="restoreChat">是否重新打开聊天面板。</param>
		public void EndDrag(bool restoreChat = true)
		{
			// Does nothing unless StartDrag ran. If entries were hidden through Hide, it only
			// clears the drag flag.
			if (!mDragHidesEntries)
			{
				return;
			}

			mDragHidesEntries = false;
			if (!mEntryVisibleRequested)
			{
				return;
			}

			SetPositionByPet(transform);
			RefreshEntryButtons();
			RefreshEntryVisibility();
			// Reopens chat at the chat button's new position only when the caller asks for it and
			// chat was open before the drag.
			if (restoreChat && mIsChatPanelOpen && TryGetChatButtonWorldPosition(out Vector3 chatPosition))
			{
				UIChatPanel.Default?.ShowChatPanel(new UIChatPanelData(chatPosition));
			}
		}

		/// <summary>
		/// 获取聊天按钮在场景中的世界坐标。
		/// </summary>
		/// <param name="worldPosition">输出世界坐标。</param>
		/// <returns>成功获取返回 true。</returns>
		public bool TryGetChatButtonWorldPosition(out Vector3 worldPosition)
		{
			// References are resolved here because outside callers may call this method before
			// Start. It falls back to the computed anchor beside the pet when the chat button is
			// missing or inactive, and returns false only when there is no pet.
			ResolveEntryReferences();
			if (mBtnChatObject != null && mBtnChatObject.activeInHierarchy)
			{
				worldPosition = mBtnChatObject.transform.position;
				return true;
			}

			return TryGetPetEntryAnchor(out worldPosition);
		}

		private void BindEntryButtons()
		{
			// Unbinding first keeps repeated binding from adding duplicate listeners.
			UnbindEntryButtons();
			// The chat object uses GetButton, which adds nothing, so a chat object without a
			// Button gets no listener. The others receive a Button if they lack one.
			mBtnChatButton = GetButton(mBtnChatObject);
			mBtnExpandButton = GetOrAddButton(mBtnExpandObject);
			mBtnPomodoroButton = GetOrAddButton(mBtnPomodoroObject);
			mBtnMemoButton = GetOrAddButton(mBtnMemoObject);
			mBtnZhaozhaoButton = GetOrAddButton(mBtnZhaozhaoObject);

			mBtnChatButton?.onClick.AddListener(OnChatEntryClicked);
			mBtnExpandButton?.onClick.AddListener(OnExpandEntryClicked);
			mBtnPomodoroButton?.onClick.AddListener(OnPomodoroEntryClicked);
			mBtnMemoButton?.onClick.AddListener(OnMemoEntryClicked);
			mBtnZhaozhaoButton?.onClick.AddListener(OnZhaozhaoEntryClicked);
		}

		private void UnbindEntryButtons()
		{
			if (mBtnChatButton != null)
			{
				mBtnChatButton.onClick.RemoveListener(OnChatEntryClicked);
			}

			if (mBtnExpandButton != null)
			{
				mBtnExpandButton.onClick.RemoveListener(OnExpandEntryClicked);
			}

			if (mBtnPomodoroButton != null)
			{
				mBtnPomodoroButton.onClick.RemoveListener(OnPomodoroEntryClicked);
			}

			if (mBtnMemoButton != null)
			{
				mBtnMemoButton.onClick.RemoveListener(OnMemoEntryClicked);
			}

			if (mBtnZhaozhaoButton != null)
			{
				mBtnZhaozhaoButton.onClick.RemoveListener(OnZhaozhaoEntryClicked);
			}

			mBtnChatButton = null;
			mBtnExpandButton = null;
			mBtnPomodoroButton = null;
			mBtnMemoButton = null;
			mBtnZhaozhaoButton = null;
		}

		private void RefreshEntryButtons()
		{
			ResolveEntryReferences();
			SetButtonVisible(mBtnChatObject, true);
			SetButtonVisible(mBtnExpandObject, true);
			// The Zhaozhao button's visibility follows WorkEnabled on every refresh.
			SetButtonVisible(mBtnZhaozhaoObject, ClawPackageDeployment.WorkEnabled);
			RefreshExpandVisualState();
		}

		private void OnChatEntryClicked()
		{
			if (!TryGetChatButtonWorldPosition(out Vector3 chatPosition))
			{
				// Falls back to this controller's own position when no chat position is available.
				chatPosition = transform.position;
			}

			if (mIsChatPanelOpen)
			{
				UIChatPanel.Default?.HideChatPanel(false);
				mIsChatPanelOpen = false;
				return;
			}

			UIChatPanel.Default?.ShowChatPanel(new UIChatPanelData(chatPosition));
			mIsChatPanelOpen = true;
		}

		private void OnExpandEntryClicked()
		{
			// Clicks during the tween are ignored, so open and collapse never overlap.
			if (mIsExpandAnimating)
			{
				return;
			}

			if (mIsExpandAreaOpen)
			{
				PlayExpandAreaCollapse();
				return;
			}

			PlayExpandAreaOpen();
		}

		/// <summary>
		/// Activates the area with its pivot at y=1 and tweens the pivot to 0 while
		/// anchoredPosition stays zero, which shifts the area's rect relative to its anchor. The
		/// open flag is set before the tween so the proximity rect includes the expanded buttons
		/// during the animation.
		/// </summary>
		private void PlayExpandAreaOpen()
		{
			if (mExpandAreaLayoutRect == null)
			{
				return;
			}

			mIsExpandAnimating = true;
			mIsExpandAreaOpen = true;
			SetExpandImages(true);
			mExpandAreaLayoutRect.gameObject.SetActive(true);
			SetExpandLayoutPivotY(1f);
			PlayExpandPivotTween(0f, () =>
			{
				mIsExpandAnimating = false;
				mIsExpandAreaOpen = true;
				SetExpandImages(true);
			});
		}

		/// <summary>
		/// The open flag stays true until the tween completes, so the children count toward
		/// proximity until the area is deactivated in the callback.
		/// </summary>
		private void PlayExpandAreaCollapse()
		{
			if (mExpandAreaLayoutRect == null)
			{
				return;
			}

			mIsExpandAnimating = true;
			SetExpandImages(true);
			PlayExpandPivotTween(1f, () =>
			{
				mIsExpandAnimating = false;
				mIsExpandAreaOpen = false;
				mExpandAreaLayoutRect.gameObject.SetActive(false);
				SetExpandImages(false);
			});
		}

		/// <summary>
		/// Starts a tween from the current pivot; if the rect is gone, the getter returns the
		/// target so nothing moves. SetUpdate(true) makes DOTween ignore Time.timeScale.
		/// </summary>
		private void PlayExpandPivotTween(float targetPivotY, TweenCallback onComplete)
		{
			mExpandTweener?.Kill();
			mExpandTweener = DOTween.To(
					() => mExpandAreaLayoutRect != null ? mExpandAreaLayoutRect.pivot.y : targetPivotY,
					SetExpandLayoutPivotY,
					targetPivotY,
					ResolveExpandAnimationDuration())
				.SetEase(Ease.InOutCubic)
				.SetUpdate(true)
				.OnComplete(onComplete);
		}

		/// <summary>
		/// With 4 active children: min(max(1,4),6)-1 = 3, and 3 x 0.015 = 0.045, giving 0.225 s. No
		/// children gives 0.18 s; 10 children are capped at 5 extra, giving 0.255 s.
		/// </summary>
		private float ResolveExpandAnimationDuration()
		{
			int activeButtonCount = CountActiveExpandButtons();
			int extraButtonCount = Mathf.Min(Mathf.Max(1, activeButtonCount), ExpandMaxDurationButtonCount) - 1;
			float extraDuration = extraButtonCount * ExpandExtraDurationPerButton;
			return ExpandBaseAnimationDuration + extraDuration;
		}

		/// <summary>
		/// Counts every child whose own active flag is set, whatever its type.
		/// </summary>
		private int CountActiveExpandButtons()
		{
			if (mExpandAreaLayoutRect == null)
			{
				return 0;
			}

			int count = 0;
			for (int i = 0; i < mExpandAreaLayoutRect.childCount; i++)
			{
				Transform child = mExpandAreaLayoutRect.GetChild(i);
				if (child != null && child.gameObject.activeSelf)
				{
					count += 1;
				}
			}

			return count;
		}

		private void SetExpandLayoutPivotY(float pivotY)
		{
			if (mExpandAreaLayoutRect == null)
			{
				return;
			}

			Vector2 pivot = mExpandAreaLayoutRect.pivot;
			pivot.y = pivotY;
			mExpandAreaLayoutRect.pivot = pivot;
			// Resetting anchoredPosition on each step keeps the movement coming from the pivot
			// change alone.
			mExpandAreaLayoutRect.anchoredPosition = Vector2.zero;
		}

		/// <summary>
		/// Snaps to the end state without animation: pivot 0 and active when open, pivot 1 and
		/// inactive when closed.
		/// </summary>
		private void RefreshExpandVisualState()
		{
			if (mExpandAreaLayoutRect == null)
			{
				return;
			}

			SetExpandLayoutPivotY(mIsExpandAreaOpen ? 0f : 1f);
			mExpandAreaLayoutRect.gameObject.SetActive(mIsExpandAreaOpen);
			SetExpandImages(mIsExpandAreaOpen);
		}

		/// <summary>
		/// When spread, shows ImgSpread, hides ImgExpand and marks the hover effect selected; when
		/// not spread, the reverse.
		/// </summary>
		private void SetExpandImages(bool spread)
		{
			BtnExpand.GetComponent<UIButtonHoverEffect>().SetSelectedImmediate(spread);
			if (ImgSpread != null)
			{
				ImgSpread.gameObject.SetActive(spread);
			}

			if (ImgExpand != null)
			{
				ImgExpand.gameObject.SetActive(!spread);
			}
		}

		private void OnPomodoroEntryClicked()
		{
			TogglePomodoroPanel(ResolvePomodoroPanelAnchor());
		}

		/// <summary>
		/// Finds an existing panel or loads one, hides it if it is visible, and otherwise brings it
		/// to the front and shows it at the anchor. An object without a UIPomodoroPanel component
		/// is placed at the anchor and played with the generic slide-fade show.
		/// </summary>
		public void TogglePomodoroPanel(Vector3 anchor)
		{
			GameObject panelObject = ResolvePomodoroPanelObject();
			if (panelObject == null)
			{
				panelObject = LoadPomodoroPanel();
			}
			if (panelObject == null)
			{
				Miss.LogUtilits.LogError("[PetUIController] 打开 UIPomodoroPanel 失败。");
				return;
			}

			UIPomodoroPanel panel = panelObject.GetComponent<UIPomodoroPanel>();
			if (panel != null && panel.IsPanelVisible)
			{
				panel.HidePanel();
				return;
			}

			if (panelObject.transform is RectTransform panelRect)
			{
				// Making it the last sibling draws it above its siblings on the canvas.
				panelRect.SetAsLastSibling();
			}

			if (panel != null)
			{
				panel.ShowPanel(anchor);
				return;
			}

			panelObject.transform.position = anchor;
			panelObject.PlaySlideFadeShow();
		}

		/// <summary>
		/// Checks the cached object first, then UIPomodoroPanel.Default, then a child with the
		/// asset name under the parent. It returns null when none is found, which makes the caller
		/// load the panel.
		/// </summary>
		private GameObject ResolvePomodoroPanelObject()
		{
			if (mPomodoroPanelObject != null)
			{
				return mPomodoroPanelObject;
			}

			UIPomodoroPanel existingPanel = UIPomodoroPanel.Default;
			if (existingPanel != null)
			{
				mPomodoroPanelObject = existingPanel.gameObject;
				return mPomodoroPanelObject;
			}

			Transform parent = ResolvePomodoroPanelParent();
			if (parent == null)
			{
				return null;
			}

			Transform existing = parent.Find(PomodoroPanelAssetName);
			if (existing != null)
			{
				mPomodoroPanelObject = existing.gameObject;
			}
			return mPomodoroPanelObject;
		}

		private GameObject LoadPomodoroPanel()
		{
			Transform parent = ResolvePomodoroPanelParent();
			if (parent == null)
			{
				Miss.LogUtilits.LogError("[PetUIController] SceneController 未初始化，无法挂载 UIPomodoroPanel。");
				return null;
			}

			// One loader is allocated and reused for all loads; OnDestroy recycles it.
			if (mPomodoroPanelResLoader == null)
			{
				mPomodoroPanelResLoader = ResLoader.Allocate();
			}

			GameObject prefab = mPomodoroPanelResLoader.LoadSync<GameObject>(PomodoroPanelBundleName, PomodoroPanelAssetName);
			if (prefab == null)
			{
				Miss.LogUtilits.LogError("[PetUIController] UIPomodoroPanel prefab 加载失败。");
				return null;
			}

			GameObject instance = prefab.InstantiateWithParent(parent);
			if (instance == null)
			{
				Miss.LogUtilits.LogError("[PetUIController] UIPomodoroPanel 实例化失败。");
				return null;
			}

			instance.name = PomodoroPanelAssetName;
			instance.transform.localRotation = Quaternion.identity;
			instance.transform.localScale = Vector3.one;
			// The new instance starts inactive; TogglePomodoroPanel runs the show path right after
			// loading.
			instance.SetActive(false);
			mPomodoroPanelObject = instance;
			return mPomodoroPanelObject;
		}

		private Vector3 ResolvePomodoroPanelAnchor()
		{
			if (mBtnPomodoroObject != null)
			{
				// The anchor is the pomodoro button position plus a fixed world offset. The chat
				// position with the same offset comes next, and this controller's own position is
				// the last fallback.
				return mBtnPomodoroObject.transform.position + new Vector3(0.35f, 0.45f, 0f);
			}

			if (TryGetChatButtonWorldPosition(out Vector3 chatPosition))
			{
				return chatPosition + new Vector3(0.35f, 0.45f, 0f);
			}

			return transform.position;
		}

		private static Transform ResolvePomodoroPanelParent()
		{
			if (SceneController.Default == null)
			{
				return null;
			}

			// Prefers ScreenUIPos, falling back to the SceneController transform; it returns null
			// before SceneController exists.
			return SceneController.Default.ScreenUIPos != null
				? SceneController.Default.ScreenUIPos
				: SceneController.Default.transform;
		}

		private void OnMemoEntryClicked()
		{
			UIMainNew mainPanel = UIKit.GetPanel<UIMainNew>();
			// Acts as a toggle: the main window is hidden only when it is active and already
			// showing memo; in every other case memo is opened.
			if (mainPanel != null
				&& mainPanel.gameObject.activeInHierarchy
				&& mainPanel.CurrentPanel == UIMainNewPanelType.Memo)
			{
				mainPanel.HideWindow(null);
				return;
			}

			UIMainNew.OpenMemo(null, false);
		}

		private void OnZhaozhaoEntryClicked()
		{
			OpenClaw();
		}

		/// <summary>
		/// Subscribes to progress events before calling Open so events raised during the open reach
		/// the handler. It marks the flow as opening and disables the button until the finish
		/// callback re-enables it.
		/// </summary>
		public void OpenClaw()
		{
			if (!ClawPackageDeployment.WorkEnabled)
			{
				return;
			}

			if (mIsZhaozhaoOpening)
			{
				return;
			}

			ZhaozhaoDesktopSystem system = this.GetSystem<ZhaozhaoDesktopSystem>();
			if (system is null)
			{
				// With no system, a popup is shown and the opening flag is never set, so nothing
				// needs undoing.
				UIPopUpSingleBtn.Open(LanKit.GetLan("pet.clawDamaged"), null, "", null);
				return;
			}

			mClawDeploymentSubscription = this.RegisterEvent<ZhaozhaoDeploymentChangedEvent>(OnClawDeploymentChanged);
			mIsZhaozhaoOpening = true;
			SetButtonInteractable(mBtnZhaozhaoButton, false);
			ShowZhaozhaoStatusMessage(LanKit.GetLan("pet.starting"));
			system.Open(OnZhaozhaoOpenFinished);
		}

		/// <summary>
		/// The subscription and popup are disposed first, even if this component was destroyed.
		/// Unity's == reports a destroyed component as null, which skips the remaining state
		/// changes.
		/// </summary>
		private void OnZhaozhaoOpenFinished(ZhaozhaoDesktopOpenResult result)
		{
			DisposeClawInstallationPopup();
			if (this == null)
			{
				return;
			}

			mIsZhaozhaoOpening = false;
			SetButtonInteractable(mBtnZhaozhaoButton, true);
			// A cancelled result shows only a toast. Success shows a toast and clears other
			// panels. Any other result opens a popup with the result message, or a localized
			// fallback, and logs the technical reason when one is present.
			if (result != null && result.Kind == ZhaozhaoDesktopResultKind.DeploymentCancelled)
			{
				ShowZhaozhaoStatusMessage(result.UserMessage);
				return;
			}

			if (result != null && result.Success)
			{
				ShowZhaozhaoStatusMessage(result.UserMessage);
				MinimizeMainAndHideSiblingPanelsForZhaozhao();
				return;
			}

			string message = result != null && !string.IsNullOrWhiteSpace(result.UserMessage)
				? result.UserMessage
				: LanKit.GetLan("pet.loginFailed");
			UIPopUpSingleBtn.Open(message, null, "", null);
			if (result != null && !string.IsNullOrWhiteSpace(result.TechnicalReason))
			{
				LogUtilits.LogWarning($"[PetUIController] ClawClub 本机工作打开失败。reason={result.TechnicalReason}");
			}
		}

		private void OnClawDeploymentChanged(ZhaozhaoDeploymentChangedEvent change)
		{
			// Events are ignored unless an open started by this controller is in progress.
			if (!mIsZhaozhaoOpening)
			{
				return;
			}

			// A null progress or the Idle phase closes any install popup and shows the starting
			// toast again.
			if (change.Progress == null || change.Progress.Phase == ClawDeploymentPhase.Idle)
			{
				if (mClawInstallPopup != null)
				{
					CloseClawInstallationPopup();
					ShowZhaozhaoStatusMessage(LanKit.GetLan("pet.starting"));
				}
				return;
			}

			// A popup that no longer shows its own data was closed or replaced, so the deployment
			// is cancelled and the popup is forgotten.
			if (mClawInstallPopup != null && !mClawInstallPopup.IsShowing(mClawInstallPopupData))
			{
				this.SendCommand(new CancelZhaozhaoDeploymentCommand());
				mClawInstallPopup = null;
				mClawInstallPopupData = null;
				return;
			}

			// The popup is created on the first non-idle progress event. The confirm button
			// cancels and keeps the popup open, and dismissing it also cancels.
			if (mClawInstallPopup == null)
			{
				mClawInstallPopupData = new UIPopUpSingleBtnData(LanKit.GetLan("pet.installing"), CancelClawInstallation, LanKit.GetLan("pet.cancelInstall"))
				{
					KeepOpenOnConfirm = true,
					FollowFrame = UIPopupFrameFollow.CaptureNotificationFrame(),
					OnDismissed = CancelClawInstallation
				};
				mClawInstallPopup = UIPopUpSingleBtn.Open(mClawInstallPopupData);
			}

			// A negative percent means no figure, so 42 gives "  42%". A phase that cannot be
			// cancelled and has no percent is shown as cancelling; otherwise the text is the
			// updating or installing label plus the percent.
			string percent = change.Progress.Percent >= 0 ? "  " + change.Progress.Percent + "%" : string.Empty;
			bool cancelling = !change.Progress.CanCancel && change.Progress.Percent < 0;
			string action = change.Progress.Phase == ClawDeploymentPhase.Updating
				? LanKit.GetLan("pet.updating")
				: LanKit.GetLan("pet.installing");
			mClawInstallPopup.UpdateProgress(
				cancelling ? LanKit.GetLan("pet.cancelling") : action + percent,
				string.Empty,
				change.Progress.CanCancel);
		}

		/// <summary>
		/// Sends the cancel command. If this popup is still showing, its text switches to
		/// cancelling and false is passed as the cancel flag.
		/// </summary>
		private void CancelClawInstallation()
		{
			this.SendCommand(new CancelZhaozhaoDeploymentCommand());
			if (mClawInstallPopup != null && mClawInstallPopup.IsShowing(mClawInstallPopupData))
			{
				mClawInstallPopup.UpdateProgress(LanKit.GetLan("pet.cancelling"), string.Empty, false);
			}
		}

		/// <summary>
		/// The fields are cleared first so re-entrant calls see no popup. OnDismissed is removed
		/// before closing so a programmatic close does not send a cancel.
		/// </summary>
		private void CloseClawInstallationPopup()
		{
			UIPopUpSingleBtn popup = mClawInstallPopup;
			UIPopUpSingleBtnData popupData = mClawInstallPopupData;
			mClawInstallPopup = null;
			mClawInstallPopupData = null;
			if (popup == null || !popup.IsShowing(popupData))
			{
				return;
			}
			popupData.OnDismissed = null;
			UIKit.ClosePanel(popup);
		}

		/// <summary>
		/// Used on finish and on destroy: it stops progress events before closing the popup they
		/// would update.
		/// </summary>
		private void DisposeClawInstallationPopup()
		{
			mClawDeploymentSubscription?.UnRegister();
			mClawDeploymentSubscription = null;
			CloseClawInstallationPopup();
		}

		private void ShowZhaozhaoStatusMessage(string message)
		{
			if (string.IsNullOrWhiteSpace(message))
				return;
			// Shows a toast for two seconds; blank messages are skipped above.
			this.GetSystem<HintTopToastSystem>()?.Show(message, 2f);
		}

		/// <summary>
		/// Closes chat and pomodoro, then minimizes the main panel. Only when there is no main
		/// panel is the settings panel hidden instead.
		/// </summary>
		private void MinimizeMainAndHideSiblingPanelsForZhaozhao()
		{
			if (mIsChatPanelOpen)
			{
				UIChatPanel.Default?.HideChatPanel(false);
				mIsChatPanelOpen = false;
			}
			UIPomodoroPanel.Default?.HidePanel();

			UIMainNew mainPanel = UIKit.GetPanel<UIMainNew>();
			if (mainPanel != null)
			{
				mainPanel.MinimizeToTaskbar();
				return;
			}

			HideRemainingPanelsForZhaozhao();
		}

		private static void HideRemainingPanelsForZhaozhao()
		{
			HidePanelIfOpen<UIPanelSetting>();
		}

		private static void HidePanelIfOpen<T>()
			where T : UIPanel
		{
			T panel = UIKit.GetPanel<T>();
			// Only panels that are active in the hierarchy are hidden.
			if (panel != null && panel.gameObject.activeInHierarchy)
			{
				panel.Hide();
			}
		}

		/// <summary>
		/// Each reference is looked up only while it is null, preferring the inspector field and
		/// otherwise searching by name, inactive children included. The chat button is matched
		/// under either of two spellings. A reference that stays null triggers a new search on
		/// every call.
		/// </summary>
		private void ResolveEntryReferences()
		{
			if (mEntryRoot == null)
			{
				mEntryRoot = FindChildGameObject("ButtonsLayout");
			}

			if (mBtnChatObject == null)
			{
				mBtnChatObject = BtnChat != null ? BtnChat.gameObject : FindChildGameObject("BtnChat", "BtnCHat");
			}

			if (mBtnExpandObject == null)
			{
				mBtnExpandObject = BtnExpand != null ? BtnExpand : FindChildGameObject("BtnExpand");
			}

			if (mBtnPomodoroObject == null)
			{
				mBtnPomodoroObject = BtnPomodoro != null ? BtnPomodoro : FindChildGameObject("BtnPomodoro");
			}

			if (mBtnMemoObject == null)
			{
				mBtnMemoObject = BtnMemo != null ? BtnMemo : FindChildGameObject("BtnMemo");
			}

			if (mBtnZhaozhaoObject == null)
			{
				mBtnZhaozhaoObject = BtnZhaoZhaoClow != null ? BtnZhaoZhaoClow : FindChildGameObject("BtnZhaoZhaoClow");
			}

			if (mExpandAreaLayoutRect == null)
			{
				GameObject layoutObject = FindChildGameObject("ExpandAreaLayout");
				mExpandAreaLayoutRect = layoutObject != null ? layoutObject.transform as RectTransform : null;
			}
		}

		/// <summary>
		/// Returns the first object, in GetComponentsInChildren order and including this object and
		/// inactive ones, whose name equals any given name. Because the outer loop walks the
		/// objects, the earliest match wins whichever name it matched.
		/// </summary>
		private GameObject FindChildGameObject(params string[] names)
		{
			if (names == null || names.Length == 0)
			{
				return null;
			}

			Transform[] children = GetComponentsInChildren<Transform>(true);
			for (int i = 0; i < children.Length; i++)
			{
				Transform child = children[i];
				if (child == null)
				{
					continue;
				}

				for (int j = 0; j < names.Length; j++)
				{
					if (child.name == names[j])
					{
						return child.gameObject;
					}
				}
			}

			return null;
		}

		private void SetEntryRootActive(bool active)
		{
			ResolveEntryReferences();
			// Without a ButtonsLayout child, the controller's own object is toggled. SetActive
			// runs only when the state actually changes.
			GameObject target = mEntryRoot != null ? mEntryRoot : gameObject;
			if (target.activeSelf != active)
			{
				target.SetActive(active);
			}
		}

		private static void SetButtonVisible(GameObject buttonObject, bool visible)
		{
			if (buttonObject != null)
			{
				buttonObject.SetActive(visible);
			}
		}

		private static Button GetButton(GameObject buttonObject)
		{
			return buttonObject == null ? null : buttonObject.GetComponent<Button>();
		}

		private static Button GetOrAddButton(GameObject buttonObject)
		{
			if (buttonObject == null)
			{
				return null;
			}

			Button button = buttonObject.GetComponent<Button>();
			if (button != null)
			{
				return button;
			}

			// A Button added here uses the Graphic on the same object, if any, as its target
			// graphic.
			button = buttonObject.AddComponent<Button>();
			button.targetGraphic = buttonObject.GetComponent<UnityEngine.UI.Graphic>();
			return button;
		}

		private static void SetButtonInteractable(Button button, bool interactable)
		{
			if (button != null)
			{
				button.interactable = interactable;
			}
		}

		/// <summary>
		/// Moves the target to the pet anchor. When the entries are visible and there is a main
		/// camera, it unions the screen bounds of the active buttons and shifts the target by the
		/// correction ViewportCorrection returns for that union, the screen size and an 8 px margin
		/// scaled by desktop DPI.
		/// </summary>
		private void SetPositionByPet(Transform target)
		{
			if (target == null)
			{
				return;
			}

			if (!TryGetPetEntryAnchor(out Vector3 anchorPosition))
			{
				return;
			}

			target.position = anchorPosition;
			if (mEntryRoot != null && mEntryRoot.activeInHierarchy && Camera.main != null)
			{
				// Passing false leaves inactive buttons out of the union.
				mEntryRoot.GetComponentsInChildren(false, mEntryButtons);
				Rect bounds = default;
				bool hasBounds = false;
				for (int i = 0; i < mEntryButtons.Count; i++)
				{
					Button button = mEntryButtons[i];
					if (!PetUiScreenUtility.TryGetScreenBoundsAsRect(button.transform as RectTransform, Camera.main, mEntryCorners, out Rect buttonBounds))
					{
						continue;
					}
					bounds = hasBounds ? Rect.MinMaxRect(
						Mathf.Min(bounds.xMin, buttonBounds.xMin), Mathf.Min(bounds.yMin, buttonBounds.yMin),
						Mathf.Max(bounds.xMax, buttonBounds.xMax), Mathf.Max(bounds.yMax, buttonBounds.yMax)) : buttonBounds;
					hasBounds = true;
				}
				if (hasBounds)
				{
					Vector2 correction = PetUiScreenUtility.ViewportCorrection(bounds, new Vector2(Screen.width, Screen.height),
						8f * ObviTro.NativeWindows.WindowDisplayMetrics.DesktopDpiScale);
					Vector3 screenPoint = Camera.main.WorldToScreenPoint(target.position);
					target.position = Camera.main.ScreenToWorldPoint(screenPoint + (Vector3)correction);
				}
			}
		}

		/// <summary>
		/// The applied scale is |localScale.y| divided by the configured modelScale; for example,
		/// config 0.5 and localScale.y 1.0 give 2, and offsetScale = Lerp(1, 2, 0.5) = 1.5. A
		/// non-positive config scale yields 1.
		/// </summary>
		private bool TryGetPetEntryAnchor(out Vector3 worldPosition)
		{
			worldPosition = Vector3.zero;
			PetAssetModel petAssetModel = this.GetModel<PetAssetModel>();
			if (petAssetModel is null || petAssetModel.CurrentPetInstance == null)
			{
				return false;
			}

			Transform petTransform = petAssetModel.CurrentPetInstance.transform;
			float configModelScale = petAssetModel.CurrentPetModelConfig.modelScale;
			float appliedPetScale = configModelScale > 0f
				? Mathf.Abs(petTransform.localScale.y) / configModelScale
				: 1f;
			float offsetScale = Mathf.Lerp(1f, appliedPetScale, EntryScaleFollowWeight);
			worldPosition = ComputeSideEntryAnchor(petTransform, offsetScale);
			return true;
		}

		/// <summary>
		/// Entries go on the side facing the screen center: a pet right of center gets them on the
		/// left. With a camera, the pixel offset is 0.9 x offsetScale x 108 x DPI; offsetScale 1 at
		/// DPI 1.5 gives 145.8 px sideways and upward, keeping the projected depth. Without a
		/// camera the offset is in world units and always to the right.
		/// </summary>
		private static Vector3 ComputeSideEntryAnchor(Transform petTransform, float offsetScale)
		{
			Camera camera = Camera.main;
			bool entriesOnLeft = false;
			if (camera != null)
			{
				Vector3 petScreen = camera.WorldToScreenPoint(petTransform.position);
				entriesOnLeft = petScreen.x > Screen.width * 0.5f;
			}

			Vector3 entryPosition = petTransform.position;
			if (camera != null)
			{
				Vector3 entryScreen = camera.WorldToScreenPoint(entryPosition);
				float scale = ObviTro.NativeWindows.WindowDisplayMetrics.DesktopDpiScale;
				entryScreen.x += (entriesOnLeft ? -EntryOffsetX : EntryOffsetX) * offsetScale * 108f * scale;
				entryScreen.y += EntryOffsetY * offsetScale * 108f * scale;
				return camera.ScreenToWorldPoint(entryScreen);
			}

			entryPosition.x += (entriesOnLeft ? -EntryOffsetX : EntryOffsetX) * offsetScale;
			entryPosition.y += EntryOffsetY * offsetScale;
			return entryPosition;
		}

		/// <summary>
		/// Routes every IController call in this class to the GameApp.Interface architecture.
		/// </summary>
		IArchitecture IBelongToArchitecture.GetArchitecture()
		{
			return GameApp.Interface;
		}
	}
}
