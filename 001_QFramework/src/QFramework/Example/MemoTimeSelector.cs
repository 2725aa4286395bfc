/*
 * Shows a popup where the user picks a date on a calendar and an hour and minute in two text
 * fields, then reports the result to the callback passed to Show. Show activates the object while
 * it is still transparent and non-interactive, fills the inputs and places it at the mouse. A
 * coroutine then waits one frame, rebuilds the layout, places it again and fades it in. Confirm
 * combines the calendar's date with the clamped hour and minute, Clear reports null, and closing
 * or clicking outside reports nothing. In every frame, LateUpdate shrinks and shifts the popup
 * rect to keep it inside its parent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using QFramework.Example.Calendar;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// Popup calendar/time selector.
    /// </summary>
    public class MemoTimeSelector : UIElement
    {
        /// <summary>
        /// This rect is the one measured, shrunk and kept inside the parent, while the offset that
        /// moves it is applied to this object's own transform.
        /// </summary>
        [SerializeField] private RectTransform mPopupRect;

        private enum TimeEditTarget
        {
            Hour,
            Minute
        }

        /// <summary>
        /// Holds only the date part at midnight; the hour and minute live in the input fields' text
        /// and are combined with it only on confirm.
        /// </summary>
        private DateTime mSelectedDate = DateTime.Today;
        /// <summary>
        /// Set by Show and nulled by every close path, so a close after a later Show cannot call an
        /// earlier caller's callback.
        /// </summary>
        private Action<DateTime?> mOnSelected;
        /// <summary>
        /// Chooses which field Add and Dec change; it follows the last selected field and Show
        /// resets it to Hour.
        /// </summary>
        private TimeEditTarget mCurrentTimeEditTarget = TimeEditTarget.Hour;
        /// <summary>
        /// Frame on which Show ran; Update skips the outside-click test on that frame, so the press
        /// that opened the popup does not close it at once.
        /// </summary>
        private int mIgnoreOutsideClickFrame = -1;
        /// <summary>
        /// Awake and OnEnable both call RegisterEvents on first activation, so this flag stops the
        /// second call from binding again.
        /// </summary>
        private bool mEventsBound;
        /// <summary>
        /// The scale is captured once, so each fit starts from the authored scale instead of
        /// shrinking an already shrunk one.
        /// </summary>
        private bool mPopupScaleCached;
        private Vector3 mPopupOriginalScale = Vector3.one;
        private readonly Vector3[] mPopupCorners = new Vector3[4];
        private readonly List<RaycastResult> mRaycastResults = new List<RaycastResult>();
        private readonly List<RectTransform> mLayoutRebuildTargets = new List<RectTransform>();
        private CanvasGroup mCanvasGroup;
        /// <summary>
        /// The running fade-in; it is killed before every visibility change, so a late fade cannot
        /// make a hidden popup visible again.
        /// </summary>
        private Tween mOpenFade;
        private Coroutine mOpenLayoutCoroutine;

        [SerializeField] public MemoCalendar MemoCalendar;

        [SerializeField] public TMP_InputField InputHour;
        [SerializeField] public TMP_InputField InputMinute;
        [SerializeField] public UnityEngine.UI.Button BtnAdd;
        [SerializeField] public UnityEngine.UI.Button BtnDec;

        [SerializeField] public UnityEngine.UI.Button BtnClear;
        [SerializeField] public UnityEngine.UI.Button BtnConfirm;
        [SerializeField] public UnityEngine.UI.Button BtnClose;

        /// <summary>
        /// Reflects activeSelf only, so it is already true during the one-frame wait while the
        /// popup is still transparent.
        /// </summary>
        public bool IsOpen => gameObject.activeSelf;

        /// <summary>
        /// Awake runs before the first OnEnable, so the popup starts transparent and
        /// non-interactive before Show fades it in.
        /// </summary>
        private void Awake()
        {
            RegisterEvents();
            PrepareHiddenState();
        }

        private void OnEnable()
        {
            RegisterEvents();
        }

        /// <summary>
        /// Deactivation by any path, including a parent, drops the callback and the pending reveal;
        /// OnEnable binds the events again.
        /// </summary>
        private void OnDisable()
        {
            StopOpenLayoutRefresh();
            mOnSelected = null;
            SetVisibleAfterLayout(false);
            UnregisterEvents();
        }

        private void Update()
        {
            if (!IsOpen || Time.frameCount == mIgnoreOutsideClickFrame)
                return;

            // A press that hits neither this object nor any of its children closes the popup
            // without calling the callback.
            if (NativeUIInput.For(this).GetMouseButtonDown(0) &&
                !IsPointerInsideSelector(NativeUIInput.For(this).mousePosition))
            {
                CloseWithoutSelection();
            }
        }

        /// <summary>
        /// Runs on every frame while the popup is open, so the popup stays inside its parent even
        /// if the parent's size changes.
        /// </summary>
        private void LateUpdate()
        {
            if (IsOpen)
                KeepInsideOwner();
        }

        /// <summary>
        /// A null value opens the popup on today with the current time; for example, at 14:05 the
        /// fields show "14" and "05". When timeOnly is set, the calendar is hidden and the date
        /// stays the date part of the value given.
        /// </summary>
        public void Show(
            DateTime? currentValue,
            Action<DateTime?> onSelected,
            bool timeOnly = false,
            bool allowClear = true)
        {
            if (MemoCalendar != null)
                MemoCalendar.gameObject.SetActive(!timeOnly);
            if (BtnClear != null)
                BtnClear.gameObject.SetActive(allowClear);

            var value = currentValue ?? DateTime.Now;
            mSelectedDate = value.Date;
            mIgnoreOutsideClickFrame = Time.frameCount;
            // The popup is made invisible before activation so it never draws a frame at its old
            // place or alpha.
            SetVisibleAfterLayout(false);
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
            // Stored after activation, as a first activation runs Awake, which clears it.
            mOnSelected = onSelected;
            SetTimeInputs(value.Hour, value.Minute);
            mCurrentTimeEditTarget = TimeEditTarget.Hour;
            MemoCalendar?.SelectDate(mSelectedDate);
            // The popup is placed now with the current layout and again after one frame; the mouse
            // position is taken now, so it lands where the pointer was when Show was called.
            RefreshSelectorLayout();
            MoveToScreenPosition(NativeUIInput.For(this).mousePosition);
            StartOpenLayoutRefresh(NativeUIInput.For(this).mousePosition);
        }

        /// <summary>
        /// The coroutine is stopped first so a pending reveal cannot fade in a popup that is being
        /// hidden.
        /// </summary>
        public void Hide()
        {
            StopOpenLayoutRefresh();
            mOnSelected = null;
            SetVisibleAfterLayout(false);
            if (gameObject.activeSelf)
                gameObject.SetActive(false);
        }

        protected override void OnBeforeDestroy()
        {
            StopOpenLayoutRefresh();
            mOnSelected = null;
            UnregisterEvents();
        }

        private void PrepareHiddenState()
        {
            StopOpenLayoutRefresh();
            mOnSelected = null;
            SetVisibleAfterLayout(false);
        }

        /// <summary>
        /// Each handler is removed before it is added, so even a repeated call leaves one
        /// subscription per handler; null fields are skipped.
        /// </summary>
        private void RegisterEvents()
        {
            if (mEventsBound)
                return;

            if (MemoCalendar != null)
            {
                MemoCalendar.DateSelected -= HandleDateSelected;
                MemoCalendar.DateSelected += HandleDateSelected;
            }

            BindButton(BtnClear, HandleClearClicked);
            BindButton(BtnConfirm, HandleConfirmClicked);
            BindButton(BtnClose, CloseWithoutSelection);
            BindButton(BtnAdd, HandleAddClicked);
            BindButton(BtnDec, HandleDecClicked);
            if (InputHour != null)
            {
                InputHour.onSelect.RemoveListener(HandleHourSelected);
                InputHour.onSelect.AddListener(HandleHourSelected);
                InputHour.onEndEdit.RemoveListener(HandleHourEndEdit);
                InputHour.onEndEdit.AddListener(HandleHourEndEdit);
            }
            if (InputMinute != null)
            {
                InputMinute.onSelect.RemoveListener(HandleMinuteSelected);
                InputMinute.onSelect.AddListener(HandleMinuteSelected);
                InputMinute.onEndEdit.RemoveListener(HandleMinuteEndEdit);
                InputMinute.onEndEdit.AddListener(HandleMinuteEndEdit);
            }

            mEventsBound = true;
        }

        private void UnregisterEvents()
        {
            if (!mEventsBound)
                return;

            if (MemoCalendar != null)
                MemoCalendar.DateSelected -= HandleDateSelected;

            UnbindButton(BtnClear, HandleClearClicked);
            UnbindButton(BtnConfirm, HandleConfirmClicked);
            UnbindButton(BtnClose, CloseWithoutSelection);
            UnbindButton(BtnAdd, HandleAddClicked);
            UnbindButton(BtnDec, HandleDecClicked);
            if (InputHour != null)
            {
                InputHour.onSelect.RemoveListener(HandleHourSelected);
                InputHour.onEndEdit.RemoveListener(HandleHourEndEdit);
            }
            if (InputMinute != null)
            {
                InputMinute.onSelect.RemoveListener(HandleMinuteSelected);
                InputMinute.onEndEdit.RemoveListener(HandleMinuteEndEdit);
            }
            mEventsBound = false;
        }

        /// <summary>
        /// The time part is dropped; the time comes from the input fields.
        /// </summary>
        private void HandleDateSelected(DateTime date)
        {
            mSelectedDate = date.Date;
        }

        private void HandleHourSelected(string value)
        {
            mCurrentTimeEditTarget = TimeEditTarget.Hour;
        }

        private void HandleMinuteSelected(string value)
        {
            mCurrentTimeEditTarget = TimeEditTarget.Minute;
        }

        private void HandleAddClicked()
        {
            AdjustCurrentTimeInput(1);
        }

        private void HandleDecClicked()
        {
            AdjustCurrentTimeInput(-1);
        }

        /// <summary>
        /// The callback is read and the field nulled before Hide, which also clears it. It is
        /// invoked after Hide, so a callback that calls Show again keeps its new callback.
        /// </summary>
        private void HandleClearClicked()
        {
            var callback = mOnSelected;
            mOnSelected = null;
            Hide();
            callback?.Invoke(null);
        }

        /// <summary>
        /// Text that does not parse becomes 0 and values out of range are clamped; for example,
        /// hour "27" and minute "x" give 23:00 on the selected date. The fields are then rewritten
        /// with the normalized values.
        /// </summary>
        private void HandleConfirmClicked()
        {
            var hour = ReadTimeInput(InputHour, 0, 23, 0);
            var minute = ReadTimeInput(InputMinute, 0, 59, 0);
            SetTimeInputs(hour, minute);

            // Midnight of the selected date plus, say, 9 hours and 5 minutes gives 09:05 on that
            // date.
            var result = mSelectedDate.Date.AddHours(hour).AddMinutes(minute);
            var callback = mOnSelected;
            mOnSelected = null;
            Hide();
            callback?.Invoke(result);
        }

        private void CloseWithoutSelection()
        {
            mOnSelected = null;
            Hide();
        }

        /// <summary>
        /// Normalizes the typed text when editing ends, for example "7" to "07", "99" to "23" and
        /// "" to "00".
        /// </summary>
        private void HandleHourEndEdit(string value)
        {
            var hour = ReadTimeInput(InputHour, 0, 23, 0);
            SetInputText(InputHour, hour);
        }

        private void HandleMinuteEndEdit(string value)
        {
            var minute = ReadTimeInput(InputMinute, 0, 59, 0);
            SetInputText(InputMinute, minute);
        }

        /// <summary>
        /// Values wrap within their own field without carrying into the other: minute 59 plus one
        /// gives 00 with the hour unchanged, and hour 0 minus one gives 23. If the minute field is
        /// missing, the hour is adjusted instead.
        /// </summary>
        private void AdjustCurrentTimeInput(int delta)
        {
            if (mCurrentTimeEditTarget == TimeEditTarget.Minute && InputMinute != null)
            {
                var minute = ReadTimeInput(InputMinute, 0, 59, 0);
                SetInputText(InputMinute, WrapValue(minute + delta, 0, 59));
                FocusInput(InputMinute);
                return;
            }

            if (InputHour != null)
            {
                var hour = ReadTimeInput(InputHour, 0, 23, 0);
                SetInputText(InputHour, WrapValue(hour + delta, 0, 23));
                mCurrentTimeEditTarget = TimeEditTarget.Hour;
                FocusInput(InputHour);
            }
        }

        /// <summary>
        /// Converts the screen point into the parent's local space with the canvas camera and keeps
        /// the current z. If the conversion fails, the popup stays where it is.
        /// </summary>
        private void MoveToScreenPosition(Vector2 screenPosition)
        {
            RectTransform rectTransform = transform as RectTransform;
            RectTransform parentRect = rectTransform != null ? rectTransform.parent as RectTransform : null;
            if (rectTransform == null || parentRect == null)
                return;

            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, screenPosition, GetEventCamera(), out var localPoint))
            {
                var position = rectTransform.localPosition;
                position.x = localPoint.x;
                position.y = localPoint.y;
                rectTransform.localPosition = position;
                KeepInsideOwner();
            }
        }

        /// <summary>
        /// The authored scale is restored first, so the shrink is worked out again on each call and
        /// can be undone when room returns. For a 400x300 parent, the margin is min(8, 15) = 8,
        /// leaving 384x284; a 300x400 popup gets fitScale min(1.28, 0.71) = 0.71 and is shrunk. The
        /// offset is in the parent's local units, the same space as transform.localPosition.
        /// </summary>
        private void KeepInsideOwner()
        {
            var parentRect = transform.parent as RectTransform;
            if (parentRect == null || mPopupRect == null || parentRect.rect.width <= 0f || parentRect.rect.height <= 0f)
                return;

            if (!mPopupScaleCached)
            {
                mPopupOriginalScale = mPopupRect.localScale;
                mPopupScaleCached = true;
            }

            mPopupRect.localScale = mPopupOriginalScale;
            var parentBounds = parentRect.rect;
            var margin = Mathf.Min(8f, Mathf.Min(parentBounds.width, parentBounds.height) * 0.05f);
            parentBounds = Rect.MinMaxRect(
                parentBounds.xMin + margin,
                parentBounds.yMin + margin,
                parentBounds.xMax - margin,
                parentBounds.yMax - margin);

            var bounds = MeasurePopupBounds(parentRect);
            if (bounds.size.x <= 0f || bounds.size.y <= 0f)
                return;

            var fitScale = Mathf.Min(parentBounds.width / bounds.size.x, parentBounds.height / bounds.size.y);
            if (fitScale < 1f)
            {
                mPopupRect.localScale = mPopupOriginalScale * fitScale;
                bounds = MeasurePopupBounds(parentRect);
            }

            Vector3 offset = Vector3.zero;

            // The left or bottom edge is checked first; after the fit, both edges of one axis
            // cannot overflow together.
            if (bounds.min.x < parentBounds.xMin)
                offset.x = parentBounds.xMin - bounds.min.x;
            else if (bounds.max.x > parentBounds.xMax)
                offset.x = parentBounds.xMax - bounds.max.x;

            if (bounds.min.y < parentBounds.yMin)
                offset.y = parentBounds.yMin - bounds.min.y;
            else if (bounds.max.y > parentBounds.yMax)
                offset.y = parentBounds.yMax - bounds.max.y;

            transform.localPosition += offset;
        }

        /// <summary>
        /// Returns the axis-aligned box in parent space around the four world corners, so rotation
        /// or scaling between the two rects is accounted for.
        /// </summary>
        private Bounds MeasurePopupBounds(RectTransform parent)
        {
            mPopupRect.GetWorldCorners(mPopupCorners);

            var bounds = new Bounds(parent.InverseTransformPoint(mPopupCorners[0]), Vector3.zero);
            for (int i = 1; i < mPopupCorners.Length; i++)
                bounds.Encapsulate(parent.InverseTransformPoint(mPopupCorners[i]));

            return bounds;
        }

        /// <summary>
        /// Without an EventSystem, only this object's own rect is tested. With one, any raycast hit
        /// on this object or a descendant counts, not only the topmost hit.
        /// </summary>
        private bool IsPointerInsideSelector(Vector2 screenPosition)
        {
            var eventSystem = EventSystem.current;
            if (eventSystem == null)
            {
                return transform is RectTransform rectTransform &&
                       RectTransformUtility.RectangleContainsScreenPoint(rectTransform, screenPosition, GetEventCamera());
            }

            mRaycastResults.Clear();
            var eventData = new PointerEventData(eventSystem)
            {
                position = screenPosition
            };
            NativeUIInput.For(this).RaycastAll(eventData, mRaycastResults);

            for (int i = 0; i < mRaycastResults.Count; i++)
            {
                var resultObject = mRaycastResults[i].gameObject;
                if (resultObject != null && resultObject.transform.IsChildOf(transform))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The first canvas returned is the nearest one. For screen-space overlay, null is
        /// returned, which is the camera RectTransformUtility expects in that case.
        /// </summary>
        private Camera GetEventCamera()
        {
            var canvases = GetComponentsInParent<Canvas>(true);
            if (canvases == null || canvases.Length == 0 || canvases[0].renderMode == RenderMode.ScreenSpaceOverlay)
                return null;

            return canvases[0].worldCamera;
        }

        private void SetTimeInputs(int hour, int minute)
        {
            SetInputText(InputHour, Mathf.Clamp(hour, 0, 23));
            SetInputText(InputMinute, Mathf.Clamp(minute, 0, 59));
        }

        /// <summary>
        /// Targets are collected parent before children, so walking the list backwards rebuilds
        /// every child before its parent and nested sizes settle in one pass.
        /// </summary>
        private void RefreshSelectorLayout()
        {
            var rectTransform = transform as RectTransform;
            if (rectTransform == null)
                return;

            rectTransform.ForceUpdateRectTransforms();
            CollectLayoutRebuildTargets(rectTransform);
            for (int i = mLayoutRebuildTargets.Count - 1; i >= 0; i--)
                LayoutRebuilder.ForceRebuildLayoutImmediate(mLayoutRebuildTargets[i]);
            rectTransform.ForceUpdateRectTransforms();
        }

        private void StartOpenLayoutRefresh(Vector2 screenPosition)
        {
            StopOpenLayoutRefresh();
            mOpenLayoutCoroutine = StartCoroutine(OpenLayoutRefreshRoutine(screenPosition));
        }

        /// <summary>
        /// Waits one frame so layout and text sizes are current, then places the popup again and
        /// only then reveals it.
        /// </summary>
        private IEnumerator OpenLayoutRefreshRoutine(Vector2 screenPosition)
        {
            yield return null;
            RefreshSelectorLayout();
            MoveToScreenPosition(screenPosition);
            SetVisibleAfterLayout(true);
            mOpenLayoutCoroutine = null;
        }

        private void StopOpenLayoutRefresh()
        {
            if (mOpenLayoutCoroutine == null)
                return;

            StopCoroutine(mOpenLayoutCoroutine);
            mOpenLayoutCoroutine = null;
        }

        /// <summary>
        /// When shown, alpha fades to 1 over 0.14 seconds on DOTween's independent update, so it is
        /// not affected by Time.timeScale. When hidden, alpha drops to 0 at once, and interaction
        /// and raycasts follow the same flag.
        /// </summary>
        private void SetVisibleAfterLayout(bool visible)
        {
            var canvasGroup = GetOrCreateCanvasGroup();
            if (canvasGroup == null)
                return;

            mOpenFade?.Kill();
            mOpenFade = null;
            if (visible)
            {
                mOpenFade = canvasGroup.DOFade(1f, 0.14f)
                    .SetEase(Ease.OutCubic)
                    .SetUpdate(true)
                    .OnComplete(() => mOpenFade = null);
            }
            else
            {
                canvasGroup.alpha = 0f;
            }
            canvasGroup.interactable = visible;
            canvasGroup.blocksRaycasts = visible;
        }

        private CanvasGroup GetOrCreateCanvasGroup()
        {
            if (mCanvasGroup != null)
                return mCanvasGroup;

            mCanvasGroup = GetComponent<CanvasGroup>();
            if (mCanvasGroup == null)
                mCanvasGroup = gameObject.AddComponent<CanvasGroup>();
            return mCanvasGroup;
        }

        private void CollectLayoutRebuildTargets(RectTransform root)
        {
            mLayoutRebuildTargets.Clear();
            CollectLayoutRebuildTargetsRecursive(root);
        }

        private void CollectLayoutRebuildTargetsRecursive(RectTransform rectTransform)
        {
            if (rectTransform == null)
                return;

            mLayoutRebuildTargets.Add(rectTransform);
            for (int i = 0; i < rectTransform.childCount; i++)
                CollectLayoutRebuildTargetsRecursive(rectTransform.GetChild(i) as RectTransform);
        }

        /// <summary>
        /// Writes a two-digit invariant number, such as 5 as "05", without raising the field's
        /// change event.
        /// </summary>
        private static void SetInputText(TMP_InputField input, int value)
        {
            if (input != null)
                input.SetTextWithoutNotify(value.ToString("00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns the fallback for a missing field or unparsable text, otherwise the value
        /// clamped; for example, "-3" with the range 0 to 23 gives 0.
        /// </summary>
        private static int ReadTimeInput(TMP_InputField input, int min, int max, int fallback)
        {
            if (input == null || !int.TryParse(input.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                return fallback;
            return Mathf.Clamp(value, min, max);
        }

        /// <summary>
        /// Wraps into min..max inclusive: for -1 in 0..23, the range is 24, -1 % 24 is -1, and
        /// adding 24 gives 23; for 60 in 0..59, the result is 0.
        /// </summary>
        private static int WrapValue(int value, int min, int max)
        {
            var range = max - min + 1;
            if (range <= 0)
                return min;
            var wrapped = (value - min) % range;
            if (wrapped < 0)
                wrapped += range;
            return wrapped + min;
        }

        /// <summary>
        /// Activates the field and puts the caret at the end of its text.
        /// </summary>
        private static void FocusInput(TMP_InputField input)
        {
            if (input == null)
                return;

            input.ActivateInputField();
            input.MoveTextEnd(false);
        }

        private static void BindButton(UnityEngine.UI.Button button, UnityAction action)
        {
            if (button == null)
                return;

            button.onClick.RemoveListener(action);
            button.onClick.AddListener(action);
        }

        private static void UnbindButton(UnityEngine.UI.Button button, UnityAction action)
        {
            if (button != null)
                button.onClick.RemoveListener(action);
        }

        /// <summary>
        /// Nulls the serialized references; every use of these fields checks for null, so the
        /// related features are then skipped.
        /// </summary>
        public void Clear()
        {
            MemoCalendar = null;
            InputHour = null;
            InputMinute = null;
            BtnAdd = null;
            BtnDec = null;
            BtnClear = null;
            BtnConfirm = null;
            BtnClose = null;
        }

        public override string ComponentName
        {
            get { return "MemoTimeSelector"; }
        }
    }
}
