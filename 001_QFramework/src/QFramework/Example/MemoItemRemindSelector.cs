/*
 * Drives a reminder-offset dropdown: a button shows the chosen offset in minutes before a start
 * time, and clicking it opens a popup of preset offsets, a no-reminder choice and a free-text
 * field. Configure resolves child objects by name once, wires the buttons and hides the popup,
 * after which BindValue, SetRepeating, SetStartTime and SetEditable feed state in. Picks made in
 * the popup go through ApplySelection into mValue, the labels and the onValueChanged callback.
 * While open, the popup is reparented to an overlay ancestor, kept below the button on each
 * LateUpdate, and closed by a press outside it. A static field keeps at most one selector open,
 * and disable or destroy hands the popup back to its original parent.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityTime = UnityEngine.Time;

namespace QFramework.Example
{
    public sealed class MemoItemRemindSelector : MonoBehaviour
    {
        /// <summary>
        /// Preset offsets in minutes before the start time: 0 means at the start, 1440 is 24 × 60
        /// and 4320 is 3 × 1440. IsCustomRemindOffset treats any other non-null value as custom.
        /// </summary>
        private const int RemindAtTimeMinutes = 0;
        private const int Remind15Minutes = 15;
        private const int Remind30Minutes = 30;
        private const int Remind1HourMinutes = 60;
        private const int Remind1DayMinutes = 1440;
        private const int Remind3DaysMinutes = 4320;
        /// <summary>
        /// The selector whose popup is currently open, shared by all instances. SetVisible hides
        /// the previous one when another opens.
        /// </summary>
        private static MemoItemRemindSelector sOpenSelector;

        /// <summary>
        /// One entry per preset button, the no-reminder button and the custom row, built by
        /// BuildOptionViews. Used to show or hide rows and to move the check marks.
        /// </summary>
        private readonly List<OptionView> mOptionViews = new List<OptionView>();
        /// <summary>
        /// Reused on each outside-click test so that IsPointerInsideSelector does not allocate a
        /// list every press.
        /// </summary>
        private readonly List<UnityEngine.EventSystems.RaycastResult> mRaycastResults =
            new List<UnityEngine.EventSystems.RaycastResult>();

        private Transform mOwnerRoot;
        private Button mBtnRemindOffsetMinutes;
        private RectTransform mTemplate;
        private RectTransform mItemEdit;
        private TMP_Text mTmpRemindOffsetMinutes;
        private GameObject mImgArrow;
        private CanvasGroup mTemplateCanvasGroup;
        private Tween mOpenFade;
        private Button mBtnRemindAtTime;
        private Button mBtnRemind15Minutes;
        private Button mBtnRemind30Minutes;
        private Button mBtnRemind1Hour;
        private Button mBtnRemind1Day;
        private Button mBtnRemind3Days;
        private Button mBtnRemindNone;
        private TMP_InputField mInputCustomMinutes;
        private Button mBtnApplyCustomMinutes;
        /// <summary>
        /// Receives the new offset whenever a pick is applied or normalization resets the value.
        /// null means no reminder.
        /// </summary>
        private Action<int?> mOnValueChanged;
        /// <summary>
        /// Current offset in minutes. null is "no reminder", 0 is "at start", and any other value
        /// is either a preset or a custom offset.
        /// </summary>
        private int? mValue;
        private bool mEditable;
        private bool mRepeating;
        private DateTime? mStartTime;
        private bool mVisible;
        private bool mReferencesResolved;
        private Color mNormalTextColor = Color.black;
        private bool mTextColorCached;
        /// <summary>
        /// True only while the popup sits under the overlay parent. RestoreTemplateParent does
        /// nothing unless this is set.
        /// </summary>
        private bool mTemplateFloating;
        /// <summary>
        /// Original parent and layout, captured once by CacheTemplateOriginalTransform so the popup
        /// can be put back exactly after it floats.
        /// </summary>
        private RectTransform mTemplateOriginalParent;
        private int mTemplateOriginalSiblingIndex = -1;
        private Vector2 mTemplateOriginalAnchorMin;
        private Vector2 mTemplateOriginalAnchorMax;
        private Vector2 mTemplateOriginalAnchoredPosition;
        private Vector2 mTemplateOriginalSizeDelta;
        private Vector2 mTemplateOriginalPivot;
        private Vector3 mTemplateOriginalLocalScale;
        private Quaternion mTemplateOriginalLocalRotation;
        /// <summary>
        /// Frame number in which the popup was opened. Update skips the outside-click test in that
        /// frame.
        /// </summary>
        private int mIgnoreOutsideClickFrame = -1;
        public bool IsVisible => mVisible;

        /// <summary>
        /// Must be called before the other setters, because they act on the references resolved
        /// here. The order matters: references are resolved, then the buttons are bound, then
        /// SetVisible(false) hides the popup and sets its CanvasGroup alpha to 0, so the first open
        /// fades in from 0. When ownerRoot is null, the hierarchy root is searched.
        /// </summary>
        public void Configure(Transform ownerRoot, Action<int?> onValueChanged)
        {
            mOwnerRoot = ownerRoot != null ? ownerRoot : transform.root;
            mOnValueChanged = onValueChanged;
            ResolveReferences();
            BindEvents();
            SetVisible(false);
        }

        /// <summary>
        /// Sets the value without invoking the callback. Only the button label, the custom text and
        /// the marks are refreshed.
        /// </summary>
        public void BindValue(int? value)
        {
            mValue = value;
            RefreshState();
        }

        /// <summary>
        /// Repeating reminders cannot use offsets of a day or more. This only greys out the 1-day
        /// and 3-day buttons; it leaves mValue unchanged, and ApplySelection enforces the limit for
        /// custom input too.
        /// </summary>
        public void SetRepeating(bool repeating)
        {
            mRepeating = repeating;
            if (mBtnRemind1Day != null)
            {
                mBtnRemind1Day.interactable = !repeating;
            }

            if (mBtnRemind3Days != null)
            {
                mBtnRemind3Days.interactable = !repeating;
            }
        }

        /// <summary>
        /// When normalizeSelection is true and the current offset now falls after the start, the
        /// value resets to 0 and the callback fires.
        /// </summary>
        public void SetStartTime(DateTime? startTime, bool normalizeSelection)
        {
            mStartTime = startTime;
            RefreshAvailableOptions(normalizeSelection);
        }

        /// <summary>
        /// An offset counts as available when it still lands before the start. Example: with the
        /// start 40 minutes away, 30 passes and 60 fails. Because TotalMinutes is fractional, with
        /// the start 29.5 minutes away even 30 fails. null, 0 and negative offsets, repeating
        /// reminders and a missing start time always pass.
        /// </summary>
        private bool IsOffsetAvailable(int? minutes, DateTime now)
        {
            if (!minutes.HasValue || minutes.Value <= 0 || mRepeating || mStartTime == null)
            {
                return true;
            }

            return minutes.Value <= (mStartTime.Value - now).TotalMinutes;
        }

        /// <summary>
        /// Hides preset rows whose offset has already passed. The custom row always stays shown.
        /// The no-reminder and at-start rows always pass IsOffsetAvailable, so they stay shown as
        /// well.
        /// </summary>
        private void RefreshAvailableOptions(bool normalizeSelection)
        {
            var now = DateTime.Now;
            for (var i = 0; i < mOptionViews.Count; i++)
            {
                var optionView = mOptionViews[i];
                SetGameObjectActive(optionView.Root, optionView.IsCustom || IsOffsetAvailable(optionView.OffsetMinutes, now));
            }

            // Example: mValue is 60 and the start is 20 minutes away, so the value becomes 0, the
            // labels update, and the owner is told through the callback.
            if (normalizeSelection && !IsOffsetAvailable(mValue, now))
            {
                mValue = RemindAtTimeMinutes;
                RefreshState();
                mOnValueChanged?.Invoke(mValue);
            }
        }

        /// <summary>
        /// Controls whether the dropdown button takes raycasts and whether the arrow is shown.
        /// Turning editing off closes the popup. Turning it on only re-syncs the custom field and
        /// apply button with the current visibility.
        /// </summary>
        public void SetEditable(bool editable)
        {
            mEditable = editable;
            SetButtonRaycastTarget(mBtnRemindOffsetMinutes, editable);
            SetGameObjectActive(mImgArrow, editable);
            if (!editable)
            {
                SetVisible(false);
                return;
            }

            SetInputFieldRaycastTarget(mInputCustomMinutes, mVisible);
            SetButtonRaycastTarget(mBtnApplyCustomMinutes, mVisible);
        }

        public void Hide()
        {
            SetVisible(false);
        }

        /// <summary>
        /// Does the same teardown as OnDisable, for an owner that is being disabled while this
        /// component stays active.
        /// </summary>
        public void HandleOwnerDisabled()
        {
            CleanupVisibleState();
            RestoreTemplateParent();
        }

        /// <summary>
        /// CacheTextColor runs before the override so that the label's original color is captured
        /// before it is replaced. ResetDisplayTextColor later restores that color.
        /// </summary>
        public void SetDisplayTextColor(Color color)
        {
            CacheTextColor();
            SetTextColor(mTmpRemindOffsetMinutes, color);
        }

        public void ResetDisplayTextColor()
        {
            CacheTextColor();
            SetTextColor(mTmpRemindOffsetMinutes, mNormalTextColor);
        }

        /// <summary>
        /// Removes the same handlers that BindEvents adds. OnDestroy calls it, but OnDisable does
        /// not.
        /// </summary>
        public void UnbindEvents()
        {
            UnbindButton(mBtnRemindOffsetMinutes, HandleSelectorClicked);
            UnbindButton(mBtnRemindAtTime, HandleRemindAtTimeClicked);
            UnbindButton(mBtnRemind15Minutes, HandleRemind15MinutesClicked);
            UnbindButton(mBtnRemind30Minutes, HandleRemind30MinutesClicked);
            UnbindButton(mBtnRemind1Hour, HandleRemind1HourClicked);
            UnbindButton(mBtnRemind1Day, HandleRemind1DayClicked);
            UnbindButton(mBtnRemind3Days, HandleRemind3DaysClicked);
            UnbindButton(mBtnRemindNone, HandleRemindNoneClicked);
            UnbindButton(mBtnApplyCustomMinutes, HandleApplyCustomMinutesClicked);
        }

        /// <summary>
        /// Re-anchors the popup every frame while it is open, so it follows the button if layout or
        /// scrolling moves it.
        /// </summary>
        private void LateUpdate()
        {
            if (mVisible)
            {
                PositionTemplateBelowButton();
            }
        }

        /// <summary>
        /// Closes the popup on a press of button 0 that lands outside both the popup and the
        /// dropdown button. The frame that opened the popup is skipped, so the same press that
        /// opened it is not tested as an outside click.
        /// </summary>
        private void Update()
        {
            if (!mVisible || UnityTime.frameCount == mIgnoreOutsideClickFrame)
            {
                return;
            }

            if (NativeUIInput.For(this).GetMouseButtonDown(0))
            {
                if (!IsPointerInsideSelector(NativeUIInput.For(this).mousePosition))
                {
                    Hide();
                }
            }
        }

        /// <summary>
        /// Clears the open state and returns the popup to its original parent before the button
        /// listeners are removed.
        /// </summary>
        private void OnDestroy()
        {
            CleanupVisibleState();
            RestoreTemplateParent();
            UnbindEvents();
        }

        private void OnDisable()
        {
            CleanupVisibleState();
            RestoreTemplateParent();
        }

        /// <summary>
        /// BindButton removes each listener before adding it, so calling Configure again does not
        /// stack duplicate handlers.
        /// </summary>
        private void BindEvents()
        {
            BindButton(mBtnRemindOffsetMinutes, HandleSelectorClicked);
            BindButton(mBtnRemindAtTime, HandleRemindAtTimeClicked);
            BindButton(mBtnRemind15Minutes, HandleRemind15MinutesClicked);
            BindButton(mBtnRemind30Minutes, HandleRemind30MinutesClicked);
            BindButton(mBtnRemind1Hour, HandleRemind1HourClicked);
            BindButton(mBtnRemind1Day, HandleRemind1DayClicked);
            BindButton(mBtnRemind3Days, HandleRemind3DaysClicked);
            BindButton(mBtnRemindNone, HandleRemindNoneClicked);
            BindButton(mBtnApplyCustomMinutes, HandleApplyCustomMinutesClicked);
        }

        /// <summary>
        /// Toggles the popup. The click does nothing while the selector is not editable.
        /// </summary>
        private void HandleSelectorClicked()
        {
            if (!mEditable)
            {
                return;
            }

            SetVisible(!mVisible);
        }

        private void HandleRemindAtTimeClicked()
        {
            ApplySelection(RemindAtTimeMinutes);
        }

        private void HandleRemind15MinutesClicked()
        {
            ApplySelection(Remind15Minutes);
        }

        private void HandleRemind30MinutesClicked()
        {
            ApplySelection(Remind30Minutes);
        }

        private void HandleRemind1HourClicked()
        {
            ApplySelection(Remind1HourMinutes);
        }

        private void HandleRemind1DayClicked()
        {
            ApplySelection(Remind1DayMinutes);
        }

        private void HandleRemind3DaysClicked()
        {
            ApplySelection(Remind3DaysMinutes);
        }

        private void HandleRemindNoneClicked()
        {
            ApplySelection(null);
        }

        /// <summary>
        /// Shared path for every pick. The pick is rejected when not editable, rejected with a
        /// toast when it is too long for a repeating reminder or already past, and otherwise
        /// stored, shown, the popup closed and the callback invoked.
        /// </summary>
        private void ApplySelection(int? value)
        {
            if (!mEditable)
            {
                return;
            }

            // The lifted comparison is false for null, so "no reminder" always passes. Any value
            // above 1439 is rejected, for example 1440 from the 1-day button or 2000 typed in the
            // custom field.
            if (mRepeating && value > Remind1DayMinutes - 1)
            {
                // Passes the localized message for the key and 2f to HintTopToastSystem.Show,
                // skipped when GetSystem returns null.
                Architecture<GameApp>.Interface.GetSystem<HintTopToastSystem>()
                    ?.Show(LanKit.GetLan("memo.repeatReminderLimit"), 2f);
                return;
            }

            if (!IsOffsetAvailable(value, DateTime.Now))
            {
                // Refreshes the rows first so that the stale option disappears. Because
                // normalization is requested, an unavailable current value is also reset to 0.
                RefreshAvailableOptions(true);
                Architecture<GameApp>.Interface.GetSystem<HintTopToastSystem>()
                    ?.Show(LanKit.GetLan("memo.reminderPassed"), 2f);
                return;
            }

            mValue = value;
            RefreshState();
            SetVisible(false);
            mOnValueChanged?.Invoke(mValue);
        }

        /// <summary>
        /// Parses the custom field. A missing field parses as empty text and counts as invalid
        /// input. A parsed "none" arrives as null and clears the reminder through ApplySelection.
        /// </summary>
        private void HandleApplyCustomMinutesClicked()
        {
            if (!mEditable)
            {
                return;
            }

            if (!TryParseRemindOffsetMinutes(mInputCustomMinutes != null ? mInputCustomMinutes.text : string.Empty, out var value))
            {
                ShowInvalidInputToast();
                return;
            }

            ApplySelection(value);
        }

        /// <summary>
        /// The popup opens only when it is requested, the selector is editable and a template
        /// exists; in any other case this closes it. The raycast flags for the custom input and
        /// apply button, and the check marks, follow the final state either way.
        /// </summary>
        private void SetVisible(bool visible)
        {
            var shouldBeVisible = visible && mEditable && mTemplate != null;
            mVisible = shouldBeVisible;
            if (shouldBeVisible)
            {
                // Runs before the popup opens, so a value that has gone stale is reset, and
                // reported, before the user sees the list.
                RefreshAvailableOptions(true);
                if (sOpenSelector != null && sOpenSelector != this)
                {
                    sOpenSelector.Hide();
                }

                sOpenSelector = this;
                // Records the opening frame for the outside-click guard in Update.
                mIgnoreOutsideClickFrame = UnityTime.frameCount;
                // Reparenting has to happen before activation and positioning, because
                // PositionTemplateBelowButton converts into the new parent's space.
                // SetAsLastSibling is repeated because MoveTemplateToOverlay returns early when
                // the popup is already under the overlay.
                MoveTemplateToOverlay();
                SetGameObjectActive(mTemplate, true);
                SetTemplateCanvasGroupVisible(true);
                mTemplate.SetAsLastSibling();
                PositionTemplateBelowButton();
                SetCustomInputTextForCurrentValue();
            }
            else
            {
                if (sOpenSelector == this)
                {
                    sOpenSelector = null;
                }

                // Closing order: fade state off, then the popup goes back to its original parent,
                // then it is deactivated there.
                SetTemplateCanvasGroupVisible(false);
                RestoreTemplateParent();
                SetGameObjectActive(mTemplate, false);
            }

            SetInputFieldRaycastTarget(mInputCustomMinutes, shouldBeVisible);
            SetButtonRaycastTarget(mBtnApplyCustomMinutes, shouldBeVisible);
            RefreshOptionMarks();
        }

        /// <summary>
        /// Teardown used by OnDisable, OnDestroy and HandleOwnerDisabled. It passes false for
        /// createIfMissing so teardown never adds a CanvasGroup, and it does not toggle the popup's
        /// active state.
        /// </summary>
        private void CleanupVisibleState()
        {
            mVisible = false;
            if (sOpenSelector == this)
            {
                sOpenSelector = null;
            }

            SetInputFieldRaycastTarget(mInputCustomMinutes, false);
            SetButtonRaycastTarget(mBtnApplyCustomMinutes, false);
            SetTemplateCanvasGroupVisible(false, false);
        }

        /// <summary>
        /// Rebuilds everything derived from mValue: the button label, the custom field text and the
        /// check marks.
        /// </summary>
        private void RefreshState()
        {
            SetText(mTmpRemindOffsetMinutes, FormatRemindOffsetMinutes(mValue));
            SetCustomInputTextForCurrentValue();
            RefreshOptionMarks();
        }

        /// <summary>
        /// Runs once per component; mReferencesResolved blocks later calls, so a second Configure
        /// with a different ownerRoot keeps the first references. Children are matched by exact
        /// name anywhere under the root, inactive objects included.
        /// </summary>
        private void ResolveReferences()
        {
            if (mReferencesResolved)
            {
                return;
            }

            var ownerRoot = mOwnerRoot != null ? mOwnerRoot : transform;
            mBtnRemindOffsetMinutes = FindChildComponent<Button>(ownerRoot, "BtnRemindOffsetMinutes");
            // The popup is looked up as "RemindSelectorTemplate", then as "Template", and falls
            // back to this component's own RectTransform.
            mTemplate = FindChildComponent<RectTransform>(ownerRoot, "RemindSelectorTemplate")
                ?? FindChildComponent<RectTransform>(ownerRoot, "Template")
                ?? transform as RectTransform;
            // Creates the CanvasGroup now if it is missing, and captures the original layout
            // before anything has moved the popup.
            mTemplateCanvasGroup = GetTemplateCanvasGroup(true);
            CacheTemplateOriginalTransform();
            mItemEdit = FindChildComponent<RectTransform>(ownerRoot, "ItemEdit");
            mBtnRemindAtTime = FindChildComponent<Button>(ownerRoot, "BtnItem0m");
            mBtnRemind15Minutes = FindChildComponent<Button>(ownerRoot, "BtnItem15m");
            mBtnRemind30Minutes = FindChildComponent<Button>(ownerRoot, "BtnItem30m");
            mBtnRemind1Hour = FindChildComponent<Button>(ownerRoot, "BtnItem60m");
            mBtnRemind1Day = FindChildComponent<Button>(ownerRoot, "BtnItem1d");
            mBtnRemind3Days = FindChildComponent<Button>(ownerRoot, "BtnItem3d");
            mBtnRemindNone = FindChildComponent<Button>(ownerRoot, "BtnItemNull");
            // The custom input and apply button are searched only under ItemEdit, so both stay
            // null when ItemEdit is absent.
            mInputCustomMinutes = FindChildComponent<TMP_InputField>(mItemEdit, "InputField (TMP)");
            mBtnApplyCustomMinutes = FindChildComponent<Button>(mItemEdit, "BtnApplyRemindTime");
            mTmpRemindOffsetMinutes = FindChildComponent<TMP_Text>(mBtnRemindOffsetMinutes != null ? mBtnRemindOffsetMinutes.transform : ownerRoot, "TextRemindTime");
            var arrowTransform = FindChildTransform(mBtnRemindOffsetMinutes != null ? mBtnRemindOffsetMinutes.transform : ownerRoot, "Arrow");
            mImgArrow = arrowTransform != null ? arrowTransform.gameObject : null;
            // When no child is named TextRemindTime, the label falls back to the first TMP_Text
            // under the button, inactive objects included.
            if (mTmpRemindOffsetMinutes == null && mBtnRemindOffsetMinutes != null)
            {
                mTmpRemindOffsetMinutes = mBtnRemindOffsetMinutes.GetComponentInChildren<TMP_Text>(true);
            }

            CacheTextColor();
            BuildOptionViews();
            mReferencesResolved = true;
        }

        /// <summary>
        /// Captures the label color once. If the label is missing on the first call, the flag is
        /// still set and black stays the normal color.
        /// </summary>
        private void CacheTextColor()
        {
            if (mTextColorCached)
            {
                return;
            }

            if (mTmpRemindOffsetMinutes != null)
            {
                mNormalTextColor = mTmpRemindOffsetMinutes.color;
            }

            mTextColorCached = true;
        }

        /// <summary>
        /// Order matches the preset buttons. The no-reminder row and the custom row both carry a
        /// null offset; only IsCustom separates them. Buttons that were not found add no row.
        /// </summary>
        private void BuildOptionViews()
        {
            mOptionViews.Clear();
            AddOptionView(mBtnRemindAtTime != null ? mBtnRemindAtTime.transform : null, RemindAtTimeMinutes, false);
            AddOptionView(mBtnRemind15Minutes != null ? mBtnRemind15Minutes.transform : null, Remind15Minutes, false);
            AddOptionView(mBtnRemind30Minutes != null ? mBtnRemind30Minutes.transform : null, Remind30Minutes, false);
            AddOptionView(mBtnRemind1Hour != null ? mBtnRemind1Hour.transform : null, Remind1HourMinutes, false);
            AddOptionView(mBtnRemind1Day != null ? mBtnRemind1Day.transform : null, Remind1DayMinutes, false);
            AddOptionView(mBtnRemind3Days != null ? mBtnRemind3Days.transform : null, Remind3DaysMinutes, false);
            AddOptionView(mBtnRemindNone != null ? mBtnRemindNone.transform : null, null, false);
            AddOptionView(mItemEdit, null, true);
        }

        /// <summary>
        /// The check mark is the ImgOn object under a MarkOn child of the row. Rows without one
        /// still join the list for show and hide, but RefreshOptionMarks skips them.
        /// </summary>
        private void AddOptionView(Transform root, int? offsetMinutes, bool isCustom)
        {
            if (root == null)
            {
                return;
            }

            var markOn = FindChildTransform(root, "MarkOn");
            var imgOn = markOn != null ? FindChildTransform(markOn, "ImgOn") : null;
            mOptionViews.Add(new OptionView
            {
                Root = root.gameObject,
                ImgOn = imgOn != null ? imgOn.gameObject : null,
                OffsetMinutes = offsetMinutes,
                IsCustom = isCustom
            });
        }

        /// <summary>
        /// Puts the popup's top-left corner on the button's bottom-left corner. GetWorldCorners
        /// fills bottom-left first, which becomes a point in the popup parent's local space, and
        /// the pivot is forced to (0, 1) so that the point is the popup's top-left before clamping.
        /// </summary>
        private void PositionTemplateBelowButton()
        {
            if (mBtnRemindOffsetMinutes == null || mTemplate == null)
            {
                return;
            }

            var buttonRect = mBtnRemindOffsetMinutes.transform as RectTransform;
            var parentRect = mTemplate.parent as RectTransform;
            if (buttonRect == null || parentRect == null)
            {
                return;
            }

            var corners = new Vector3[4];
            buttonRect.GetWorldCorners(corners);
            var parentPoint = parentRect.InverseTransformPoint(corners[0]);
            mTemplate.pivot = new Vector2(0f, 1f);
            var targetPosition = new Vector3(parentPoint.x, parentPoint.y, mTemplate.localPosition.z);
            mTemplate.localPosition = ClampTemplateLocalPosition(parentRect, targetPosition);
        }

        /// <summary>
        /// Moves the popup under the overlay parent without keeping world position, with centered
        /// anchors, a top-left pivot and the cached size, scale and rotation. When no overlay
        /// parent exists, or the popup is already under it, only mTemplateFloating is updated.
        /// </summary>
        private void MoveTemplateToOverlay()
        {
            if (mTemplate == null)
            {
                return;
            }

            CacheTemplateOriginalTransform();
            var overlayParent = ResolveOverlayParent();
            if (overlayParent == null || mTemplate.parent == overlayParent)
            {
                mTemplateFloating = mTemplate.parent == overlayParent;
                return;
            }

            mTemplate.SetParent(overlayParent, false);
            mTemplate.anchorMin = new Vector2(0.5f, 0.5f);
            mTemplate.anchorMax = new Vector2(0.5f, 0.5f);
            mTemplate.pivot = new Vector2(0f, 1f);
            mTemplate.sizeDelta = mTemplateOriginalSizeDelta;
            mTemplate.localScale = mTemplateOriginalLocalScale;
            mTemplate.localRotation = mTemplateOriginalLocalRotation;
            mTemplate.SetAsLastSibling();
            mTemplateFloating = true;
        }

        /// <summary>
        /// Puts back the parent and every cached layout value. The sibling index is clamped because
        /// the parent may have fewer children now: cached index 5 with 3 children becomes index 2.
        /// If the cached parent is null, the popup stays where it is.
        /// </summary>
        private void RestoreTemplateParent()
        {
            if (!mTemplateFloating || mTemplate == null || mTemplateOriginalParent == null)
            {
                mTemplateFloating = false;
                return;
            }

            mTemplateFloating = false;
            mTemplate.SetParent(mTemplateOriginalParent, false);
            if (mTemplateOriginalSiblingIndex >= 0)
            {
                mTemplate.SetSiblingIndex(Mathf.Min(mTemplateOriginalSiblingIndex, mTemplateOriginalParent.childCount - 1));
            }
            mTemplate.anchorMin = mTemplateOriginalAnchorMin;
            mTemplate.anchorMax = mTemplateOriginalAnchorMax;
            mTemplate.anchoredPosition = mTemplateOriginalAnchoredPosition;
            mTemplate.sizeDelta = mTemplateOriginalSizeDelta;
            mTemplate.pivot = mTemplateOriginalPivot;
            mTemplate.localScale = mTemplateOriginalLocalScale;
            mTemplate.localRotation = mTemplateOriginalLocalRotation;
        }

        /// <summary>
        /// Captures the layout only the first time; once a parent is cached, later calls do
        /// nothing. If the popup's parent is not a RectTransform, nothing useful is cached and
        /// restoring is skipped.
        /// </summary>
        private void CacheTemplateOriginalTransform()
        {
            if (mTemplate == null || mTemplateOriginalParent != null)
            {
                return;
            }

            mTemplateOriginalParent = mTemplate.parent as RectTransform;
            mTemplateOriginalSiblingIndex = mTemplate.GetSiblingIndex();
            mTemplateOriginalAnchorMin = mTemplate.anchorMin;
            mTemplateOriginalAnchorMax = mTemplate.anchorMax;
            mTemplateOriginalAnchoredPosition = mTemplate.anchoredPosition;
            mTemplateOriginalSizeDelta = mTemplate.sizeDelta;
            mTemplateOriginalPivot = mTemplate.pivot;
            mTemplateOriginalLocalScale = mTemplate.localScale;
            mTemplateOriginalLocalRotation = mTemplate.localRotation;
        }

        /// <summary>
        /// Overlay target, searched on this object and its ancestors, inactive ones included: the
        /// nearest UIPanel first, then the root canvas of the nearest Canvas, then mOwnerRoot if it
        /// is a RectTransform.
        /// </summary>
        private RectTransform ResolveOverlayParent()
        {
            var panel = GetComponentInParent<UIPanel>(true);
            RectTransform panelParent;
            if (panel != null && (panelParent = panel.transform as RectTransform) != null)
            {
                return panelParent;
            }

            var canvas = GetComponentInParent<Canvas>(true);
            RectTransform rootCanvasParent;
            if (canvas != null && canvas.rootCanvas != null &&
                (rootCanvasParent = canvas.rootCanvas.transform as RectTransform) != null)
            {
                return rootCanvasParent;
            }

            return mOwnerRoot as RectTransform;
        }

        /// <summary>
        /// Keeps the popup inside its parent's rect, assuming a top-left pivot. Example: a parent
        /// spanning x −500 to 500 and a popup 300 wide gives an allowed x range of −500 to 200.
        /// Each axis is left unclamped when the popup is larger than the parent, and the whole step
        /// is skipped when the popup has no size.
        /// </summary>
        private Vector3 ClampTemplateLocalPosition(RectTransform parent, Vector3 targetPosition)
        {
            if (parent == null || mTemplate == null)
            {
                return targetPosition;
            }

            var parentRect = parent.rect;
            var selectorRect = mTemplate.rect;
            var selectorWidth = Mathf.Abs(selectorRect.width);
            var selectorHeight = Mathf.Abs(selectorRect.height);
            if (selectorWidth <= 0f || selectorHeight <= 0f)
            {
                return targetPosition;
            }

            var minX = parentRect.xMin;
            var maxX = parentRect.xMax - selectorWidth;
            var minY = parentRect.yMin + selectorHeight;
            var maxY = parentRect.yMax;
            if (maxX >= minX)
            {
                targetPosition.x = Mathf.Clamp(targetPosition.x, minX, maxX);
            }

            if (maxY >= minY)
            {
                targetPosition.y = Mathf.Clamp(targetPosition.y, minY, maxY);
            }

            return targetPosition;
        }

        /// <summary>
        /// Only custom offsets appear in the input field, and presets clear it. The formatted text
        /// parses back to the same value; for example, 90 shows as a minutes label that the minute
        /// pattern reads as 90.
        /// </summary>
        private void SetCustomInputTextForCurrentValue()
        {
            SetInputText(mInputCustomMinutes, IsCustomRemindOffset(mValue) ? FormatRemindOffsetMinutes(mValue) : string.Empty);
        }

        /// <summary>
        /// The custom row is marked for any non-preset value. Other rows are marked when their
        /// offset equals mValue, so the no-reminder row (null) is marked when mValue is null, while
        /// the custom row, which also holds null, is not.
        /// </summary>
        private void RefreshOptionMarks()
        {
            for (var i = 0; i < mOptionViews.Count; i++)
            {
                var optionView = mOptionViews[i];
                if (optionView == null || optionView.ImgOn == null)
                {
                    continue;
                }

                var shouldShow = optionView.IsCustom
                    ? IsCustomRemindOffset(mValue)
                    : NullableIntEquals(optionView.OffsetMinutes, mValue);
                SetGameObjectActive(optionView.ImgOn, shouldShow);
            }
        }

        /// <summary>
        /// With an EventSystem, a press counts as inside when any raycast hit from
        /// NativeUIInput.RaycastAll belongs to the popup or the button. Without one, the popup and
        /// button rects are tested against the screen point instead.
        /// </summary>
        private bool IsPointerInsideSelector(Vector2 screenPosition)
        {
            var eventSystem = EventSystem.current;
            if (eventSystem != null)
            {
                mRaycastResults.Clear();
                var pointerEventData = new PointerEventData(eventSystem)
                {
                    position = screenPosition
                };
                NativeUIInput.For(this).RaycastAll(pointerEventData, mRaycastResults);
                for (var i = 0; i < mRaycastResults.Count; i++)
                {
                    var hitTransform = mRaycastResults[i].gameObject != null ? mRaycastResults[i].gameObject.transform : null;
                    if (hitTransform != null && IsSelectorTransform(hitTransform))
                    {
                        return true;
                    }
                }

                return false;
            }

            var eventCamera = GetEventCamera();
            return IsScreenPointInRect(mTemplate, screenPosition, eventCamera)
                || IsScreenPointInRect(mBtnRemindOffsetMinutes != null ? mBtnRemindOffsetMinutes.transform as RectTransform : null, screenPosition, eventCamera);
        }

        private bool IsSelectorTransform(Transform hitTransform)
        {
            return (mTemplate != null && hitTransform.IsChildOf(mTemplate))
                || (mBtnRemindOffsetMinutes != null && hitTransform.IsChildOf(mBtnRemindOffsetMinutes.transform));
        }

        private static bool IsScreenPointInRect(RectTransform rectTransform, Vector2 screenPosition, Camera eventCamera)
        {
            return rectTransform != null && RectTransformUtility.RectangleContainsScreenPoint(rectTransform, screenPosition, eventCamera);
        }

        /// <summary>
        /// Uses the nearest Canvas. Screen-space overlay canvases return null, which
        /// RectangleContainsScreenPoint expects for that mode; other modes return the canvas's
        /// worldCamera.
        /// </summary>
        private Camera GetEventCamera()
        {
            var canvases = GetComponentsInParent<Canvas>(true);
            if (canvases == null || canvases.Length == 0 || canvases[0].renderMode == RenderMode.ScreenSpaceOverlay)
            {
                return null;
            }

            return canvases[0].worldCamera;
        }

        /// <summary>
        /// true for any value other than null and the six presets, negatives included.
        /// </summary>
        private static bool IsCustomRemindOffset(int? value)
        {
            return value.HasValue && value.Value != RemindAtTimeMinutes && value.Value != Remind15Minutes
                && value.Value != Remind30Minutes && value.Value != Remind1HourMinutes
                && value.Value != Remind1DayMinutes && value.Value != Remind3DaysMinutes;
        }

        /// <summary>
        /// Labels the offset. null gets the no-reminder text and 0 or less the at-start text. Whole
        /// days come before whole hours: 2880 shows as 2 days and 120 as 2 hours, while 90 fits
        /// neither and shows as 90 minutes.
        /// </summary>
        private static string FormatRemindOffsetMinutes(int? value)
        {
            if (!value.HasValue)
            {
                return LanKit.GetLan("memo.noReminder");
            }

            if (value.Value <= RemindAtTimeMinutes)
            {
                return LanKit.GetLan("memo.atStart");
            }

            if (value.Value % Remind1DayMinutes == 0)
            {
                var days = value.Value / Remind1DayMinutes;
                return $"提前{days}天";
            }

            if (value.Value % Remind1HourMinutes == 0)
            {
                var hours = value.Value / Remind1HourMinutes;
                return $"提前{hours}小时";
            }

            return $"提前{value.Value}分钟";
        }

        /// <summary>
        /// Reads free text in Chinese or English. Input is trimmed and lowercased, and the order of
        /// checks is: empty is invalid, "none" words give null, "at start" words give 0, a leading
        /// minus is invalid, a plain number is used as is, unit patterns are summed, and otherwise
        /// the first digit run is used.
        /// </summary>
        private static bool TryParseRemindOffsetMinutes(string text, out int? value)
        {
            value = null;
            var normalized = (text?.Trim() ?? string.Empty).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            if (string.Equals(normalized, "null", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "none", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("不提醒")
                || normalized.Contains("no reminder"))
            {
                return true;
            }

            if (normalized.Contains("到点") || normalized.Contains("立刻") || normalized.Contains("at start")
                || normalized == "now")
            {
                value = RemindAtTimeMinutes;
                return true;
            }

            if (normalized.StartsWith("-", StringComparison.Ordinal))
            {
                return false;
            }

            if (int.TryParse(normalized, out var plainMinutes) && plainMinutes >= RemindAtTimeMinutes)
            {
                value = plainMinutes;
                return true;
            }

            var totalMinutes = 0;
            var hasUnit = false;

            // Only the first match of each unit counts. "1h30m" gives 60 + 30 = 90, and "1d 2h"
            // gives 1440 + 120 = 1560.
            var dayMatch = Regex.Match(normalized, @"(\d+)\s*(天|日|days?|d)");
            if (dayMatch.Success && int.TryParse(dayMatch.Groups[1].Value, out var days))
            {
                totalMinutes += days * Remind1DayMinutes;
                hasUnit = true;
            }

            var hourMatch = Regex.Match(normalized, @"(\d+)\s*(小时|小時|hours?|h)");
            if (hourMatch.Success && int.TryParse(hourMatch.Groups[1].Value, out var hours))
            {
                totalMinutes += hours * Remind1HourMinutes;
                hasUnit = true;
            }

            var minuteMatch = Regex.Match(normalized, @"(\d+)\s*(分钟|分鐘|分|minutes?|mins?|m)");
            if (minuteMatch.Success && int.TryParse(minuteMatch.Groups[1].Value, out var minutes))
            {
                totalMinutes += minutes;
                hasUnit = true;
            }

            // Math.Max keeps the sum at 0 or more.
            if (hasUnit)
            {
                value = Math.Max(RemindAtTimeMinutes, totalMinutes);
                return true;
            }

            // Last resort when no unit word matched: "abc12xyz" gives 12, and "1.5" gives 1.
            if (TryExtractNonNegativeInteger(normalized, out var extractedMinutes))
            {
                value = extractedMinutes;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes the first unbroken run of digits and stops at the next non-digit. It fails when
        /// there are no digits or the run does not fit in an int.
        /// </summary>
        private static bool TryExtractNonNegativeInteger(string text, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var start = -1;
            var length = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (!char.IsDigit(text[i]))
                {
                    if (start >= 0)
                    {
                        break;
                    }

                    continue;
                }

                if (start < 0)
                {
                    start = i;
                }

                length++;
            }

            return start >= 0 && int.TryParse(text.Substring(start, length), out value) && value >= RemindAtTimeMinutes;
        }

        /// <summary>
        /// Two nulls are equal; a null and a number are not.
        /// </summary>
        private static bool NullableIntEquals(int? left, int? right)
        {
            return left.HasValue == right.HasValue && (!left.HasValue || left.Value == right.Value);
        }

        private static void ShowInvalidInputToast()
        {
            Architecture<GameApp>.Interface.GetSystem<HintTopToastSystem>()
                ?.Show(LanKit.GetLan("memo.invalidReminder"), 2f);
        }

        /// <summary>
        /// Removing the listener before adding it makes repeated binding idempotent.
        /// </summary>
        private static void BindButton(Button button, UnityAction action)
        {
            if (button == null || action == null)
            {
                return;
            }

            button.onClick.RemoveListener(action);
            button.onClick.AddListener(action);
        }

        private static void UnbindButton(Button button, UnityAction action)
        {
            if (button != null && action != null)
            {
                button.onClick.RemoveListener(action);
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }

        private static void SetTextColor(TMP_Text text, Color color)
        {
            if (text != null)
            {
                text.color = color;
            }
        }

        /// <summary>
        /// SetTextWithoutNotify updates the field without firing its change listeners.
        /// </summary>
        private static void SetInputText(TMP_InputField input, string value)
        {
            if (input != null)
            {
                input.SetTextWithoutNotify(value ?? string.Empty);
            }
        }

        /// <summary>
        /// Hiding keeps the field interactable but read-only, and turns raycasts off on all
        /// graphics beneath it. If the field held the EventSystem selection, that selection is
        /// cleared so input does not keep going to a hidden field.
        /// </summary>
        private static void SetInputFieldRaycastTarget(TMP_InputField input, bool raycastTarget)
        {
            if (input == null)
            {
                return;
            }

            input.readOnly = !raycastTarget;
            input.interactable = true;
            SetGraphicRaycastTarget(input.transform, raycastTarget);

            if (!raycastTarget && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == input.gameObject)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        private static void SetButtonRaycastTarget(Button button, bool raycastTarget)
        {
            if (button != null)
            {
                SetGraphicRaycastTarget(button.transform, raycastTarget);
            }
        }

        /// <summary>
        /// Applies the flag to every Graphic under the root, inactive ones included.
        /// </summary>
        private static void SetGraphicRaycastTarget(Transform root, bool raycastTarget)
        {
            if (root == null)
            {
                return;
            }

            var graphics = root.GetComponentsInChildren<Graphic>(true);
            for (var i = 0; i < graphics.Length; i++)
            {
                if (graphics[i] != null)
                {
                    graphics[i].raycastTarget = raycastTarget;
                }
            }
        }

        /// <summary>
        /// Any running fade is killed first so that two tweens never fight over alpha. Showing
        /// fades alpha to 1 over 0.14 s, and SetUpdate(true) makes the tween ignore Unity's time
        /// scale; hiding sets alpha to 0 at once. Interactivity and raycast blocking follow the
        /// flag immediately, not the fade.
        /// </summary>
        private void SetTemplateCanvasGroupVisible(bool visible, bool createIfMissing = true)
        {
            var canvasGroup = GetTemplateCanvasGroup(createIfMissing);
            if (canvasGroup == null)
            {
                return;
            }

            mOpenFade?.Kill();
            mOpenFade = null;
            if (visible)
            {
                mOpenFade = canvasGroup
                    .DOFade(1f, 0.14f)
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

        /// <summary>
        /// Returns the cached group, or looks one up on the popup. It adds a group only when
        /// createIfMissing is true; otherwise it returns null when none exists.
        /// </summary>
        private CanvasGroup GetTemplateCanvasGroup(bool createIfMissing)
        {
            if (mTemplateCanvasGroup != null)
            {
                return mTemplateCanvasGroup;
            }

            if (mTemplate == null)
            {
                return null;
            }

            mTemplateCanvasGroup = mTemplate.GetComponent<CanvasGroup>();
            if (mTemplateCanvasGroup == null && createIfMissing)
            {
                mTemplateCanvasGroup = mTemplate.gameObject.AddComponent<CanvasGroup>();
            }

            return mTemplateCanvasGroup;
        }

        /// <summary>
        /// Calls SetActive only when the state actually changes.
        /// </summary>
        private static void SetGameObjectActive(Component component, bool active)
        {
            if (component != null && component.gameObject.activeSelf != active)
            {
                component.gameObject.SetActive(active);
            }
        }

        private static void SetGameObjectActive(GameObject gameObject, bool active)
        {
            if (gameObject != null && gameObject.activeSelf != active)
            {
                gameObject.SetActive(active);
            }
        }

        private static T FindChildComponent<T>(Transform root, string childName) where T : Component
        {
            var child = FindChildTransform(root, childName);
            return child != null ? child.GetComponent<T>() : null;
        }

        /// <summary>
        /// Searches the root and all of its descendants, inactive ones included, and returns the
        /// first exact name match in the order GetComponentsInChildren returns them.
        /// </summary>
        private static Transform FindChildTransform(Transform root, string childName)
        {
            if (root == null || string.IsNullOrWhiteSpace(childName))
            {
                return null;
            }

            var transforms = root.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] != null && transforms[i].name == childName)
                {
                    return transforms[i];
                }
            }

            return null;
        }
        /// <summary>
        /// One row of the popup: its object, its optional check mark, its offset (null for the
        /// no-reminder and custom rows), and whether it is the custom input row.
        /// </summary>
        private sealed class OptionView
        {
            public GameObject Root;
            public GameObject ImgOn;
            public int? OffsetMinutes;
            public bool IsCustom;
        }
    }
}
