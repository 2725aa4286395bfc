/*
 * Runs a settings screen. On init it reshapes localized labels and compact controls, wires
 * buttons, sliders and guarded dropdown buttons, and subscribes UI updaters to bindable model
 * properties so switches, sliders and labels follow the models. User actions go out as commands or
 * system calls, and asynchronous results come back through callbacks or through runtime events
 * that are registered only while the panel is shown. Three dropdown sub-menus open one at a time,
 * are moved next to their trigger row every LateUpdate, and close on clicks outside them. Guarded
 * buttons stay locked per group until the handler releases the group on completion, failure, no-op
 * or a realtime timeout. Showing the panel snaps all visible state and recomputes row geometry;
 * hiding and closing stop coroutines and undo registrations.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using QFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TDPet;
namespace QFramework.Example
{
    /// <summary>
    /// Implements IController so the QFramework extension calls used below (GetModel, GetSystem,
    /// SendCommand, RegisterEvent) resolve through GetArchitecture.
    /// </summary>
    public class UIPanelSetting : UIPanel
        , IController
    {
        public const string Name = "UIPanelSetting";

        [SerializeField] public Button BtnBack;
        [SerializeField] public TopRightWidget TopRightWidget;

        [SerializeField] public UIPanelSetting_Account Account;

        [SerializeField] public UIPanelSetting_Behavior Behavior;

        [SerializeField] public UIPanelSetting_Display Display;

        [SerializeField] public UIPanelSetting_Other Other;

        [SerializeField] public UIPanelSetting_SubMenus SubMenus;

        [SerializeField] public TextMeshProUGUI TmpVersion;

        /// <summary>
        /// Per-dropdown motion components. ToggleSubMenu matches them to a sub-menu by GameObject,
        /// so a dropdown with no entry here opens without animation.
        /// </summary>
        [SerializeField] private ObviTroVisibilityMotion[] mSubMenuMotions;

        /// <summary>
        /// Backing store for the mData property. It stays null until the first read or write, and a
        /// read creates a default instance.
        /// </summary>
        private UIPanelSettingData mPrivateData = null;
        /// <summary>
        /// Text bindings that are enabled in OnShow and disabled on hide and close.
        /// ApplyCompanionModeToUi binds the mode label through it.
        /// </summary>
        private readonly BusinessTextBindings mLocalTexts = new BusinessTextBindings();
        /// <summary>
        /// Polled every frame in Update with the back button.
        /// </summary>
        private readonly UIBackNavigation mBackNavigation = new UIBackNavigation();
        /// <summary>
        /// First ScrollRect under the panel, inactive ones included. When it is null, the scroll
        /// reset and the forced layout rebuild are skipped.
        /// </summary>
        private ScrollRect mSettingsScrollRect;
        /// <summary>
        /// Makes ConfigureCompactControls run once. That method multiplies scales, so a second run
        /// would shrink the toggles by another factor of 0.75.
        /// </summary>
        private bool mCompactControlsConfigured;
        /// <summary>
        /// Maps a section root (the header's parent) to its divider. ConfigureLocalizedLabels fills
        /// it and RefreshCompactRows reads it to place each divider above the first visible row.
        /// </summary>
        private readonly Dictionary<Transform, RectTransform> mSectionDividers =
            new Dictionary<Transform, RectTransform>();
        /// <summary>
        /// True while a voice-output request is in flight. It blocks further clicks and keeps the
        /// button non-interactable until a callback arrives.
        /// </summary>
        private bool mVoiceOutputTogglePending;
        /// <summary>
        /// True only while a wake-word enable request sent from this panel waits for its result
        /// event. Failure warnings appear only in that case.
        /// </summary>
        private bool mOwnWakeWordTogglePending;
        /// <summary>
        /// Wake-word state shown on the switch. It is kept apart from the model so the switch shows
        /// request results, not the requested value.
        /// </summary>
        private bool mWakeWordVisualEnabled;
        /// <summary>
        /// Stops the three runtime event handlers from being registered twice when the panel is
        /// shown more than once.
        /// </summary>
        private bool mRuntimeEventsRegistered;
        /// <summary>
        /// Knob x positions for on and off. The tween travels 70 units between them.
        /// </summary>
        private const float SwitchKnobXOn = -3f;
        private const float SwitchKnobXOff = -73f;
        private const float SwitchTweenDuration = 0.15f;
        /// <summary>
        /// Group keys passed to ButtonClickGuard.ReleaseGroup to unlock the guarded buttons of that
        /// group.
        /// </summary>
        private const string CompanionModeGuardGroup = "companion_mode";
        private const string InterfaceLanguageGuardGroup = "interface_language";
        private const string PetLanguageGuardGroup = "pet_language";
        /// <summary>
        /// Delegates are stored in fields so UnbindGuardedButtons can remove the same instances. A
        /// new lambda would not match the registered listener.
        /// </summary>
        private UnityEngine.Events.UnityAction mClickCompanionModeDaily;
        private UnityEngine.Events.UnityAction mClickCompanionModeDnd;
        private UnityEngine.Events.UnityAction mClickCompanionModePlay;
        private UnityEngine.Events.UnityAction mClickInterfaceLanguageCn;
        private UnityEngine.Events.UnityAction mClickInterfaceLanguageEn;
        private UnityEngine.Events.UnityAction mClickInterfaceLanguageJa;
        private UnityEngine.Events.UnityAction mClickPetLanguageCn;
        private UnityEngine.Events.UnityAction mClickPetLanguageEn;
        /// <summary>
        /// Handles of the running timeout and scroll coroutines. They let the Cancel methods stop
        /// them and let a restart replace them.
        /// </summary>
        private Coroutine mCompanionModeSwitchTimeoutCoroutine;
        private Coroutine mPetLanguageSwitchTimeoutCoroutine;
        private Coroutine mResetScrollCoroutine;
        /// <summary>
        /// Counter incremented for each interface-language switch. Callbacks carrying an older
        /// number are ignored.
        /// </summary>
        private int mInterfaceLanguageRequest;
        /// <summary>
        /// True while the interface-language confirmation popup is open, so a second confirmation
        /// cannot stack on top.
        /// </summary>
        private bool mInterfaceLanguageConfirming;

        /// <summary>
        /// Setup order matters: the ScrollRect must be found before any scroll reset, labels are
        /// reshaped before the compact pass, and listeners and guard timeouts are set before the
        /// model subscriptions can fire UI updates.
        /// </summary>
        protected override void OnInit(IUIData uiData = null)
        {
            // The mData setter writes both the base mUIData and the private backing field. Missing
            // or wrongly typed data becomes a default instance, so later reads of PreviousPanel
            // see an object.
            mData = uiData as UIPanelSettingData ?? new UIPanelSettingData();
            mSettingsScrollRect = GetComponentInChildren<ScrollRect>(true);
            Behavior.BtnInterfaceLanguage.gameObject.SetActive(true);
            ConfigureLocalizedLabels();
            ConfigureCompactControls();
            BindButtons();
            BindSliders();
            BindGuardedButtons();
            ConfigureGuardTimeouts();
            CloseAllSubMenus();
            BindModelProperties();
            BindTopRightWidget();
        }

        /// <summary>
        /// Reshapes localized TMP labels by name. Only labels whose horizontal anchors are both at
        /// 0 are touched, so a TmpLabel already stretched by an earlier pass (anchorMax.x 0.6) is
        /// skipped.
        /// </summary>
        private void ConfigureLocalizedLabels()
        {
            foreach (var text in GetComponentsInChildren<UILanguageText>(true))
            {
                var label = text.GetComponent<TMP_Text>();
                if (label == null)
                {
                    continue;
                }

                var rect = label.rectTransform;
                if (rect.anchorMin.x == 0f && rect.anchorMax.x == 0f)
                {
                    if (label.name == "TmpLabel")
                    {
                        // A TmpLabel spans from the left edge to 60% of its parent's width, inset
                        // 17 on the left and 20 on the right, and stays on one line because
                        // wrapping is off.
                        rect.anchorMax = new Vector2(0.6f, rect.anchorMax.y);
                        var offsetMin = rect.offsetMin;
                        offsetMin.x = 17f;
                        rect.offsetMin = offsetMin;
                        var offsetMax = rect.offsetMax;
                        offsetMax.x = -20f;
                        rect.offsetMax = offsetMax;
                        label.enableWordWrapping = false;
                        continue;
                    }

                    if (label.name == "TmpTitle")
                    {
                        // Titles get a fixed width of 360. Inside a TransHeader they are also
                        // pinned to a fixed spot.
                        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 360f);
                        if (rect.parent != null && rect.parent.name == "TransHeader")
                        {
                            rect.anchoredPosition = new Vector2(80f, -49.6f);
                        }
                        label.enableWordWrapping = false;
                    }
                    else if (label.name == "TmpSubtitle")
                    {
                        // A subtitle also reshapes its TransHeader parent. The header is stretched
                        // to the right edge minus 40, and its divider and icon are adjusted.
                        var header = rect.parent as RectTransform;
                        if (header != null && header.name == "TransHeader")
                        {
                            // The header's current left offset (held in rightInset) is written
                            // back after the anchor change, so the header keeps its left edge.
                            var rightInset = header.offsetMin.x;
                            header.anchorMax = new Vector2(1f, header.anchorMax.y);
                            var offsetMin = header.offsetMin;
                            offsetMin.x = rightInset;
                            header.offsetMin = offsetMin;
                            var offsetMax = header.offsetMax;
                            offsetMax.x = -40f;
                            header.offsetMax = offsetMax;

                            // The divider is stretched across the header with insets 26 and 166
                            // and registered under the section root. RefreshCompactRows later
                            // overrides its width and position from the live rows.
                            var divider = header.Find("ImgDivider") as RectTransform;
                            if (divider != null)
                            {
                                divider.anchorMin = new Vector2(0f, divider.anchorMin.y);
                                divider.anchorMax = new Vector2(1f, divider.anchorMax.y);
                                mSectionDividers[header.parent] = divider;
                                var dividerOffsetMin = divider.offsetMin;
                                dividerOffsetMin.x = 26f;
                                divider.offsetMin = dividerOffsetMin;
                                var dividerOffsetMax = divider.offsetMax;
                                dividerOffsetMax.x = -166f;
                                divider.offsetMax = dividerOffsetMax;
                            }

                            var icon = header.Find("ImgIcon") as RectTransform;
                            if (icon != null)
                            {
                                // The icon is scaled uniformly so its longer side becomes 30. For
                                // example, 40x20 becomes 30x15. A zero-sized icon keeps its size
                                // and is only moved.
                                var iconSize = Mathf.Max(icon.rect.width, icon.rect.height);
                                if (iconSize > 0f)
                                {
                                    icon.sizeDelta = icon.rect.size * (30f / iconSize);
                                }

                                icon.anchoredPosition = new Vector2(44f, -46.2f);
                            }
                        }
                        // The subtitle runs from 480 units after the left edge to 24 units before
                        // the right edge, on a single line.
                        rect.anchorMax = new Vector2(1f, rect.anchorMax.y);
                        var subtitleOffsetMin = rect.offsetMin;
                        subtitleOffsetMin.x = 480f;
                        rect.offsetMin = subtitleOffsetMin;
                        var subtitleOffsetMax = rect.offsetMax;
                        subtitleOffsetMax.x = -24f;
                        rect.offsetMax = subtitleOffsetMax;
                        label.enableWordWrapping = false;
                    }
                }
            }
        }

        /// <summary>
        /// One-time pass over every RectTransform in the panel, inactive ones included.
        /// </summary>
        private void ConfigureCompactControls()
        {
            if (mCompactControlsConfigured)
            {
                return;
            }

            mCompactControlsConfigured = true;
            foreach (var rect in GetComponentsInChildren<RectTransform>(true))
            {
                // Only decoration and icons scale. Row geometry is derived
                // from the live controls after localization.
                if (rect.name.StartsWith("Toggle"))
                {
                    rect.localScale *= 0.75f;
                }

                if (rect.name == "ImgArrow" || rect.name == "Arrow")
                {
                    var arrowSize = Mathf.Max(rect.rect.width, rect.rect.height);
                    if (arrowSize > 0f)
                    {
                        // Arrows are scaled uniformly so their longer side becomes 21. For
                        // example, 28x14 becomes 21x10.5. Zero-sized arrows are left alone.
                        rect.sizeDelta = rect.rect.size * (21f / arrowSize);
                    }
                }
            }
        }

        /// <summary>
        /// Works in two passes over the VerticalLayoutGroups named TransOptions. The first sets
        /// row, content and section heights. After a forced layout rebuild, the second places each
        /// section divider from world positions that are only correct after that rebuild.
        /// </summary>
        private void RefreshCompactRows()
        {
            const float controlHeight = 60f;
            const float rowGap = 12f;
            foreach (var content in GetComponentsInChildren<VerticalLayoutGroup>(true))
            {
                if (content.name != "TransOptions")
                {
                    continue;
                }

                content.spacing = rowGap;
                var controlCount = 0;
                foreach (RectTransform control in content.transform)
                {
                    // Every child row gets a height of 60, inactive ones included, but only active
                    // rows count toward the content height.
                    control.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, controlHeight);
                    if (control.gameObject.activeSelf)
                    {
                        controlCount++;
                    }
                }
                // The options block sits 120 units below its parent's anchor, leaving room for the
                // header.
                var contentRect = (RectTransform)content.transform;
                var anchoredPosition = contentRect.anchoredPosition;
                anchoredPosition.y = -120f;
                contentRect.anchoredPosition = anchoredPosition;
                // Example: 5 active rows with zero padding give 5*60 + 4*12 = 348, and the section
                // becomes 120 + 348 + 24 = 492. With no active rows the content height is just the
                // padding.
                var contentHeight = controlCount * controlHeight +
                                    Mathf.Max(0, controlCount - 1) * rowGap +
                                    content.padding.top + content.padding.bottom;
                contentRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
                var parent = (RectTransform)contentRect.parent;
                parent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                    120f + contentHeight + 24f);
            }
            // Forces an immediate rebuild so the TransformPoint calls in the second pass see the
            // final row positions, not last frame's layout.
            if (mSettingsScrollRect?.content != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(mSettingsScrollRect.content);
            }
            foreach (var content in GetComponentsInChildren<VerticalLayoutGroup>(true))
            {
                // Only sections that got a divider registered during label setup are processed.
                if (content.name != "TransOptions" ||
                    !mSectionDividers.TryGetValue(content.transform.parent, out var divider))
                {
                    continue;
                }
                foreach (RectTransform control in content.transform)
                {
                    if (!control.gameObject.activeSelf)
                    {
                        continue;
                    }
                    var parent = divider.parent;
                    // Both points lie half a row gap (6 units) above the top edge of the first
                    // active row. They are converted from that row's local space into the divider
                    // parent's space, so the divider spans exactly the row's width.
                    var left = parent.InverseTransformPoint(
                        control.TransformPoint(new Vector3(control.rect.xMin,
                            control.rect.yMax + rowGap * 0.5f, 0f)));
                    var right = parent.InverseTransformPoint(
                        control.TransformPoint(new Vector3(control.rect.xMax,
                            control.rect.yMax + rowGap * 0.5f, 0f)));
                    divider.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                        right.x - left.x);
                    var localPosition = divider.localPosition;
                    // localPosition is the pivot's position, so subtracting rect.xMin puts the
                    // left edge on left.x. For example, width 400 with pivot 0.5 gives xMin -200,
                    // so x = left.x + 200. The y step centres the divider vertically on the gap.
                    localPosition.x = left.x - divider.rect.xMin;
                    localPosition.y = left.y - divider.rect.center.y;
                    divider.localPosition = localPosition;
                    // Only the first active row of each section positions the divider.
                    break;
                }
            }
        }

        /// <summary>
        /// Runs again on each open. It takes the new data and rebinds the top-right widget, because
        /// the previous panel, and with it the window host, may differ.
        /// </summary>
        protected override void OnOpen(IUIData uiData = null)
        {
            mData = uiData as UIPanelSettingData ?? new UIPanelSettingData();
            BindTopRightWidget();
        }

        /// <summary>
        /// Row geometry is recomputed last, after the visible state has been refreshed, so the rows
        /// are measured as they will be shown.
        /// </summary>
        protected override void OnShow()
        {
            mLocalTexts.Enable();
            this.GetSystem<ContentLocaleSystem>().Refresh();
            UIMainNew.NotifyWindowPageShown(this, mData?.PreviousPanel);
            TopRightWidget?.ApplyWindowState();
            // Runtime events are registered on show, not on init, so the result handlers only run
            // while the panel is visible.
            RegisterRuntimeEvents();
            RefreshVisibleState();
            RefreshCompactRows();
        }

        /// <summary>
        /// Pending flags are cleared so a request still in flight does not leave the voice buttons
        /// blocked the next time the panel is shown. Timeout watches stop, and the mode and
        /// pet-language guard groups are unlocked.
        /// </summary>
        protected override void OnHide()
        {
            mLocalTexts.Disable();
            mVoiceOutputTogglePending = false;
            mOwnWakeWordTogglePending = false;
            CancelCompanionModeSwitchTimeoutWatch();
            CancelPetLanguageSwitchTimeoutWatch();
            CancelResetScrollToTop();
            ReleaseClickGuardGroup(CompanionModeGuardGroup);
            ReleaseClickGuardGroup(PetLanguageGuardGroup);
            CloseAllSubMenus();
            UnregisterRuntimeEvents();
        }

        /// <summary>
        /// Full teardown. Button, slider and guarded-button listeners were added once in OnInit, so
        /// they are removed here and not on hide.
        /// </summary>
        protected override void OnClose()
        {
            mLocalTexts.Disable();
            UIMainNew.NotifyWindowPageClosed(this);
            CancelCompanionModeSwitchTimeoutWatch();
            CancelPetLanguageSwitchTimeoutWatch();
            CancelResetScrollToTop();
            UnregisterRuntimeEvents();
            UnbindButtons();
            UnbindSliders();
            UnbindGuardedButtons();
            TopRightWidget?.Unbind(this);
        }

        /// <summary>
        /// Polls back navigation every frame, whether or not a sub-menu is open.
        /// </summary>
        private void Update()
        {
            mBackNavigation.Handle(this, BtnBack, true);
        }

        /// <summary>
        /// Positioning runs in LateUpdate, after the frame's layout and animation updates, so each
        /// open dropdown follows its trigger row as the view scrolls.
        /// </summary>
        private void LateUpdate()
        {
            PlaceOpenSubMenu(SubMenus?.SubMenuInterfaceLanguage,
                Behavior?.TmpInterfaceLanguage?.transform.parent);
            PlaceOpenSubMenu(SubMenus?.SubMenuPetLanguage, Behavior?.TmpSwitchLanguage?.transform.parent);
            PlaceOpenSubMenu(SubMenus?.SubMenuPetState, Behavior?.TmpStateSwitch?.transform.parent);

            // On a left mouse press, each open dropdown is checked against the pointer and closed
            // if the click is outside it and its trigger.
            if (NativeUIInput.For(this).GetMouseButtonDown(0))
            {
                TryCloseSubMenuOnOutsideClick();
            }
        }

        // The menu is a sibling overlay, so compute its final position within
        // layout bounds first, then shift the rect once.
        private static void PlaceOpenSubMenu(Component submenu, Component trigger)
        {
            // Does nothing unless the menu is active and a trigger row exists, so closed menus
            // cost only this check.
            if (!IsSubMenuOpen(submenu) || trigger == null)
            {
                return;
            }
            var menuRect = submenu.transform as RectTransform;
            var parentRect = menuRect != null ? menuRect.parent as RectTransform : null;
            if (parentRect == null)
            {
                return;
            }

            // For a screen-space overlay canvas, worldCamera is null, which RectTransformUtility
            // treats as plain screen space.
            var canvas = submenu.GetComponentInParent<Canvas>();
            var camera = canvas != null ? canvas.worldCamera : null;
            var corners = new Vector3[4];
            if (!PetUiScreenUtility.TryGetScreenBoundsAsRect(menuRect, camera, corners, out var menuBounds) ||
                !PetUiScreenUtility.TryGetScreenBoundsAsRect((RectTransform)trigger.transform, camera, corners, out var triggerBounds))
            {
                return;
            }

            var input = NativeUIInput.For(submenu);
            // The margin is 4 device-independent units converted to pixels. For example,
            // pixelsPerDip 2 gives an 8-pixel margin.
            var margin = 4f * input.pixelsPerDip;
            // The menu's right edge is aligned with the trigger's right edge, then clamped into
            // the screen. For example, trigger xMax 500 and menu width 200 give left 300, while
            // trigger xMax 150 gives -50, clamped to the margin. Mathf.Max keeps the upper bound
            // at least the margin when the menu is wider than the screen.
            var targetLeft = Mathf.Clamp(triggerBounds.xMax - menuBounds.width, margin,
                Mathf.Max(margin, input.width - menuBounds.width - margin));
            // The menu is first placed a margin beyond the trigger's yMin edge. If that falls
            // under the margin it flips to a margin past yMax, and it is then clamped to the input
            // height.
            var targetTop = triggerBounds.yMin - margin - menuBounds.height;
            if (targetTop < margin)
            {
                targetTop = triggerBounds.yMax + margin;
            }
            targetTop = Mathf.Clamp(targetTop, margin, Mathf.Max(margin,
                input.height - menuBounds.height - margin));

            // The move is computed as a screen-space delta between the target corner and the
            // current bounds corner. That delta is applied to the pivot's screen point, and both
            // points are converted to parent-local space, so the shift works whatever the anchors
            // and pivot are.
            var targetPivot = RectTransformUtility.WorldToScreenPoint(camera, menuRect.position);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parentRect, targetPivot, camera, out var currentLocal) ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parentRect, targetPivot + new Vector2(targetLeft - menuBounds.xMin,
                        targetTop - menuBounds.yMin), camera, out var targetLocal))
            {
                return;
            }
            // The rect is shifted by the local difference once, instead of being repositioned
            // piece by piece.
            menuRect.anchoredPosition += targetLocal - currentLocal;
        }

        /// <summary>
        /// Shows the panel when its GameObject is inactive and hides it otherwise, based on
        /// activeSelf only.
        /// </summary>
        public void Toggle()
        {
            if (!gameObject.activeSelf)
            {
                Show();
            }
            else
            {
                Hide();
            }
        }

        private void BindTopRightWidget()
        {
            // The widget is bound with a host resolved from the previous panel, which may be null
            // when the panel was opened without data.
            TopRightWidget?.Bind(this, null, UIMainNew.ResolveWindowHost(mData?.PreviousPanel));
        }

        /// <summary>
        /// Called once from OnInit. Method-group delegates compare equal by target and method, so
        /// the matching RemoveListener calls in UnbindButtons detach them.
        /// </summary>
        private void BindButtons()
        {
            BtnBack?.onClick.AddListener(OnBtnBackClick);
            Account?.BtnAccount?.onClick.AddListener(OnBtnClickAccount);
            Account?.BtnClearHistory?.onClick.AddListener(OnBtnClickClearHistory);
            Behavior.BtnInteractionSound.onClick.AddListener(OnBtnClickInteractionSound);
            Behavior?.BtnVoiceOutput?.onClick.AddListener(OnBtnClickVoiceOutput);
            Behavior?.BtnVoiceKWS?.onClick.AddListener(OnBtnClickVoiceWakeWord);
            Behavior?.BtnWallpaperVoice?.onClick.AddListener(OnBtnClickWallpaperVoice);
            Behavior?.BtnPetLanguage?.onClick.AddListener(OnBtnClickPetLanguage);
            Behavior.BtnInterfaceLanguage.onClick.AddListener(OnBtnClickInterfaceLanguage);
            Behavior?.BtnStateSwitch?.onClick.AddListener(OnBtnClickStateSwitch);
            Display?.BtnPlayerTop?.onClick.AddListener(OnBtnClickPlayerTop);
            Other?.BtnFeedBack?.onClick.AddListener(OnBtnClickFeedback);
            Other?.BtnLogOut?.onClick.AddListener(OnBtnClickLogOut);
            Other?.BtnQuit?.onClick.AddListener(OnBtnClickQuit);
        }

        private void UnbindButtons()
        {
            BtnBack?.onClick.RemoveListener(OnBtnBackClick);
            Account?.BtnAccount?.onClick.RemoveListener(OnBtnClickAccount);
            Account?.BtnClearHistory?.onClick.RemoveListener(OnBtnClickClearHistory);
            Behavior.BtnInteractionSound.onClick.RemoveListener(OnBtnClickInteractionSound);
            Behavior?.BtnVoiceOutput?.onClick.RemoveListener(OnBtnClickVoiceOutput);
            Behavior?.BtnVoiceKWS?.onClick.RemoveListener(OnBtnClickVoiceWakeWord);
            Behavior?.BtnWallpaperVoice?.onClick.RemoveListener(OnBtnClickWallpaperVoice);
            Behavior?.BtnPetLanguage?.onClick.RemoveListener(OnBtnClickPetLanguage);
            Behavior.BtnInterfaceLanguage.onClick.RemoveListener(OnBtnClickInterfaceLanguage);
            Behavior?.BtnStateSwitch?.onClick.RemoveListener(OnBtnClickStateSwitch);
            Display?.BtnPlayerTop?.onClick.RemoveListener(OnBtnClickPlayerTop);
            Other?.BtnFeedBack?.onClick.RemoveListener(OnBtnClickFeedback);
            Other?.BtnLogOut?.onClick.RemoveListener(OnBtnClickLogOut);
            Other?.BtnQuit?.onClick.RemoveListener(OnBtnClickQuit);
        }

        private void BindSliders()
        {
            Behavior?.SliderVoiceVolume?.onValueChanged.AddListener(OnPetVoiceVolumeChanged);
            Behavior?.SliderClickVoiceVolume?.onValueChanged.AddListener(OnClickSoundVolumeChanged);
            Behavior.SliderRadioVolume.onValueChanged.AddListener(OnRadioVolumeChanged);
            Display?.SliderSetScale?.onValueChanged.AddListener(OnPetScaleSliderChanged);
        }

        private void UnbindSliders()
        {
            Behavior?.SliderVoiceVolume?.onValueChanged.RemoveListener(OnPetVoiceVolumeChanged);
            Behavior?.SliderClickVoiceVolume?.onValueChanged.RemoveListener(OnClickSoundVolumeChanged);
            Behavior.SliderRadioVolume.onValueChanged.RemoveListener(OnRadioVolumeChanged);
            Display?.SliderSetScale?.onValueChanged.RemoveListener(OnPetScaleSliderChanged);
        }

        /// <summary>
        /// Each lambda captures a constant argument. Companion modes are passed as raw strings and
        /// normalized later in SwitchCompanionMode.
        /// </summary>
        private void BindGuardedButtons()
        {
            mClickInterfaceLanguageCn = () => SwitchInterfaceLanguage(LanguageType.Chinese);
            mClickInterfaceLanguageEn = () => SwitchInterfaceLanguage(LanguageType.English);
            mClickInterfaceLanguageJa = () => SwitchInterfaceLanguage(LanguageType.Japanese);
            mClickPetLanguageCn = () => SwitchPetLanguage(LanguageType.Chinese);
            mClickPetLanguageEn = () => SwitchPetLanguage(LanguageType.English);
            mClickCompanionModeDaily = () => SwitchCompanionMode("daily");
            mClickCompanionModeDnd = () => SwitchCompanionMode("dnd");
            mClickCompanionModePlay = () => SwitchCompanionMode("play");

            // These listeners are attached to OnGuardedClick rather than onClick. The handlers
            // release the matching group when they finish, refuse or time out.
            SubMenus?.BtnPetLanguageCN?.OnGuardedClick.AddListener(mClickPetLanguageCn);
            SubMenus?.BtnPetLanguageEn?.OnGuardedClick.AddListener(mClickPetLanguageEn);
            SubMenus.BtnInterfaceLanguageCN.OnGuardedClick.AddListener(mClickInterfaceLanguageCn);
            SubMenus.BtnInterfaceLanguageEn.OnGuardedClick.AddListener(mClickInterfaceLanguageEn);
            SubMenus.BtnInterfaceLanguageJa.OnGuardedClick.AddListener(mClickInterfaceLanguageJa);
            SubMenus?.BtnStateNormal?.OnGuardedClick.AddListener(mClickCompanionModeDaily);
            SubMenus?.BtnStateBusy?.OnGuardedClick.AddListener(mClickCompanionModeDnd);
            SubMenus?.BtnStateInteract?.OnGuardedClick.AddListener(mClickCompanionModePlay);
        }

        private void UnbindGuardedButtons()
        {
            SubMenus?.BtnPetLanguageCN?.OnGuardedClick.RemoveListener(mClickPetLanguageCn);
            SubMenus?.BtnPetLanguageEn?.OnGuardedClick.RemoveListener(mClickPetLanguageEn);
            SubMenus.BtnInterfaceLanguageCN.OnGuardedClick.RemoveListener(mClickInterfaceLanguageCn);
            SubMenus.BtnInterfaceLanguageEn.OnGuardedClick.RemoveListener(mClickInterfaceLanguageEn);
            SubMenus.BtnInterfaceLanguageJa.OnGuardedClick.RemoveListener(mClickInterfaceLanguageJa);
            SubMenus?.BtnStateNormal?.OnGuardedClick.RemoveListener(mClickCompanionModeDaily);
            SubMenus?.BtnStateBusy?.OnGuardedClick.RemoveListener(mClickCompanionModeDnd);
            SubMenus?.BtnStateInteract?.OnGuardedClick.RemoveListener(mClickCompanionModePlay);
        }

        /// <summary>
        /// The subscriptions live until the GameObject is destroyed, not just while it is shown, so
        /// hidden panels keep tracking the models. They pass instant=false, so model changes
        /// animate the knobs.
        /// </summary>
        private void BindModelProperties()
        {
            var settingModel = this.GetModel<SettingModel>();
            settingModel.EnableInteractionSound
                .Register(value => UpdateInteractionSoundSwitch(value, false))
                .UnRegisterWhenGameObjectDestroyed(this);
            settingModel.EnableVoiceOutput
                .Register(value => UpdateToggleSwitch(Behavior?.ImgVoiceOutputOff, Behavior?.ImgVoiceOutputOn,
                    Behavior?.ImgVoiceOutputCheckMark, value, false))
                .UnRegisterWhenGameObjectDestroyed(this);
            settingModel.PetVoiceVolume
                .Register(UpdatePetVoiceVolumeSlider)
                .UnRegisterWhenGameObjectDestroyed(this);
            settingModel.ClickSoundVolume
                .Register(UpdateClickSoundVolumeSlider)
                .UnRegisterWhenGameObjectDestroyed(this);
            settingModel.RadioVolume
                .Register(UpdateRadioVolumeSlider)
                .UnRegisterWhenGameObjectDestroyed(this);
            settingModel.CurrentLanguage
                .Register(UpdateInterfaceLanguageSelection)
                .UnRegisterWhenGameObjectDestroyed(this);
            settingModel.PetLanguage
                .Register(UpdatePetLanguageSelection)
                .UnRegisterWhenGameObjectDestroyed(this);

            var runtimeModel = this.GetModel<PetRuntimeModel>();
            runtimeModel.PetScale
                .Register(UpdatePetScaleSlider)
                .UnRegisterWhenGameObjectDestroyed(this);
            runtimeModel.IsTopmost
                .Register(value => UpdateToggleSwitch(Display?.ImgPlayerTopOff, Display?.ImgPlayerTopOn,
                    Display?.ImgPlayerTopCheckMark, value,
                    false))
                .UnRegisterWhenGameObjectDestroyed(this);

            var wallpaperModel = this.GetModel<WallpaperRuntimeModel>();
            // The wallpaper switch gets its current state, snapped instantly, before the change
            // subscription is added.
            UpdateWallpaperVoiceSwitch(wallpaperModel.VideoWallpaperMuted.Value, true);
            wallpaperModel.VideoWallpaperMuted
                .Register(value => UpdateWallpaperVoiceSwitch(value, false))
                .UnRegisterWhenGameObjectDestroyed(this);
        }

        /// <summary>
        /// Idempotent through mRuntimeEventsRegistered, because OnShow can run more than once
        /// between hides.
        /// </summary>
        private void RegisterRuntimeEvents()
        {
            if (mRuntimeEventsRegistered)
            {
                return;
            }
            this.RegisterEvent<AIWakeWordToggleRequestResultEvent>(OnWakeWordToggleRequestResult);
            this.RegisterEvent<AILocalVoiceReadyStateChangedEvent>(OnLocalVoiceReadyStateChanged);
            this.RegisterEvent<CompanionModeStateChangedEvent>(OnCompanionModeStateChanged);
            mRuntimeEventsRegistered = true;
        }

        /// <summary>
        /// Does nothing if the events were never registered, so OnHide followed by OnClose does not
        /// unregister twice.
        /// </summary>
        private void UnregisterRuntimeEvents()
        {
            if (!mRuntimeEventsRegistered)
            {
                return;
            }
            this.UnRegisterEvent<AIWakeWordToggleRequestResultEvent>(OnWakeWordToggleRequestResult);
            this.UnRegisterEvent<AILocalVoiceReadyStateChangedEvent>(OnLocalVoiceReadyStateChanged);
            this.UnRegisterEvent<CompanionModeStateChangedEvent>(OnCompanionModeStateChanged);
            mRuntimeEventsRegistered = false;
        }

        /// <summary>
        /// Snaps every control to the current model values with instant=true. Sliders go through
        /// SetValueWithoutNotify, so refreshing does not send volume or scale commands back to the
        /// models.
        /// </summary>
        private void RefreshVisibleState()
        {
            var settingModel = this.GetModel<SettingModel>();
            var runtimeModel = this.GetModel<PetRuntimeModel>();

            UpdateInteractionSoundSwitch(settingModel.EnableInteractionSound.Value, true);
            // A leftover own-request flag is discarded here. A result event that arrives later
            // still updates the switch but shows no warning.
            mOwnWakeWordTogglePending = false;
            // The wake-word switch is seeded from the model setting. After that, only request
            // results and this panel's optimistic off change it.
            mWakeWordVisualEnabled = settingModel.EnableVoiceWakeWord.Value;
            UpdateToggleSwitch(Behavior?.ImgVoiceOutputOff, Behavior?.ImgVoiceOutputOn,
                Behavior?.ImgVoiceOutputCheckMark, settingModel.EnableVoiceOutput.Value, true);
            UpdateToggleSwitch(Behavior?.ImgVoiceKwsOff, Behavior?.ImgVoiceKwsOn, Behavior?.ImgVoiceKwsCheckMark,
                mWakeWordVisualEnabled, true);
            UpdateWallpaperVoiceSwitch(this.GetModel<WallpaperRuntimeModel>().VideoWallpaperMuted.Value, true);
            UpdateToggleSwitch(Display?.ImgPlayerTopOff, Display?.ImgPlayerTopOn, Display?.ImgPlayerTopCheckMark,
                runtimeModel.IsTopmost.Value, true);

            UpdatePetVoiceVolumeSlider(settingModel.PetVoiceVolume.Value);
            UpdateClickSoundVolumeSlider(settingModel.ClickSoundVolume.Value);
            UpdateRadioVolumeSlider(settingModel.RadioVolume.Value);
            UpdatePetScaleSlider(runtimeModel.PetScale.Value);
            UpdatePetLanguageSelection(settingModel.PetLanguage.Value);
            UpdateInterfaceLanguageSelection(settingModel.CurrentLanguage.Value);
            RefreshCompanionModeSelection();
            RefreshVoiceOutputInteractable();
            RefreshWakeWordInteractable();
            RefreshVersionText();
            CloseAllSubMenus();
            // Closes all dropdowns and scrolls to the top, so each show starts from the same view.
            ResetScrollToTop();
        }

        private void OnBtnBackClick()
        {
            // The exit motion plays first, and navigation happens in its completion callback.
            ObviTroExitMotion.Play(this, ReturnToMain);
        }

        /// <summary>
        /// If the previous panel was a UIMainNew, that panel is shown. Otherwise an existing main
        /// panel is shown or a new one is opened. If neither yields a panel, the settings panel
        /// stays visible.
        /// </summary>
        private void ReturnToMain()
        {
            if (mData?.PreviousPanel is UIMainNew previousMain)
            {
                Hide();
                previousMain.Show();
                return;
            }

            var main = UIKit.GetPanel<UIMainNew>();
            if (main != null)
            {
                main.Show();
            }
            else
            {
                main = UIKit.OpenPanel<UIMainNew>();
            }

            if (main != null)
            {
                Hide();
            }
        }

        /// <summary>
        /// No session or no phone binding opens the bind popup. A binding whose value is not usable
        /// shows a warning. Otherwise the unbind popup opens with the trimmed value.
        /// </summary>
        private void OnBtnClickAccount()
        {
            CloseAllSubMenus();
            var accountSession = this.GetModel<AccountSessionModel>();
            if (accountSession == null || !accountSession.HasPhoneBinding)
            {
                UIPopUpPhoneBind.OpenBind(null, this);
                return;
            }

            // A null binding becomes an empty string, which fails IsUsableBoundPhoneReference.
            var phone = accountSession.PhoneBinding?.Trim() ?? string.Empty;
            if (!IsUsableBoundPhoneReference(phone))
            {
                ShowSettingWarning(LanKit.GetLan("settings.phoneUnavailable"));
                return;
            }

            UIPopUpPhoneUnBind.Open(phone, null, this);
        }

        private void OnBtnClickClearHistory()
        {
            CloseAllSubMenus();
            // ClearAllHistory returns true on success. On failure, the system's
            // LastClearHistoryError is shown if it is not blank, otherwise a generic localized
            // message.
            UIPopUpConfirmCancel.Open(LanKit.GetLan("settings.clearChatConfirm"), () =>
            {
                var chatHistorySystem = this.GetSystem<ChatHistorySystem>();
                if (chatHistorySystem.ClearAllHistory()) return;
                var errorMessage = string.IsNullOrWhiteSpace(chatHistorySystem.LastClearHistoryError)
                    ? LanKit.GetLan("settings.clearChatFailed")
                    : chatHistorySystem.LastClearHistoryError;
                ShowSettingWarning(errorMessage);
            }, owner: this);
        }

        /// <summary>
        /// Sends the negated model value. The switch itself changes through the
        /// EnableInteractionSound subscription, not here.
        /// </summary>
        private void OnBtnClickInteractionSound()
        {
            var settingModel = this.GetModel<SettingModel>();
            this.SendCommand(new SettingCommandSetEnableInteractionSound()
            {
                Value = !settingModel.EnableInteractionSound.Value,
            });
        }

        private void UpdateInteractionSoundSwitch(bool enabled, bool instant)
        {
            UpdateToggleSwitch(Behavior.ImgInteractionSoundOff, Behavior.ImgInteractionSoundOn,
                Behavior.ImgInteractionSoundCheckMark, enabled, instant);
        }

        /// <summary>
        /// The button stays disabled until the system calls back. The new value is the negation of
        /// the model at click time. The knob moves only through the EnableVoiceOutput subscription.
        /// </summary>
        private void OnBtnClickVoiceOutput()
        {
            if (mVoiceOutputTogglePending) return;
            var system = this.GetSystem<AIVoicePreferenceSystem>();
            if (system == null)
            {
                ShowSettingWarning(LanKit.GetLan("settings.voiceUnavailable"));
                return;
            }
            var value = !this.GetModel<SettingModel>().EnableVoiceOutput.Value;
            mVoiceOutputTogglePending = true;
            RefreshVoiceOutputInteractable();
            system.SetVoiceOutputEnabled(
                value,
                _ =>
                {
                    // Unity's overloaded == is true for a destroyed object, so a late callback
                    // after the panel is gone does nothing.
                    if (this == null) return;
                    mVoiceOutputTogglePending = false;
                    RefreshVoiceOutputInteractable();
                },
                error =>
                {
                    if (this == null) return;
                    mVoiceOutputTogglePending = false;
                    RefreshVoiceOutputInteractable();
                    Debug.LogWarning($"[UIPanelSetting] 对话语音设置失败: {error}");
                    if (gameObject.activeInHierarchy)
                    {
                        ShowSettingWarning(LanKit.GetLan("settings.voiceFailed"));
                    }
                });
        }

        /// <summary>
        /// Enabling is asynchronous: the panel marks its own request pending, disables the button
        /// and waits for the result event. Disabling is optimistic: the switch turns off at once
        /// and the command is sent.
        /// </summary>
        private void OnBtnClickVoiceWakeWord()
        {
            if (mOwnWakeWordTogglePending) return;
            if (!mWakeWordVisualEnabled)
            {
                mOwnWakeWordTogglePending = true;
                RefreshWakeWordInteractable();
                this.SendCommand(new SettingCommandSetEnableVoiceWakeWord { Value = true });
                return;
            }

            mWakeWordVisualEnabled = false;
            UpdateToggleSwitch(Behavior?.ImgVoiceKwsOff, Behavior?.ImgVoiceKwsOn,
                Behavior?.ImgVoiceKwsCheckMark, false, false);
            this.SendCommand(new SettingCommandSetEnableVoiceWakeWord { Value = false });
            RefreshWakeWordInteractable();
        }

        /// <summary>
        /// Toggles from the system's live muted state, not the model. The switch follows through
        /// the VideoWallpaperMuted subscription, showing on when the wallpaper is not muted.
        /// </summary>
        private void OnBtnClickWallpaperVoice()
        {
            var wallpaperSystem = this.GetSystem<WallpaperApplySystem>();
            if (wallpaperSystem == null)
            {
                ShowSettingWarning(LanKit.GetLan("settings.wallpaperUnavailable"));
                return;
            }
            wallpaperSystem.SetVideoWallpaperMuted(!wallpaperSystem.IsVideoWallpaperMuted());
        }

        private void OnBtnClickPlayerTop()
        {
            this.SendCommand<PetWindowCommand_ToggleTopmost>();
        }

        /// <summary>
        /// Opens or closes the interface-language dropdown. Picking an entry goes through the
        /// guarded handlers bound in BindGuardedButtons.
        /// </summary>
        private void OnBtnClickInterfaceLanguage()
        {
            ToggleSubMenu(SubMenus.SubMenuInterfaceLanguage.gameObject);
        }

        private void OnBtnClickPetLanguage()
        {
            ToggleSubMenu(SubMenus?.SubMenuPetLanguage?.gameObject);
        }

        private void OnBtnClickStateSwitch()
        {
            ToggleSubMenu(SubMenus?.SubMenuPetState?.gameObject);
        }

        /// <summary>
        /// Slider values are forwarded unchanged. The models' feedback to the sliders uses
        /// SetValueWithoutNotify, so the loop does not echo.
        /// </summary>
        private void OnPetScaleSliderChanged(float value)
        {
            this.SendCommand(new PetCommand_ChangeScale
            {
                NormalizedScale = value,
            });
        }

        private void OnPetVoiceVolumeChanged(float value)
        {
            this.SendCommand(new SettingCommandSetPetVoiceVolume { Value = value });
        }

        private void OnRadioVolumeChanged(float value)
        {
            this.SendCommand(new SettingCommandSetRadioVolume { Value = value });
        }

        private void OnClickSoundVolumeChanged(float value)
        {
            this.SendCommand(new SettingCommandSetClickSoundVolume { Value = value });
        }

        private void OnBtnClickFeedback()
        {
            CloseAllSubMenus();
            UIPopUpFeedback.Open(this);
        }

        /// <summary>
        /// Confirmation then loading overlay, then a remote logout. Only when the logout callback
        /// runs is the loading overlay closed and the login entry opened. The popup follows the
        /// top-right widget's window frame.
        /// </summary>
        private void OnBtnClickLogOut()
        {
            CloseAllSubMenus();
            UIPopUpConfirmCancel.Open(new UIPopUpConfirmCancelData(
                LanKit.GetLan("settings.logoutConfirm"),
                () =>
                {
                    UIPopUpLoading.Open();
                    this.GetSystem<AccountAuthSystem>().LogoutWithRemoteWait(() =>
                    {
                        UIPopUpLoading.CloseLoading();
                        LaunchLoginEntry.Open();
                    });
                })
            { OwnerPanel = this, FollowFrame = this.TopRightWidget.WindowFrame });
        }

        private void OnBtnClickQuit()
        {
            CloseAllSubMenus();
            // Confirming calls Application.Quit directly. Cancelling just closes the popup.
            UIPopUpConfirmCancel.Open(LanKit.GetLan("settings.quitConfirm"), Application.Quit, owner: this);
        }

        /// <summary>
        /// The switch shows on only when the request succeeded and asked for on. For example, a
        /// failed enable shows off, and a successful disable also shows off.
        /// </summary>
        private void OnWakeWordToggleRequestResult(AIWakeWordToggleRequestResultEvent e)
        {
            mWakeWordVisualEnabled = e.Success && e.RequestedEnabled;
            UpdateToggleSwitch(Behavior?.ImgVoiceKwsOff, Behavior?.ImgVoiceKwsOn,
                Behavior?.ImgVoiceKwsCheckMark, mWakeWordVisualEnabled, false);
            // Only requests started from this panel produce a warning. Results of requests from
            // elsewhere just update the switch.
            if (mOwnWakeWordTogglePending)
            {
                mOwnWakeWordTogglePending = false;
                if (!e.Success)
                {
                    ShowSettingWarning(GetWakeWordToggleFailureMessage(e.Reason));
                }
            }
            RefreshWakeWordInteractable();
        }

        /// <summary>
        /// Local voice readiness gates the wake-word button, so each readiness change re-evaluates
        /// it.
        /// </summary>
        private void OnLocalVoiceReadyStateChanged(AILocalVoiceReadyStateChangedEvent e)
        {
            RefreshWakeWordInteractable();
        }

        /// <summary>
        /// Runs for any mode change, including ones made outside this panel. It ends the timeout
        /// watch, unlocks the mode buttons and relabels the current mode.
        /// </summary>
        private void OnCompanionModeStateChanged(CompanionModeStateChangedEvent e)
        {
            CancelCompanionModeSwitchTimeoutWatch();
            ReleaseClickGuardGroup(CompanionModeGuardGroup);
            ApplyCompanionModeToUi(e.CurrentMode);
        }

        /// <summary>
        /// A missing system, a request for the current mode, or a refused request each unlock the
        /// mode buttons at once. An accepted request keeps them locked until the state-changed
        /// event arrives or the timeout fires.
        /// </summary>
        private void SwitchCompanionMode(string mode)
        {
            CloseAllSubMenus();
            var normalizedMode = CompanionModeValues.Normalize(mode);
            var system = this.GetSystem<CompanionModeSystem>();
            if (system == null)
            {
                ReleaseClickGuardGroup(CompanionModeGuardGroup);
                ShowSettingWarning(LanKit.GetLan("settings.modeUnavailable"));
                return;
            }
            // Modes are compared ordinally after normalization, so picking the current mode is a
            // silent no-op.
            if (string.Equals(system.CurrentMode, normalizedMode, System.StringComparison.Ordinal))
            {
                ReleaseClickGuardGroup(CompanionModeGuardGroup);
                return;
            }

            if (!system.RequestSwitchMode(normalizedMode))
            {
                ReleaseClickGuardGroup(CompanionModeGuardGroup);
                ShowSettingWarning(LanKit.GetLan("settings.modeFailed"));
                return;
            }

            BeginCompanionModeSwitchTimeoutWatch();
        }

        private void RefreshCompanionModeSelection()
        {
            var system = this.GetSystem<CompanionModeSystem>();
            // With no mode system the label falls back to "daily".
            ApplyCompanionModeToUi(system != null ? system.CurrentMode : "daily");
        }

        private void ApplyCompanionModeToUi(string mode)
        {
            // An empty normalized value is shown as "daily".
            var normalizedMode = CompanionModeValues.Normalize(mode);
            if (string.IsNullOrEmpty(normalizedMode))
            {
                normalizedMode = "daily";
            }
            if (Behavior?.TmpStateSwitch != null)
            {
                // The label is bound to a function of the mode rather than given fixed text, so
                // the binding can recompute the display name.
                mLocalTexts.BindComputed(Behavior.TmpStateSwitch,
                    _ => CompanionModeValues.GetDisplayName(normalizedMode));
            }
        }

        /// <summary>
        /// Requires confirmation. While a confirmation is open or a switch is running, the click is
        /// ignored. Cancelling, or confirming after the panel became inactive or destroyed, unlocks
        /// the interface-language group.
        /// </summary>
        private void SwitchInterfaceLanguage(LanguageType languageType)
        {
            CloseAllSubMenus();
            if (mInterfaceLanguageConfirming || LanguageSwitchUI.IsBusy)
            {
                return;
            }
            mInterfaceLanguageConfirming = true;
            UIPopUpConfirmCancel.Open(LanKit.GetLan("settings.languageConfirm"),
                () =>
                {
                    mInterfaceLanguageConfirming = false;
                    if (this != null && gameObject.activeInHierarchy)
                    {
                        BeginInterfaceLanguageSwitch(languageType);
                    }
                    else
                    {
                        ReleaseClickGuardGroup(InterfaceLanguageGuardGroup);
                    }
                },
                () =>
                {
                    mInterfaceLanguageConfirming = false;
                    ReleaseClickGuardGroup(InterfaceLanguageGuardGroup);
                }, owner: this);
        }

        private void BeginInterfaceLanguageSwitch(LanguageType languageType)
        {
            // Example: request 1 is running when request 2 starts. Request 1's callback still
            // unlocks the guard group but sees 1 != 2 and shows no error.
            var request = ++mInterfaceLanguageRequest;
            LanguageSwitchUI.Run(languageType, (success, error) =>
            {
                // The group is unlocked before the destroyed and stale checks, so the buttons are
                // freed even when the rest of the callback is skipped.
                ReleaseClickGuardGroup(InterfaceLanguageGuardGroup);
                if (this == null || request != mInterfaceLanguageRequest)
                {
                    return;
                }
                if (!string.IsNullOrEmpty(error) && gameObject.activeInHierarchy)
                {
                    ShowSettingWarning(error);
                }
            });
        }

        /// <summary>
        /// Languages are shown by fixed native names. Any other enum value shows its enum name.
        /// </summary>
        private void UpdateInterfaceLanguageSelection(LanguageType languageType)
        {
            var label = Behavior.TmpInterfaceLanguage;
            label.text = languageType switch
            {
                LanguageType.Chinese => "简体中文",
                LanguageType.English => "English",
                LanguageType.Japanese => "日本語",
                _ => languageType.ToString(),
            };
        }

        /// <summary>
        /// Choosing the current language, or having no voice language system, unlocks the group at
        /// once. Otherwise the voice system switches first, and the setting is stored through a
        /// command only on success.
        /// </summary>
        private void SwitchPetLanguage(LanguageType languageType)
        {
            CloseAllSubMenus();
            var settingModel = this.GetModel<SettingModel>();
            if (settingModel.PetLanguage.Value == languageType)
            {
                ReleaseClickGuardGroup(PetLanguageGuardGroup);
                return;
            }

            var system = this.GetSystem<AIVoiceLanguageSystem>();
            if (system == null)
            {
                ReleaseClickGuardGroup(PetLanguageGuardGroup);
                ShowSettingWarning(LanKit.GetLan("settings.languageUnavailable"));
                return;
            }

            system.SwitchVoiceLanguage(
                languageType,
                _ =>
                {
                    ReleaseClickGuardGroup(PetLanguageGuardGroup);
                    if (this == null)
                    {
                        return;
                    }
                    CancelPetLanguageSwitchTimeoutWatch();
                    // Storing the language updates the label through the PetLanguage subscription.
                    this.SendCommand(new SettingCommandSetPetLanguage { Value = languageType });
                },
                error =>
                {
                    ReleaseClickGuardGroup(PetLanguageGuardGroup);
                    if (this == null)
                    {
                        return;
                    }
                    CancelPetLanguageSwitchTimeoutWatch();
                    Debug.LogWarning($"[UIPanelSetting] 语言切换失败: {error}");
                    if (gameObject.activeInHierarchy)
                    {
                        ShowSettingWarning(LanKit.GetLan("settings.languageFailed"));
                    }
                });
            // The timeout watch starts after the request is issued. Either callback stops it, and
            // if neither arrives in time it unlocks the group and warns.
            BeginPetLanguageSwitchTimeoutWatch();
        }

        private void UpdatePetLanguageSelection(LanguageType languageType)
        {
            if (Behavior?.TmpSwitchLanguage != null)
            {
                // Only Chinese gets its own label. Every other language value is shown as
                // "English".
                Behavior.TmpSwitchLanguage.text = languageType == LanguageType.Chinese
                    ? "简体中文"
                    : "English";
            }
        }

        /// <summary>
        /// Each slider updater writes the slider without firing its change event and sets the
        /// matching percent label.
        /// </summary>
        private void UpdatePetScaleSlider(float value)
        {
            Display?.SliderSetScale?.SetValueWithoutNotify(value);
            SetPercentText(Display?.TmpSetScaleProgress, value);
        }

        private void UpdatePetVoiceVolumeSlider(float value)
        {
            Behavior?.SliderVoiceVolume?.SetValueWithoutNotify(value);
            SetPercentText(Behavior?.TmpVoiceVolumeProgress, value);
        }

        private void UpdateRadioVolumeSlider(float value)
        {
            Behavior.SliderRadioVolume.SetValueWithoutNotify(value);
            SetPercentText(Behavior.TmpRadioVolumeProgress, value);
        }

        private void UpdateClickSoundVolumeSlider(float value)
        {
            Behavior?.SliderClickVoiceVolume?.SetValueWithoutNotify(value);
            SetPercentText(Behavior?.TmpClickVoiceVolumeProgress, value);
        }

        /// <summary>
        /// The value is clamped to 0..1 and shown as a whole percent. For example, 0.456 gives "46
        /// %" and 1.3 gives "100 %". Mathf.RoundToInt rounds halves to even, so 0.125 gives "12 %".
        /// </summary>
        private static void SetPercentText(TextMeshProUGUI label, float value)
        {
            if (label != null)
            {
                label.text = Mathf.RoundToInt(Mathf.Clamp01(value) * 100f) + " %";
            }
        }

        private void UpdateWallpaperVoiceSwitch(bool muted, bool instant)
        {
            UpdateToggleSwitch(Behavior?.ImgWallpaperVoiceOff, Behavior?.ImgWallpaperVoiceOn,
                Behavior?.ImgWallpaperVoiceCheckMark, !muted, instant);
        }

        /// <summary>
        /// Swaps the off and on images and moves the knob. Each image may be null; without a knob
        /// only the images change.
        /// </summary>
        private static void UpdateToggleSwitch(Image imgOff, Image imgOn, Image imgKnob, bool isEnabled, bool instant)
        {
            SetGameObjectActive(imgOff, !isEnabled);
            SetGameObjectActive(imgOn, isEnabled);

            if (imgKnob == null)
            {
                return;
            }

            var rect = imgKnob.rectTransform;
            var targetX = isEnabled ? SwitchKnobXOn : SwitchKnobXOff;
            // Stops any running tween on the knob, so quick toggles do not leave an older tween
            // fighting the new target.
            rect.DOKill();
            if (instant)
            {
                var anchoredPosition = rect.anchoredPosition;
                anchoredPosition.x = targetX;
                rect.anchoredPosition = anchoredPosition;
                return;
            }

            // The 0.15 s OutQuad tween uses SetUpdate(true), so it plays at the same pace
            // regardless of Time.timeScale.
            rect.DOAnchorPosX(targetX, SwitchTweenDuration).SetEase(Ease.OutQuad).SetUpdate(true);
        }

        private void RefreshVoiceOutputInteractable()
        {
            if (Behavior?.BtnVoiceOutput == null)
            {
                return;
            }
            var system = this.GetSystem<AIVoicePreferenceSystem>();
            // The button is disabled while this panel's request is pending or while the system
            // reports an update in progress. A missing system does not disable it.
            Behavior.BtnVoiceOutput.interactable = !mVoiceOutputTogglePending &&
                (system == null || !system.IsUpdating);
        }

        private void RefreshWakeWordInteractable()
        {
            if (Behavior?.BtnVoiceKWS == null)
            {
                return;
            }
            var system = this.GetSystem<AIChatSystem>();
            // Wake word needs the local voice state to be Ready. A missing chat system leaves the
            // button non-interactable.
            var ready = system != null &&
                        system.GetLocalVoiceReadyState() == AILocalVoiceReadyState.Ready;
            Behavior.BtnVoiceKWS.interactable = !mOwnWakeWordTogglePending && ready;
        }

        private static string GetWakeWordToggleFailureMessage(string reason)
        {
            // Only "microphone_unavailable" gets its own message. Any other reason, null included,
            // shows the voice-channel message.
            return reason == "microphone_unavailable"
                ? LanKit.GetLan("settings.microphoneUnavailable")
                : LanKit.GetLan("settings.voiceChannelUnavailable");
        }

        private void ToggleSubMenu(GameObject target)
        {
            if (target == null)
            {
                return;
            }

            // The target's state is read before CloseAllSubMenus, because closing would otherwise
            // make every click look like an open request. At most one dropdown ends up open.
            var shouldOpen = !target.activeSelf;
            CloseAllSubMenus();
            target.SetActive(shouldOpen);
            // The menu sits outside its trigger row, so a single global motion
            // component would drag every other opened dropdown away with it.
            if (shouldOpen)
            {
                foreach (var motion in mSubMenuMotions)
                {
                    if (motion.gameObject == target)
                    {
                        // The motion is hidden instantly and then shown, so the open animation
                        // always starts from the hidden state.
                        motion.HideImmediate();
                        motion.Show();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Closing only deactivates the GameObjects. No close motion is played.
        /// </summary>
        private void CloseAllSubMenus()
        {
            SetGameObjectActive(SubMenus?.SubMenuPetLanguage, false);
            SetGameObjectActive(SubMenus.SubMenuInterfaceLanguage, false);
            SetGameObjectActive(SubMenus?.SubMenuPetState, false);
        }

        /// <summary>
        /// Each open dropdown is closed unless the press landed inside it or on its trigger. A
        /// press on the trigger is left to the trigger's own click, which toggles through
        /// ToggleSubMenu.
        /// </summary>
        private void TryCloseSubMenuOnOutsideClick()
        {
            if (IsSubMenuOpen(SubMenus.SubMenuInterfaceLanguage) &&
                !IsPointerOverSubMenuArea(SubMenus.SubMenuInterfaceLanguage, Behavior.BtnInterfaceLanguage))
            {
                SubMenus.SubMenuInterfaceLanguage.gameObject.SetActive(false);
            }
            if (IsSubMenuOpen(SubMenus?.SubMenuPetLanguage) &&
                !IsPointerOverSubMenuArea(SubMenus.SubMenuPetLanguage, Behavior?.BtnPetLanguage))
            {
                SubMenus.SubMenuPetLanguage.gameObject.SetActive(false);
            }
            if (IsSubMenuOpen(SubMenus?.SubMenuPetState) &&
                !IsPointerOverSubMenuArea(SubMenus.SubMenuPetState, Behavior?.BtnStateSwitch))
            {
                SubMenus.SubMenuPetState.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Raycasts all UI at the mouse position. Any hit inside the sub-menu or the trigger
        /// hierarchy counts as inside. With no EventSystem the answer is false, so every open
        /// dropdown closes on a press.
        /// </summary>
        private static bool IsPointerOverSubMenuArea(Component subMenu, Component triggerButton)
        {
            if (EventSystem.current == null)
            {
                return false;
            }

            var eventData = new PointerEventData(EventSystem.current)
            {
                position = NativeUIInput.For(subMenu).mousePosition,
            };
            var raycastResults = new List<RaycastResult>();
            NativeUIInput.For(subMenu).RaycastAll(eventData, raycastResults);

            for (var i = 0; i < raycastResults.Count; i++)
            {
                var hitTransform = raycastResults[i].gameObject.transform;
                if (IsTransformInUiArea(hitTransform, subMenu) || IsTransformInUiArea(hitTransform, triggerButton))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsTransformInUiArea(Transform hitTransform, Component areaRoot)
        {
            if (hitTransform == null || areaRoot == null)
            {
                return false;
            }

            var root = areaRoot.transform;
            // The root itself counts as inside, as do all of its descendants.
            return hitTransform == root || hitTransform.IsChildOf(root);
        }

        /// <summary>
        /// Uses activeSelf, not activeInHierarchy, so a menu under a hidden parent still counts as
        /// open.
        /// </summary>
        private static bool IsSubMenuOpen(Component subMenu)
        {
            return subMenu != null && subMenu.gameObject.activeSelf;
        }
        /// <summary>
        /// Stops inertia and jumps to the top now, then repeats once on the next frame. This
        /// overrides any scroll change made by that frame's layout rebuild.
        /// </summary>
        private void ResetScrollToTop()
        {
            if (mSettingsScrollRect == null)
            {
                return;
            }

            CancelResetScrollToTop();
            mSettingsScrollRect.StopMovement();
            mSettingsScrollRect.verticalNormalizedPosition = 1f;
            mResetScrollCoroutine = StartCoroutine(ResetScrollToTopNextFrame());
        }

        private IEnumerator ResetScrollToTopNextFrame()
        {
            yield return null;
            // The handle is cleared before the checks, so CancelResetScrollToTop never stops a
            // coroutine that has already finished.
            mResetScrollCoroutine = null;
            if (mSettingsScrollRect == null || !gameObject.activeInHierarchy)
            {
                yield break;
            }

            mSettingsScrollRect.StopMovement();
            mSettingsScrollRect.verticalNormalizedPosition = 1f;
        }

        private void CancelResetScrollToTop()
        {
            if (mResetScrollCoroutine == null)
            {
                return;
            }

            StopCoroutine(mResetScrollCoroutine);
            mResetScrollCoroutine = null;
        }

        /// <summary>
        /// A value is usable when it validates as a mainland China phone number, or when it is
        /// non-blank and contains at least one '*'.
        /// </summary>
        private static bool IsUsableBoundPhoneReference(string phone)
        {
            // A full masked value is a valid read-only reference.
            return AccountCredentialRules.TryValidateMainlandChinaPhone(phone, out _) ||
                   (!string.IsNullOrWhiteSpace(phone) && phone.IndexOf('*') >= 0);
        }

        /// <summary>
        /// Only the companion-mode and pet-language guarded buttons get a timeout here, all with
        /// the same duration.
        /// </summary>
        private void ConfigureGuardTimeouts()
        {
            var timeoutSeconds = ResolveGuardTimeoutSeconds();
            SubMenus?.BtnStateNormal?.ConfigureTimeout(timeoutSeconds);
            SubMenus?.BtnStateBusy?.ConfigureTimeout(timeoutSeconds);
            SubMenus?.BtnStateInteract?.ConfigureTimeout(timeoutSeconds);
            SubMenus?.BtnPetLanguageCN?.ConfigureTimeout(timeoutSeconds);
            SubMenus?.BtnPetLanguageEn?.ConfigureTimeout(timeoutSeconds);
        }

        private float ResolveGuardTimeoutSeconds()
        {
            // Uses the backend HTTP request timeout when it is positive, and 15 seconds otherwise.
            // For example, a missing config or 0 gives 15.
            var aiBackendConfig = this.GetModel<AIBackendConfigModel>();
            var timeout = aiBackendConfig?.Http != null ? aiBackendConfig.Http.RequestTimeoutSeconds : 0f;
            return timeout > 0f ? timeout : 15f;
        }

        private void BeginCompanionModeSwitchTimeoutWatch()
        {
            // Cancels any earlier watch first, so only one mode timeout runs at a time.
            CancelCompanionModeSwitchTimeoutWatch();
            mCompanionModeSwitchTimeoutCoroutine = StartCoroutine(WaitSwitchTimeoutAndWarn(
                ResolveGuardTimeoutSeconds(),
                () => mCompanionModeSwitchTimeoutCoroutine = null,
                CompanionModeGuardGroup,
                LanKit.GetLan("settings.modeTimeout")));
        }

        private void BeginPetLanguageSwitchTimeoutWatch()
        {
            // Same restart rule as the mode watch, using the pet-language group and message.
            CancelPetLanguageSwitchTimeoutWatch();
            mPetLanguageSwitchTimeoutCoroutine = StartCoroutine(WaitSwitchTimeoutAndWarn(
                ResolveGuardTimeoutSeconds(),
                () => mPetLanguageSwitchTimeoutCoroutine = null,
                PetLanguageGuardGroup,
                LanKit.GetLan("settings.languageTimeout")));
        }

        /// <summary>
        /// Does nothing when no watch is running, so repeated calls from hide, close and callbacks
        /// do no harm.
        /// </summary>
        private void CancelCompanionModeSwitchTimeoutWatch()
        {
            if (mCompanionModeSwitchTimeoutCoroutine == null)
            {
                return;
            }

            StopCoroutine(mCompanionModeSwitchTimeoutCoroutine);
            mCompanionModeSwitchTimeoutCoroutine = null;
        }

        private void CancelPetLanguageSwitchTimeoutWatch()
        {
            if (mPetLanguageSwitchTimeoutCoroutine == null)
            {
                return;
            }

            StopCoroutine(mPetLanguageSwitchTimeoutCoroutine);
            mPetLanguageSwitchTimeoutCoroutine = null;
        }

        private IEnumerator WaitSwitchTimeoutAndWarn(
            float seconds,
            System.Action onComplete,
            string guardGroup,
            string message)
        {
            // Realtime waiting ignores Time.timeScale. Unity also stops the coroutine if the
            // GameObject is deactivated, and OnHide cancels it explicitly.
            yield return new WaitForSecondsRealtime(seconds);
            // Clears the owner's handle before unlocking the group, so a later Cancel call sees no
            // running watch.
            onComplete?.Invoke();
            ReleaseClickGuardGroup(guardGroup);
            // The warning is shown only while the panel is active in the hierarchy. The group is
            // unlocked either way.
            if (gameObject.activeInHierarchy)
            {
                ShowSettingWarning(message);
            }
        }

        private static void ReleaseClickGuardGroup(string groupKey)
        {
            // Static, so it can be called from callbacks that run after the panel is destroyed.
            ButtonClickGuard.ReleaseGroup(groupKey);
        }

        private void RefreshVersionText()
        {
            if (TmpVersion != null)
            {
                // The version text is reloaded on every show rather than cached.
                TmpVersion.text = ClientVersionConfig.LoadVersionText();
            }
        }

        /// <summary>
        /// Tolerates null components, so optional images and menus can be missing from the prefab.
        /// </summary>
        private static void SetGameObjectActive(Component component, bool active)
        {
            if (component != null)
            {
                component.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Every warning opens a single-button popup owned by this panel.
        /// </summary>
        private void ShowSettingWarning(string message)
        {
            UIPopUpSingleBtn.Open(message, owner: this);
        }

        public IArchitecture GetArchitecture()
        {
            // Every IController call in this panel resolves models, systems, commands and events
            // through GameApp.Interface.
            return GameApp.Interface;
        }
        /// <summary>
        /// Drops the serialized references. Assigning null to mData clears both the base mUIData
        /// and the backing field, and the next read recreates default data.
        /// </summary>
        protected override void ClearUIComponents()
        {
            BtnBack = null;
            TopRightWidget = null;
            Account = null;
            Behavior = null;
            Display = null;
            Other = null;
            SubMenus = null;
            TmpVersion = null;
            mData = null;
        }

        /// <summary>
        /// Read-only public access. The getter creates default data on demand, so it does not
        /// return null.
        /// </summary>
        public UIPanelSettingData Data => mData;

        /// <summary>
        /// Writes go to both the base mUIData and the private backing field, so the base panel and
        /// this class see the same data object.
        /// </summary>
        private UIPanelSettingData mData
        {
            get => mPrivateData ?? (mPrivateData = new UIPanelSettingData());
            set
            {
                mUIData = value;
                mPrivateData = value;
            }
        }

    }
}
