/*
 * One reward row in the popup: Bind stores the reward, binds its name text with line breaks
 * flattened to spaces, shows an "×N" count only for positive amounts, and loads the icon. The icon
 * loads through a RemoteImageBinder that is found on the image or added to it. A wallpaper reward
 * gets a square slot and a center-cropped sprite that this component creates and owns, and
 * destroys on each refresh, on disable and on destroy. Enabling the row restores the text bindings
 * and reloads the icon; disabling it releases both.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
	public class UIPopUpObtainItem_Item : UIElement
	{
		private readonly global::BusinessTextBindings mBusinessTexts = new global::BusinessTextBindings();
		private global::RemoteImageBinder mIconBinder;
		private global::PetTravelRewardDisplayItem mReward;
		/// <summary>
		/// Captured on the first refresh, so the square wallpaper sizing can be reverted when the
		/// row is rebound to a non-wallpaper reward.
		/// </summary>
		private Vector2 mOriginalIconSize;
		private bool mIconLayoutCaptured;
		/// <summary>
		/// Created by ApplyWallpaperCrop and destroyed by ReleaseWallpaperSprite.
		/// </summary>
		private Sprite mWallpaperSprite;

		[SerializeField]
		public Image ImgItemIcon;
		[SerializeField]
		public TextMeshProUGUI TmpCount;
		[SerializeField]
		public TextMeshProUGUI TmpName;

		public void Bind(global::PetTravelRewardDisplayItem reward)
		{
			mReward = reward;
			mBusinessTexts.BindComputed(
				TmpName,
				t => t.Text(reward?.nameId, reward?.title)
					.Replace('\r',' ')
					.Replace('\n',' '));
			// A null reward or a negative amount becomes 0, which hides the count label.
			int amount = reward != null ? Mathf.Max(0, reward.amount) : 0;
			TmpCount.text = amount > 0 ? "×" + amount : string.Empty;
			TmpCount.gameObject.SetActive(amount > 0);
			RefreshIcon();
		}

		private void OnEnable()
		{
			mBusinessTexts.Enable();
			if (mReward != null)
			{
				// OnDisable cleared the image, so a re-enabled row that already has a reward must
				// load it again.
				RefreshIcon();
			}
		}

		private void RefreshIcon()
		{
			if (mIconBinder == null)
			{
				mIconBinder = ImgItemIcon.GetComponent<global::RemoteImageBinder>();
				if (mIconBinder == null)
				{
					mIconBinder = ImgItemIcon.gameObject.AddComponent<global::RemoteImageBinder>();
				}
				mIconBinder.SetTargetImage(ImgItemIcon);
				ImgItemIcon.preserveAspect = true;
			}
			// Drops the previous image and any cropped sprite before the new load, so a rebind
			// never shows the old icon.
			mIconBinder.Clear();
			ReleaseWallpaperSprite();

			if (!mIconLayoutCaptured)
			{
				mOriginalIconSize = ImgItemIcon.rectTransform.sizeDelta;
				mIconLayoutCaptured = true;
			}

			bool wallpaperReward = string.Equals(mReward?.rewardType, "wallpaper", System.StringComparison.OrdinalIgnoreCase);
			// The square side uses the original width; for example, 120x80 becomes 120x120.
			ImgItemIcon.rectTransform.sizeDelta = wallpaperReward
				? new Vector2(mOriginalIconSize.x, mOriginalIconSize.x)
				: mOriginalIconSize;

			var sourceAsset = mReward?.itemIcon;
			if (sourceAsset == null)
			{
				return;
			}

			var asset = new global::RemoteImageAsset
			{
				// The id falls back from the asset's id, to the reward id, to the url; a blank
				// variant becomes "items_granted".
				asset_id = !string.IsNullOrWhiteSpace(sourceAsset.asset_id)
					? sourceAsset.asset_id
					: !string.IsNullOrWhiteSpace(mReward.rewardId)
						? mReward.rewardId
						: sourceAsset.url,
				variant = !string.IsNullOrWhiteSpace(sourceAsset.variant)
					? sourceAsset.variant
					: "items_granted",
				url = sourceAsset.url,
				version = sourceAsset.version,
			};
			// The crop callback is passed only for wallpaper rewards; other rewards use the loaded
			// sprite as it is.
			mIconBinder.SetImage(asset, wallpaperReward ? ApplyWallpaperCrop : (System.Action<Sprite>)null);
		}

		private void ApplyWallpaperCrop(Sprite source)
		{
			Rect sourceRect = source.rect;
			// For example, a 400x300 rect centered at (200,150) gives side 300 and a crop from x
			// 50 to 350 and y 0 to 300.
			float side = Mathf.Min(sourceRect.width, sourceRect.height);
			var cropRect = new Rect(
				sourceRect.center.x - side * 0.5f,
				sourceRect.center.y - side * 0.5f,
				side,
				side);
			mWallpaperSprite = Sprite.Create(source.texture, cropRect, new Vector2(0.5f, 0.5f), source.pixelsPerUnit, 0u, SpriteMeshType.FullRect);
			ImgItemIcon.sprite = mWallpaperSprite;
		}

		private void OnDisable()
		{
			mBusinessTexts.Disable();
			mIconBinder?.Clear();
			ReleaseWallpaperSprite();
		}

		private void ReleaseWallpaperSprite()
		{
			if (mWallpaperSprite == null)
				return;

			Destroy(mWallpaperSprite);
			mWallpaperSprite = null;
		}

		protected override void OnBeforeDestroy()
		{
			mIconBinder?.Clear();
			ReleaseWallpaperSprite();
			mReward = null;
		}

		public void Clear()
		{
			// Only drops the serialized references; it leaves the binder and the cropped sprite
			// alone.
			ImgItemIcon = null;
			TmpCount = null;
			TmpName = null;
		}
		
		public override string ComponentName
		{
			get { return "UIPopUpObtainItem_Item"; }
		}
	}
}
