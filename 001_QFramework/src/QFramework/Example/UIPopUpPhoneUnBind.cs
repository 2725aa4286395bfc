/*
 * Popup that asks for a verification code and then removes the phone binding from the account. The
 * phone used comes from the open data or, failing that, the session model, and is shown masked.
 * Get Code asks AccountAuthSystem to send a code and starts a resend cooldown; Confirm submits the
 * code, and on success closes the popup and runs the caller's success callback. A request version,
 * bumped on open, hide, close and cancel, makes callbacks from older requests do nothing. Content
 * fades in once the backdrop is ready, follows the owner frame every LateUpdate, and closes itself
 * when that frame becomes invalid.
 */
using QFramework.Example;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace QFramework.Example
{
	// Generate Id:a31b1f32-ac9b-4ec4-a079-dc6e69a9985c
	public class UIPopUpPhoneUnBind : UIPanel, IController
	{
		/// <summary>
		/// Resend countdown; Update compares its seconds left with mLastShownCooldownSeconds, so
		/// the controls are refreshed only when that value changes and not every frame.
		/// </summary>
		private readonly AuthCaptchaCooldown mCaptchaCooldown = new AuthCaptchaCooldown();
		private string mGetCodeDefaultText = string.Empty;
		/// <summary>
		/// Holds the cooldown value last written by RefreshControls.
		/// </summary>
		private int mLastShownCooldownSeconds = -1;
		private UIPopupFrameFollow mFrameFollow;
		[SerializeField]
		private ObviTroVisibilityMotion mContentMotion;
		[SerializeField]
		private UIBackdropBlurHost mBackdrop;
		private Coroutine mShowContent;
		/// <summary>
		/// Each send or submit captures this value, and its callbacks return early once it has
		/// changed, so a reply that arrives after cancel, hide, close or reopen is dropped.
		/// </summary>
		private int mRequestVersion;
		/// <summary>
		/// Busy flags block re-entry in the click handlers and disable controls through
		/// RefreshControls.
		/// </summary>
		private bool mIsSendingCode;
		private bool mIsSubmitting;

		public const string Name = "UIPopUpPhoneUnBind";
		
		[SerializeField]
		public Image TransPanel;
		[SerializeField]
		public Image ImgBg;
		[SerializeField]
		public TextMeshProUGUI TmpPhone;
		[SerializeField]
		public TMP_InputField InputCode;
		[SerializeField]
		public Button BtnGetCode;
		[SerializeField]
		public TextMeshProUGUI TmpGetCode;
		[SerializeField]
		public Button BtnConfirm;
		[SerializeField]
		public Button BtnCancel;
		
		private UIPopUpPhoneUnBindData mPrivateData = null;

		/// <summary>
		/// The owner is stored as OwnerPanel so that OnOpen can bind the frame follower to it.
		/// </summary>
		public static UIPopUpPhoneUnBind Open(string phoneReference = null, Action onSuccess = null, UIPanel owner = null)
		{
			return UIKit.OpenPanel<UIPopUpPhoneUnBind>(new UIPopUpPhoneUnBindData(phoneReference, onSuccess)
			{
				OwnerPanel = owner
			});
		}

		protected override void OnInit(IUIData uiData = null)
		{
			// Input of any other data type falls back to an empty data object, which leaves the
			// phone to come from the session model.
			mData = uiData as UIPopUpPhoneUnBindData ?? new UIPopUpPhoneUnBindData();
			mFrameFollow = new UIPopupFrameFollow(transform as RectTransform);
			if (InputCode != null)
			{
				InputCode.characterLimit = 10;
			}
			if (TmpGetCode != null && !string.IsNullOrWhiteSpace(TmpGetCode.text))
			{
				mGetCodeDefaultText = TmpGetCode.text;
			}
			RegisterOutsideClick();
			BtnGetCode?.onClick.AddListener(OnGetCodeClick);
			BtnConfirm?.onClick.AddListener(OnConfirmClick);
			BtnCancel?.onClick.AddListener(OnCancelClick);
		}

		protected override void OnOpen(IUIData uiData = null)
		{
			mData = uiData as UIPopUpPhoneUnBindData ?? new UIPopUpPhoneUnBindData();
			// Invalidates callbacks still pending from an earlier opening of this reused panel.
			mRequestVersion++;
			mIsSendingCode = false;
			mIsSubmitting = false;
			if (InputCode != null)
			{
				InputCode.SetTextWithoutNotify(string.Empty);
				InputCode.ForceLabelUpdate();
			}
			if (TmpPhone != null)
			{
				TmpPhone.text = MaskPhoneForDisplay(ResolvePhoneReference());
			}
			// Binds the popup position to the owner panel and the optional frame carried in the
			// data.
			mFrameFollow.Bind(mData.OwnerPanel, mData.FollowFrame);
			RefreshControls();
			transform.SetAsLastSibling();
		}

		protected override void OnShow()
		{
			// Stops any earlier fade-in first, so two ShowContent coroutines never run at once.
			StopContentPresentation();

			if (TmpPhone != null)
			{
				TmpPhone.text = MaskPhoneForDisplay(ResolvePhoneReference());
			}
			mFrameFollow.Sync();
			RefreshControls();
			transform.SetAsLastSibling();
			mContentMotion.HideImmediate();
			mShowContent = StartCoroutine(ShowContent());
		}

		private IEnumerator ShowContent()
		{
			// Waits one frame before reading IsPreparingBackdrop, then keeps waiting while the
			// backdrop is being prepared.
			yield return null;
			while (mBackdrop.IsPreparingBackdrop)
			{
				yield return null;
			}
			mShowContent = null;
			// If the followed frame is gone, the content stays hidden and LateUpdate closes the
			// popup.
			if (mFrameFollow.IsValid)
			{
				mContentMotion.ShowWhenReady();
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

		protected override void OnHide()
		{
			StopContentPresentation();
			// Hiding counts as abandoning in-flight requests; the flags are reset so a later show
			// starts with enabled controls.
			mRequestVersion++;
			mIsSendingCode = false;
			mIsSubmitting = false;
		}

		protected override void OnClose()
		{
			mRequestVersion++;
			UnregisterOutsideClick();
			BtnGetCode?.onClick.RemoveListener(OnGetCodeClick);
			BtnConfirm?.onClick.RemoveListener(OnConfirmClick);
			BtnCancel?.onClick.RemoveListener(OnCancelClick);
			// Clears the success callback so a closed panel can never invoke it.
			mData.OnSuccess = null;
		}

		private void Update()
		{
			if (mCaptchaCooldown.GetSecondsLeft() != mLastShownCooldownSeconds)
			{
				RefreshControls();
			}
			// Escape acts as Cancel only when no later sibling is active, so a warning popup
			// opened on top of this one handles the key first.
			if (NativeUIInput.For(this).GetKeyDown(KeyCode.Escape) && CanHandleEscape())
			{
				OnCancelClick();
			}
		}

		private void OnGetCodeClick()
		{
			if (mIsSendingCode || mIsSubmitting || mCaptchaCooldown.IsCoolingDown)
			{
				return;
			}
			if (!TryGetPhoneReference(out string phone))
			{
				return;
			}
			AccountAuthSystem auth = this.GetSystem<AccountAuthSystem>();
			if (auth == null)
			{
				ShowWarning(LanKit.GetLan("auth.unavailable"));
				return;
			}
			int requestVersion = mRequestVersion;
			mIsSendingCode = true;
			RefreshControls();
			auth.SendPhoneCode(phone, "unbind_phone", response =>
			{
				if (!IsCurrentRequest(requestVersion))
				{
					return;
				}
				mIsSendingCode = false;
				if (response != null && BackendResponseCode.IsSuccess(response.code))
				{
					// Uses the server cooldown when it is positive; otherwise it falls back to 60
					// seconds.
					int cooldown = response.data != null && response.data.cooldown_seconds > 0
						? response.data.cooldown_seconds
						: Mathf.RoundToInt(60f);
					mCaptchaCooldown.Start(cooldown);
					RefreshControls();
					ShowWarning(LanKit.GetLan("auth.codeSent"));
				}
				else
				{
					RefreshControls();
					// A non-empty server message is preferred over the generic localized failure
					// text.
					ShowWarning(response != null && !string.IsNullOrWhiteSpace(response.message) ? response.message : LanKit.GetLan("auth.codeFailed"));
				}
			}, error =>
			{
				if (!IsCurrentRequest(requestVersion))
				{
					return;
				}
				mIsSendingCode = false;
				RefreshControls();
				ShowWarning(LanKit.GetLan("auth.codeFailedPrefix") + error);
			});
		}

		private void OnConfirmClick()
		{
			if (mIsSubmitting)
			{
				return;
			}
			if (!TryGetPhoneReference(out string phone))
			{
				return;
			}
			// The code is trimmed, so input made only of spaces counts as empty and focuses the
			// field with a prompt.
			string code = InputCode != null ? InputCode.text.Trim() : string.Empty;
			if (string.IsNullOrWhiteSpace(code))
			{
				ShowWarning(LanKit.GetLan("auth.enterCode"));
				InputCode?.Select();
				InputCode?.ActivateInputField();
				return;
			}
			AccountAuthSystem auth = this.GetSystem<AccountAuthSystem>();
			if (auth == null)
			{
				ShowWarning(LanKit.GetLan("auth.unavailable"));
				return;
			}
			int requestVersion = mRequestVersion;
			mIsSubmitting = true;
			RefreshControls();
			auth.UnbindPhone(phone, code, response =>
			{
				if (!IsCurrentRequest(requestVersion))
				{
					return;
				}
				mIsSubmitting = false;
				// A success code alone is not enough: data must be present and unbound true;
				// anything else takes the failure branch.
				if (response != null && BackendResponseCode.IsSuccess(response.code) && response.data != null && response.data.unbound)
				{
					// The callback is read and cleared before OnCancelClick starts the fade, so it
					// runs at most once even though OnClose clears it too.
					Action onSuccess = mData.OnSuccess;
					string message = !string.IsNullOrWhiteSpace(response.message) ? response.message : LanKit.GetLan("auth.unbound");
					mData.OnSuccess = null;
					OnCancelClick();
					onSuccess?.Invoke();
					ShowWarning(message);
				}
				else
				{
					RefreshControls();
					ShowWarning(response != null && !string.IsNullOrWhiteSpace(response.message) ? response.message : LanKit.GetLan("auth.unbindFailed"));
				}
			}, error =>
			{
				if (!IsCurrentRequest(requestVersion))
				{
					return;
				}
				mIsSubmitting = false;
				RefreshControls();
				ShowWarning(LanKit.GetLan("auth.unbindFailedPrefix") + error);
			});
		}

		private void OnCancelClick()
		{
			// Ignores cancel while a fade-out is already in progress, which avoids a second
			// FadeOut and a second CloseSelf.
			if (!mContentMotion.TargetVisible && mContentMotion.IsTransitioning)
			{
				return;
			}
			// Bumps the version so a server reply arriving during the fade-out is ignored.
			mRequestVersion++;
			if (mShowContent != null)
			{
				StopCoroutine(mShowContent);
			}
			mShowContent = null;
			mContentMotion.FadeOut(CloseSelf);
		}

		private void RegisterOutsideClick()
		{
			if (TransPanel != null)
			{
				// Assignment replaces any pointer-down handler already on the backdrop object.
				UIEventListener.Get(TransPanel.gameObject).onPointerDown = OnTransPanelPointerDown;
			}
		}

		private void UnregisterOutsideClick()
		{
			if (TransPanel == null)
			{
				return;
			}
			var listener = TransPanel.GetComponent<UIEventListener>();
			if (listener != null)
			{
				listener.onPointerDown = null;
			}
		}

		private void OnTransPanelPointerDown(BaseEventData eventData)
		{
			// Only presses whose raycast hits the backdrop itself count; presses that hit a child
			// object do not cancel.
			if (eventData is PointerEventData pointerEvent &&
				pointerEvent.pointerCurrentRaycast.gameObject == TransPanel.gameObject)
			{
				OnCancelClick();
			}
		}

		private void RefreshControls()
		{
			// Get Code is enabled only when nothing is sending or submitting, the cooldown is
			// zero, and a usable phone reference exists.
			int cooldown = mCaptchaCooldown.GetSecondsLeft();
			mLastShownCooldownSeconds = cooldown;
			if (TmpGetCode != null)
			{
				string text = cooldown > 0
					? LanKit.Format("auth.seconds", cooldown)
					: LanKit.GetLan("auth.getCode");
				if (TmpGetCode.text != text)
				{
					TmpGetCode.text = text;
				}
			}
			if (BtnGetCode != null)
			{
				BtnGetCode.interactable = !mIsSendingCode && !mIsSubmitting && cooldown == 0 &&
					IsUsablePhoneReference(ResolvePhoneReference());
			}
			if (BtnConfirm != null)
			{
				BtnConfirm.interactable = !mIsSubmitting;
			}
			// The input state is changed only when it differs, so ForceLabelUpdate is not called
			// on every refresh.
			if (InputCode != null && InputCode.interactable != !mIsSubmitting)
			{
				InputCode.readOnly = mIsSubmitting;
				InputCode.interactable = !mIsSubmitting;
				InputCode.ForceLabelUpdate();
			}
		}

		private bool TryGetPhoneReference(out string phone)
		{
			phone = ResolvePhoneReference();
			if (IsUsablePhoneReference(phone))
			{
				return true;
			}

			ShowWarning(LanKit.GetLan("settings.phoneUnavailableNoPeriod"));
			return false;
		}

		private string ResolvePhoneReference()
		{
			// A phone reference passed in the data wins over the session binding; if neither is
			// set, the result is an empty string.
			if (!string.IsNullOrWhiteSpace(mData.PhoneReference))
			{
				return mData.PhoneReference.Trim();
			}

			return this.GetModel<AccountSessionModel>()?.PhoneBinding?.Trim() ?? string.Empty;
		}

		private static bool IsUsablePhoneReference(string phone)
		{
			// Accepts a valid phone number, or any non-blank value containing '*', so a reference
			// that is already masked can still be used.
			return AccountCredentialRules.TryValidateMainlandChinaPhone(phone, out _) ||
				   (!string.IsNullOrWhiteSpace(phone) && phone.IndexOf('*') >= 0);
		}

		private static string MaskPhoneForDisplay(string phone)
		{
			// Blank or already-masked values are returned trimmed, with null becoming an empty
			// string.
			if (string.IsNullOrWhiteSpace(phone) || phone.IndexOf('*') >= 0)
			{
				return phone?.Trim() ?? string.Empty;
			}

			string normalized = AccountCredentialRules.NormalizePhoneNumber(phone);
			// Example: if normalization yields "+8613812345678", the digits are "13812345678" and
			// the display is "138****5678".
			string digits = normalized.StartsWith("+86", StringComparison.Ordinal)
				? normalized.Substring(3)
				: normalized;
			// Any other digit count is shown as the original trimmed input, with no masking.
			return digits.Length == 11
				? digits.Substring(0, 3) + "****" + digits.Substring(7)
				: phone.Trim();
		}

		private bool IsCurrentRequest(int requestVersion)
		{
			// this != null relies on Unity's destroyed-object check; a callback counts only if the
			// version is unchanged and the popup is still active.
			return this != null && mRequestVersion == requestVersion && gameObject.activeInHierarchy;
		}

		private bool CanHandleEscape()
		{
			if (!gameObject.activeInHierarchy)
			{
				return false;
			}
			Transform parent = transform.parent;
			// Scans later siblings under the same parent; any active one means this popup is not
			// on top.
			for (int i = transform.GetSiblingIndex() + 1; parent != null && i < parent.childCount; i++)
			{
				if (parent.GetChild(i).gameObject.activeInHierarchy)
				{
					return false;
				}
			}
			return true;
		}

		private void LateUpdate()
		{
			// Closes the popup once the owner frame it follows is no longer valid.
			if (!mFrameFollow.IsValid)
			{
				CloseSelf();
				return;
			}
			mFrameFollow.Sync();
		}

		private void ShowWarning(string message)
		{
			// Warnings open a single-button popup owned by this panel, so that popup follows this
			// one's frame.
			UIPopUpSingleBtn.Open(message, null, "", this);
		}

		public IArchitecture GetArchitecture()
		{
			return GameApp.Interface;
		}
		
		protected override void ClearUIComponents()
		{
			TransPanel = null;
			ImgBg = null;
			TmpPhone = null;
			InputCode = null;
			BtnGetCode = null;
			TmpGetCode = null;
			BtnConfirm = null;
			BtnCancel = null;
			
			mData = null;
		}
		
		public UIPopUpPhoneUnBindData Data => mData;
		
		private UIPopUpPhoneUnBindData mData
		{
			// After ClearUIComponents sets this to null, the next read creates a fresh empty data
			// object, so mData is never null.
			get => mPrivateData ?? (mPrivateData = new UIPopUpPhoneUnBindData());
			set
			{
				// Writes the base mUIData as well, so the framework and this panel share the same
				// data object.
				mUIData = value;
				mPrivateData = value;
			}
		}
	}
}
