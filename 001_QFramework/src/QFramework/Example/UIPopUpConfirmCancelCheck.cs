/*
 * Shows a modal confirm/cancel popup with a check box, kept in step with an owner panel's frame
 * through UIPopupFrameFollow. Open builds the data and opens the panel through UIKit. OnInit
 * caches label texts and wires the buttons, and OnOpen resets state and fills the labels. OnShow
 * starts a coroutine that reveals the content once the backdrop is ready. Confirm, cancel, Escape
 * and a lost frame all go through Resolve, which accepts only the first request, clears the stored
 * callbacks, closes the panel and then calls the chosen callback with the check state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UIPopUpConfirmCancelCheck : UIPanel
    {
        private string mDefaultConfirmText;
        private string mDefaultCancelText;
        private string mDefaultCheckText;
        /// <summary>
        /// Set when Resolve starts and reset only in OnOpen. While it is true, clicks, Escape and
        /// the check toggle are ignored, and the delayed reveal is skipped.
        /// </summary>
        private bool mIsResolving;

        [SerializeField]
        private RectTransform mMessageBackground;
        [SerializeField]
        private ObviTroVisibilityMotion mContentMotion;
        [SerializeField]
        private UIBackdropBlurHost mBackdrop;
        /// <summary>
        /// Handle of the running ShowContent coroutine, or null. It is kept so that hiding,
        /// re-showing and Resolve can stop a pending reveal.
        /// </summary>
        private Coroutine mShowContent;
        private UIPopupFrameFollow mFrameFollow;

        public bool IsChecked => mData.IsChecked;

        /// <summary>
        /// Empty texts make RefreshView fall back to localized defaults. The owner is passed on as
        /// OwnerPanel for frame binding in OnOpen.
        /// </summary>
        public static UIPopUpConfirmCancelCheck Open(string message, Action<bool> onConfirm = null, Action<bool> onCancel = null, bool isChecked = false,
            string checkText = "", string confirmText = "", string cancelText = "", UIPanel owner = null)
        {
            return Open(new UIPopUpConfirmCancelCheckData(message, onConfirm, onCancel, isChecked, checkText, confirmText, cancelText) { OwnerPanel = owner });
        }

        public static UIPopUpConfirmCancelCheck Open(UIPopUpConfirmCancelCheckData data)
        {
            // A null data object is replaced by an empty one, so the panel always receives its own
            // data type.
            return UIKit.OpenPanel<UIPopUpConfirmCancelCheck>(data ?? new UIPopUpConfirmCancelCheckData());
        }

        protected override void OnInit(IUIData uiData = null)
        {
            mData = uiData as UIPopUpConfirmCancelCheckData ?? new UIPopUpConfirmCancelCheckData();
            // The prefab's label texts are read before RefreshView overwrites them.
            mDefaultConfirmText = TmpConfirm != null ? TmpConfirm.text : string.Empty;
            mDefaultCancelText = TmpCancel != null ? TmpCancel.text : string.Empty;
            mDefaultCheckText = TmpCheck != null ? TmpCheck.text : string.Empty;
            mFrameFollow = new UIPopupFrameFollow(
                transform as RectTransform,
                mMessageBackground,
                TmpTips.rectTransform);
            // Listeners are added once here and removed in OnClose. The null-conditional skips any
            // button left unassigned.
            BtnConfirm?.onClick.AddListener(OnConfirmClicked);
            BtnCancel?.onClick.AddListener(OnCancelClicked);
            BtnCheck?.onClick.AddListener(OnCheckClicked);
        }

        protected override void OnOpen(IUIData uiData = null)
        {
            mData = uiData as UIPopUpConfirmCancelCheckData ?? new UIPopUpConfirmCancelCheckData();
            // A previous Resolve leaves this flag set, so it is cleared here; otherwise every
            // click on this open would be ignored.
            mIsResolving = false;
            mFrameFollow.Bind(mData.OwnerPanel, mData.FollowFrame);
            SetButtonsInteractable(true);
            RefreshView();
            // Moving the popup to its parent's last child also means CanHandleEscape finds no
            // later active sibling.
            transform.SetAsLastSibling();
        }

        protected override void OnShow()
        {
            mFrameFollow.Sync();
            transform.SetAsLastSibling();
            // Any earlier reveal is stopped and the content hidden before a fresh reveal starts,
            // so a re-show never runs two coroutines.
            StopContentPresentation();
            mContentMotion.HideImmediate();
            mShowContent = StartCoroutine(ShowContent());
        }

        protected override void OnHide()
        {
            StopContentPresentation();
        }

        private IEnumerator ShowContent()
        {
            yield return null;
            while (mBackdrop.IsPreparingBackdrop)
            {
                yield return null;
            }
            mShowContent = null;
            // The popup may be resolved or its frame lost during the wait. In that case the
            // content stays hidden and no sound plays.
            if (!mIsResolving && mFrameFollow.IsValid)
            {
                mContentMotion.ShowWhenReady();
                UIAudioService.Play(UIAudioEvent.WarningDialog);
            }
        }

        private void StopContentPresentation()
        {
            if (mShowContent != null)
            {
                StopCoroutine(mShowContent);
            }
            mShowContent = null;
            mContentMotion.CancelAndRestore();
        }

        protected override void OnClose()
        {
            BtnConfirm?.onClick.RemoveListener(OnConfirmClicked);
            BtnCancel?.onClick.RemoveListener(OnCancelClicked);
            BtnCheck?.onClick.RemoveListener(OnCheckClicked);
            // Because the callbacks are cleared on close, a popup closed without Resolve never
            // invokes them later.
            ClearCallbacks();
            mDefaultConfirmText = null;
            mDefaultCancelText = null;
            mDefaultCheckText = null;
        }

        private void LateUpdate()
        {
            // When the followed frame is gone, an unresolved popup cancels at once with no fade
            // and passes the current check state to OnCancel. A popup that is already resolving
            // just closes.
            if (!mFrameFollow.IsValid)
            {
                if (mIsResolving)
                {
                    CloseSelf();
                }
                else
                {
                    Resolve(mData.OnCancel, true);
                }
                return;
            }

            mFrameFollow.Sync();
        }

        private void Update()
        {
            // Escape acts like the cancel button, but only when CanHandleEscape finds this popup
            // on top.
            if (NativeUIInput.For(this).GetKeyDown(KeyCode.Escape) && CanHandleEscape())
            {
                OnCancelClicked();
            }
        }

        private void RefreshView()
        {
            if (TmpTips != null)
            {
                TmpTips.text = mData.Message ?? string.Empty;
            }
            // An empty or null text falls back to a localization key; for example, an empty
            // ConfirmText shows LanKit's "common.confirm" string.
            if (TmpConfirm != null)
            {
                TmpConfirm.text = string.IsNullOrEmpty(mData.ConfirmText) ? LanKit.GetLan("common.confirm") : mData.ConfirmText;
            }
            if (TmpCancel != null)
            {
                TmpCancel.text = string.IsNullOrEmpty(mData.CancelText) ? LanKit.GetLan("common.cancel") : mData.CancelText;
            }
            if (TmpCheck != null)
            {
                TmpCheck.text = string.IsNullOrEmpty(mData.CheckText) ? LanKit.GetLan("payment.noReminderThisLogin") : mData.CheckText;
            }
            BtnConfirm?.gameObject.SetActive(true);
            BtnCancel?.gameObject.SetActive(true);
            BtnCheck?.gameObject.SetActive(true);
            RefreshCheckState();
        }

        private void OnCheckClicked()
        {
            if (mIsResolving)
            {
                return;
            }
            mData.IsChecked = !mData.IsChecked;
            RefreshCheckState();
        }

        private void RefreshCheckState()
        {
            if (ImgCheck != null)
            {
                ImgCheck.gameObject.SetActive(mData.IsChecked);
            }
        }

        private void OnConfirmClicked()
        {
            Resolve(mData.OnConfirm);
        }

        private void OnCancelClicked()
        {
            Resolve(mData.OnCancel);
        }

        /// <summary>
        /// The check state is read and the stored callbacks are cleared before closing, so a second
        /// click or the LateUpdate path cannot fire another callback. The chosen callback runs
        /// last, after the close or the fade-out has started. When immediate is true, the fade is
        /// skipped.
        /// </summary>
        private void Resolve(Action<bool> callback, bool immediate = false)
        {
            if (mIsResolving)
            {
                return;
            }

            mIsResolving = true;
            SetButtonsInteractable(false);
            // The state is read before closing. If ClearUIComponents runs during the close, mData
            // is reset and the getter would return a fresh object with IsChecked false.
            var isChecked = mData.IsChecked;
            // The callback parameter already holds the delegate, so clearing the stored ones does
            // not stop it from running.
            ClearCallbacks();
            if (immediate)
            {
                CloseSelf();
            }
            else
            {
                if (mShowContent != null)
                {
                    StopCoroutine(mShowContent);
                }
                mShowContent = null;
                // The panel closes only when the fade-out ends. Until then, mIsResolving keeps
                // input blocked.
                mContentMotion.FadeOut(CloseSelf);
            }
            callback?.Invoke(isChecked);
        }

        private void ClearCallbacks()
        {
            if (mData == null)
            {
                return;
            }

            mData.OnConfirm = null;
            mData.OnCancel = null;
        }

        private void SetButtonsInteractable(bool interactable)
        {
            if (BtnConfirm != null) BtnConfirm.interactable = interactable;
            if (BtnCancel != null) BtnCancel.interactable = interactable;
            if (BtnCheck != null) BtnCheck.interactable = interactable;
        }

        private bool CanHandleEscape()
        {
            if (mIsResolving || !gameObject.activeInHierarchy)
            {
                return false;
            }

            var parent = transform.parent;
            // An active sibling after this popup draws on top and takes Escape instead. For
            // example, with children 0 to 3 and this popup at index 2, an active child 3 blocks
            // Escape. A popup with no parent passes.
            for (var i = transform.GetSiblingIndex() + 1; parent != null && i < parent.childCount; i++)
            {
                if (parent.GetChild(i).gameObject.activeInHierarchy)
                {
                    return false;
                }
            }
            return true;
        }

        protected override void ClearUIComponents()
        {
            TmpTips = null;
            BtnConfirm = null;
            TmpConfirm = null;
            BtnCancel = null;
            TmpCancel = null;
            BtnCheck = null;
            ImgCheck = null;
            TmpCheck = null;
            // Setting mData to null also clears the base mUIData. The next read creates a fresh
            // empty data object.
            mData = null;
        }

        private UIPopUpConfirmCancelCheckData mPrivateData;

        public const string Name = "UIPopUpConfirmCancelCheck";
        public UIPopUpConfirmCancelCheckData Data => mData;
        
        [SerializeField]
        public TextMeshProUGUI TmpTips;
        [SerializeField]
        public Button BtnConfirm;
        [SerializeField]
        public TextMeshProUGUI TmpConfirm;
        [SerializeField]
        public Button BtnCancel;
        [SerializeField]
        public TextMeshProUGUI TmpCancel;
        [SerializeField]
        public Button BtnCheck;
        [SerializeField]
        public Image ImgCheck;
        [SerializeField]
        public TextMeshProUGUI TmpCheck;

        /// <summary>
        /// The getter never returns null because it lazily creates an empty data object. The setter
        /// keeps the base class's mUIData in step.
        /// </summary>
        private UIPopUpConfirmCancelCheckData mData
        {
            get => mPrivateData ?? (mPrivateData = new UIPopUpConfirmCancelCheckData());
            set
            {
                mUIData = value;
                mPrivateData = value;
            }
        }
    }
}
