/*
 * Confirm/cancel popup opened through UIKit with a UIPopUpConfirmCancelData; it shows a message,
 * an optional sub-message and two buttons. OnOpen binds the data and follows an optional owner
 * panel's frame. OnShow hides the content and starts a coroutine that waits for the backdrop blur
 * before showing it with a warning sound. Confirm, cancel, Escape and loss of the owner frame all
 * go through Resolve, which marks the popup as resolving, locks the buttons, clears the data's
 * callbacks, starts closing and runs the chosen callback. The KeepOpen flags instead run callbacks
 * while the popup stays open, and OnClose fires OnDismissed only when nothing resolved first.
 */
using System;
using System.Collections;
using QFramework;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace QFramework.Example
{
	/// <summary>
	/// 通用确认取消弹窗，负责文案和按钮回调
	/// 由业务动作或操作反馈临时打开，并通过回调与调用方协作收口。
	/// </summary>
	public class UIPopUpConfirmCancel : UIPanel
	{
		public const string Name = "UIPopUpConfirmCancel";  // 字段 `Name` 。

		// 组件 `TmpTips` 。
		[SerializeField]
		public TextMeshProUGUI TmpTips;

		// 组件 `BtnConfirm` 。
		[SerializeField]
		public Button BtnConfirm;

		// 组件 `TmpConfirm` 。
		[SerializeField]
		public TextMeshProUGUI TmpConfirm;

		// 组件 `BtnCancel` 。
		[SerializeField]
		public Button BtnCancel;

		// 组件 `TmpCancel` 。
		[SerializeField]
		public TextMeshProUGUI TmpCancel;
		private string mDefaultConfirmText;  // 字段 `mDefaultConfirmText` 。
		private string mDefaultCancelText;  // 字段 `mDefaultCancelText` 。
		/// <summary>
		/// Set by Resolve and reset in OnOpen. It blocks further clicks, Escape, UpdateProgress and
		/// the delayed show, and selects the close path in LateUpdate.
		/// </summary>
		private bool mIsResolving;  // 字段 `mIsResolving` 。
		[SerializeField] private RectTransform mMessageBackground;
		[SerializeField] private ObviTroVisibilityMotion mContentMotion;
		[SerializeField] private UIBackdropBlurHost mBackdrop;
		/// <summary>
		/// The running ShowContent coroutine, or null when none is running.
		/// </summary>
		private Coroutine mShowContent;
		/// <summary>
		/// Built in OnInit from this panel, the message background and the tips text. OnOpen binds
		/// it to the owner, and LateUpdate syncs it each frame and closes the popup once it is no
		/// longer valid.
		/// </summary>
		private UIPopupFrameFollow mFrameFollow;

		/// <summary>
		/// Wraps the positional arguments in a data object, whose constructor turns null strings
		/// into empty ones.
		/// </summary>
		public static UIPopUpConfirmCancel Open(string message, Action onConfirm = null, Action onCancel = null, string subMessage = "", string confirmText = "", string cancelText = "", UIPanel owner = null)
		{
			// 兼容旧调用点；显式状态弹框走结构化入口，避免布尔参数叠加后不可读。
			return Open(new UIPopUpConfirmCancelData(message, onConfirm, onCancel, subMessage, confirmText, cancelText)
			{
				OwnerPanel = owner
			});
		}

		public static UIPopUpConfirmCancel Open(UIPopUpConfirmCancelData data)
		{
			// Null data opens an empty popup instead of passing null to the panel.
			return UIKit.OpenPanel<UIPopUpConfirmCancel>(data ?? new UIPopUpConfirmCancelData());
		}

		protected override void OnInit(IUIData uiData = null)  // 声明方法 `OnInit` 。
		{
            mData = uiData as UIPopUpConfirmCancelData ?? new UIPopUpConfirmCancelData();  // 赋值 `mData` ，并把类型专用字段与通用数据保持同源。
			mDefaultConfirmText = TmpConfirm != null ? TmpConfirm.text : string.Empty;  // 赋值 `mDefaultConfirmText` 。
			mDefaultCancelText = TmpCancel != null ? TmpCancel.text : string.Empty;  // 赋值 `mDefaultCancelText` 。
			mFrameFollow = new UIPopupFrameFollow(transform as RectTransform, mMessageBackground, TmpTips.rectTransform);
			if (BtnConfirm != null)  // 声明条件分支 `BtnConfirm != null` 。
			{
				BtnConfirm.onClick.AddListener(OnConfirmClicked);  // 添加监听 `BtnConfirm.onClick` 。
			}

			if (BtnCancel != null)  // 声明条件分支 `BtnCancel != null` 。
			{
				BtnCancel.onClick.AddListener(OnCancelClicked);  // 添加监听 `BtnCancel.onClick` 。
			}
		}

		protected override void OnOpen(IUIData uiData = null)
		{
			// The data given to this open replaces any earlier data, so a reused panel shows the
			// new message and callbacks.
			mData = uiData as UIPopUpConfirmCancelData ?? new UIPopUpConfirmCancelData();
			mIsResolving = false;
			mFrameFollow.Bind(mData.OwnerPanel, mData.FollowFrame);
			SetButtonsInteractable(true);
			RefreshView();
			// Moved to last sibling so it draws on top and CanHandleEscape treats it as the
			// topmost panel.
			transform.SetAsLastSibling();
		}

		protected override void OnShow()
		{
			mFrameFollow.Sync();
			transform.SetAsLastSibling();
			// Any earlier show coroutine and motion are stopped before the content is hidden at
			// once and a new wait starts.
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
			// 等背景模糊准备完毕后再显示内容并播放警告音效。
			yield return null;
			while (mBackdrop.IsPreparingBackdrop)
			{
				yield return null;
			}
			// Content appears only if the popup was not resolved during the wait and the owner
			// frame is still valid.
			mShowContent = null;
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

		protected override void OnClose()  // 声明方法 `OnClose` 。
		{
			// Captured before ClearCallbacks nulls it. OnDismissed fires only when the panel is
			// closed from outside without a prior Resolve.
			var dismissed = mIsResolving ? null : mData.OnDismissed;
			if (BtnConfirm != null)  // 声明条件分支 `BtnConfirm != null` 。
			{
				BtnConfirm.onClick.RemoveListener(OnConfirmClicked);  // 移除监听 `BtnConfirm.onClick` 。
			}

			if (BtnCancel != null)  // 声明条件分支 `BtnCancel != null` 。
			{
				BtnCancel.onClick.RemoveListener(OnCancelClicked);  // 移除监听 `BtnCancel.onClick` 。
			}
			ClearCallbacks();
            mDefaultConfirmText = null;  // 赋值 `mDefaultConfirmText` 。
            mDefaultCancelText = null;  // 赋值 `mDefaultCancelText` 。
			// Invoked last, after listeners and callbacks are already cleared.
			dismissed?.Invoke();
		}

		private void LateUpdate()
		{
			// When the owner frame is lost, a popup already resolving closes directly. Otherwise
			// it is dismissed immediately, which ignores KeepOpenOnCancel.
			if (!mFrameFollow.IsValid)
			{
				if (mIsResolving)
				{
					CloseSelf();
				}
				else
				{
					Dismiss(true);
				}
				return;
			}
			mFrameFollow.Sync();
		}

		private void Update()
		{
			if (NativeUIInput.For(this).GetKeyDown(KeyCode.Escape) && CanHandleEscape())
			{
				Dismiss();
			}
		}

		private void RefreshView()
		{
			// `RefreshView` 只负责文案和按钮表现，让弹框状态切换保持统一。
			if (TmpTips != null)  // 声明条件分支 `TmpTips != null` 。
			{
				TmpTips.text = BuildDisplayMessage(mData.Message, mData.SubMessage);  // 赋值 `TmpTips.text` 。
			}

			if (TmpConfirm != null)  // 声明条件分支 `TmpConfirm != null` 。
			{
				// An empty caption falls back to the localized common confirm or cancel text.
				TmpConfirm.text = string.IsNullOrEmpty(mData.ConfirmText) ? LanKit.GetLan("common.confirm") : mData.ConfirmText;  // 赋值 `TmpConfirm.text` 。
			}

			if (TmpCancel != null)  // 声明条件分支 `TmpCancel != null` 。
			{
				TmpCancel.text = string.IsNullOrEmpty(mData.CancelText) ? LanKit.GetLan("common.cancel") : mData.CancelText;  // 赋值 `TmpCancel.text` 。
			}

			BtnConfirm?.gameObject.SetActive(true);
			BtnCancel?.gameObject.SetActive(true);
		}

		public bool IsShowing(UIPopUpConfirmCancelData data)
		{
			// True only while this exact data object is shown and not resolving, so a caller can
			// check its popup is still live before calling UpdateProgress.
			return mData == data && !mIsResolving;
		}

		/// <summary>
		/// Rewrites the text and button states in place for progress-style popups. Calls made while
		/// resolving are ignored.
		/// </summary>
		public void UpdateProgress(string message, string subMessage, bool canConfirm, bool showConfirm = true, bool canCancel = true)
		{
			if (mIsResolving)
			{
				return;
			}
			mData.Message = message;
			mData.SubMessage = subMessage;
			RefreshView();
			BtnConfirm.interactable = canConfirm;
			BtnConfirm.gameObject.SetActive(showConfirm);
			BtnCancel.interactable = canCancel;
		}

		private void OnConfirmClicked()  // 声明方法 `OnConfirmClicked` 。
		{
			// With KeepOpenOnConfirm the callback runs on each click while the popup stays open,
			// unless it is resolving or UpdateProgress disabled the button.
			if (mData.KeepOpenOnConfirm)
			{
				if (!mIsResolving && BtnConfirm.interactable)
				{
					mData.OnConfirm?.Invoke();
				}
			}
			else
			{
				Resolve(mData.OnConfirm);
			}
		}

		private void Dismiss(bool immediate = false)
		{
			// Escape takes the cancel path when KeepOpenOnCancel is set. Otherwise it resolves
			// with OnDismissed, falling back to OnCancel.
			if (mData.KeepOpenOnCancel && !immediate)
			{
				OnCancelClicked();
			}
			else
			{
				Resolve(mData.OnDismissed ?? mData.OnCancel, immediate);
			}
		}

		private void OnCancelClicked()  // 声明方法 `OnCancelClicked` 。
		{
			if (mData.KeepOpenOnCancel)
			{
				if (!mIsResolving && BtnCancel.interactable)
				{
					mData.OnCancel?.Invoke();
				}
			}
			else
			{
				Resolve(mData.OnCancel);
			}
		}

		private void Resolve(Action callback, bool immediate = false)
		{
			// `Resolve` 作为统一收口点，避免重复点击触发业务动作或重复关闭弹框。
			if (mIsResolving)  // 声明条件分支 `mIsResolving` 。
			{
				return;
			}

			// The flag and the cleared callbacks come before closing and invoking, so a callback
			// that clicks again or reopens finds this popup already resolving. The callback was
			// passed in before clearing, so it still runs once.
			mIsResolving = true;
			SetButtonsInteractable(false);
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
				// The popup closes only after the fade-out finishes.
				mContentMotion.FadeOut(CloseSelf);
			}
			callback?.Invoke();
		}

		private void ClearCallbacks()
		{
			if (mData == null)
			{
				return;
			}
			mData.OnConfirm = null;
			mData.OnCancel = null;
			mData.OnDismissed = null;
		}

		private void SetButtonsInteractable(bool interactable)
		{
			// 防重复点击会同步影响按钮状态。
			if (BtnConfirm != null)  // 声明条件分支 `BtnConfirm != null` 。
			{
				BtnConfirm.interactable = interactable;  // 赋值 `BtnConfirm.interactable` 。
			}

			if (BtnCancel != null)  // 声明条件分支 `BtnCancel != null` 。
			{
				BtnCancel.interactable = interactable;  // 赋值 `BtnCancel.interactable` 。
			}
		}

		private bool CanHandleEscape()
		{
			if (mIsResolving || !gameObject.activeInHierarchy)
			{
				return false;
			}

			// 弹窗同层级若压着其它活跃界面，Esc 只归最上层处理。
			var parent = transform.parent;
			// Scans only later siblings; any active one lies above this popup. For example, at
			// index 2 of 4 children only index 3 is checked.
			for (var siblingIndex = transform.GetSiblingIndex() + 1;
				parent != null && siblingIndex < parent.childCount;
				siblingIndex++)
			{
				if (parent.GetChild(siblingIndex).gameObject.activeInHierarchy)
				{
					return false;
				}
			}

			return true;
		}

		private static string BuildDisplayMessage(string message, string subMessage)
		{
			var safeMessage = message ?? string.Empty;
			if (!string.IsNullOrEmpty(subMessage))
			{
				// "A" and "B" give A and B on two lines, an empty message gives just "B", and an
				// empty sub-message gives "A".
				return string.IsNullOrEmpty(safeMessage) ? subMessage : safeMessage + "\n" + subMessage;
			}
			return safeMessage;
		}

		private UIPopUpConfirmCancelData mPrivateData;
		public UIPopUpConfirmCancelData Data
		{
			get { return mData; }
		}
		/// <summary>
		/// The setter writes both the base mUIData and the typed field. The getter creates empty
		/// data on first read, so reads of mData never return null.
		/// </summary>
		private UIPopUpConfirmCancelData mData
		{
			get { return mPrivateData ?? (mPrivateData = new UIPopUpConfirmCancelData()); }
			set
			{
				mUIData = value;
				mPrivateData = value;
			}
		}

		protected override void ClearUIComponents()
		{
			TmpTips = null;
			BtnConfirm = null;
			TmpConfirm = null;
			BtnCancel = null;
			TmpCancel = null;
            // After this, the next read of mData creates fresh empty data.
            mData = null;
		}
	}
}
