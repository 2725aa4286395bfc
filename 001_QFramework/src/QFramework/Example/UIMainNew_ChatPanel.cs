/*
 * Lays out a chat panel whose content insets follow two inputs: a left offset pushed in from
 * outside through ApplySidebarContentOffset, and a right progress driven by a collapsible right
 * sidebar. ApplyChatContentLayout combines both values into one call on a lazily built
 * MainPageSidebarLayout. Awake validates bindings, captures the expanded positions and wires the
 * click guard to ToggleRightPanel. Each toggle runs one DOTween sequence that tweens the right
 * progress, the pomodoro button, the panel position, its alpha and the icon groups. When the
 * sequence completes, or the component is disabled, ApplyRightPanelState snaps everything to the
 * stored target state.
 */
using UnityEngine;
using QFramework;
using DG.Tweening;
using System;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.Networking;

namespace QFramework.Example
{
	// Generate Id:3c2b76cd-d1b3-421f-99e4-9bd855c177d1
	public class UIMainNew_ChatPanel : UIElement
	{
		[SerializeField] private RectTransform[] mSidebarMovingContent;
		[SerializeField] private RectTransform[] mSidebarStretchContent;
		/// <summary>
		/// When a side is fully released, its content inset shrinks from the captured expanded
		/// inset down to this value.
		/// </summary>
		[SerializeField][Min(0)] private float mCollapsedHorizontalInset = 72f;
		private MainPageSidebarLayout mSidebarLayout;
		private float mExpandedContentLeftInset;
		private float mExpandedContentRightInset;
		private float mLeftContentOffset;
		/// <summary>
		/// 0 means the right panel is expanded and 1 means it is collapsed; it scales the right
		/// content offset.
		/// </summary>
		private float mRightContentProgress;

		[SerializeField] private RectTransform TransRight;
		[SerializeField] private RectTransform mPomodoroButton;
		/// <summary>
		/// Only the collapsed position is serialized; the expanded one is read from the layout in
		/// Awake.
		/// </summary>
		[SerializeField] private Vector2 mPomodoroCollapsedPosition;
		private Vector2 mPomodoroExpandedPosition;
		[SerializeField][Min(0)] private float mRightPanelAnimationDuration = 0.25f;
		[SerializeField][Min(0)] private float mRightPanelIconFadeDuration = 0.05f;
		[SerializeField] private Image mRightPanelToggleIcon;
		[SerializeField] private Sprite mRightPanelExpandedIcon;
		[SerializeField] private Sprite mRightPanelCollapsedIcon;
		[SerializeField] private RectTransform mRightPanelVisualBounds;
		[SerializeField] private CanvasGroup mRightExpandedIconGroup;
		[SerializeField] private CanvasGroup mRightCollapsedIconGroup;
		private CanvasGroup mRightPanelCanvasGroup;
		private Vector2 mRightPanelExpandedPosition;
		private Vector2 mRightPanelCollapsedPosition;
		/// <summary>
		/// Stays non-null while a toggle is animating and blocks new toggles until OnComplete
		/// clears it.
		/// </summary>
		private Sequence mRightPanelTween;
		private bool mRightPanelExpanded = true;
		[SerializeField][Min(0.01f)] private float mRightPanelClickCooldown = 0.25f;
		[SerializeField] private ButtonClickGuard mRightPanelClickGuard;

		/// <summary>
		/// Example: a left inset of 300 and a collapsed inset of 72 give a 228 range; releasing 200
		/// of 400 gives progress 0.5 and an offset of 114. A zero or negative availableWidth yields
		/// offset 0.
		/// </summary>
		public void ApplySidebarContentOffset(float releasedWidth, float availableWidth)
		{
			EnsureSidebarLayout();
			float progress = availableWidth > 0f
				? Mathf.Clamp01(releasedWidth / availableWidth)
				: 0f;
			mLeftContentOffset = progress *
				Mathf.Min(availableWidth, Mathf.Max(0f, mExpandedContentLeftInset - mCollapsedHorizontalInset));
			ApplyChatContentLayout();
		}

		/// <summary>
		/// The insets are read only once, on first use, and before the first Apply, so they reflect
		/// the authored layout; later edits to the stretch rects are not re-read.
		/// </summary>
		private void EnsureSidebarLayout()
		{
			if (mSidebarLayout != null)
			{
				return;
			}

			mSidebarLayout = new MainPageSidebarLayout(mSidebarMovingContent, mSidebarStretchContent);
			mExpandedContentLeftInset = float.PositiveInfinity;
			mExpandedContentRightInset = float.PositiveInfinity;
			foreach (var stretchContent in mSidebarStretchContent)
			{
				// The smallest inset across all stretch rects is used, so the range never exceeds
				// the tightest one.
				mExpandedContentLeftInset = Mathf.Min(mExpandedContentLeftInset, stretchContent.offsetMin.x);
				mExpandedContentRightInset = Mathf.Min(mExpandedContentRightInset, -stretchContent.offsetMax.x);
			}
		}

		private void SetRightContentProgress(float progress)
		{
			mRightContentProgress = progress;
			ApplyChatContentLayout();
		}

		/// <summary>
		/// Example: a right inset of 320 with a collapsed inset of 72 gives 248, so a progress of 1
		/// offsets the right side by 248.
		/// </summary>
		private void ApplyChatContentLayout()
		{
			EnsureSidebarLayout();
			mSidebarLayout.Apply(
				mLeftContentOffset,
				mRightContentProgress * Mathf.Max(0f, mExpandedContentRightInset - mCollapsedHorizontalInset));
		}

		void Awake()
		{
			// This must run before Configure because it throws when the click guard is unbound.
			InitializeRightPanelAnimation();
			mRightPanelClickGuard.Configure(
				BtnToggleRightPanel,
				ButtonClickGuardMode.Cooldown,
				$"main_right_sidebar_{GetInstanceID()}",
				mRightPanelClickCooldown,
				5f);
			mRightPanelClickGuard.OnGuardedClick.AddListener(ToggleRightPanel);
		}

		private void InitializeRightPanelAnimation()
		{
			if (TransRight == null || mPomodoroButton == null || BtnToggleRightPanel == null ||
				mRightPanelToggleIcon == null || mRightPanelExpandedIcon == null || mRightPanelCollapsedIcon == null ||
				mRightPanelVisualBounds == null || mRightExpandedIconGroup == null || mRightCollapsedIconGroup == null ||
				mRightPanelClickGuard == null)
			{
				throw new System.InvalidOperationException("[UIMainNew_ChatPanel] 右侧栏、切换按钮或状态图标未绑定。");
			}

			// The RectMask2D clips the panel to its parent while it slides out past the right
			// edge.
			RectTransform parent = TransRight.parent as RectTransform;
			if (parent != null && parent.GetComponent<RectMask2D>() == null)
			{
				parent.gameObject.AddComponent<RectMask2D>();
			}

			// The CanvasGroup handles the fade and turns off input during the animation and while
			// collapsed.
			mRightPanelCanvasGroup = TransRight.GetComponent<CanvasGroup>();
			if (mRightPanelCanvasGroup == null)
			{
				mRightPanelCanvasGroup = TransRight.gameObject.AddComponent<CanvasGroup>();
			}

			// The expanded positions come from the layout as authored at Awake, so they must be
			// captured before any state is applied.
			mPomodoroExpandedPosition = mPomodoroButton.anchoredPosition;
			mRightPanelExpandedPosition = TransRight.anchoredPosition;
			mRightPanelCollapsedPosition = CalculateRightPanelCollapsedPosition();
			ApplyRightPanelState();
		}

		private void ToggleRightPanel()
		{
			AnimateRightPanel(!mRightPanelExpanded);
		}

		private void AnimateRightPanel(bool expanded)
		{
			// Clicks that arrive during a running tween, or that request the current state, are
			// dropped.
			if (TransRight == null || mRightPanelCanvasGroup == null || mRightPanelTween != null || mRightPanelExpanded == expanded)
			{
				return;
			}

			// The target state is stored at once, so a disable mid-tween still snaps to it.
			mRightPanelExpanded = expanded;
			SetVisible(TransRight, true);
			// The value is recomputed on each toggle because the parent or bounds size may have
			// changed since Awake.
			mRightPanelCollapsedPosition = CalculateRightPanelCollapsedPosition();

			if (expanded)
			{
				// Expanding starts from off-screen and fully transparent.
				TransRight.anchoredPosition = mRightPanelCollapsedPosition;
				mRightPanelCanvasGroup.alpha = 0f;
			}

			mRightPanelCanvasGroup.interactable = false;
			mRightPanelCanvasGroup.blocksRaycasts = false;
			// SetUpdate(true) lets the sequence run on unscaled time, so it still plays while
			// Time.timeScale is 0.
			mRightPanelTween = DOTween.Sequence().SetUpdate(true);
			mRightPanelTween.Join(DOTween.To(() => mRightContentProgress, SetRightContentProgress,
				expanded ? 0f : 1f, mRightPanelAnimationDuration).SetEase(Ease.InOutQuad));
			mRightPanelTween.Join(mPomodoroButton.DOAnchorPos(expanded ? mPomodoroExpandedPosition : mPomodoroCollapsedPosition,
				mRightPanelAnimationDuration).SetEase(Ease.InOutQuad));
			mRightPanelTween.Join(TransRight.DOAnchorPos(
				expanded ? mRightPanelExpandedPosition : mRightPanelCollapsedPosition,
				mRightPanelAnimationDuration).SetEase(Ease.InOutQuad));
			mRightPanelTween.Join(mRightPanelCanvasGroup.DOFade(expanded ? 1f : 0f, mRightPanelAnimationDuration)
				.SetEase(expanded ? Ease.OutQuad : Ease.InQuad));
			// The icon crossfade starts at time 0 and never outlasts the main animation.
			float iconDuration = Mathf.Min(mRightPanelIconFadeDuration, mRightPanelAnimationDuration);
			mRightPanelTween.Insert(0f, mRightExpandedIconGroup.DOFade(expanded ? 1f : 0f, iconDuration).SetEase(Ease.Linear));
			mRightPanelTween.Insert(0f, mRightCollapsedIconGroup.DOFade(expanded ? 0f : 1f, iconDuration).SetEase(Ease.Linear));
			mRightPanelTween.OnComplete(() =>
			{
				// Clearing the tween first reopens toggling; ApplyRightPanelState then restores
				// input and hides the collapsed panel.
				mRightPanelTween = null;
				ApplyRightPanelState();
			});
		}

		/// <summary>
		/// Takes the smallest x of the visual bounds' corners in parent space and shifts that edge
		/// to the expanded position. It then moves the panel right until that edge reaches the
		/// parent's right edge. Example: parent xMax 500 and an edge at 200 give a collapsed x of
		/// expanded.x + 300. The shift is clamped at 0.
		/// </summary>
		private Vector2 CalculateRightPanelCollapsedPosition()
		{
			RectTransform parent = (RectTransform)TransRight.parent;
			Vector3[] corners = new Vector3[4];
			mRightPanelVisualBounds.GetWorldCorners(corners);
			float rightmostVisual = float.PositiveInfinity;
			foreach (Vector3 corner in corners)
			{
				rightmostVisual = Mathf.Min(rightmostVisual, parent.InverseTransformPoint(corner).x);
			}
			rightmostVisual += mRightPanelExpandedPosition.x - TransRight.anchoredPosition.x;
			return mRightPanelExpandedPosition + Vector2.right * Mathf.Max(0f, parent.rect.xMax - rightmostVisual);
		}

		private void ApplyRightPanelState()
		{
			if (TransRight == null || mRightPanelCanvasGroup == null)
			{
				return;
			}

			SetRightContentProgress(mRightPanelExpanded ? 0f : 1f);
			mPomodoroButton.anchoredPosition = mRightPanelExpanded ? mPomodoroExpandedPosition : mPomodoroCollapsedPosition;
			TransRight.anchoredPosition = mRightPanelExpanded ? mRightPanelExpandedPosition : mRightPanelCollapsedPosition;
			mRightPanelCanvasGroup.alpha = mRightPanelExpanded ? 1f : 0f;
			mRightPanelCanvasGroup.interactable = mRightPanelExpanded;
			mRightPanelCanvasGroup.blocksRaycasts = mRightPanelExpanded;
			SetVisible(TransRight, mRightPanelExpanded);
			mRightPanelToggleIcon.sprite = mRightPanelExpandedIcon;
			mRightExpandedIconGroup.alpha = mRightPanelExpanded ? 1f : 0f;
			mRightCollapsedIconGroup.alpha = mRightPanelExpanded ? 0f : 1f;
		}

		private static void SetVisible(Component component, bool visible)
		{
			if (component != null && component.gameObject.activeSelf != visible)
			{
				component.gameObject.SetActive(visible);
			}
		}

		private void OnDisable()
		{
			// Kill(false) does not fire OnComplete, so the final state is applied by hand here.
			mRightPanelTween?.Kill(false);
			mRightPanelTween = null;
			ApplyRightPanelState();
		}

		protected override void OnBeforeDestroy()
		{
			mRightPanelTween?.Kill(false);
			mRightPanelTween = null;
			if (mRightPanelClickGuard != null)
			{
				// Removes the listener added in Awake so the guard keeps no callback to this
				// destroyed panel.
				mRightPanelClickGuard.OnGuardedClick.RemoveListener(ToggleRightPanel);
			}
		}

		#region 自动生成代码(请勿修改!请勿删除!)

		[SerializeField] public Button BtnToggleRightPanel;
		[SerializeField] public UIMainNew_ChatPanel_CityWidget CityWidget;
		[SerializeField] public UIMainNew_ChatPanel_MatterWidget MatterWidget;
		[SerializeField] public UIMainNew_ChatPanel_HotspotWidget HotspotWidget;
		[SerializeField] public UIMainNew_ChatPanel_ChatWidget ChatWidget;

		/// <summary>
		/// Drops the references to the generated child widgets.
		/// </summary>
		public void Clear()
		{
			BtnToggleRightPanel = null;
			CityWidget    = null;
			MatterWidget  = null;
			HotspotWidget = null;
			ChatWidget    = null;
		}

		public override string ComponentName
		{
			get { return "UIMainNew_ChatPanel";}
		}
		#endregion
	}
}
