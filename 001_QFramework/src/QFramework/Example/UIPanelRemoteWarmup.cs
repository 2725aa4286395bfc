/*
 * Loading panel that shows remote warmup progress and rotates tips. OnOpen stores the data,
 * rebinds the shared window frame, subscribes to language changes and shows a first tip. Update
 * then picks a new tip every tipInterval unscaled seconds. ApplyViewState pushes progress into the
 * data and UI, and OnClose and OnBeforeDestroy release the subscription and frame binder.
 */
using QFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
	public class UIPanelRemoteWarmupData : UIPanelData
	{
		/// <summary>
		/// Treated as 0..1; RefreshProgress clamps it.
		/// </summary>
		public float Progress;
	}

	public class UIPanelRemoteWarmup : UIPanel
	{
		public const string Name = "UIPanelRemoteWarmup";

		[SerializeField]
		public Slider SliderProgress;
		[SerializeField]
		public TextMeshProUGUI TmpPercent;
		[SerializeField]
		public TextMeshProUGUI TmpTip;

		[SerializeField]
		[Min(1f)]
		private float tipInterval = 5f;
		[SerializeField]
		[TextArea]
		private string[] tips = System.Array.Empty<string>();
		/// <summary>
		/// Index-parallel to tips; a non-empty id takes precedence over the plain tip at the same
		/// index.
		/// </summary>
		[SerializeField]
		private string[] tipLanguageIds = System.Array.Empty<string>();

		private UIPanelRemoteWarmupData mPrivateData = null;
		/// <summary>
		/// -1 means no tip chosen yet, so RefreshTip does nothing.
		/// </summary>
		private int mTipIndex = -1;
		private float mTipElapsed;
		private SharedWindowFrameBinder mWindowFrameBinder;
		private IUnRegister mLanguageSubscription;
		private LocalizedTextView mTipView;

		public UIPanelRemoteWarmupData Data => mData;

		protected override void OnInit(IUIData uiData = null)
		{
			mData = uiData as UIPanelRemoteWarmupData ?? new UIPanelRemoteWarmupData();
			RefreshProgress();
		}

		protected override void OnOpen(IUIData uiData = null)
		{
			mData = uiData as UIPanelRemoteWarmupData ?? new UIPanelRemoteWarmupData();

			var sharedModel = GameApp.Interface.GetModel<MainPanelWindowFrameModel>();
			var sharedRoot = (RectTransform)transform;
			WindowFrameLayoutUtility.InitializeSharedFrame(
				sharedModel,
				sharedRoot);
			// The previous binder and subscription are released first so a reopen leaves only one
			// of each.
			mWindowFrameBinder?.Unbind();
			mWindowFrameBinder = new SharedWindowFrameBinder(sharedModel, sharedRoot);
			mWindowFrameBinder.Apply();

			mTipIndex = -1;
			mTipElapsed = 0f;

			mLanguageSubscription?.UnRegister();
			// A language change re-renders the current tip without choosing a new one.
			mLanguageSubscription = GameApp.Interface.RegisterEvent<LanguageDisplayChangedEvent>(_ => RefreshTip());

			RefreshProgress();
			ShowRandomTip();
		}

		protected override void OnShow()
		{
			mWindowFrameBinder?.Apply();
			mTipElapsed = 0f;
		}

		protected override void OnHide()
		{
		}

		protected override void OnClose()
		{
			mLanguageSubscription?.UnRegister();
			mLanguageSubscription = null;

			mWindowFrameBinder?.Unbind();
			mWindowFrameBinder = null;

			mTipElapsed = 0f;
		}

		protected override void OnBeforeDestroy()
		{
			mLanguageSubscription?.UnRegister();
			mLanguageSubscription = null;

			mWindowFrameBinder?.Unbind();
			mWindowFrameBinder = null;
			base.OnBeforeDestroy();
		}

		private void Update()
		{
			// Unscaled time keeps tips rotating while the time scale is zero.
			mTipElapsed += Time.unscaledDeltaTime;
			if (mTipElapsed < tipInterval)
			{
				return;
			}

			mTipElapsed = 0f;
			ShowRandomTip();
		}

		public void ApplyViewState(LaunchRemoteWarmupViewState viewState)
		{
			// The Completed stage forces a full bar whatever progress it reports.
			mData.Progress = viewState.Stage == LaunchRemoteWarmupStage.Completed
				? 1f
				: Mathf.Clamp01(viewState.Progress);
			RefreshProgress();
		}

		private void RefreshProgress()
		{
			var normalized = Mathf.Clamp01(mData.Progress);
			SliderProgress.SetValueWithoutNotify(normalized);
			SliderProgress.fillRect.gameObject.SetActive(normalized > 0f);
			// For example, 0.456 becomes 46%.
			TmpPercent.text = Mathf.RoundToInt(normalized * 100f) + "%";
		}

		private void ShowRandomTip()
		{
			// The longer array sets the count, so an index can exceed the other array; RefreshTip
			// checks bounds.
			var tipCount = Mathf.Max(tips?.Length ?? 0, tipLanguageIds?.Length ?? 0);
			if (tipCount == 0)
			{
				return;
			}

			if (mTipIndex < 0 || mTipIndex >= tipCount || tipCount == 1)
			{
				mTipIndex = UnityEngine.Random.Range(0, tipCount);
			}
			else
			{
				// Picks a different index: with 4 tips and current 2, offset is 0..2 and 2 maps to
				// 3, so 2 never repeats.
				var offset = UnityEngine.Random.Range(0, tipCount - 1);
				mTipIndex = offset >= mTipIndex ? offset + 1 : offset;
			}

			RefreshTip();
		}

		private void RefreshTip()
		{
			if (TmpTip == null || mTipIndex < 0)
			{
				return;
			}

			if (tipLanguageIds != null && mTipIndex < tipLanguageIds.Length &&
				!string.IsNullOrEmpty(tipLanguageIds[mTipIndex]))
			{
				// Created lazily on first localized tip and reused.
				mTipView ??= new LocalizedTextView(TmpTip.gameObject);
				var locale = GameApp.Interface.GetModel<SettingModel>().CurrentLanguage.Value;
				mTipView.Apply(
					GameApp.Interface.GetSystem<LanguageSystem>().GetLocalResult(tipLanguageIds[mTipIndex], locale),
					true,
					mTipView.AuthoredWeight);
				return;
			}

			TmpTip.text = tips != null && mTipIndex < tips.Length ? tips[mTipIndex] : string.Empty;
		}

		protected override void ClearUIComponents()
		{
			SliderProgress = null;
			TmpPercent = null;
			TmpTip = null;
			mData = null;
		}

		private UIPanelRemoteWarmupData mData
		{
			// The getter creates data on demand so it is never null, even after ClearUIComponents;
			// the setter also writes the base mUIData.
			get => mPrivateData ?? (mPrivateData = new UIPanelRemoteWarmupData());
			set
			{
				mUIData = value;
				mPrivateData = value;
			}
		}
	}
}
