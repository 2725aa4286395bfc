using QFramework.Example;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace QFramework.Example
{
	// Generate Id:b0fec618-4000-403f-999c-f8896bdc4cb5
	public class UIPopUpSingleBtn : UIPanel
	{
		private string mDefaultConfirmText;
		private bool mIsResolving;
		[SerializeField]
		private RectTransform mMessageBackground;
		[SerializeField]
		private ObviTroVisibilityMotion mContentMotion;
		[SerializeField]
		private UIBackdropBlurHost mBackdrop;
		private Coroutine mShowContent;
		private UIPopupFrameFollow mFrameFollow;

		public const string Name = "UIPopUpSingleBtn";
		
		[SerializeField]
		public TextMeshProUGUI TmpTips;
		[SerializeField]
		public Button BtnConfirm;
		[SerializeField]
		public TextMeshProUGUI TmpConfirm;
		
		private UIPopUpSingleBtnData mPrivateData = null;

		//打开界面
		public static UIPopUpSingleBtn Open(string message, Action onConfirm = null, string confirmText = "", UIPanel owner = null)
		{
			return Open(new UIPopUpSingleBtnData(message, onConfirm, confirmText)
			{
				OwnerPanel = owner
			});
		}

		/// <summary>
		/// Opens the themed modal using a full config object.
		/// </summary>
		public static UIPopUpSingleBtn Open(UIPopUpSingleBtnData data)
		{
			return UIKit.OpenPanel<UIPopUpSingleBtn>(data ?? new UIPopUpSingleBtnData());
		}

		public static UIPopUpSingleBtn OpenForAuthPanel(UIPanel owner, Image mask, string message)
		{
			return Open(new UIPopUpSingleBtnData(message, null, "")
			{
				OwnerPanel = owner,
				FollowFrame = mask != null ? mask.rectTransform : null
			});
		}
		
		protected override void OnInit(IUIData uiData = null)
		{
			mData = uiData as UIPopUpSingleBtnData ?? new UIPopUpSingleBtnData();
			mDefaultConfirmText = TmpConfirm != null ? TmpConfirm.text : string.Empty;
			mFrameFollow = new UIPopupFrameFollow(transform as RectTransform, mMessageBackground, TmpTips.rectTransform);
			BtnConfirm?.onClick.AddListener(OnConfirmClicked);
		}

		protected override void OnOpen(IUIData uiData = null)
		{
			mData = uiData as UIPopUpSingleBtnData ?? new UIPopUpSingleBtnData();
			mIsResolving = false;
			SetButtonInteractable(true);
			RefreshView();
			mFrameFollow.Bind(mData.OwnerPanel, mData.FollowFrame);
			transform.SetAsLastSibling();
		}

		protected override void OnShow()
		{
			mFrameFollow.Sync();
			transform.SetAsLastSibling();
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
			Action onDismissed = mIsResolving ? null : mData.OnDismissed;
			BtnConfirm?.onClick.RemoveListener(OnConfirmClicked);
			ClearCallback();
			mDefaultConfirmText = null;
			onDismissed?.Invoke();
		}

		private void LateUpdate()
		{
			if (!mFrameFollow.IsValid)
			{
				CloseSelf();
				return;
			}
			mFrameFollow.Sync();
		}

		private void Update()
		{
			if (NativeUIInput.For(this).GetKeyDown(KeyCode.Escape) && CanHandleEscape())
			{
				OnConfirmClicked();
			}
		}

		private void RefreshView()
		{
			if (TmpTips != null)
			{
				TmpTips.text = mData.Message ?? string.Empty;
			}
			if (TmpConfirm != null)
			{
				TmpConfirm.text = string.IsNullOrEmpty(mData.ConfirmText)
					? LanKit.GetLan("common.confirm")
					: mData.ConfirmText;
			}
			BtnConfirm?.gameObject.SetActive(true);
		}

		public bool IsShowing(UIPopUpSingleBtnData data)
		{
			return mData == data && !mIsResolving;
		}

		public void UpdateProgress(string message, string subMessage, bool canConfirm)
		{
			if (mIsResolving)
			{
				return;
			}
			mData.Message = string.IsNullOrEmpty(subMessage) ? message : message + "\n" + subMessage;
			RefreshView();
			SetButtonInteractable(canConfirm);
		}

		private void OnConfirmClicked()
		{
			if (mIsResolving)
			{
				return;
			}
			if (mData.KeepOpenOnConfirm)
			{
				if (BtnConfirm.interactable)
				{
					mData.OnConfirm?.Invoke();
				}
				return;
			}

			mIsResolving = true;
			SetButtonInteractable(false);
			Action confirm = mData.OnConfirm;
			ClearCallback();
			if (mShowContent != null)
			{
				StopCoroutine(mShowContent);
			}
			mShowContent = null;
			mContentMotion.FadeOut(CloseSelf);
			confirm?.Invoke();
		}

		private void SetButtonInteractable(bool interactable)
		{
			if (BtnConfirm != null)
			{
				BtnConfirm.interactable = interactable;
			}
		}

		private void ClearCallback()
		{
			if (mData != null)
			{
				mData.OnConfirm = null;
				mData.OnDismissed = null;
			}
		}

		private bool CanHandleEscape()
		{
			if (mIsResolving || !gameObject.activeInHierarchy)
			{
				return false;
			}
			Transform parent = transform.parent;
			for (int i = transform.GetSiblingIndex() + 1; parent != null && i < parent.childCount; i++)
			{
				if (parent.GetChild(i).gameObject.activeInHierarchy)
				{
					return false;
				}
			}
			return true;
		}

		#region AUTO GENERATED - do not edit manually

		protected override void ClearUIComponents()
		{
			TmpTips = null;
			BtnConfirm = null;
			TmpConfirm = null;
			
			mData = null;
		}
		
		public UIPopUpSingleBtnData Data => mData;
		
		private UIPopUpSingleBtnData mData
		{
			get => mPrivateData ?? (mPrivateData = new UIPopUpSingleBtnData());
			set
			{
				mUIData = value;
				mPrivateData = value;
			}
		}

		#endregion
	}
}
