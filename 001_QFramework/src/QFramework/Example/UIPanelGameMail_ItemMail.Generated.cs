/*
 * Draws one pooled mail list row and reports clicks on it. SetData derives unread from a non-null
 * reddot, then picks the title and date colours, the background sprite (from unread and deleting
 * mode) and the icon sprite (from unread and attachments), and toggles the child images. In
 * deleting mode the icon, state label, red dot and selection image hide and the checkbox shows.
 * The click listener added in Awake sends the stored mail id to the latest callback, and
 * OnBeforeDestroy removes it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// Generate Id:118175b0-9878-418b-8777-250846e60afc
namespace QFramework.Example
{
	public class UIPanelGameMail_ItemMail : UIElement
	{
		/// <summary>
		/// Replaced on every SetData and invoked with mMailId when the button is clicked.
		/// </summary>
		Action<string> mOnSelected;
		string mMailId;
		[SerializeField]
		public Image ImgIcon;
		[SerializeField]
		ObviTroInteractionMotion mInteractionMotion;

		[SerializeField]
		public Image ImgBackground;

		[SerializeField]
		public Image ImgCheck;

		[SerializeField]
		public Image ImgCheckmark;

		[SerializeField]
		public Sprite ReadBackground;

		[SerializeField]
		public Sprite UnreadBackground;

		[SerializeField]
		public Sprite ReadDeleteBackground;

		[SerializeField]
		public Sprite UnreadDeleteBackground;

		[SerializeField]
		public Sprite ReadGift;

		[SerializeField]
		public Sprite UnreadGift;

		[SerializeField]
		public Sprite ReadLetter;

		[SerializeField]
		public Sprite UnreadLetter;

		[SerializeField]
		public Color ReadTitleColor;

		[SerializeField]
		public Color UnreadTitleColor;

		[SerializeField]
		public Color ReadDateColor;

		[SerializeField]
		public Color UnreadDateColor;

		[SerializeField]
		public Button BtnSelect;

		[SerializeField]
		public Image ImgSelected;

		[SerializeField]
		public TextMeshProUGUI TmpTitle;

		[SerializeField]
		public TextMeshProUGUI TmpDate;

		[SerializeField]
		public TextMeshProUGUI TmpState;

		[SerializeField]
		public Image ImgRedDot;

		void Awake()
		{
			BtnSelect.onClick.AddListener(OnSelected);
		}

		public void SetData(GameMailEntry mail, bool selected, bool highlight, Action<string> onSelected, bool deleting = false, bool checkedForDelete = false)
		{
			// 复用父级池容器：绑定新的数据 -> 重置动效
			if (mMailId != mail.mailId)
			{
				// The motion resets only when the row is rebound to a different mail, so
				// refreshing the same mail, for example with a new selected flag, keeps its
				// animation state.
				mInteractionMotion.ResetState();
			}
			mMailId = mail.mailId;
			mOnSelected = onSelected;
			// Title and date use fixed locales here, unlike the attachment label, which takes its
			// locale as an argument.
			GameMailText.Frozen(TmpTitle, mail.title, "zh-CN");
			GameMailText.Frozen(TmpDate, GameMailText.Date(mail.receivedAt), "en");
			var unread = mail.reddot != null;
			GameMailText.Set(TmpState, unread ? "unread" : "read");
			TmpTitle.color = unread ? UnreadTitleColor : ReadTitleColor;
			TmpDate.color = unread ? UnreadDateColor : ReadDateColor;
			// Example: deleting true and read gives ReadDeleteBackground; deleting false and
			// unread gives UnreadBackground.
			var background = deleting
				? unread ? UnreadDeleteBackground : ReadDeleteBackground
				: unread ? UnreadBackground : ReadBackground;
			// The sprite is set and resized only when it changes, so rebinding the same state
			// leaves the layout untouched.
			if (ImgBackground.sprite != background)
			{
				ImgBackground.sprite = background;
				ImgBackground.SetNativeSize();
			}
			var icon = mail.hasAttachments
				? unread ? UnreadGift : ReadGift
				: unread ? UnreadLetter : ReadLetter;
			if (ImgIcon.sprite != icon)
			{
				ImgIcon.sprite = icon;
				ImgIcon.SetNativeSize();
			}
			ImgIcon.gameObject.SetActive(!deleting);
			TmpState.gameObject.SetActive(!deleting);
			ImgRedDot.gameObject.SetActive(unread && !deleting);
			// Highlight shows the selection image even when the row is not selected, but deleting
			// mode always hides it.
			ImgSelected.gameObject.SetActive(!deleting && (selected || highlight));
			ImgCheck.gameObject.SetActive(deleting);
			ImgCheckmark.gameObject.SetActive(deleting && checkedForDelete);
		}

		void OnSelected()
		{
			// A click before any SetData, or after OnBeforeDestroy, invokes nothing because the
			// callback is null.
			mOnSelected?.Invoke(mMailId);
		}

		protected override void OnBeforeDestroy()
		{
			BtnSelect.onClick.RemoveListener(OnSelected);
			mOnSelected = null;
			base.OnBeforeDestroy();
		}

		public void Clear()
		{
			// Only component references are nulled; the sprites, colours and interaction motion
			// stay assigned.
			ImgBackground = null;
			ImgIcon = null;
			ImgCheck = null;
			ImgCheckmark = null;
			BtnSelect = null;
			ImgSelected = null;
			TmpTitle = null;
			TmpDate = null;
			TmpState = null;
			ImgRedDot = null;
		}

		public override string ComponentName
		{
			get { return "UIPanelGameMail_ItemMail"; }
		}
	}
}
