/*
 * Detail page that shows either a vertical stack of TravelHandbookDetailImage pages or a title and
 * description text inside a ScrollRect. Show rebuilds pages from a preview sprite or the place's
 * DetailImages, then positions them with LayoutPages, which each page also calls back whenever its
 * size changes. Update turns the mouse wheel into zoom between 1 and 1.5, anchored under the
 * cursor, and a press and release on empty area without dragging closes the page. mPointerHits is
 * scratch storage reused by the raycasts in Update and IsBlankArea.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace QFramework.Example
{
	/// <summary>
	/// 旅行手册的详情页。
	/// 有详情图时纵向排列显示这些图片，否则显示详情说明（城市锦囊使用固定提示）。
	/// </summary>
	public sealed class TravelHandbookDetailView : MonoBehaviour
	{
		[SerializeField] private TMP_Text mTitle;
		[SerializeField] private TMP_Text mDescription;
		[SerializeField] private ScrollRect mScroll;
		[SerializeField] private TravelHandbookDetailImage mImageTemplate;
		[SerializeField] private Button mBack;
		[SerializeField] private ObviTroVisibilityMotion mEnterMotion;
		[SerializeField] private float mPageGap = 24;
		[SerializeField] private float mStatusHeight = 180;
		private readonly List<TravelHandbookDetailImage> mPages = new List<TravelHandbookDetailImage>();
		private readonly BusinessTextBindings mTexts = new BusinessTextBindings();
		private Vector2 mViewportSize;
		private bool mHasImages;
		/// <summary>
		/// Inspector scroll sensitivity, restored for text and scrollable images; sensitivity 0
		/// lets the wheel zoom instead of scroll.
		/// </summary>
		private float mTextScrollSensitivity;
		/// <summary>
		/// Set by LayoutPages: true for several pages or a single portrait page (aspect below 1);
		/// then a plain wheel scrolls and Ctrl plus wheel zooms.
		/// </summary>
		private bool mScrollableImages;
		private float mZoom = 1;
		/// <summary>
		/// True from a left press that started on blank area until release, or until the pointer
		/// moves past the drag threshold.
		/// </summary>
		private bool mBlankPress;
		private Vector2 mBlankPressPosition;
		private readonly List<RaycastResult> mPointerHits = new List<RaycastResult>();

		private void Awake() { mTextScrollSensitivity = mScroll.scrollSensitivity; mBack.onClick.AddListener(Close); }
		private void OnEnable() => mTexts.Enable();
		private void OnDisable()
		{
			mBlankPress = false;
			mTexts.Disable();
		}
		private void OnDestroy() { mTexts.Disable(); mBack.onClick.RemoveListener(Close); }

		public static bool HasImages(IReadOnlyList<RemoteImageAsset> images)
			=> images != null && images.Count > 0;

		public void Show(TravelHandbookPlaceData place, Sprite previewImage = null)
		{
			mBlankPress = false;
			ClearPages();
			// A preview sprite takes priority; DetailImages are then not loaded.
			mHasImages = previewImage != null || HasImages(place.DetailImages);
			mZoom = 1;
			mScrollableImages = false;
			mTexts.Bind(mTitle, place.TitleId, place.Title);
			mTitle.gameObject.SetActive(!mHasImages);
			mTexts.Unbind(mDescription);
			mDescription.gameObject.SetActive(!mHasImages);
			mScroll.scrollSensitivity = mHasImages ? 0 : mTextScrollSensitivity;
			gameObject.SetActive(true);
			if (previewImage != null)
			{
				var page = Instantiate(mImageTemplate, mScroll.content);
				mPages.Add(page);
				page.gameObject.SetActive(true);
				page.BindPreview(previewImage, LayoutPages);
			}
			else if (mHasImages)
				foreach (var image in place.DetailImages)
				{
					var page = Instantiate(mImageTemplate, mScroll.content);
					mPages.Add(page);
					page.gameObject.SetActive(true);
					page.Bind(image, LayoutPages);
				}
			else mTexts.Bind(mDescription, place.IsCityTips ? null : place.DetailDescriptionId, place.IsCityTips ? LanKit.GetLan("travel.noTipsDetail") : (place.DetailDescription ?? string.Empty));
			// Forces a canvas update so the viewport rect is current for the first layout, then
			// starts at the top-left (normalized 0,1).
			Canvas.ForceUpdateCanvases();
			LayoutPages();
			mScroll.StopMovement();
			mScroll.normalizedPosition = new Vector2(0, 1);
			mEnterMotion.HideImmediate(); mEnterMotion.Show();
		}
		public void Close()
		{
			ClearPages();
			gameObject.SetActive(false);
		}
		private void ClearPages()
		{
			// Deactivated first so the page disappears at once, since Destroy takes effect at the
			// end of the frame.
			foreach (var page in mPages) { page.gameObject.SetActive(false); Destroy(page.gameObject); }
			mPages.Clear();
		}
		private void LateUpdate()
		{
			// Text mode re-lays out every frame so the description height follows text changes;
			// image mode does so only when the viewport size changes.
			if (!mHasImages || (mViewportSize != mScroll.viewport.rect.size)) LayoutPages();
			bool zooming = NativeUIInput.For(this).GetKey(KeyCode.LeftControl) || NativeUIInput.For(this).GetKey(KeyCode.RightControl);
			mScroll.scrollSensitivity = !mHasImages || (mScrollableImages && !zooming) ? mTextScrollSensitivity : 0;
		}
		private void Update()
		{
			HandleBlankClick();
			if (!isActiveAndEnabled) return;
			float delta = NativeUIInput.For(this).mouseScrollDelta.y;
			// Zoom needs images, a non-zero wheel delta and the left button not held.
			if (!mHasImages || delta == 0 || NativeUIInput.For(this).GetMouseButton(0)) return;
			bool zooming = NativeUIInput.For(this).GetKey(KeyCode.LeftControl) || NativeUIInput.For(this).GetKey(KeyCode.RightControl);
			if (mScrollableImages && !zooming) return;
			var eventSystem = EventSystem.current; if (eventSystem == null) return;
			var mousePosition = (Vector2)NativeUIInput.For(this).mousePosition;
			var data = new PointerEventData(eventSystem) { position = mousePosition };
			mPointerHits.Clear();
			NativeUIInput.For(this).RaycastAll(data, mPointerHits);
			if (mPointerHits.Count == 0) return;
			var hit = mPointerHits[0];
			// The topmost hit must lie under the viewport, so wheeling over other controls does
			// nothing.
			if (!hit.gameObject.transform.IsChildOf(mScroll.viewport)) return;
			var camera = hit.module.eventCamera;
			if (!RectTransformUtility.RectangleContainsScreenPoint(mScroll.viewport, data.position, camera)) return;
			// Each wheel unit changes zoom by 0.05, so a delta of 1 at zoom 1 asks for 1.05.
			SetZoom(mZoom + delta * 0.05f, data.position, camera);
		}

		private void HandleBlankClick()
		{
			var input = NativeUIInput.For(this);
			var eventSystem = EventSystem.current;
			if (!input.isFocused || eventSystem == null)
			{
				mBlankPress = false;
				return;
			}

			var position = (Vector2)input.mousePosition;
			if (input.GetMouseButtonDown(0))
			{
				mBlankPress = IsBlankArea(position, eventSystem);
				mBlankPressPosition = position;
			}

			// Squared distances are compared; with a threshold of 10, moving more than 10 pixels
			// from the press point cancels the click.
			float dragThreshold = eventSystem.pixelDragThreshold;
			if (mBlankPress &&
				(position - mBlankPressPosition).sqrMagnitude > dragThreshold * dragThreshold)
				mBlankPress = false;

			if (input.GetMouseButtonUp(0))
			{
				// Both press and release must land on blank area.
				bool shouldClose = mBlankPress && IsBlankArea(position, eventSystem);
				mBlankPress = false;
				if (shouldClose) Close();
			}
			else if (!input.GetMouseButton(0))
			{
				mBlankPress = false;
			}
		}

		private bool IsBlankArea(Vector2 position, EventSystem eventSystem)
		{
			var input = NativeUIInput.For(this);
			// Points off the screen never count as blank.
			if (position.x < 0 || position.y < 0 || position.x >= input.width || position.y >= input.height)
				return false;
			var data = new PointerEventData(eventSystem) { position = position };
			mPointerHits.Clear();
			input.RaycastAll(data, mPointerHits);
			if (mPointerHits.Count == 0) return false;

			var hit = mPointerHits[0];
			var hitTransform = hit.gameObject.transform;
			// Only the view's own background, scroll, viewport or content may be topmost; any
			// other graphic, such as the back button, is not blank.
			if (hitTransform != transform
				&& hitTransform != mScroll.transform
				&& hitTransform != mScroll.viewport
				&& hitTransform != mScroll.content)
				return false;
			var camera = hit.module.eventCamera;
			if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, position, camera))
				return false;
			// Even over the background, points inside a page, or inside the title or description
			// in text mode, are not blank.
			foreach (var page in mPages)
				if (RectTransformUtility.RectangleContainsScreenPoint(page.Rect, position, camera)) return false;
			if (!mHasImages && (RectTransformUtility.RectangleContainsScreenPoint(mTitle.rectTransform, position, camera) ||
				RectTransformUtility.RectangleContainsScreenPoint(mDescription.rectTransform, position, camera))) return false;
			return true;
		}
		private void SetZoom(float zoom, Vector2 screenPosition, Camera camera)
		{
			// A zoom clamped to an unchanged value returns before any layout work.
			zoom = Mathf.Clamp(zoom, 1, 1.5f);
			if (Mathf.Approximately(zoom, mZoom)) return;
			// Finds the loaded page under the cursor and records the cursor's normalized spot in
			// it, e.g. (0.25, 0.5) for a quarter across and halfway down.
			RectTransform page = null; Vector2 local = default; Vector2 pageNormalized = default;
			foreach (var candidate in mPages)
				if (candidate.Aspect > 0 && RectTransformUtility.ScreenPointToLocalPointInRectangle(candidate.Rect, screenPosition, camera, out local) && candidate.Rect.rect.Contains(local))
				{
					page = candidate.Rect;
					pageNormalized = (local - page.rect.min) / page.rect.size;
					break;
				}
			var content = (RectTransform)mScroll.content.parent;
			// Cursor point in the space of the content's parent, taken before relayout.
			var contentMarker = page != null ? content.InverseTransformPoint(page.TransformPoint(local)) : Vector3.zero;
			var content0 = mScroll.normalizedPosition;
			mZoom = zoom;
			mScroll.StopMovement();
			LayoutPages();
			if (page != null)
			{
				var targetLocal = page.rect.min + pageNormalized * page.rect.size;
				var contentTarget = content.InverseTransformPoint(page.TransformPoint(targetLocal));
				// After relayout the same normalized page spot has moved; shifting the content by
				// the difference puts it back under the cursor.
				mScroll.content.anchoredPosition += (Vector2)(contentMarker - contentTarget);
				content0 = mScroll.normalizedPosition;
			}
			// Clamped so the scroll position stays within the content after the shift.
			mScroll.normalizedPosition = new Vector2(Mathf.Clamp01(content0.x), Mathf.Clamp01(content0.y));
		}

		private void LayoutPages()
		{
			mViewportSize = mScroll.viewport.rect.size;
			// Base width is the viewport width (at least 1) times zoom.
			float width = Mathf.Max(1, mViewportSize.x) * mZoom;
			// 单张横装图的首屏宽度要回到可见区域内，否则滚轮缩放会把它越推越宽。
			if (mPages.Count == 1 && mPages[0].Aspect >= 1)
				width = Mathf.Min(mViewportSize.x, mViewportSize.y * mPages[0].Aspect) * mZoom;
			mScrollableImages = mHasImages &&
				(mPages.Count > 1 || (mPages.Count == 1 && mPages[0].Aspect > 0 && mPages[0].Aspect < 1));
			float y = 0;
			foreach (var page in mPages)
			{
				// Pages with no sprite yet take the fixed status height.
				float height = page.Aspect > 0 ? width / page.Aspect : mStatusHeight;
				page.Rect.sizeDelta = new Vector2(width, height);
				// Narrower pages are centered horizontally, and a lone page is also centered
				// vertically.
				float x = Mathf.Max(0, (mViewportSize.x - width) * .5f);
				float verticalCenter = mPages.Count == 1 ? Mathf.Max(0, (mViewportSize.y - height) * .5f) : 0;
				page.Rect.anchoredPosition = new Vector2(x, -y - verticalCenter);
				y += height + mPageGap;
			}
			// Removes the gap added after the last page.
			if (mPages.Count > 0) y -= mPageGap;
			if (!mHasImages)
			{
				// In text mode the content height is the description's preferred height at this
				// width.
				y = mDescription.GetPreferredValues(mDescription.text, width, float.PositiveInfinity).y;
				mDescription.rectTransform.sizeDelta = new Vector2(width, y);
			}
			// Content is never smaller than the viewport, and horizontal scrolling is only on for
			// images wider than the viewport.
			mScroll.content.sizeDelta = new Vector2(Mathf.Max(mViewportSize.x, width), Mathf.Max(mViewportSize.y, y));
			mScroll.horizontal = mHasImages && width > mViewportSize.x;
		}
	}
}
