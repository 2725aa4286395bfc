/*
 * Animates one toast row. Present sets text and position, then runs a lifetime sequence that
 * scales in, holds, scales out, deactivates the row and reports back to its owner. MoveTo slides
 * the row to a new slot with a separate tween. A version counter, bumped by every Present and
 * HideImmediately, lets a completion from an earlier presentation see that it is stale and do
 * nothing.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
	/// <summary>
	/// Single reusable row in the tips window.
	/// The owning panel controls the pooled state and ordering; this item owns one instance-specific
	/// lifetime sequence, which makes rapid page switches safe to cancel without delayed restoration.
	/// </summary>
	public class UITipsBayWindow_Item : UIElement
	{
		private const float ShowDuration = 0.2f;

		[SerializeField] public TextMeshProUGUI TmpTips;

		private RectTransform mRectTransform;
		/// <summary>
		/// Scale to grow to; taken from the row's authored scale when it is non-zero, otherwise
		/// one.
		/// </summary>
		private Vector3 mVisibleScale = Vector3.one;
		private Sequence mLifetimeSequence;
		private Tween mMoveTween;
		private Action<UITipsBayWindow_Item> mOnHidden;
		private int mPresentationVersion;

		private void Awake()
		{
			CacheReferences();
		}

		public void Initialize()
		{
			CacheReferences();
			StopTweens();
			mOnHidden = null;
		}

		public void Present(
			string message,
			Vector2 anchoredPosition,
			float holdDuration,
			float hideDuration,
			Action<UITipsBayWindow_Item> onHidden)
		{
			CacheReferences();
			StopTweens();
			mPresentationVersion++;
			// Captured so the completion callback can check it against the current version.
			int presentationVersion = mPresentationVersion;
			mOnHidden = onHidden;

			if (TmpTips != null)
			{
				TmpTips.text = message ?? string.Empty;
			}

			if (mRectTransform == null)
			{
				return;
			}

			mRectTransform.anchoredPosition = anchoredPosition;
			// Starts at zero scale so the sequence grows it. With show 0.2 s, hold 2 s and hide
			// 0.5 s a row stays up 2.7 s.
			mRectTransform.localScale = Vector3.zero;
			gameObject.SetActive(true);

			mLifetimeSequence = DOTween.Sequence()
				.SetUpdate(true)
				.SetLink(gameObject);
			mLifetimeSequence.Append(mRectTransform.DOScale(mVisibleScale, ShowDuration).SetEase(Ease.OutCubic));
			mLifetimeSequence.AppendInterval(Mathf.Max(0f, holdDuration));
			mLifetimeSequence.Append(mRectTransform.DOScale(Vector3.zero, Mathf.Max(0f, hideDuration)).SetEase(Ease.InBack));
			mLifetimeSequence.OnComplete(() => CompletePresentation(presentationVersion));
		}

		public void MoveTo(Vector2 anchoredPosition, float duration)
		{
			CacheReferences();
			// Inactive rows are not moved.
			if (mRectTransform == null || !gameObject.activeSelf)
			{
				return;
			}

			mMoveTween?.Kill();
			mMoveTween = mRectTransform.DOAnchorPos(anchoredPosition, Mathf.Max(0f, duration), false)
				.SetUpdate(true)
				.SetEase(Ease.OutCubic)
				.SetLink(gameObject)
				.OnComplete(() => mMoveTween = null);
		}

		public void HideImmediately()
		{
			// Bumping the version and dropping mOnHidden means the owner gets no callback for a
			// row hidden this way.
			mPresentationVersion++;
			StopTweens();
			mOnHidden = null;
			if (mRectTransform != null)
			{
				mRectTransform.localScale = Vector3.zero;
			}
			gameObject.SetActive(false);
		}

		private void CompletePresentation(int presentationVersion)
		{
			if (presentationVersion != mPresentationVersion)
			{
				return;
			}

			mLifetimeSequence = null;
			mMoveTween?.Kill();
			mMoveTween = null;
			gameObject.SetActive(false);

			Action<UITipsBayWindow_Item> onHidden = mOnHidden;
			// Cleared before invoking, so a Present made from inside the callback keeps its new
			// callback.
			mOnHidden = null;
			onHidden?.Invoke(this);
		}

		private void CacheReferences()
		{
			if (mRectTransform != null)
			{
				return;
			}

			mRectTransform = transform as RectTransform;
			// A zero scale is not cached, leaving mVisibleScale at one.
			if (mRectTransform != null && mRectTransform.localScale.sqrMagnitude > 0f)
			{
				mVisibleScale = mRectTransform.localScale;
			}
		}

		private void StopTweens()
		{
			mLifetimeSequence?.Kill();
			mLifetimeSequence = null;
			mMoveTween?.Kill();
			mMoveTween = null;
		}

		protected override void OnBeforeDestroy()
		{
			StopTweens();
			mOnHidden = null;
		}

		public void Clear()
		{
			TmpTips = null;
		}

		public override string ComponentName => nameof(UITipsBayWindow_Item);
	}
}
