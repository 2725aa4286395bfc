/*
 * Runs a floating timer panel with three modes: pomodoro rounds of work and rest, a countdown or
 * count-up timer, and a stopwatch. Start actions in the three setup parts call back into
 * StartPomodoro, StartTimer or StartStopwatch, which all go through StartTimingPart. Update then
 * adds unscaled time and dispatches per mode until the flow completes or is stopped, and every
 * such path ends in ShowSetupMode. While timing, the panel asks CompanionModeSystem to switch to
 * "dnd" and keeps the previous mode to restore later, tracking the request with a versioned
 * realtime timeout and CompanionModeStateChangedEvent. It also places the panel at the screen's
 * top-right on first show and eases it back on screen after a drag.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// Implements IController so GetSystem, GetModel and RegisterEvent resolve against the
    /// architecture returned by the explicit GetArchitecture at the end of the class.
    /// </summary>
    public class UIPomodoroPanel : ViewController, IController
    {
        /// <summary>
        /// Length in seconds of the eased move back inside the screen after a drag; the tween runs
        /// on unscaled time.
        /// </summary>
        private const float ScreenReturnDuration = 0.18f;
        /// <summary>
        /// Realtime seconds to wait for the companion system to report "dnd" before the override is
        /// treated as local only.
        /// </summary>
        private const float AutoDndCompanionModeTimeoutSeconds = 3f;

        private enum PomodoroMode
        {
            Pomodoro,
            Timer,
            Stopwatch
        }

        private enum PomodoroStage
        {
            Work,
            Rest
        }

        /// <summary>
        /// Set by the first instance to wake and cleared only when that same instance is destroyed;
        /// Default falls back to a scene search while it is null.
        /// </summary>
        private static UIPomodoroPanel mDefault;

        public static UIPomodoroPanel Default
        {
            get
            {
                if (mDefault != null) return mDefault;
                return FindObjectOfType<UIPomodoroPanel>();
            }
        }

        /// <summary>
        /// Returns the panel to Pomodoro setup, closes the audio preset page and hides the panel;
        /// does nothing when no panel exists in the scene.
        /// </summary>
        public static void ClearSessionData()
        {
            var panel = Default;
            if (panel != null)
            {
                panel.ClearRuntimeData();
            }
        }

        public bool IsPanelVisible => mIsPanelVisible;

        /// <summary>
        /// Stop is wired through this guard's OnGuardedClick, not BtnStop.onClick; BtnStop itself
        /// is only shown, hidden and made non-interactable.
        /// </summary>
        [SerializeField] private ButtonClickGuard mBtnStopGuard;
        
        public Image ImgFill;

        public Button BtnPomodoroPart;
        public Button BtnTimerPart;
        public Button BtnStopwatchPart;
        public Button BtnAudioSet;
        public Button BtnClose;

        public UIPomodoroPanel_PomodoroPart UIPomodoroPanel_PomodoroPart;
        public UIPomodoroPanel_TimerPart UIPomodoroPanel_TimerPart;
        public UIPomodoroPanel_StopwatchPart UIPomodoroPanel_StopwatchPart;
        public RectTransform TimingPart;

        public TMPro.TextMeshProUGUI StageCount;
        public TMPro.TextMeshProUGUI TmpCurStage;

        public TMPro.TextMeshProUGUI TmpTimer;

        public Button BtnPause;
        public Button BtnResume;
        public Button BtnStop;
        public Button BtnNextStage;

        public UIPomodoroPanel_AudioPreset UIPomodoroPanel_AudioPreset;

        private PomodoroMode mCurrentMode = PomodoroMode.Pomodoro;
        private PomodoroStage mCurrentPomodoroStage = PomodoroStage.Work;
        private bool mIsTiming;
        private bool mIsPaused;
        /// <summary>
        /// Unscaled seconds since the current stage or timer started; reset to zero at each stage
        /// start and by StartTimingPart.
        /// </summary>
        private float mElapsedSeconds;
        /// <summary>
        /// Length of the current pomodoro stage or timer in seconds; zero for the stopwatch, whose
        /// view never reads it.
        /// </summary>
        private float mStageDurationSeconds;
        /// <summary>
        /// One-based round index, compared with mTotalRounds to decide whether a finished rest ends
        /// the flow.
        /// </summary>
        private int mCurrentRound;
        private int mTotalRounds;
        private int mWorkMinutes;
        private int mRestMinutes;
        private bool mTimerCountsUp;
        private CompanionModeSystem mCompanionModeSystem;
        /// <summary>
        /// Normalized companion mode captured when timing began, to be restored at the end unless
        /// the mode was changed by something else meanwhile.
        /// </summary>
        private string mCompanionModeBeforeTiming = string.Empty;
        private bool mHasCompanionModeBeforeTiming;
        private bool mCompanionModeChangedDuringTiming;
        /// <summary>
        /// True from sending the "dnd" request until the change is seen or given up on; while set,
        /// the stop button is not interactable.
        /// </summary>
        private bool mWaitingForAutoDndCompanionMode;
        /// <summary>
        /// Whether the "dnd" request was accepted; it is passed as includeScreenPrediction when the
        /// previous mode is restored.
        /// </summary>
        private bool mAutoDndCompanionModeRequestSent;
        private Coroutine mAutoDndCompanionModeTimeoutRoutine;
        /// <summary>
        /// Incremented on every timeout start so an older coroutine can tell it has been
        /// superseded.
        /// </summary>
        private int mAutoDndCompanionModeRequestVersion;
        /// <summary>
        /// Set when the "dnd" switch could not be made or confirmed; ending the timing then only
        /// clears state and restores nothing.
        /// </summary>
        private bool mAutoDndCompanionModeLocalOnly;
        private PomodoroAudioPresetModel mAudioPresetModel;
        private UIPomodoroPanel_AudioPreset mAudioPresetPage;
        private bool mIsPanelVisible;
        /// <summary>
        /// Initial placement happens once per panel lifetime, so later shows keep the position the
        /// panel was dragged to.
        /// </summary>
        private bool mHasAppliedInitialPanelPosition;
        private RectTransform mPomodoroBgRect;
        private UIDragHandler mPomodoroDragHandler;
        /// <summary>
        /// Reused buffer for GetWorldCorners so bounds checks do not allocate an array each time.
        /// </summary>
        private readonly Vector3[] mPomodoroBgWorldCorners = new Vector3[4];

        /// <summary>
        /// The first instance to wake becomes the default; later instances leave it unchanged.
        /// </summary>
        private void Awake()
        {
            if (mDefault == null)
            {
                mDefault = this;
            }
        }

        /// <summary>
        /// Parts are initialized first so their start callbacks exist before any click can arrive;
        /// ShowSetupMode runs last to put the UI into Pomodoro setup.
        /// </summary>
        private void Start()
        {
            InitializeParts();
            InitializeSubPages();
            BindEvents();
            BindDragEvents();
            ShowSetupMode(PomodoroMode.Pomodoro);
        }

        /// <summary>
        /// The pending timeout coroutine is stopped before the listeners are removed, and the
        /// default is cleared only if it points at this instance.
        /// </summary>
        private void OnDestroy()
        {
            StopAutoDndCompanionModeTimeout();
            UnbindEvents();
            UnbindDragEvents();
            DeinitializeParts();
            if (mDefault == this)
            {
                mDefault = null;
            }
        }

        /// <summary>
        /// Unscaled delta keeps timing running when Time.timeScale is changed or zero; time spent
        /// paused is never added.
        /// </summary>
        private void Update()
        {
            if (!mIsTiming || mIsPaused)
            {
                return;
            }

            mElapsedSeconds += Time.unscaledDeltaTime;
            switch (mCurrentMode)
            {
                case PomodoroMode.Pomodoro:
                    UpdatePomodoroTiming();
                    break;
                case PomodoroMode.Timer:
                    UpdateTimerTiming();
                    break;
                case PomodoroMode.Stopwatch:
                    RefreshTimingView();
                    break;
            }
        }

        /// <summary>
        /// anchorWorldPosition matters only on the first show, and only if top-right placement
        /// fails; Vector3.zero means no anchor.
        /// </summary>
        public void ShowPanel(Vector3 anchorWorldPosition)
        {
            ApplyInitialPomodoroPanelPosition(anchorWorldPosition);
            mIsPanelVisible = true;
            gameObject.PlaySlideFadeShow();
        }

        /// <summary>
        /// Hiding does not touch timing, so a running flow continues while hidden and a natural
        /// stage or timer end can bring the panel back.
        /// </summary>
        public void HidePanel()
        {
            mIsPanelVisible = false;
            var slideFadeEffect = gameObject.EnsureSlideFadeEffect();
            slideFadeEffect?.PlayHide(false, null);
        }

        public void ClearRuntimeData()
        {
            ShowSetupMode(PomodoroMode.Pomodoro);
            HideAudioPreset();
            HidePanel();
        }

        /// <summary>
        /// Every listener added here has a matching removal in UnbindEvents; keep the two lists in
        /// step.
        /// </summary>
        private void BindEvents()
        {
            BtnPomodoroPart?.onClick.AddListener(OnPomodoroPartClicked);
            BtnTimerPart?.onClick.AddListener(OnTimerPartClicked);
            BtnStopwatchPart?.onClick.AddListener(OnStopwatchPartClicked);
            BtnPause?.onClick.AddListener(PauseTiming);
            BtnResume?.onClick.AddListener(ResumeTiming);
            mBtnStopGuard?.OnGuardedClick.AddListener(StopTiming);
            BtnNextStage?.onClick.AddListener(SkipToNextStage);
            BtnAudioSet?.onClick.AddListener(ToggleAudioPreset);
            BtnClose?.onClick.AddListener(OnCloseClicked);
            this.RegisterEvent<CompanionModeStateChangedEvent>(OnCompanionModeStateChanged);
        }

        private void UnbindEvents()
        {
            BtnPomodoroPart?.onClick.RemoveListener(OnPomodoroPartClicked);
            BtnTimerPart?.onClick.RemoveListener(OnTimerPartClicked);
            BtnStopwatchPart?.onClick.RemoveListener(OnStopwatchPartClicked);
            BtnPause?.onClick.RemoveListener(PauseTiming);
            BtnResume?.onClick.RemoveListener(ResumeTiming);
            mBtnStopGuard?.OnGuardedClick.RemoveListener(StopTiming);
            BtnNextStage?.onClick.RemoveListener(SkipToNextStage);
            BtnAudioSet?.onClick.RemoveListener(ToggleAudioPreset);
            BtnClose?.onClick.RemoveListener(OnCloseClicked);
            this.UnRegisterEvent<CompanionModeStateChangedEvent>(OnCompanionModeStateChanged);
        }

        private void BindDragEvents()
        {
            ResolvePomodoroDragReferences();
            if (mPomodoroDragHandler != null)
            {
                // Removing before adding keeps the handler from being subscribed twice if binding
                // runs more than once.
                mPomodoroDragHandler.DragEnded -= OnPomodoroPanelDragEnded;
                mPomodoroDragHandler.DragEnded += OnPomodoroPanelDragEnded;
            }
        }

        private void UnbindDragEvents()
        {
            if (mPomodoroDragHandler != null)
            {
                mPomodoroDragHandler.DragEnded -= OnPomodoroPanelDragEnded;
            }
        }

        /// <summary>
        /// Looks up the child named "ImgPomodoroBg" lazily; if it is missing or not a
        /// RectTransform, placement and screen clamping both do nothing.
        /// </summary>
        private void ResolvePomodoroDragReferences()
        {
            if (mPomodoroBgRect == null)
            {
                var bgTransform = transform.Find("ImgPomodoroBg");
                mPomodoroBgRect = bgTransform as RectTransform;
            }

            if (mPomodoroDragHandler == null && mPomodoroBgRect != null)
            {
                mPomodoroDragHandler = mPomodoroBgRect.GetComponent<UIDragHandler>();
            }
        }

        private void OnPomodoroPanelDragEnded(RectTransform dragTarget)
        {
            MovePomodoroPanelInsideScreen(dragTarget);
        }

        private void ApplyInitialPomodoroPanelPosition(Vector3 anchorWorldPosition)
        {
            if (mHasAppliedInitialPanelPosition)
            {
                return;
            }

            // The anchor is used only when the top-right placement returns false and the anchor is
            // non-zero; otherwise the panel keeps its scene position.
            if (!PositionPomodoroPanelAtTopRight() && anchorWorldPosition != Vector3.zero)
            {
                transform.position = anchorWorldPosition;
            }

            // Set even when neither placement applied, so later shows never retry.
            mHasAppliedInitialPanelPosition = true;
        }

        private void OnCloseClicked()
        {
            HidePanel();
        }

        /// <summary>
        /// Moves the drag target so the background's top-right corner lands on the screen's
        /// top-right corner, then clamps it on screen. Returns false with no background, a zero
        /// screen size, or a failed screen-to-world projection.
        /// </summary>
        private bool PositionPomodoroPanelAtTopRight()
        {
            ResolvePomodoroDragReferences();
            if (mPomodoroBgRect == null || Screen.width <= 0 || Screen.height <= 0)
            {
                return false;
            }

            // The drag handler's DragTarget can be a different transform from the background, so
            // that transform is the one moved.
            var dragTarget = mPomodoroDragHandler != null ? mPomodoroDragHandler.DragTarget : mPomodoroBgRect;
            if (dragTarget == null) dragTarget = mPomodoroBgRect;

            var targetParent = dragTarget.parent as RectTransform;
            if (targetParent == null)
            {
                targetParent = dragTarget;
            }

            var uiCamera = ResolveUICamera(mPomodoroBgRect);
            var topRightScreenPoint = new Vector2(Screen.width, Screen.height);
            if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(targetParent, topRightScreenPoint, uiCamera, out var topRightWorldPoint))
            {
                return false;
            }

            var bgRectTopRight = new Vector3(mPomodoroBgRect.rect.xMax, mPomodoroBgRect.rect.yMax, 0f);
            // World offset from the drag target's pivot to the background's top-right corner. If
            // that corner sits 200 right and 100 above the pivot, the pivot goes to the screen
            // corner minus (200, 100).
            var bgTopRightOffset = mPomodoroBgRect.TransformPoint(bgRectTopRight) - dragTarget.position;
            // Kills running tweens so an in-flight DOMove cannot overwrite the new position.
            dragTarget.DOKill();
            dragTarget.position = topRightWorldPoint - bgTopRightOffset;
            // Clamps at once in case the background is larger than the screen or the computed spot
            // leaves part of it off screen.
            MovePomodoroPanelInsideScreenImmediate(dragTarget);
            return true;
        }

        /// <summary>
        /// After a drag, measures how far the background's screen bounds stick out, shifts the
        /// target's screen position by that delta, converts it back to world space and tweens
        /// there.
        /// </summary>
        private void MovePomodoroPanelInsideScreen(RectTransform dragTarget)
        {
            ResolvePomodoroDragReferences();
            if (mPomodoroBgRect == null)
            {
                return;
            }

            var targetRect = dragTarget != null ? dragTarget : mPomodoroBgRect;
            var screenReturnDelta = CalculateScreenReturnDelta(mPomodoroBgRect);
            // A squared length of 0.01 means shifts under 0.1 pixel are ignored.
            if (screenReturnDelta.sqrMagnitude <= 0.01f)
            {
                return;
            }

            var uiCamera = ResolveUICamera(mPomodoroBgRect);
            var parentRect = targetRect.parent as RectTransform;
            if (parentRect == null)
            {
                parentRect = targetRect;
            }

            // The delta is applied to the target's pivot because moving the target moves the
            // background by the same screen amount.
            var targetScreenPoint = RectTransformUtility.WorldToScreenPoint(uiCamera, targetRect.position) + screenReturnDelta;
            if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(parentRect, targetScreenPoint, uiCamera, out var targetWorldPoint))
            {
                return;
            }

            targetRect.DOKill();
            // SetUpdate(true) makes the tween run on unscaled time, matching how Update counts.
            targetRect.DOMove(targetWorldPoint, ScreenReturnDuration).SetEase(Ease.OutCubic).SetUpdate(true);
        }

        /// <summary>
        /// Same calculation as the drag case, but sets the position at once; if the projection
        /// fails, the panel stays where it is.
        /// </summary>
        private void MovePomodoroPanelInsideScreenImmediate(RectTransform dragTarget)
        {
            ResolvePomodoroDragReferences();
            if (mPomodoroBgRect == null)
            {
                return;
            }

            var targetRect = dragTarget != null ? dragTarget : mPomodoroBgRect;
            var screenReturnDelta = CalculateScreenReturnDelta(mPomodoroBgRect);
            if (screenReturnDelta.sqrMagnitude <= 0.01f)
            {
                return;
            }

            var uiCamera = ResolveUICamera(mPomodoroBgRect);
            var parentRect = targetRect.parent as RectTransform;
            if (parentRect == null)
            {
                parentRect = targetRect;
            }

            var targetScreenPoint = RectTransformUtility.WorldToScreenPoint(uiCamera, targetRect.position) + screenReturnDelta;
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parentRect, targetScreenPoint, uiCamera, out var targetWorldPoint))
            {
                targetRect.DOKill();
                targetRect.position = targetWorldPoint;
            }
        }

        /// <summary>
        /// Projects all four world corners to screen pixels and takes their bounding box, so
        /// rotation and scale of the background are included. Returns zero when there is nothing to
        /// measure.
        /// </summary>
        private Vector2 CalculateScreenReturnDelta(RectTransform boundsRect)
        {
            if (boundsRect == null || Screen.width <= 0 || Screen.height <= 0)
            {
                return Vector2.zero;
            }

            var uiCamera = ResolveUICamera(boundsRect);
            boundsRect.GetWorldCorners(mPomodoroBgWorldCorners);

            var minX = float.PositiveInfinity;
            var minY = float.PositiveInfinity;
            var maxX = float.NegativeInfinity;
            var maxY = float.NegativeInfinity;
            for (var i = 0; i < mPomodoroBgWorldCorners.Length; i++)
            {
                var screenPoint = RectTransformUtility.WorldToScreenPoint(uiCamera, mPomodoroBgWorldCorners[i]);
                minX = Mathf.Min(minX, screenPoint.x);
                minY = Mathf.Min(minY, screenPoint.y);
                maxX = Mathf.Max(maxX, screenPoint.x);
                maxY = Mathf.Max(maxY, screenPoint.y);
            }

            var deltaX = CalculateAxisReturnDelta(minX, maxX, Screen.width);
            var deltaY = CalculateAxisReturnDelta(minY, maxY, Screen.height);
            return new Vector2(deltaX, deltaY);
        }

        /// <summary>
        /// With width 200 and screen 1080: min -30 gives 30, and max 1200 gives -120. When the rect
        /// is wider than the screen it is centred instead: min -50 and max 1150 give 540 - 550 =
        /// -10.
        /// </summary>
        private static float CalculateAxisReturnDelta(float min, float max, float screenSize)
        {
            var width = max - min;
            if (width > screenSize)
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
        /// Returns null for overlay canvases or no canvas, which RectTransformUtility treats as
        /// pure screen space. Otherwise it uses the canvas camera, or Camera.main if none is set.
        /// </summary>
        private static Camera ResolveUICamera(Component component)
        {
            var canvas = component != null ? component.GetComponentInParent<Canvas>() : null;
            if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                return null;
            }

            return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
        }

        private void OnPomodoroPartClicked()
        {
            ShowSetupMode(PomodoroMode.Pomodoro);
        }

        private void OnTimerPartClicked()
        {
            ShowSetupMode(PomodoroMode.Timer);
        }

        private void OnStopwatchPartClicked()
        {
            ShowSetupMode(PomodoroMode.Stopwatch);
        }

        /// <summary>
        /// Ends the companion override only if a flow was running, then returns to setup and zeroes
        /// the bar. Round and elapsed counters are reset later by the next start.
        /// </summary>
        private void ShowSetupMode(PomodoroMode mode)
        {
            if (mIsTiming)
            {
                EndTimingCompanionModeOverride();
            }

            mCurrentMode = mode;
            mIsTiming = false;
            mIsPaused = false;
            SetSetupPartVisible(UIPomodoroPanel_PomodoroPart, mode == PomodoroMode.Pomodoro);
            SetSetupPartVisible(UIPomodoroPanel_TimerPart, mode == PomodoroMode.Timer);
            SetSetupPartVisible(UIPomodoroPanel_StopwatchPart, mode == PomodoroMode.Stopwatch);
            SetActive(TimingPart, false);
            HideStageHeader();
            RefreshTimingControls();
            HideAudioPreset();
            SetProgress01(0f);
        }

        private void PauseTiming()
        {
            if (!mIsTiming || mIsPaused)
            {
                return;
            }

            mIsPaused = true;
            RefreshTimingControls();
            RefreshTimingView();
        }

        private void ResumeTiming()
        {
            if (!mIsTiming || !mIsPaused)
            {
                return;
            }

            mIsPaused = false;
            RefreshTimingControls();
            RefreshTimingView();
        }

        /// <summary>
        /// The end sound and the companion restore happen only when a flow was running; either way
        /// the panel returns to the same mode's setup.
        /// </summary>
        private void StopTiming()
        {
            if (mIsTiming)
            {
                PlayTimerEndSound();
                EndTimingCompanionModeOverride();
            }

            ShowSetupMode(mCurrentMode);
        }

        /// <summary>
        /// Ignored while paused or outside Pomodoro. Skipping makes a sound only from the final
        /// rest stage, where it completes the flow; other skips are silent.
        /// </summary>
        private void SkipToNextStage()
        {
            if (!mIsTiming || mIsPaused || mCurrentMode != PomodoroMode.Pomodoro)
            {
                return;
            }

            AdvancePomodoroStage(IsFinalPomodoroRestStage());
        }

        private bool IsFinalPomodoroRestStage()
        {
            return mCurrentPomodoroStage == PomodoroStage.Rest && mCurrentRound >= mTotalRounds;
        }

        /// <summary>
        /// Settings are read from the Pomodoro part once at start, so editing the part during
        /// timing has no effect. The mode is set before the start sound so the Pomodoro preset is
        /// chosen.
        /// </summary>
        private void StartPomodoro()
        {
            HideAudioPreset();
            mCurrentMode = PomodoroMode.Pomodoro;
            mWorkMinutes = UIPomodoroPanel_PomodoroPart.WorkMinutes;
            mRestMinutes = UIPomodoroPanel_PomodoroPart.RestMinutes;
            mTotalRounds = UIPomodoroPanel_PomodoroPart.StageCount;
            mCurrentRound = 1;
            mCurrentPomodoroStage = PomodoroStage.Work;
            StartTimingPart();
            PlayTimerStartSound();
            StartPomodoroStage();
        }

        private void StartPomodoroStage()
        {
            mElapsedSeconds = 0f;
            // 25 work minutes gives a 1500-second stage.
            mStageDurationSeconds = (mCurrentPomodoroStage == PomodoroStage.Work ? mWorkMinutes : mRestMinutes) * 60f;
            RefreshTimingControls();
            RefreshTimingView();
        }

        private void UpdatePomodoroTiming()
        {
            if (mElapsedSeconds < mStageDurationSeconds)
            {
                RefreshTimingView();
                return;
            }

            // Elapsed is reset by the next stage, so the overrun past the stage end is not carried
            // over. The true second argument reopens a hidden panel.
            AdvancePomodoroStage(true, true);
        }

        /// <summary>
        /// Work moves to rest in the same round. Rest moves to work in the next round, or completes
        /// after the last round's rest. With 2 rounds: W1, R1, W2, R2, then complete. A round total
        /// of 0 or less ends after the first rest, since 1 &gt;= 0.
        /// </summary>
        private void AdvancePomodoroStage(bool playEndSound, bool showWhenHidden = false)
        {
            if (playEndSound)
            {
                PlayTimerEndSound(showWhenHidden);
            }

            if (mCurrentPomodoroStage == PomodoroStage.Work)
            {
                mCurrentPomodoroStage = PomodoroStage.Rest;
                StartPomodoroStage();
                return;
            }

            if (mCurrentRound >= mTotalRounds)
            {
                CompleteTimingFlow();
                return;
            }

            mCurrentRound++;
            mCurrentPomodoroStage = PomodoroStage.Work;
            StartPomodoroStage();
        }

        private void StartTimer()
        {
            mCurrentMode = PomodoroMode.Timer;
            var hours = UIPomodoroPanel_TimerPart.Hours;
            var minutes = UIPomodoroPanel_TimerPart.Minutes;
            var seconds = UIPomodoroPanel_TimerPart.Seconds;
            // 0 h 1 m 30 s gives 90 seconds; all zeros clamp to 1 second.
            mStageDurationSeconds = Mathf.Max(1f, hours * 3600f + minutes * 60f + seconds);
            mTimerCountsUp = UIPomodoroPanel_TimerPart.CountsUp;
            StartTimingPart();
            PlayTimerStartSound();
            RefreshTimingControls();
            RefreshTimingView();
        }

        private void UpdateTimerTiming()
        {
            // A count-up timer never completes on its own and ends only by Stop. Its bar still
            // fills against the set duration and stays full after it.
            if (mTimerCountsUp)
            {
                RefreshTimingView();
                return;
            }

            if (mElapsedSeconds < mStageDurationSeconds)
            {
                RefreshTimingView();
                return;
            }

            // The end sound and reopening run before CompleteTimingFlow, while mCurrentMode still
            // selects the Timer preset.
            PlayTimerEndSound(true);
            CompleteTimingFlow();
        }

        /// <summary>
        /// Restores the companion mode first, then returns to setup for the mode that just
        /// finished.
        /// </summary>
        private void CompleteTimingFlow()
        {
            EndTimingCompanionModeOverride();
            ShowSetupMode(mCurrentMode);
        }

        private void StartStopwatch()
        {
            mCurrentMode = PomodoroMode.Stopwatch;
            // Zero duration; the stopwatch view neither reads it nor shows the progress bar.
            mStageDurationSeconds = 0f;
            StartTimingPart();
            PlayTimerStartSound();
            RefreshTimingControls();
            RefreshTimingView();
        }

        private void InitializeParts()
        {
            // Each part receives the start method that its own start action invokes.
            UIPomodoroPanel_PomodoroPart?.Initialize(StartPomodoro);
            UIPomodoroPanel_TimerPart?.Initialize(StartTimer);
            UIPomodoroPanel_StopwatchPart?.Initialize(StartStopwatch);
        }

        private void DeinitializeParts()
        {
            UIPomodoroPanel_PomodoroPart?.Deinitialize();
            UIPomodoroPanel_TimerPart?.Deinitialize();
            UIPomodoroPanel_StopwatchPart?.Deinitialize();
        }

        private void InitializeSubPages()
        {
            mCompanionModeSystem = this.GetSystem<CompanionModeSystem>();
            mAudioPresetModel = this.GetModel<PomodoroAudioPresetModel>();
            mAudioPresetPage = UIPomodoroPanel_AudioPreset;
            mAudioPresetPage?.Initialize((BtnAudioSet.transform as RectTransform));
        }

        private void PlayTimerStartSound()
        {
            PlayPomodoroSound(PomodoroAudioPresetTiming.Start);
        }

        /// <summary>
        /// showWhenHidden is true only for a natural stage or timer end, not for Stop or a manual
        /// skip.
        /// </summary>
        private void PlayTimerEndSound(bool showWhenHidden = false)
        {
            if (showWhenHidden)
            {
                ShowPanelWhenHiddenForTimingEnd();
            }

            PlayPomodoroSound(PomodoroAudioPresetTiming.End);
        }

        /// <summary>
        /// Moves the panel last among its siblings so it draws on top before showing. Vector3.zero
        /// means no anchor if this is the first show.
        /// </summary>
        private void ShowPanelWhenHiddenForTimingEnd()
        {
            if (mIsPanelVisible)
            {
                return;
            }

            var panelRect = transform as RectTransform;
            if (panelRect != null)
            {
                panelRect.SetAsLastSibling();
            }

            ShowPanel(Vector3.zero);
        }

        /// <summary>
        /// Without a model, default preset data is used; a blank sound name means silence. Sound
        /// and volume are looked up per start or end event.
        /// </summary>
        private void PlayPomodoroSound(PomodoroAudioPresetTiming timing)
        {
            var preset = mAudioPresetModel != null
                ? mAudioPresetModel.GetPreset(GetCurrentAudioPresetMode())
                : new PomodoroAudioPresetData();
            var soundName = preset.GetSoundName(timing);
            var volume = preset.GetVolume(timing);
            if (string.IsNullOrWhiteSpace(soundName))
            {
                return;
            }

            AudioKit.PlaySound(soundName, false, null, volume, 1F, null);
        }

        private PomodoroAudioPresetMode GetCurrentAudioPresetMode()
        {
            switch (mCurrentMode)
            {
                case PomodoroMode.Timer:
                    return PomodoroAudioPresetMode.Timer;
                case PomodoroMode.Stopwatch:
                    return PomodoroAudioPresetMode.Stopwatch;
                default:
                    return PomodoroAudioPresetMode.Pomodoro;
            }
        }

        /// <summary>
        /// Captures the normalized current mode ("daily" if invalid), then requests "dnd" unless
        /// already in it. An accepted request starts the timeout; a rejected one marks the override
        /// local only so nothing is restored. If already in "dnd", "dnd" itself is restored at the
        /// end.
        /// </summary>
        private void BeginTimingCompanionModeOverride()
        {
            var companionModeSystem = ResolveCompanionModeSystem();
            if (companionModeSystem == null)
            {
                // With no system there is no captured mode, so ending the timing restores nothing.
                ClearTimingCompanionModeOverride();
                return;
            }

            var currentMode = NormalizeCompanionModeOrDefault(companionModeSystem.CurrentMode);

            mCompanionModeBeforeTiming = currentMode;
            mHasCompanionModeBeforeTiming = true;
            mCompanionModeChangedDuringTiming = false;
            mWaitingForAutoDndCompanionMode = false;
            mAutoDndCompanionModeRequestSent = false;
            mAutoDndCompanionModeLocalOnly = false;
            StopAutoDndCompanionModeTimeout();

            if (string.Equals(currentMode, "dnd", System.StringComparison.Ordinal))
            {
                return;
            }

            mWaitingForAutoDndCompanionMode = true;
            mAutoDndCompanionModeRequestSent = companionModeSystem.RequestSwitchMode("dnd", false);
            if (mAutoDndCompanionModeRequestSent)
            {
                // If a state-changed event handled during the request already cleared the wait
                // flag, no timeout is started.
                if (mWaitingForAutoDndCompanionMode)
                {
                    StartAutoDndCompanionModeTimeout();
                }
            }
            else
            {
                MarkAutoDndCompanionModeLocalOnly();
            }
        }

        /// <summary>
        /// Restores the captured mode only if nothing else changed the mode during timing, the
        /// value is valid and the system exists. State is cleared before the request, so events
        /// raised by the restore are ignored by OnCompanionModeStateChanged.
        /// </summary>
        private void EndTimingCompanionModeOverride()
        {
            if (!mHasCompanionModeBeforeTiming || mAutoDndCompanionModeLocalOnly)
            {
                ClearTimingCompanionModeOverride();
                return;
            }

            var companionModeSystem = ResolveCompanionModeSystem();
            var restoreMode = mCompanionModeBeforeTiming;
            var shouldRestoreMode = !mCompanionModeChangedDuringTiming
                && CompanionModeValues.IsValid(restoreMode)
                && companionModeSystem != null;
            // Read before ClearTimingCompanionModeOverride resets it.
            var includeScreenPrediction = mAutoDndCompanionModeRequestSent;
            ClearTimingCompanionModeOverride();

            if (!shouldRestoreMode)
            {
                return;
            }

            companionModeSystem.RequestSwitchMode(restoreMode, includeScreenPrediction);
        }

        /// <summary>
        /// Acts only while timing with a captured mode. Reaching "dnd" ends the wait and re-enables
        /// Stop. An event back to the captured mode while still waiting is ignored. Any other
        /// change counts as an outside change, so the end of timing will not restore.
        /// </summary>
        private void OnCompanionModeStateChanged(CompanionModeStateChangedEvent e)
        {
            if (!mIsTiming || !mHasCompanionModeBeforeTiming || !e.Changed)
            {
                return;
            }

            var currentMode = CompanionModeValues.Normalize(e.CurrentMode);
            if (string.Equals(currentMode, "dnd", System.StringComparison.Ordinal))
            {
                mWaitingForAutoDndCompanionMode = false;
                StopAutoDndCompanionModeTimeout();
                RefreshTimingControls();
                return;
            }

            if (mWaitingForAutoDndCompanionMode
                && string.Equals(currentMode, mCompanionModeBeforeTiming, System.StringComparison.Ordinal))
            {
                return;
            }

            StopAutoDndCompanionModeTimeout();
            mWaitingForAutoDndCompanionMode = false;
            mCompanionModeChangedDuringTiming = true;
            RefreshTimingControls();
        }

        /// <summary>
        /// The old routine is stopped before the version is bumped, so only the newest coroutine
        /// may act.
        /// </summary>
        private void StartAutoDndCompanionModeTimeout()
        {
            StopAutoDndCompanionModeTimeout();
            var requestVersion = ++mAutoDndCompanionModeRequestVersion;
            mAutoDndCompanionModeTimeoutRoutine = StartCoroutine(AutoDndCompanionModeTimeoutRoutine(requestVersion));
        }

        /// <summary>
        /// After the realtime wait, gives up on "dnd" only if this routine is still current, timing
        /// continues and the wait flag is still set. A superseded routine leaves the field alone
        /// because it now holds the newer coroutine.
        /// </summary>
        private IEnumerator AutoDndCompanionModeTimeoutRoutine(int requestVersion)
        {
            yield return new WaitForSecondsRealtime(AutoDndCompanionModeTimeoutSeconds);
            if (requestVersion != mAutoDndCompanionModeRequestVersion || !mIsTiming || !mWaitingForAutoDndCompanionMode)
            {
                if (requestVersion == mAutoDndCompanionModeRequestVersion)
                {
                    mAutoDndCompanionModeTimeoutRoutine = null;
                }

                yield break;
            }

            mAutoDndCompanionModeTimeoutRoutine = null;
            MarkAutoDndCompanionModeLocalOnly();
        }

        /// <summary>
        /// Does nothing when no timeout is pending, so it can be called before every start and on
        /// teardown.
        /// </summary>
        private void StopAutoDndCompanionModeTimeout()
        {
            if (mAutoDndCompanionModeTimeoutRoutine == null)
            {
                return;
            }

            StopCoroutine(mAutoDndCompanionModeTimeoutRoutine);
            mAutoDndCompanionModeTimeoutRoutine = null;
        }

        /// <summary>
        /// Drops the captured mode and sets local-only, so the end of timing only clears state.
        /// Controls are refreshed to make Stop interactable again.
        /// </summary>
        private void MarkAutoDndCompanionModeLocalOnly()
        {
            StopAutoDndCompanionModeTimeout();
            mCompanionModeBeforeTiming = string.Empty;
            mHasCompanionModeBeforeTiming = false;
            mCompanionModeChangedDuringTiming = false;
            mWaitingForAutoDndCompanionMode = false;
            mAutoDndCompanionModeRequestSent = false;
            mAutoDndCompanionModeLocalOnly = true;
            RefreshTimingControls();
        }

        /// <summary>
        /// Resolved lazily and cached in case InitializeSubPages has not run yet.
        /// </summary>
        private CompanionModeSystem ResolveCompanionModeSystem()
        {
            return mCompanionModeSystem ?? (mCompanionModeSystem = this.GetSystem<CompanionModeSystem>());
        }

        /// <summary>
        /// Any mode that is invalid after normalizing falls back to "daily".
        /// </summary>
        private static string NormalizeCompanionModeOrDefault(string mode)
        {
            var normalized = CompanionModeValues.Normalize(mode);
            return CompanionModeValues.IsValid(normalized) ? normalized : "daily";
        }

        private void ClearTimingCompanionModeOverride()
        {
            StopAutoDndCompanionModeTimeout();
            mCompanionModeBeforeTiming = string.Empty;
            mHasCompanionModeBeforeTiming = false;
            mCompanionModeChangedDuringTiming = false;
            mWaitingForAutoDndCompanionMode = false;
            mAutoDndCompanionModeRequestSent = false;
            mAutoDndCompanionModeLocalOnly = false;
        }

        /// <summary>
        /// mIsTiming is set before BeginTimingCompanionModeOverride because
        /// OnCompanionModeStateChanged ignores events unless timing is on.
        /// </summary>
        private void StartTimingPart()
        {
            mElapsedSeconds = 0f;
            mIsPaused = false;
            mIsTiming = true;
            BeginTimingCompanionModeOverride();
            HideAudioPreset();
            SetSetupPartVisible(UIPomodoroPanel_PomodoroPart, false);
            SetSetupPartVisible(UIPomodoroPanel_TimerPart, false);
            SetSetupPartVisible(UIPomodoroPanel_StopwatchPart, false);
            SetActive(TimingPart, true);
            HideStageHeader();
            RefreshTimingControls();
            SetProgress01(0f);
        }

        private void ToggleAudioPreset()
        {
            mAudioPresetPage?.Toggle();
        }

        private void HideAudioPreset()
        {
            mAudioPresetPage?.Hide();
        }

        /// <summary>
        /// Pomodoro shows "round/total", the stage label and the remaining time; Timer counts up or
        /// down; Stopwatch hides the bar. A 1500-second stage with 300 seconds elapsed shows "00 :
        /// 20 : 00" and a 0.2 fill.
        /// </summary>
        private void RefreshTimingView()
        {
            switch (mCurrentMode)
            {
                case PomodoroMode.Pomodoro:
                    SetProgressVisible(true);
                    SetActive(StageCount, true);
                    SetActive(TmpCurStage, true);
                    SetText(StageCount, mCurrentRound + "/" + mTotalRounds);
                    SetText(TmpCurStage, GetPomodoroStageText());
                    var pomodoroRemain = Mathf.Max(0f, mStageDurationSeconds - mElapsedSeconds);
                    SetText(TmpTimer, FormatClockTime(pomodoroRemain));
                    SetProgress01(mElapsedSeconds / mStageDurationSeconds);
                    break;
                case PomodoroMode.Timer:
                    SetProgressVisible(true);
                    HideStageHeader();
                    var timerValue = mTimerCountsUp
                        ? mElapsedSeconds
                        : Mathf.Max(0f, mStageDurationSeconds - mElapsedSeconds);
                    SetText(TmpTimer, FormatClockTime(timerValue));
                    SetProgress01(mElapsedSeconds / mStageDurationSeconds);
                    break;
                case PomodoroMode.Stopwatch:
                    SetProgressVisible(false);
                    HideStageHeader();
                    SetText(TmpTimer, FormatClockTime(mElapsedSeconds));
                    SetProgress01(0f);
                    break;
            }
        }

        private static void SetActive(Component component, bool active)
        {
            if (component != null) component.gameObject.SetActive(active);
        }

        /// <summary>
        /// Three overloads with one pattern, because the three part types share no common type
        /// here.
        /// </summary>
        private static void SetSetupPartVisible(UIPomodoroPanel_PomodoroPart part, bool active)
        {
            if (part == null)
            {
                return;
            }

            if (active)
            {
                part.Show();
            }
            else
            {
                part.Hide();
            }
        }

        private static void SetSetupPartVisible(UIPomodoroPanel_TimerPart part, bool active)
        {
            if (part == null)
            {
                return;
            }

            if (active)
            {
                part.Show();
            }
            else
            {
                part.Hide();
            }
        }

        private static void SetSetupPartVisible(UIPomodoroPanel_StopwatchPart part, bool active)
        {
            if (part == null)
            {
                return;
            }

            if (active)
            {
                part.Show();
            }
            else
            {
                part.Hide();
            }
        }

        private static void SetText(TMPro.TMP_Text text, string value)
        {
            if (text != null) text.text = value;
        }

        private void HideCurrentStage()
        {
            SetText(TmpCurStage, string.Empty);
            SetActive(TmpCurStage, false);
        }

        private void HideStageHeader()
        {
            SetText(StageCount, string.Empty);
            SetActive(StageCount, false);
            HideCurrentStage();
        }

        /// <summary>
        /// The paused label takes precedence over the work or rest label.
        /// </summary>
        private string GetPomodoroStageText()
        {
            if (mIsPaused)
            {
                return "暂停";
            }

            return mCurrentPomodoroStage == PomodoroStage.Work ? "专注" : "休息中";
        }

        /// <summary>
        /// Pause and Resume are never shown together. Stop shows while timing but stays disabled
        /// while waiting for "dnd". Next stage shows only in running Pomodoro, matching the guards
        /// in SkipToNextStage.
        /// </summary>
        private void RefreshTimingControls()
        {
            SetActive(BtnPause, mIsTiming && !mIsPaused);
            SetActive(BtnResume, mIsTiming && mIsPaused);
            SetActive(BtnStop, mIsTiming);
            if (BtnStop != null)
            {
                BtnStop.interactable = mIsTiming && !mWaitingForAutoDndCompanionMode;
            }
            SetActive(BtnNextStage, mIsTiming && !mIsPaused && mCurrentMode == PomodoroMode.Pomodoro);
        }

        private void SetProgress01(float value)
        {
            // Clamping keeps the fill between 0 and 1 even after a count-up timer passes its
            // duration.
            if (ImgFill != null) ImgFill.fillAmount = Mathf.Clamp01(value);
        }

        private void SetProgressVisible(bool visible)
        {
            SetActive(ImgFill, visible);
        }

        /// <summary>
        /// Rounds up so a countdown shows "00 : 00 : 01" until it reaches zero. 3661.2 seconds
        /// becomes 3662, giving "01 : 01 : 02". Hours do not wrap and can go above 99.
        /// </summary>
        private static string FormatClockTime(float seconds)
        {
            var totalSeconds = Mathf.Max(0, Mathf.CeilToInt(seconds));
            var hours = totalSeconds / 3600;
            var minutes = (totalSeconds % 3600) / 60;
            var remainSeconds = totalSeconds % 60;
            return hours.ToString("00") + " : " + minutes.ToString("00") + " : " + remainSeconds.ToString(
                "00");
        }

        /// <summary>
        /// Binds this controller to the GameApp architecture for all system, model and event
        /// lookups.
        /// </summary>
        IArchitecture IBelongToArchitecture.GetArchitecture()
        {
            return Architecture<GameApp>.Interface;
        }
    }
}
