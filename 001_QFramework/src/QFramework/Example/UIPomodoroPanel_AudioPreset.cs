/*
 * Popup panel for choosing, per timer mode, one of three start and end sounds and their volumes,
 * with each change written into PomodoroAudioPresetModel. Initialize must run first. It caches the
 * toggle button rect, fetches the model, sets up the sliders and border arrays, binds the
 * listeners, selects Pomodoro mode and hides the panel instantly. Show activates the panel,
 * rebuilds its layout and places it beside the toggle button, flipping to another corner and
 * clamping if it would leave the screen. Update hides the panel when a mouse or touch press lands
 * outside both the panel and the toggle button.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using QFramework;

namespace QFramework.Example
{
	public class UIPomodoroPanel_AudioPreset : ViewController , IController
	{
		/// <summary>
		/// Scratch buffers that GetWorldCorners fills with four corners on each measurement, so no
		/// array is allocated per call.
		/// </summary>
		private readonly Vector3[] mPanelWorldCorners = new Vector3[4];
		private readonly Vector3[] mToggleWorldCorners = new Vector3[4];

		/// <summary>
		/// Panel corner pinned to a point on the toggle button; TopLeft is the fallback case in the
		/// corner switches below.
		/// </summary>
		private enum PanelCorner
		{
			TopLeft,
			TopRight,
			BottomLeft,
			BottomRight
		}

		/// <summary>
		/// Highlight borders, one per sound; only the border of the selected sound is shown.
		/// </summary>
		[SerializeField] private Image mAudioStart1Border;
		[SerializeField] private Image mAudioStart2Border;
		[SerializeField] private Image mAudioStart3Border;
		[SerializeField] private Image mAudioEnd1Border;
		[SerializeField] private Image mAudioEnd2Border;
		[SerializeField] private Image mAudioEnd3Border;
		/// <summary>
		/// When unassigned, both the immediate and the next-frame layout rebuilds do nothing.
		/// </summary>
		[SerializeField] private RectTransform mLayoutRebuildRoot;
		[SerializeField] private TMPro.TMP_Text mTmpCurType;

		public Button BtnPomodoro;
		public Image ImgPomodoroOn;
		public Image ImgPomodoroOff;
		public Button BtnTimer;
		public Image ImgTimerOn;
		public Image ImgTimerOff;
		public Button BtnStopwatch;
		public Image ImgStopwatchOff;
		public Image ImgStopwatchOn;
		public Button BtnAudioStart1;
		public Button BtnAudioStart2;
		public Button BtnAudioStart3;
		public Slider SliderStart;
		public Button BtnAudioEnd1;
		public Button BtnAudioEnd2;
		public Button BtnAudioEnd3;
		public Slider SliderEnd;

		/// <summary>
		/// Element i belongs to sound index i + 1.
		/// </summary>
		private Image[] mStartBorders;
		private Image[] mEndBorders;
		/// <summary>
		/// Handle of the pending next-frame rebuild; at most one is kept running.
		/// </summary>
		private Coroutine mPendingLayoutRebuildCoroutine;

		private RectTransform mToggleButtonRect;
		private bool mEventsBound;
		/// <summary>
		/// True only while RefreshAudioPresetView writes the sliders, so the volume handlers ignore
		/// those writes and do not store them back into the model.
		/// </summary>
		private bool mIsRefreshing;
		/// <summary>
		/// Mode whose preset is shown; every model read and write passes it.
		/// </summary>
		private PomodoroAudioPresetMode mCurrentMode;
		private PomodoroAudioPresetModel mPresetModel;

		private void OnDestroy()
		{
			StopPendingLayoutRebuild();
			UnbindEvents();
		}

		private void Update()
		{
			HandleOutsideClick();
		}

		/// <summary>
		/// GetModel resolves through the architecture returned at the bottom of the class. The
		/// null-conditional call skips the instant hide when no effect is returned.
		/// </summary>
		public void Initialize(RectTransform toggleButtonRect)
		{
			mToggleButtonRect = toggleButtonRect;
			mPresetModel = this.GetModel<PomodoroAudioPresetModel>();

			ConfigureAudioControls();
			BindEvents();
			SetAudioPresetMode(PomodoroAudioPresetMode.Pomodoro);
			gameObject.EnsureSlideFadeEffect()?.HideImmediate();
		}

		public void Toggle()
		{
			if (gameObject.activeSelf)
			{
				Hide();
				return;
			}

			Show();
		}

		/// <summary>
		/// The layout is rebuilt before positioning so the panel rect has its current size when its
		/// corners are measured. The rebuild requested for the next frame catches layout that
		/// settles after activation.
		/// </summary>
		public void Show()
		{
			gameObject.EnsureSlideFadeEffect().PrepareForReposition();
			gameObject.SetActive(true);
			RefreshLayoutImmediate();
			PositionNearToggleButton();
			gameObject.PlaySlideFadeShow();
			RequestLayoutRefreshNextFrame();
		}

		public void Hide()
		{
			gameObject.PlaySlideFadeHide();
		}

		/// <summary>
		/// The flag keeps repeated calls from adding duplicate listeners; unassigned controls are
		/// skipped.
		/// </summary>
		private void BindEvents()
		{
			if (mEventsBound)
			{
				return;
			}

			mEventsBound = true;
			if (BtnPomodoro != null) BtnPomodoro.onClick.AddListener(OnPomodoroClicked);
			if (BtnTimer != null) BtnTimer.onClick.AddListener(OnTimerClicked);
			if (BtnStopwatch != null) BtnStopwatch.onClick.AddListener(OnStopwatchClicked);
			if (BtnAudioStart1 != null) BtnAudioStart1.onClick.AddListener(OnAudioStart1Clicked);
			if (BtnAudioStart2 != null) BtnAudioStart2.onClick.AddListener(OnAudioStart2Clicked);
			if (BtnAudioStart3 != null) BtnAudioStart3.onClick.AddListener(OnAudioStart3Clicked);
			if (BtnAudioEnd1 != null) BtnAudioEnd1.onClick.AddListener(OnAudioEnd1Clicked);
			if (BtnAudioEnd2 != null) BtnAudioEnd2.onClick.AddListener(OnAudioEnd2Clicked);
			if (BtnAudioEnd3 != null) BtnAudioEnd3.onClick.AddListener(OnAudioEnd3Clicked);
			if (SliderStart != null) SliderStart.onValueChanged.AddListener(OnStartVolumeChanged);
			if (SliderEnd != null) SliderEnd.onValueChanged.AddListener(OnEndVolumeChanged);
		}

		/// <summary>
		/// Mirrors BindEvents and does nothing unless binding has happened.
		/// </summary>
		private void UnbindEvents()
		{
			if (!mEventsBound)
			{
				return;
			}

			mEventsBound = false;
			if (BtnPomodoro != null) BtnPomodoro.onClick.RemoveListener(OnPomodoroClicked);
			if (BtnTimer != null) BtnTimer.onClick.RemoveListener(OnTimerClicked);
			if (BtnStopwatch != null) BtnStopwatch.onClick.RemoveListener(OnStopwatchClicked);
			if (BtnAudioStart1 != null) BtnAudioStart1.onClick.RemoveListener(OnAudioStart1Clicked);
			if (BtnAudioStart2 != null) BtnAudioStart2.onClick.RemoveListener(OnAudioStart2Clicked);
			if (BtnAudioStart3 != null) BtnAudioStart3.onClick.RemoveListener(OnAudioStart3Clicked);
			if (BtnAudioEnd1 != null) BtnAudioEnd1.onClick.RemoveListener(OnAudioEnd1Clicked);
			if (BtnAudioEnd2 != null) BtnAudioEnd2.onClick.RemoveListener(OnAudioEnd2Clicked);
			if (BtnAudioEnd3 != null) BtnAudioEnd3.onClick.RemoveListener(OnAudioEnd3Clicked);
			if (SliderStart != null) SliderStart.onValueChanged.RemoveListener(OnStartVolumeChanged);
			if (SliderEnd != null) SliderEnd.onValueChanged.RemoveListener(OnEndVolumeChanged);
		}

		private void OnPomodoroClicked()
		{
			SetAudioPresetMode(PomodoroAudioPresetMode.Pomodoro);
		}

		private void OnTimerClicked()
		{
			SetAudioPresetMode(PomodoroAudioPresetMode.Timer);
		}

		private void OnStopwatchClicked()
		{
			SetAudioPresetMode(PomodoroAudioPresetMode.Stopwatch);
		}

		private void OnAudioStart1Clicked()
		{
			SetStartSound(1);
		}

		private void OnAudioStart2Clicked()
		{
			SetStartSound(2);
		}

		private void OnAudioStart3Clicked()
		{
			SetStartSound(3);
		}

		private void OnAudioEnd1Clicked()
		{
			SetEndSound(1);
		}

		private void OnAudioEnd2Clicked()
		{
			SetEndSound(2);
		}

		private void OnAudioEnd3Clicked()
		{
			SetEndSound(3);
		}

		/// <summary>
		/// Slider moves are stored directly for the current mode. No view refresh follows.
		/// </summary>
		private void OnStartVolumeChanged(float value)
		{
			if (mIsRefreshing)
			{
				return;
			}

			mPresetModel?.SetStartVolume(mCurrentMode, value);
		}

		private void OnEndVolumeChanged(float value)
		{
			if (mIsRefreshing)
			{
				return;
			}

			mPresetModel?.SetEndVolume(mCurrentMode, value);
		}

		/// <summary>
		/// The view is refreshed from the model after storing, so the borders show what the model
		/// now holds. The sound is then previewed at the slider's current volume.
		/// </summary>
		private void SetStartSound(int soundIndex)
		{
			mPresetModel?.SetStartSound(mCurrentMode, soundIndex);
			RefreshAudioPresetView();
			PreviewSound(PomodoroAudioPresetTiming.Start, soundIndex);
		}

		private void SetEndSound(int soundIndex)
		{
			mPresetModel?.SetEndSound(mCurrentMode, soundIndex);
			RefreshAudioPresetView();
			PreviewSound(PomodoroAudioPresetTiming.End, soundIndex);
		}

		/// <summary>
		/// The volume comes from the matching slider, or 1 when it is unassigned. Playback is
		/// skipped when the built name is blank.
		/// </summary>
		private void PreviewSound(PomodoroAudioPresetTiming timing, int soundIndex)
		{
			string soundName = timing == PomodoroAudioPresetTiming.Start
				? PomodoroAudioPresetData.BuildStartSoundName(soundIndex)
				: PomodoroAudioPresetData.BuildEndSoundName(soundIndex);
			float volume = timing == PomodoroAudioPresetTiming.Start
				? GetSliderValue(SliderStart, 1f)
				: GetSliderValue(SliderEnd, 1f);
			if (string.IsNullOrWhiteSpace(soundName))
			{
				return;
			}

			AudioKit.PlaySound(soundName, false, null, volume);
		}

		/// <summary>
		/// Switching mode reloads the visuals and the preset and schedules a layout pass.
		/// </summary>
		private void SetAudioPresetMode(PomodoroAudioPresetMode mode)
		{
			mCurrentMode = mode;
			RefreshModeVisuals();
			RefreshAudioPresetView();
			RequestLayoutRefreshNextFrame();
		}

		private void ConfigureAudioControls()
		{
			ConfigureVolumeSlider(SliderStart);
			ConfigureVolumeSlider(SliderEnd);

			mStartBorders = new[] { mAudioStart1Border, mAudioStart2Border, mAudioStart3Border };
			mEndBorders = new[] { mAudioEnd1Border, mAudioEnd2Border, mAudioEnd3Border };
		}

		/// <summary>
		/// The Off images are always hidden; only the On image of the current mode is shown.
		/// </summary>
		private void RefreshModeVisuals()
		{
			SetModeVisualActive(ImgPomodoroOn, mCurrentMode == PomodoroAudioPresetMode.Pomodoro);
			SetModeVisualActive(ImgTimerOn, mCurrentMode == PomodoroAudioPresetMode.Timer);
			SetModeVisualActive(ImgStopwatchOn, mCurrentMode == PomodoroAudioPresetMode.Stopwatch);
			SetModeVisualActive(ImgPomodoroOff, false);
			SetModeVisualActive(ImgTimerOff, false);
			SetModeVisualActive(ImgStopwatchOff, false);
			SetCurrentTypeText();
		}

		/// <summary>
		/// Without a model, the view shows the defaults of a fresh PomodoroAudioPresetData.
		/// </summary>
		private void RefreshAudioPresetView()
		{
			var preset = mPresetModel != null ? mPresetModel.GetPreset(mCurrentMode) : new PomodoroAudioPresetData();
			mIsRefreshing = true;
			SetSliderValue(SliderStart, preset.StartVolume);
			SetSliderValue(SliderEnd, preset.EndVolume);
			mIsRefreshing = false;

			// Example: EndSoundIndex 2 shows only mEndBorders[1]; index 0 or above 3 hides all
			// three.
			SetAudioBordersSelected(mStartBorders, preset.StartSoundIndex);
			SetAudioBordersSelected(mEndBorders, preset.EndSoundIndex);
			RefreshLayoutImmediate();
		}

		/// <summary>
		/// Pending canvas updates are flushed first, then the layout under the root is rebuilt
		/// synchronously.
		/// </summary>
		private void RefreshLayoutImmediate()
		{
			if (mLayoutRebuildRoot == null)
			{
				return;
			}

			Canvas.ForceUpdateCanvases();
			LayoutRebuilder.ForceRebuildLayoutImmediate(mLayoutRebuildRoot);
		}

		/// <summary>
		/// Coroutines only start on an active and enabled behaviour, hence the guard. An earlier
		/// pending rebuild is stopped so only one runs.
		/// </summary>
		private void RequestLayoutRefreshNextFrame()
		{
			if (!isActiveAndEnabled || mLayoutRebuildRoot == null)
			{
				return;
			}

			StopPendingLayoutRebuild();
			mPendingLayoutRebuildCoroutine = StartCoroutine(RefreshLayoutNextFrame());
		}

		/// <summary>
		/// Waits one frame, rebuilds, then clears the handle so StopPendingLayoutRebuild finds
		/// nothing to stop.
		/// </summary>
		private System.Collections.IEnumerator RefreshLayoutNextFrame()
		{
			yield return null;
			RefreshLayoutImmediate();
			mPendingLayoutRebuildCoroutine = null;
		}

		private void StopPendingLayoutRebuild()
		{
			if (mPendingLayoutRebuildCoroutine == null)
			{
				return;
			}

			StopCoroutine(mPendingLayoutRebuildCoroutine);
			mPendingLayoutRebuildCoroutine = null;
		}

		/// <summary>
		/// The first try pins the panel's top-left to the toggle's bottom-right in screen space,
		/// where y grows upward, so min.y is the bottom. If the panel still overflows, the corner
		/// depends on which screen half holds the toggle centre. Example: centre (1500, 900) on
		/// 1920x1080 gives expandLeft and expandDown. TopRight is then pinned to the toggle's
		/// bottom-left, and any overflow left is clamped.
		/// </summary>
		private void PositionNearToggleButton()
		{
			RectTransform panelRect = transform as RectTransform;
			if (panelRect == null || mToggleButtonRect == null || Screen.width <= 0 || Screen.height <= 0)
			{
				return;
			}

			Camera uiCamera = ResolveUICamera(panelRect);
			ReadToggleScreenBounds(uiCamera, out Vector2 toggleMin, out Vector2 toggleMax, out Vector2 toggleCenter);
			AlignPanelCornerToScreenPoint(
				panelRect,
				PanelCorner.TopLeft,
				new Vector2(toggleMax.x, toggleMin.y),
				uiCamera);

			if (IsPanelInsideScreen(panelRect, uiCamera))
			{
				return;
			}

			bool expandLeft = toggleCenter.x >= Screen.width * 0.5f;
			bool expandDown = toggleCenter.y >= Screen.height * 0.5f;
			PanelCorner panelCorner = ResolveAvoidanceCorner(expandLeft, expandDown);
			Vector2 anchor = ResolveToggleAnchor(toggleMin, toggleMax, panelCorner);
			AlignPanelCornerToScreenPoint(panelRect, panelCorner, anchor, uiCamera);
			MovePanelInsideScreen(panelRect, uiCamera);
		}

		/// <summary>
		/// Projects all four world corners and takes their axis-aligned bounds, so the result holds
		/// for rotated or scaled toggles.
		/// </summary>
		private void ReadToggleScreenBounds(
			Camera uiCamera,
			out Vector2 min,
			out Vector2 max,
			out Vector2 center)
		{
			mToggleButtonRect.GetWorldCorners(mToggleWorldCorners);
			min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
			max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
			for (int i = 0; i < mToggleWorldCorners.Length; i++)
			{
				Vector2 point = RectTransformUtility.WorldToScreenPoint(uiCamera, mToggleWorldCorners[i]);
				min.x = Mathf.Min(min.x, point.x);
				min.y = Mathf.Min(min.y, point.y);
				max.x = Mathf.Max(max.x, point.x);
				max.y = Mathf.Max(max.y, point.y);
			}

			center = (min + max) * 0.5f;
		}

		/// <summary>
		/// Expanding left pins a right corner; expanding down pins a top corner, so the panel hangs
		/// below.
		/// </summary>
		private static PanelCorner ResolveAvoidanceCorner(bool expandLeft, bool expandDown)
		{
			if (expandLeft)
			{
				return expandDown ? PanelCorner.TopRight : PanelCorner.BottomRight;
			}

			return expandDown ? PanelCorner.TopLeft : PanelCorner.BottomLeft;
		}

		/// <summary>
		/// Each panel corner meets the diagonally opposite toggle corner, so the panel sits outside
		/// the button's bounds.
		/// </summary>
		private static Vector2 ResolveToggleAnchor(
			Vector2 toggleMin,
			Vector2 toggleMax,
			PanelCorner panelCorner)
		{
			switch (panelCorner)
			{
				case PanelCorner.TopRight:
					return new Vector2(toggleMin.x, toggleMin.y);

				case PanelCorner.BottomLeft:
					return new Vector2(toggleMax.x, toggleMax.y);

				case PanelCorner.BottomRight:
					return new Vector2(toggleMin.x, toggleMax.y);
			}

			return new Vector2(toggleMax.x, toggleMin.y);
		}

		/// <summary>
		/// The screen point is mapped onto the parent's plane. The pivot is then moved by the
		/// corner's world offset from it, so the chosen corner lands on the point. Nothing moves
		/// without a parent RectTransform or when the mapping fails.
		/// </summary>
		private static void AlignPanelCornerToScreenPoint(
			RectTransform panelRect,
			PanelCorner panelCorner,
			Vector2 screenPoint,
			Camera uiCamera)
		{
			RectTransform parentRect = panelRect.parent as RectTransform;
			if (parentRect == null)
			{
				return;
			}

			if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(
				    parentRect,
				    screenPoint,
				    uiCamera,
				    out Vector3 targetWorld))
			{
				return;
			}

			Vector3 localCorner = GetPanelCornerLocalPosition(panelRect, panelCorner);
			Vector3 worldCorner = panelRect.TransformPoint(localCorner);
			Vector3 worldOffset = worldCorner - panelRect.position;
			panelRect.position = targetWorld - worldOffset;
		}

		/// <summary>
		/// Rect coordinates are relative to the pivot, so TransformPoint yields the corner's world
		/// position.
		/// </summary>
		private static Vector3 GetPanelCornerLocalPosition(RectTransform panelRect, PanelCorner panelCorner)
		{
			Rect rect = panelRect.rect;
			switch (panelCorner)
			{
				case PanelCorner.TopRight:
					return new Vector3(rect.xMax, rect.yMax, 0f);

				case PanelCorner.BottomLeft:
					return new Vector3(rect.xMin, rect.yMin, 0f);

				case PanelCorner.BottomRight:
					return new Vector3(rect.xMax, rect.yMin, 0f);
			}

			return new Vector3(rect.xMin, rect.yMax, 0f);
		}

		/// <summary>
		/// Edges are inclusive: a panel touching the screen border counts as inside.
		/// </summary>
		private bool IsPanelInsideScreen(RectTransform panelRect, Camera uiCamera)
		{
			ReadPanelScreenBounds(panelRect, uiCamera, out Vector2 min, out Vector2 max);
			return min.x >= 0f &&
			       min.y >= 0f &&
			       max.x <= Screen.width &&
			       max.y <= Screen.height;
		}

		/// <summary>
		/// The shift is computed in screen space. Shifts of 0.1 pixels or less (squared length
		/// 0.01) are ignored. The pivot goes to screen space, is offset and is mapped back to
		/// world.
		/// </summary>
		private void MovePanelInsideScreen(RectTransform panelRect, Camera uiCamera)
		{
			ReadPanelScreenBounds(panelRect, uiCamera, out Vector2 min, out Vector2 max);
			Vector2 delta = new Vector2(
				CalculateAxisReturnDelta(min.x, max.x, Screen.width),
				CalculateAxisReturnDelta(min.y, max.y, Screen.height));
			if (delta.sqrMagnitude <= 0.01f)
			{
				return;
			}

			RectTransform parentRect = panelRect.parent as RectTransform;
			if (parentRect == null)
			{
				return;
			}

			Vector2 panelScreen = RectTransformUtility.WorldToScreenPoint(uiCamera, panelRect.position);
			Vector2 targetScreen = panelScreen + delta;
			if (RectTransformUtility.ScreenPointToWorldPointInRectangle(
				    parentRect,
				    targetScreen,
				    uiCamera,
				    out Vector3 targetWorld))
			{
				panelRect.position = targetWorld;
			}
		}

		private void ReadPanelScreenBounds(
			RectTransform panelRect,
			Camera uiCamera,
			out Vector2 min,
			out Vector2 max)
		{
			panelRect.GetWorldCorners(mPanelWorldCorners);
			min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
			max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
			for (int i = 0; i < mPanelWorldCorners.Length; i++)
			{
				Vector2 point = RectTransformUtility.WorldToScreenPoint(uiCamera, mPanelWorldCorners[i]);
				min.x = Mathf.Min(min.x, point.x);
				min.y = Mathf.Min(min.y, point.y);
				max.x = Mathf.Max(max.x, point.x);
				max.y = Mathf.Max(max.y, point.y);
			}
		}

		/// <summary>
		/// Example: min -30, max 270, size 1920 gives 30. A span wider than the screen is centred
		/// instead: min 0, max 2000 gives 960 - 1000 = -40.
		/// </summary>
		private static float CalculateAxisReturnDelta(float min, float max, float screenSize)
		{
			if (max - min > screenSize)
			{
				return screenSize * 0.5f - (min + max) * 0.5f;
			}

			if (min < 0f)
			{
				return -min;
			}

			if (max > screenSize)
			{
				return screenSize - max;
			}

			return 0f;
		}

		/// <summary>
		/// Overlay canvases use a null camera in RectTransformUtility calls. Other modes use the
		/// canvas camera, falling back to Camera.main.
		/// </summary>
		private static Camera ResolveUICamera(Component component)
		{
			Canvas canvas = component != null ? component.GetComponentInParent<Canvas>() : null;
			if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
			{
				return null;
			}

			return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
		}

		/// <summary>
		/// The default branch covers Pomodoro mode.
		/// </summary>
		private void SetCurrentTypeText()
		{
			if (mTmpCurType == null)
			{
				return;
			}

			switch (mCurrentMode)
			{
				case PomodoroAudioPresetMode.Timer:
					mTmpCurType.text = LanKit.GetLan("pomodoro.countdownSound");
					break;

				case PomodoroAudioPresetMode.Stopwatch:
					mTmpCurType.text = LanKit.GetLan("pomodoro.stopwatchSound");
					break;

				default:
					mTmpCurType.text = LanKit.GetLan("pomodoro.sound");
					break;
			}
		}

		private static void SetModeVisualActive(Component target, bool active)
		{
			if (target != null)
			{
				target.gameObject.SetActive(active);
			}
		}

		/// <summary>
		/// Volume is a continuous 0 to 1 range.
		/// </summary>
		private static void ConfigureVolumeSlider(Slider slider)
		{
			if (slider == null)
			{
				return;
			}

			slider.minValue = 0f;
			slider.maxValue = 1f;
			slider.wholeNumbers = false;
		}

		/// <summary>
		/// Writes without raising onValueChanged.
		/// </summary>
		private static void SetSliderValue(Slider slider, float value)
		{
			if (slider != null)
			{
				slider.SetValueWithoutNotify(value);
			}
		}

		private static float GetSliderValue(Slider slider, float defaultValue)
		{
			return slider != null ? slider.value : defaultValue;
		}

		/// <summary>
		/// Unassigned borders are skipped; the match is 1-based.
		/// </summary>
		private static void SetAudioBordersSelected(Image[] borders, int selectedIndex)
		{
			if (borders == null)
			{
				return;
			}

			for (int i = 0; i < borders.Length; i++)
			{
				if (borders[i] != null)
				{
					borders[i].gameObject.SetActive(i + 1 == selectedIndex);
				}
			}
		}

		/// <summary>
		/// A mouse press takes precedence and returns early, so the touch loop does not handle the
		/// same press again. Of the touches, only the first that began this frame is checked.
		/// </summary>
		private void HandleOutsideClick()
		{
			if (!gameObject.activeInHierarchy)
			{
				return;
			}

			if (Input.GetMouseButtonDown(0))
			{
				CloseIfOutside(Input.mousePosition);
				return;
			}

			if (Input.touchCount <= 0)
			{
				return;
			}

			for (int i = 0; i < Input.touchCount; i++)
			{
				Touch touch = Input.GetTouch(i);
				if (touch.phase != TouchPhase.Began)
				{
					continue;
				}

				CloseIfOutside(touch.position);
				break;
			}
		}

		/// <summary>
		/// Presses inside the panel or on the toggle button leave it open.
		/// </summary>
		private void CloseIfOutside(Vector2 screenPosition)
		{
			if (UIPanelOutsideClickUtility.IsScreenPointInsidePanelOrToggle(transform, mToggleButtonRect, screenPosition))
			{
				return;
			}

			Hide();
		}

		//~auto_begin(qframework_beauty_v1)
		IArchitecture IBelongToArchitecture.GetArchitecture()
		{
			// Architecture from which GetModel resolves the preset model.
			return global::GameApp.Interface;
		}
		//~auto_end(qframework_beauty_v1)
	}
}
