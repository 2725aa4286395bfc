/*
 * Loads one remote detail sprite into an Image, shows a loading or failed status with a retry
 * button, and reports every size-affecting change through the sizeChanged callback so the owner
 * can re-lay out. Bind and BindPreview choose the source. Load always calls Release first, which
 * bumps mGeneration so a callback from an older request is ignored, cancels the pending request
 * and frees the memory held under the cache key. Disabling releases, and re-enabling reloads when
 * an asset is bound.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QFramework.Example
{
	/// <summary>
	/// 旅行手册的单张详情图。
	/// 它自己处理加载、失败重试和图片比例。
	/// </summary>
	public sealed class TravelHandbookDetailImage : MonoBehaviour
	{
		[SerializeField] private Image mImage;
		[SerializeField] private TMP_Text mStatus;
		[SerializeField] private Button mRetry;
		[SerializeField] private ObviTroVisibilityMotion mImageMotion;
		[SerializeField] private ObviTroVisibilityMotion mStatusMotion;
		private RemoteImageAsset mAsset;
		private RemoteImageHandle mRequest;
		private RemoteImageSystem mImages;
		private string mCacheKey;
		/// <summary>
		/// Bumped by every Release; a load callback compares its captured copy against it to drop
		/// results of cancelled or superseded requests.
		/// </summary>
		private int mGeneration;
		private System.Action mSizeChanged;

		public RectTransform Rect => (RectTransform)transform;
		/// <summary>
		/// Width over height of the current sprite, or 0 while none is shown; a 1600x900 sprite
		/// gives about 1.78.
		/// </summary>
		public float Aspect => mImage.sprite == null ? 0 : mImage.sprite.rect.width / mImage.sprite.rect.height;

		private void Awake() => mRetry.onClick.AddListener(Load);
		private void OnEnable()
		{
			if (mAsset != null) Load();
		}
		private void OnDisable() => Release();
		private void OnDestroy() { Release(); mRetry.onClick.RemoveListener(Load); }

		public void Bind(RemoteImageAsset asset, System.Action sizeChanged)
		{
			mAsset = asset;
			mSizeChanged = sizeChanged;
			Load();
		}
		/// <summary>
		/// Accepts only "detail" assets with a non-blank id, version at least 1 and an absolute
		/// https URL with a host; anything else makes Load show the failure state at once.
		/// </summary>
		public static bool IsValid(RemoteImageAsset asset)
		{
			return asset != null && !string.IsNullOrWhiteSpace(asset.asset_id) && asset.variant == "detail" &&
				asset.version >= 1 && System.Uri.TryCreate(asset.url, System.UriKind.Absolute, out var uri) &&
				uri.Scheme == System.Uri.UriSchemeHttps && !string.IsNullOrEmpty(uri.Host);
		}
		public void BindPreview(Sprite sprite, System.Action sizeChanged)
		{
			Release();
			// Clearing mAsset keeps OnEnable from starting a remote load over the preview.
			mAsset = null;
			mSizeChanged = sizeChanged;
			mImage.sprite = sprite;
			mImage.enabled = true;
			mStatus.gameObject.SetActive(false);
			mRetry.gameObject.SetActive(false);
			mSizeChanged?.Invoke();
		}
		private void Load()
		{
			Release();
			mStatus.gameObject.SetActive(true);
			mStatus.text = LanKit.GetLan("travel.imageLoading");
			mStatusMotion.HideImmediate(); mStatusMotion.Show();
			mRetry.gameObject.SetActive(false);
			mSizeChanged?.Invoke();
			if (!IsValid(mAsset)) { ShowFailure(); return; }
			var generation = mGeneration;
			mImages = GameApp.Interface.GetSystem<RemoteImageSystem>();
			mRequest = mImages.LoadSpriteAsync(mAsset, result =>
			{
				// Drops the result if this object was destroyed or disabled, or if a newer Load or
				// Release ran after this request started.
				if (this == null || !isActiveAndEnabled || generation != mGeneration) return;
				if (result == null || !result.Success || result.Sprite == null) { ShowFailure(); return; }
				mCacheKey = result.CacheKey;
				// Retained here and released in Release, so each successful load holds exactly one
				// retain.
				mImages.RetainMemory(mCacheKey);
				mImage.sprite = result.Sprite;
				mImage.enabled = true;
				mStatus.gameObject.SetActive(false);
				mRetry.gameObject.SetActive(false);
				mSizeChanged?.Invoke();
				mImageMotion.HideImmediate(); mImageMotion.Show();
			});
		}
		private void ShowFailure()
		{
			mStatus.text = LanKit.GetLan("travel.imageFailed");
			mRetry.gameObject.SetActive(true);
			mSizeChanged?.Invoke();
		}
		private void Release()
		{
			mGeneration++;
			mImageMotion.CancelAndRestore(); mStatusMotion.CancelAndRestore();
			mRequest?.Cancel();
			mRequest = null;
			mImage.sprite = null;
			mImage.enabled = false;
			// mCacheKey is only set after mImages was assigned in Load, so mImages is non-null
			// here.
			if (!string.IsNullOrEmpty(mCacheKey)) mImages.ReleaseMemory(mCacheKey);
			mCacheKey = null;
		}
	}
}
