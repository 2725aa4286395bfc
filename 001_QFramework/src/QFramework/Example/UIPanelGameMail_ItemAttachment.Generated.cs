/*
 * Fills one mail attachment row with a name-and-quantity label frozen to the given locale, a
 * remote icon, and a claimed or unclaimed frame with status text. SetData hands the claimed state
 * to SetClaimed, which can also be called alone to refresh just that state.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// Generate Id:632353f1-2145-4546-b311-8353dd254e5c
namespace QFramework.Example
{
	public class UIPanelGameMail_ItemAttachment : UIElement
	{
		[SerializeField]
		public TextMeshProUGUI TmpAttachment;

		[SerializeField]
		public TextMeshProUGUI TmpClaimed;

		[SerializeField]
		public RemoteImageBinder IconBinder;

		[SerializeField]
		public Image ImgFrame;

		[SerializeField]
		public Sprite ClaimedFrame;

		[SerializeField]
		public Sprite UnclaimedFrame;

		public void SetData(GameMailAttachment attachment, bool claimed, string locale)
		{
			SetClaimed(claimed);
			// 物品名字冻结为发送时刻的语言，避免队列等待期间语言变化跟着跳。
			GameMailText.Frozen(TmpAttachment, attachment.displayName + " ×" + attachment.quantity, locale);
			var icon = attachment.icon;
			// A null icon clears the binder with null; otherwise the icon's four fields are copied
			// into a new RemoteImageAsset.
			IconBinder.SetImage(icon == null ? null : new RemoteImageAsset
			{
				asset_id = icon.assetId,
				variant = icon.variant,
				url = icon.url,
				version = icon.version
			});
		}

		// 仅更新已领取状态。
		public void SetClaimed(bool claimed)
		{
			var frame = claimed ? ClaimedFrame : UnclaimedFrame;
			// The frame is resized only when the sprite changes, so repeated calls with the same
			// state skip SetNativeSize.
			if (ImgFrame.sprite != frame)
			{
				ImgFrame.sprite = frame;
				ImgFrame.SetNativeSize();
			}

			GameMailText.Set(TmpClaimed, claimed ? "claimed" : "claimable");
		}

		public void Clear()
		{
			TmpAttachment = null;
			TmpClaimed = null;
			IconBinder = null;
			ImgFrame = null;
		}

		public override string ComponentName
		{
			get { return "UIPanelGameMail_ItemAttachment"; }
		}
	}
}
