/*
 * Shows a pet's emotion bubble and emoji as two remote images and keeps them placed beside the pet
 * on screen. Bubble-state events call RefreshViewFromModel, which either hides everything or
 * starts two async sprite loads. A shared load token and a pending counter make sure the pair is
 * shown only when both loads succeed for the latest request. Each shown sprite's cache key stays
 * retained until the next refresh or destroy. While the model reports the bubble as visible,
 * Update re-anchors it every frame: it picks a side from the pet's screen edge or viewport half,
 * lifts it above the chat panel when avoidance is on, and moves it below the pet if it would pass
 * the top of the screen.
 */
using UnityEngine;
using QFramework.Example;

namespace QFramework.Example
{
	public class PetUIEmotionController : ViewController 
	{
		private static PetUIEmotionController mDefault;
		/// <summary>
		/// Lazily found scene instance, cached after the first lookup. The casts to Object use
		/// Unity's equality, so a destroyed instance counts as null and triggers a fresh search.
		/// </summary>
		public static PetUIEmotionController Default
		{
			get
			{
				if ((Object)mDefault == (Object)null)
				{
					mDefault = Object.FindObjectOfType<PetUIEmotionController>();
				}
				return mDefault;
			}
		}

		private PetAssetModel mAssetModel;
		private PetRuntimeModel mRuntimeModel;
		private PetEmotionBubbleModel mEmotionBubbleModel;
		private PetFloatingBubbleModel mFloatingBubbleModel;
		private PetEmotionBubbleSystem mEmotionBubbleSystem;
		private RemoteImageSystem mRemoteImageSystem;
		private IUnRegister mBubbleStateChangedUnregister;
		private RemoteImageHandle mBubbleImageHandle;
		private RemoteImageHandle mEmojiImageHandle;
		/// <summary>
		/// Bumped by every cancel and every new load; load callbacks compare their captured copy
		/// against it and ignore themselves once it has moved on.
		/// </summary>
		private int mVisualLoadToken;
		/// <summary>
		/// Cache keys currently retained in the remote image system. Each is released exactly once,
		/// and then set back to null, by ReleaseRemoteImage.
		/// </summary>
		private string mRetainedBubbleCacheKey;
		private string mRetainedEmojiCacheKey;
		private IUnRegister mChatPanelAvoidanceChangedUnregister;
		/// <summary>
		/// When true, the anchor is raised so it never sits below the chat panel's top edge; see
		/// GetChatPanelOffsetFlush.
		/// </summary>
		private bool mUseOffsetFlush;
		public RemoteImageBinder ImgBubble;
		public RemoteImageBinder ImgEmoji;
		/// <summary>
		/// Reused buffer for the overflow check, which runs every frame while the bubble is
		/// visible.
		/// </summary>
		private readonly Vector3[] mBubbleWorldCorners = new Vector3[4];
		

		void Start()
		{
			DesktopUiScaleBinding.Attach(this, 0.432f);

			mAssetModel = global::GameApp.Interface.GetModel<PetAssetModel>();
			mRuntimeModel = global::GameApp.Interface.GetModel<PetRuntimeModel>();
			mEmotionBubbleModel = global::GameApp.Interface.GetModel<PetEmotionBubbleModel>();
			mFloatingBubbleModel = global::GameApp.Interface.GetModel<PetFloatingBubbleModel>();
			mEmotionBubbleSystem = global::GameApp.Interface.GetSystem<PetEmotionBubbleSystem>();
			mRemoteImageSystem = global::GameApp.Interface.GetSystem<RemoteImageSystem>();

			// Hidden first so nothing shows until a refresh has both sprites loaded.
			SetVisualActive(false);
			// Seeds the avoidance flag from whether the panel can report its top now, because a
			// change event may not arrive before the first placement.
			SetOffsetFlushActive(UIChatPanel.Default != null && UIChatPanel.Default.TryGetTopWorldY(out _));
			mBubbleStateChangedUnregister = global::GameApp.Interface.RegisterEvent<PetEmotionBubbleStateChangedEvent>(OnBubbleStateChanged);
			mChatPanelAvoidanceChangedUnregister = global::GameApp.Interface.RegisterEvent<PetChatPanelAvoidanceChangedEvent>(OnChatPanelAvoidanceChanged);
			// Runs after the models and systems are fetched, because the refresh and the load
			// callbacks read them.
			RefreshViewFromModel();
		}

		void OnDestroy()
		{
			// Cancelling first advances the token, so a load that finishes during teardown is
			// ignored and does not retain keys after the release below.
			CancelPendingImageLoads();
			ReleaseRetainedRemoteImages();
			mBubbleStateChangedUnregister?.UnRegister();
			mBubbleStateChangedUnregister = null;
			mChatPanelAvoidanceChangedUnregister?.UnRegister();
			mChatPanelAvoidanceChangedUnregister = null;
			if ((Object)mDefault == (Object)this)
			{
				mDefault = null;
			}
		}

		void Update()
		{
			// Ticked from here, so the bubble system advances only while this view exists.
			mEmotionBubbleSystem?.Tick();
			if (mEmotionBubbleModel != null && mEmotionBubbleModel.IsVisible)
			{
				// Re-anchoring every frame keeps the bubble on a moving pet and picks up edge or
				// chat panel changes.
				UpdateBubbleTransform();
			}
		}

		private void OnBubbleStateChanged(PetEmotionBubbleStateChangedEvent e)
		{
			RefreshViewFromModel();
		}

		private void OnChatPanelAvoidanceChanged(PetChatPanelAvoidanceChangedEvent e)
		{
			SetOffsetFlushActive(e.IsAvoidanceActive);
		}

		private void SetOffsetFlushActive(bool isActive)
		{
			mUseOffsetFlush = isActive;
		}

		private void RefreshViewFromModel()
		{
			// Hiding needs only one of these to fail: no model, not visible, or either asset
			// missing.
			if (mEmotionBubbleModel == null || !mEmotionBubbleModel.IsVisible ||
				mEmotionBubbleModel.CurrentBubbleAsset == null ||
				mEmotionBubbleModel.CurrentEmojiAsset == null)
			{
				CancelPendingImageLoads();
				ReleaseRetainedRemoteImages();
				SetVisualActive(false);
				return;
			}

			LoadRemoteSpritesAndShow();
		}

		private void LoadRemoteSpritesAndShow()
		{
			// Any earlier request is cancelled and its keys released before starting, so only one
			// pair of loads is ever in flight.
			CancelPendingImageLoads();
			ReleaseRetainedRemoteImages();
			SetVisualActive(false);
			if (mRemoteImageSystem == null)
			{
				return;
			}

			// The pre-increment comes after the one in CancelPendingImageLoads, so this request's
			// token differs from every earlier callback's copy.
			int token = ++mVisualLoadToken;
			string bubbleCacheKey = null;
			string emojiCacheKey = null;
			// Counts down once per successful load; the visual shows only when it reaches zero,
			// that is after both sprites arrive.
			int pendingCount = 2;
			bool failed = false;

			void HandleRemoteSpriteFailed(RemoteImageHandle handle)
			{
				// The failed flag stops a second failure from repeating the cleanup for the same
				// request.
				if (token != mVisualLoadToken || failed)
				{
					return;
				}

				failed = true;
				if (handle == mBubbleImageHandle)
				{
					mBubbleImageHandle = null;
				}

				if (handle == mEmojiImageHandle)
				{
					mEmojiImageHandle = null;
				}

				// Cancels the sibling load still in flight. This also moves the token, so any late
				// success for this request is ignored.
				CancelPendingImageLoads();
				SetVisualActive(false);
			}

			void HandleRemoteSpriteLoaded(bool isBubble, RemoteImageResult result)
			{
				if (result == null || !result.Success || result.Sprite == null)
				{
					HandleRemoteSpriteFailed(isBubble ? mBubbleImageHandle : mEmojiImageHandle);
					return;
				}

				// The handle is cleared before the token check, because a finished load no longer
				// needs cancelling in either case.
				if (isBubble)
				{
					bubbleCacheKey = result.CacheKey;
					mBubbleImageHandle = null;
				}
				else
				{
					emojiCacheKey = result.CacheKey;
					mEmojiImageHandle = null;
				}

				if (token != mVisualLoadToken || failed)
				{
					return;
				}

				pendingCount--;
				if (pendingCount > 0)
				{
					return;
				}

				// Visibility can change during the async wait, for example when a floating bubble
				// opens, so it is checked again before showing.
				if (!CanShowEmotionVisual())
				{
					CancelPendingImageLoads();
					ReleaseRetainedRemoteImages();
					SetVisualActive(false);
					return;
				}

				RetainRemoteImage(bubbleCacheKey, ref mRetainedBubbleCacheKey);
				RetainRemoteImage(emojiCacheKey, ref mRetainedEmojiCacheKey);
				ShowLoadedAssets();
			}

			// The callbacks may run later; they capture token, pendingCount and failed from this
			// call, so each request keeps its own counters.
			mBubbleImageHandle = mRemoteImageSystem.LoadSpriteAsync(
				mEmotionBubbleModel.CurrentBubbleAsset,
				result => HandleRemoteSpriteLoaded(true, result));
			mEmojiImageHandle = mRemoteImageSystem.LoadSpriteAsync(
				mEmotionBubbleModel.CurrentEmojiAsset,
				result => HandleRemoteSpriteLoaded(false, result));
		}

		private bool CanShowEmotionVisual()
		{
			if (mEmotionBubbleModel == null || !mEmotionBubbleModel.IsVisible)
			{
				return false;
			}

			// The emotion bubble yields to the floating bubble; a missing floating model counts as
			// not visible.
			return mFloatingBubbleModel == null || !mFloatingBubbleModel.IsVisible;
		}

		private void ShowLoadedAssets()
		{
			if (!CanShowEmotionVisual())
			{
				SetVisualActive(false);
				return;
			}

			if (ImgBubble != null)
			{
				// Both sprites are already loaded and retained here, so SetImage is called without
				// a callback.
				ImgBubble.SetImage(mEmotionBubbleModel.CurrentBubbleAsset, null);
			}

			if (ImgEmoji != null)
			{
				ImgEmoji.SetImage(mEmotionBubbleModel.CurrentEmojiAsset, null);
			}

			SetVisualActive(true);
			UpdateBubbleTransform();
		}

		private void CancelPendingImageLoads()
		{
			mVisualLoadToken++;
			if (mBubbleImageHandle != null)
			{
				mBubbleImageHandle.Cancel();
				mBubbleImageHandle = null;
			}

			if (mEmojiImageHandle != null)
			{
				mEmojiImageHandle.Cancel();
				mEmojiImageHandle = null;
			}
		}

		private void ReleaseRetainedRemoteImages()
		{
			ReleaseRemoteImage(ref mRetainedBubbleCacheKey);
			ReleaseRemoteImage(ref mRetainedEmojiCacheKey);
		}

		private void RetainRemoteImage(string cacheKey, ref string retainedCacheKey)
		{
			if (mRemoteImageSystem == null || string.IsNullOrWhiteSpace(cacheKey))
			{
				return;
			}

			// Retaining the same key twice in a row is skipped, so each key is retained once per
			// hold.
			if (retainedCacheKey == cacheKey)
			{
				return;
			}

			// Any different key held in this slot is released first, so the slot never holds two
			// retains.
			ReleaseRemoteImage(ref retainedCacheKey);
			retainedCacheKey = cacheKey;
			mRemoteImageSystem.RetainMemory(cacheKey);
		}

		private void ReleaseRemoteImage(ref string retainedCacheKey)
		{
			// Null or whitespace keys were never retained, so nothing is released for them.
			if (mRemoteImageSystem == null || string.IsNullOrWhiteSpace(retainedCacheKey))
			{
				return;
			}

			mRemoteImageSystem.ReleaseMemory(retainedCacheKey);
			retainedCacheKey = null;
		}

		private void UpdateBubbleTransform()
		{
			if (!TryGetBubbleAnchorPosition(out var targetWorldPosition, out var expandRight))
			{
				// Without a live pet instance there is no anchor, so the visual is hidden for that
				// frame.
				SetVisualActive(false);
				return;
			}

			// 首次定位用上缘候选；若触顶溢出，再按下缘候选重定位，保证下方跟随真实碰撞体
			PlaceBubbleAt(targetWorldPosition, expandRight, false);

			// The second placement passes placeBelow, which flips the bubble's vertical scale so
			// it hangs downward from the collider bottom.
			if (IsBubbleOverflowingTop())
			{
				Vector3 belowWorldPosition = new Vector3(
					targetWorldPosition.x,
					GetBindingColliderBottomWorldY(),
					targetWorldPosition.z);
				PlaceBubbleAt(belowWorldPosition, expandRight, true);
			}
		}

		private void PlaceBubbleAt(Vector3 targetWorldPosition, bool expandRight, bool placeBelow)
		{
			if (ImgBubble == null)
			{
				return;
			}

			transform.position = targetWorldPosition;
			ApplyExpandDirection(expandRight, placeBelow);
		}

		private bool TryGetBubbleAnchorPosition(out Vector3 worldPosition, out bool expandRight)
		{
			worldPosition = Vector3.zero;
			expandRight = false;

			if (mAssetModel == null || !mAssetModel.CurrentPetInstance)
			{
				return false;
			}

			PetView petView = mAssetModel.CurrentPetView;
			Transform petTransform = mAssetModel.CurrentPetInstance.transform;

			if (!TryGetPetWorldBounds(petTransform, out var petBounds))
			{
				// Used when no collider or renderer gives bounds: a box around the pet's position,
				// for example pet y 2 gives a fallback top of 2.6.
				petBounds = new Bounds(petTransform.position, new Vector3(0.8f, 1.2f, 0.1f));
			}

			bool hasModelPlacement = ResolvePlacement(petTransform.position, out expandRight);
			Vector3 fallbackWorldPosition = GetFallbackBubbleAnchorPosition(petBounds, petTransform.position.z);

			Vector3 anchorWorldPosition;
			if (petView != null && petView.TryGetEmotionBubbleAnchorWorldPosition(out var localAnchorPosition))
			{
				// Only x and y come from the view's anchor; depth is taken from the pet so the
				// bubble stays on the pet's plane.
				anchorWorldPosition = new Vector3(localAnchorPosition.x, localAnchorPosition.y, petTransform.position.z);
			}
			else
			{
				anchorWorldPosition = fallbackWorldPosition;
			}

			// The chat-panel lift applies only when ResolvePlacement found a Left or Right edge;
			// the viewport-half fallback leaves the anchor as is.
			worldPosition = hasModelPlacement
				? anchorWorldPosition + Vector3.up * GetChatPanelOffsetFlush(anchorWorldPosition.y)
				: anchorWorldPosition;

			return true;
		}

		private float GetChatPanelOffsetFlush(float anchorY)
		{
			if (!mUseOffsetFlush || UIChatPanel.Default == null ||
				!UIChatPanel.Default.TryGetTopWorldY(out var panelTopY))
			{
				return 0f;
			}

			// Raises the anchor just enough to reach the panel top. Example: panel top 3.0 and
			// anchor 2.2 give 0.8; an anchor already at 3.5 gives 0.
			return Mathf.Max(0f, panelTopY - anchorY);
		}

		private float GetBindingColliderBottomWorldY()
		{
			if (mAssetModel == null || !mAssetModel.CurrentPetInstance)
			{
				return 0f;
			}

			Transform petTransform = mAssetModel.CurrentPetInstance.transform;
			// The child name is looked up exactly as written; if it is absent or its collider is
			// disabled, the pet's own y is used.
			Transform bindingChild = petTransform.Find("BoindingCollider2D");
			if (bindingChild != null && bindingChild.TryGetComponent<Collider2D>(out var bindingCollider) &&
				bindingCollider.enabled)
			{
				return bindingCollider.bounds.min.y;
			}

			return petTransform.position.y;
		}

		private bool IsBubbleOverflowingTop()
		{
			RectTransform bubbleRectTransform = ImgBubble != null ? ImgBubble.transform as RectTransform : null;
			// Without a bubble rect, or without screen bounds, this reports no overflow and the
			// bubble stays above the pet.
			if (bubbleRectTransform == null)
			{
				return false;
			}

			Camera screenCamera = PetUiScreenUtility.ResolveCanvasCameraOrMain(bubbleRectTransform);
			if (!PetUiScreenUtility.TryGetScreenBounds(
				bubbleRectTransform,
				screenCamera,
				mBubbleWorldCorners,
				out _,
				out _,
				out _,
				out var maxScreenY))
			{
				return false;
			}

			return PetUiScreenUtility.IsBeyondScreenTop(maxScreenY);
		}

		private static Vector3 GetFallbackBubbleAnchorPosition(Bounds petBounds, float depth)
		{
			Vector3 center = petBounds.center;
			return new Vector3(center.x, petBounds.max.y, depth);
		}

		private bool ResolvePlacement(Vector3 petWorldPosition, out bool expandRight)
		{
			// 斜向扰动时 edge 可能停在 None，此时回退到视口空间水平判断
			if (mRuntimeModel != null)
			{
				// A pet at the Left edge expands right into the screen, and one at the Right edge
				// expands left. Only these two cases count as a model placement.
				switch (mRuntimeModel.CurrentEdge)
				{
					case ScreenEdge.Left:
						expandRight = true;
						return true;
					case ScreenEdge.Right:
						expandRight = false;
						return true;
				}
			}

			Camera mainCamera = Camera.main;
			if (mainCamera == null)
			{
				expandRight = false;
				return false;
			}

			Vector3 viewportPosition = mainCamera.WorldToViewportPoint(petWorldPosition);
			// Pets on the right half of the viewport (x >= 0.5) expand left, the same as the
			// Right edge giving false here.
			expandRight = viewportPosition.x < 0.5f;
			return false;
		}

		private bool TryGetPetWorldBounds(Transform petTransform, out Bounds petBounds)
		{
			// Only the first Collider2D found, inactive children included, is tried; if it is
			// disabled, the union of all renderer bounds is used instead.
			Collider2D petCollider = petTransform != null
				? petTransform.GetComponentInChildren<Collider2D>(true)
				: null;
			if (petCollider != null && petCollider.enabled)
			{
				petBounds = petCollider.bounds;
				return true;
			}

			Renderer[] petRenderers = petTransform != null
				? petTransform.GetComponentsInChildren<Renderer>(true)
				: null;
			if (petRenderers == null || petRenderers.Length == 0)
			{
				petBounds = default;
				return false;
			}

			petBounds = petRenderers[0].bounds;
			for (int i = 1; i < petRenderers.Length; i++)
			{
				petBounds.Encapsulate(petRenderers[i].bounds);
			}

			return true;
		}

		private void ApplyExpandDirection(bool expandRight, bool placeBelow)
		{
			ApplyBubblePivot(expandRight);

			// Expanding right mirrors the bubble with a negative x scale; placing below mirrors it
			// on y.
			var horizontalDirection = expandRight ? -1f : 1f;
			var verticalDirection = placeBelow ? -1f : 1f;

			if (ImgBubble != null)
			{
				var bubbleRect = ImgBubble.transform as RectTransform;
				SetLocalScaleX(bubbleRect, horizontalDirection);
				SetLocalScaleY(bubbleRect, verticalDirection);
			}

			if (ImgEmoji != null)
			{
				bool isEmojiInsideBubble = ImgBubble != null && ImgEmoji.transform.IsChildOf(ImgBubble.transform);
				// An emoji under the bubble gets the same flip, which undoes the parent's
				// mirroring, so it reads upright. An emoji outside the bubble is never flipped.
				var emojiHorizontalDirection = isEmojiInsideBubble && horizontalDirection < 0f ? -1f : 1f;
				var emojiVerticalDirection = isEmojiInsideBubble && verticalDirection < 0f ? -1f : 1f;
				var emojiRect = ImgEmoji.transform as RectTransform;
				SetLocalScaleX(emojiRect, emojiHorizontalDirection);
				SetLocalScaleY(emojiRect, emojiVerticalDirection);
			}
		}

		private void ApplyBubblePivot(bool expandRight)
		{
			RectTransform bubbleRectTransform = ImgBubble != null ? ImgBubble.transform as RectTransform : null;
			if (bubbleRectTransform == null)
			{
				return;
			}

			var expectedPivotX = ResolveBubblePivotX(bubbleRectTransform, expandRight);
			var pivot = bubbleRectTransform.pivot;
			// The pivot is written only when it differs, so per-frame calls leave an unchanged
			// rect alone.
			if (Mathf.Approximately(pivot.x, expectedPivotX))
			{
				return;
			}

			pivot.x = expectedPivotX;
			bubbleRectTransform.pivot = pivot;
		}

		private float ResolveBubblePivotX(RectTransform bubbleRectTransform, bool expandRight)
		{
			if (bubbleRectTransform == null)
			{
				return 1f;
			}

			if (mRuntimeModel != null &&
				(mRuntimeModel.CurrentEdge == ScreenEdge.Left || mRuntimeModel.CurrentEdge == ScreenEdge.Right))
			{
				// At a screen edge the pivot is always 1, whichever way the bubble expands.
				return 1f;
			}

			var screenCamera = PetUiScreenUtility.ResolveCanvasCameraOrMain(bubbleRectTransform);
			var worldCorners = new Vector3[4];
			bubbleRectTransform.GetWorldCorners(worldCorners);

			var screenMinX = RectTransformUtility.WorldToScreenPoint(screenCamera, worldCorners[0]).x;
			var screenMaxX = RectTransformUtility.WorldToScreenPoint(screenCamera, worldCorners[2]).x;
			// Abs is needed because a mirrored scale can put corner 0 to the right of corner 2 on
			// screen.
			var screenWidth = Mathf.Abs(screenMaxX - screenMinX);
			if (screenWidth <= 0f)
			{
				return 1f;
			}

			var screenPivotX = RectTransformUtility.WorldToScreenPoint(
				screenCamera,
				bubbleRectTransform.position).x;

			bool resolveRight = expandRight;
			bool overflowAlongExpand = resolveRight
				? screenPivotX + screenWidth > Screen.width
				: screenPivotX - screenWidth < 0f;

			// Example: pivot at x 900, width 200, screen 1000, expanding right gives 1100 > 1000,
			// so the pivot moves to 0.5 to centre the bubble.
			return overflowAlongExpand ? 0.5f : 1f;
		}

		private static void SetLocalScaleX(RectTransform target, float direction)
		{
			if (target == null)
			{
				return;
			}

			var localScale = target.localScale;
			// Keeps the magnitude and sets only the sign: 0.8 with direction -1 becomes -0.8. A
			// zero direction counts as positive.
			localScale.x = Mathf.Abs(localScale.x) * Mathf.Sign(direction == 0f ? 1f : direction);
			target.localScale = localScale;
		}

		private static void SetLocalScaleY(RectTransform target, float direction)
		{
			if (target == null)
			{
				return;
			}

			var localScale = target.localScale;
			localScale.y = Mathf.Abs(localScale.y) * Mathf.Sign(direction == 0f ? 1f : direction);
			target.localScale = localScale;
		}

		private void SetVisualActive(bool isActive)
		{
			if (ImgBubble != null)
			{
				// Bubble and emoji are always toggled together; a missing binder is skipped.
				ImgBubble.gameObject.SetActive(isActive);
			}

			if (ImgEmoji != null)
			{
				ImgEmoji.gameObject.SetActive(isActive);
			}
		}
	}
}
