using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
// The copy in UIPopUpFeedbackData.cs is the one built; this one stays out.
#if DUPLICATE_COPY
	public class UIPopUpFeedbackData : UIPanelData
	{
		public UIPanel OwnerPanel;
	}
#endif

	/// <summary>
	/// Feedback pop-up. While a submit is in flight every control, Escape and the close button are
	/// locked so the request cannot be sent twice or its callbacks land on a closed form.
	/// </summary>
	public class UIPopUpFeedback : UIPanel, IController
	{
		private const int FeedbackContentCharacterLimit = 120;
		private bool mIsSubmitting;
		private UIPopupFrameFollow mFrameFollow;
		[SerializeField]
		private ObviTroVisibilityMotion mContentMotion;
		[SerializeField]
		private TextMeshProUGUI mSubmitLabel;
		private string mDefaultSubmitText;
		/// <summary>
		/// Sent as the category; the three buttons map to "bug", "suggestion" and "account", and
		/// each open resets it to "bug".
		/// </summary>
		private string mSelectedFeedbackType = "bug";

		public const string Name = "UIPopUpFeedback";

		[SerializeField]
		public Button BtnBug;
		[SerializeField]
		public Image ImgCheckBug;
		[SerializeField]
		public Button BtnFunc;
		[SerializeField]
		public Image ImgCheckFunc;
		[SerializeField]
		public Button BtnAccount;
		[SerializeField]
		public RectTransform ImgCheckAccount;
		[SerializeField]
		public TMP_InputField InputEmail;
		[SerializeField]
		public TMP_InputField InputContent;
		[SerializeField]
		public TextMeshProUGUI TmpNumber;
		[SerializeField]
		public Button BtnSend;
		[SerializeField]
		public Button BtnClose;

		private UIPopUpFeedbackData mPrivateData;

		public static UIPopUpFeedback Open(UIPanel owner = null)
		{
			return UIKit.OpenPanel<UIPopUpFeedback>(new UIPopUpFeedbackData { OwnerPanel = owner });
		}
		protected override void OnInit(IUIData uiData = null)
		{
			// Falls back to an empty data object so OwnerPanel reads as null instead of throwing
			// when opened without data.
			mData = uiData as UIPopUpFeedbackData ?? new UIPopUpFeedbackData();
			ResolveUIReferences();
			// Captured before any SetSubmitting call, so it holds the label text as authored in
			// the prefab.
			mDefaultSubmitText = mSubmitLabel.text;
			// Built once here because the constructor snapshots the root's layout; building it
			// after a Sync would snapshot the frame-fitted layout.
			mFrameFollow = new UIPopupFrameFollow((RectTransform)transform);
			ConfigureInputFields();
			RegisterEvents();
		}

		protected override void OnOpen(IUIData uiData = null)
		{
			// Keeps the data from init if this open passes none.
			mData = uiData as UIPopUpFeedbackData ?? mData ?? new UIPopUpFeedbackData();
			ResolveUIReferences();
			// With no owner, the pop-up follows whatever notification frame is showing now; with
			// an owner, Bind resolves the frame itself.
			mFrameFollow.Bind(mData.OwnerPanel, mData.OwnerPanel == null ? UIPopupFrameFollow.CaptureNotificationFrame() : null);
			ResetForm();
			transform.SetAsLastSibling();
		}

		protected override void OnShow()
		{
			mFrameFollow.Sync();
			transform.SetAsLastSibling();
			mContentMotion.HideImmediate();
			mContentMotion.ShowWhenReady(null);
		}

		protected override void OnHide() => mContentMotion.CancelAndRestore();

		protected override void OnClose()
		{
			mIsSubmitting = false;
			UnregisterEvents();
		}

		/// <summary>
		/// Closes itself once its owner or frame is destroyed or hidden, and otherwise refits to
		/// the frame every frame after layout has moved.
		/// </summary>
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
				OnBtnCloseClick();
		}

		/// <summary>
		/// Escape only counts when this is the topmost active sibling, so a dialog opened above it
		/// takes the key first.
		/// </summary>
		private bool CanHandleEscape()
		{
			if (!gameObject.activeInHierarchy || mIsSubmitting) return false;
			Transform parent = transform.parent;
			for (int i=transform.GetSiblingIndex()+1; parent !=null && i<parent.childCount; i++)
				if (parent.GetChild(i).gameObject.activeInHierarchy) return false;
			return true;
		}

		private void RegisterEvents()
		{
			if (BtnBug != null) BtnBug.onClick.AddListener(OnBtnBugClick);
			if (BtnFunc != null) BtnFunc.onClick.AddListener(OnBtnFuncClick);
			if (BtnAccount != null) BtnAccount.onClick.AddListener(OnBtnAccountClick);
			if (InputContent != null) InputContent.onValueChanged.AddListener(OnContentChanged);
			if (BtnSend != null) BtnSend.onClick.AddListener(OnBtnSendClick);
			if (BtnClose != null) BtnClose.onClick.AddListener(OnBtnCloseClick);
		}

		private void UnregisterEvents()
		{
			if (BtnBug != null) BtnBug.onClick.RemoveListener(OnBtnBugClick);
			if (BtnFunc != null) BtnFunc.onClick.RemoveListener(OnBtnFuncClick);
			if (BtnAccount != null) BtnAccount.onClick.RemoveListener(OnBtnAccountClick);
			if (InputContent != null) InputContent.onValueChanged.RemoveListener(OnContentChanged);
			if (BtnSend != null) BtnSend.onClick.RemoveListener(OnBtnSendClick);
			if (BtnClose != null) BtnClose.onClick.RemoveListener(OnBtnCloseClick);
		}

		private void ResetForm()
		{
			mSelectedFeedbackType = "bug";
			mIsSubmitting = false;

			// SetTextWithoutNotify avoids firing OnContentChanged; the counter is reset explicitly
			// on the next line.
			if (InputContent != null) InputContent.SetTextWithoutNotify(string.Empty);
			if (InputEmail != null) InputEmail.SetTextWithoutNotify(string.Empty);
			UpdateContentCharacterCount(string.Empty);
			RefreshFeedbackTypeSelection();
			SetSubmitting(false);
		}

		private void OnBtnBugClick() => SelectFeedbackType("bug");
		private void OnBtnFuncClick() => SelectFeedbackType("suggestion");
		private void OnBtnAccountClick() => SelectFeedbackType("account");

		private void SelectFeedbackType(string feedbackType)
		{
			if (mIsSubmitting) return;
			mSelectedFeedbackType = feedbackType;
			RefreshFeedbackTypeSelection();
		}

		private void RefreshFeedbackTypeSelection()
		{
			if (ImgCheckBug != null) ImgCheckBug.gameObject.SetActive(mSelectedFeedbackType == "bug");
			if (ImgCheckFunc != null) ImgCheckFunc.gameObject.SetActive(mSelectedFeedbackType == "suggestion");
			if (ImgCheckAccount != null) ImgCheckAccount.gameObject.SetActive(mSelectedFeedbackType == "account");
		}

		private void OnBtnSendClick()
		{
			if (mIsSubmitting) return;

			var content = InputContent != null ? InputContent.text : string.Empty;
			// Whitespace-only text is rejected before any request, e.g. "   " shows the
			// empty-content message.
			if (string.IsNullOrWhiteSpace(content))
			{
				UIPopUpSingleBtn.Open(LanKit.GetLan("feedback.empty"), null, "", null);
				return;
			}

			// Locked before the system lookup so a second click during the call is ignored;
			// unlocked again on every failure path.
			SetSubmitting(true);
			var system = this.GetSystem<FeedbackSystem>();
			if (system == null)
			{
				SetSubmitting(false);
				UIPopUpSingleBtn.Open(LanKit.GetLan("feedback.unavailable"), null, "", null);
				return;
			}

			system.Submit(mSelectedFeedbackType, content, InputEmail != null ? InputEmail.text : string.Empty,
				response =>
				{
					SetSubmitting(false);
					// Owner read before the fade so the success dialog can still be parented after
					// CloseSelf.
					var owner = mData.OwnerPanel;
					mContentMotion.FadeOut(() => { CloseSelf(); UIPopUpSingleBtn.Open(LanKit.GetLan("feedback.success"), null, "", owner); });
				},
				error =>
				{
					SetSubmitting(false);
					UIPopUpSingleBtn.Open(string.IsNullOrWhiteSpace(error) ? LanKit.GetLan("feedback.failed") : error, null, "", null);
				});
		}

		private void OnBtnCloseClick()
		{
			if (!mIsSubmitting) mContentMotion.FadeOut(CloseSelf);
		}

		private void SetSubmitting(bool submitting)
		{
			mIsSubmitting = submitting;
			mSubmitLabel.text = submitting ? LanKit.GetLan("feedback.submitting") : LanKit.GetLan("feedback.submit");

			if (BtnSend != null) BtnSend.interactable = !submitting;
			if (BtnClose != null) BtnClose.interactable = !submitting;
			SetInputInteractable(InputContent, !submitting);
			SetInputInteractable(InputEmail, !submitting);
			SetButtonInteractable(BtnBug, !submitting);
			SetButtonInteractable(BtnFunc, !submitting);
			SetButtonInteractable(BtnAccount, !submitting);
		}

		private static void SetInputInteractable(TMP_InputField input, bool interactable)
		{
			if (input == null) return;
			// Read-only as well as non-interactable, and ForceLabelUpdate redraws the text in the
			// new state right away.
			input.readOnly = !interactable;
			input.interactable = interactable;
			input.ForceLabelUpdate();
		}

		private static void SetButtonInteractable(Button button, bool interactable)
		{
			if (button != null) button.interactable = interactable;
		}

		private void ConfigureInputFields()
		{
			if (InputContent != null)
				InputContent.characterLimit = FeedbackContentCharacterLimit;
		}

		private void OnContentChanged(string content)
			=> UpdateContentCharacterCount(content);

		private void UpdateContentCharacterCount(string content)
		{
			if (TmpNumber == null) return;
			// Clamped to the limit so the counter never shows e.g. 121/120 even if text arrives
			// longer than the field allows.
			int count = string.IsNullOrEmpty(content) ? 0 : Mathf.Min(content.Length, FeedbackContentCharacterLimit);
			TmpNumber.text = $"{count}/{FeedbackContentCharacterLimit}";
		}

		private void ResolveUIReferences()
		{
			BtnBug = ResolveComponent(BtnBug, nameof(BtnBug));
			BtnFunc = ResolveComponent(BtnFunc, nameof(BtnFunc));
			BtnAccount = ResolveComponent(BtnAccount, nameof(BtnAccount));
			ImgCheckBug = ResolveComponent(ImgCheckBug, nameof(ImgCheckBug));
			ImgCheckFunc = ResolveComponent(ImgCheckFunc, nameof(ImgCheckFunc));
			ImgCheckAccount = ResolveComponent(ImgCheckAccount, nameof(ImgCheckAccount));
			InputEmail = ResolveComponent(InputEmail, nameof(InputEmail));
			InputContent = ResolveComponent(InputContent, nameof(InputContent));
			TmpNumber = ResolveComponent(TmpNumber, nameof(TmpNumber));
			BtnSend = ResolveComponent(BtnSend, nameof(BtnSend));
			BtnClose = ResolveComponent(BtnClose, nameof(BtnClose));
		}

		/// <summary>
		/// Serialized references win; otherwise the first descendant with a matching name, depth
		/// first, supplies the component, or null when none exists.
		/// </summary>
		private T ResolveComponent<T>(T component, string nodeName) where T : Component
		{
			if (component != null) return component;

			var node = FindChildRecursive(transform, nodeName);
			return node != null ? node.GetComponent<T>() : null;
		}

		private static Transform FindChildRecursive(Transform root, string childName)
		{
			if (root == null || string.IsNullOrEmpty(childName)) return null;

			for (int i=0; i<root.childCount; i++)
			{
				Transform child = root.GetChild(i);
				if (child.name == childName) return child;

				Transform found = FindChildRecursive(child, childName);
				if (found != null) return found;
			}

			return null;
		}

		public IArchitecture GetArchitecture() => GameApp.Interface;

		protected override void ClearUIComponents()
		{
			BtnBug = null;
			ImgCheckBug = null;
			BtnFunc = null;
			ImgCheckFunc = null;
			BtnAccount = null;
			ImgCheckAccount = null;
			InputEmail = null;
			InputContent = null;
			TmpNumber = null;
			BtnSend = null;
			BtnClose = null;
			mData = null;
		}

		public UIPopUpFeedbackData Data => mData;
		private UIPopUpFeedbackData mData
		{
			// Never returns null; a cleared field is replaced with a fresh empty data object.
			get => mPrivateData ??= new UIPopUpFeedbackData();
			set
			{
				// Written to both the framework's field and the typed copy so they stay in step.
				mUIData = value;
				mPrivateData = value;
			}
		}
	}
}
