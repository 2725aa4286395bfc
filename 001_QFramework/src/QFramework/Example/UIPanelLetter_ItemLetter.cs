/*
 * Drives one travel-letter list item: Bind copies a letter summary into the item's texts, select
 * and read/unread images, and its content-locale fonts, and stores the letter id and click
 * callback that OnClicked later uses. The card motion is reset whenever the bound letter id
 * changes and when the item is disabled. Content fonts fall back to a locale font built from each
 * text's first-seen font, which is cached for restoring.
 */
using QFramework;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace QFramework.Example
{
	public class UIPanelLetter_ItemLetter : UIElement
	{
		[SerializeField]
		public Image ImgSelect;
		[SerializeField]
		public Image ImgRead;
		[SerializeField]
		public Image ImgUnRead;
		[SerializeField]
		public TextMeshProUGUI TmpCity;
		[SerializeField]
		public TextMeshProUGUI TmpDate;
		[SerializeField]
		public TextMeshProUGUI TmpSimpleInfo;
		[SerializeField]
		public TextMeshProUGUI TmpSealDate;
		[SerializeField]
		public Button BtnWallpaper;
		[SerializeField]
		private ObviTroInteractionMotion mCardMotion;
		private string mLetterId = string.Empty;
		private System.Action<string> mClickCallback;
		/// <summary>
		/// Holds each text's font as it was the first time the fallback path saw it, so an empty
		/// locale can restore it after a locale font replaced it.
		/// </summary>
		private readonly Dictionary<TMP_Text, TMP_FontAsset> mOriginalContentFonts = new Dictionary<TMP_Text, TMP_FontAsset>();

		public override string ComponentName { get { return "UIPanelLetter_ItemLetter"; } }

		private void ApplyContentFont(TMP_Text target, string locale)
		{
			if (target == null)
			{
				return;
			}

			// When the binding handles the locale, the cache is neither read nor filled.
			if (LanguageFontBinding.ApplyContentLocale(target, locale))
			{
				return;
			}

			if (!mOriginalContentFonts.TryGetValue(target, out var originalFont))
			{
				originalFont = target.font;
				mOriginalContentFonts.Add(target, originalFont);
			}

			// An empty locale restores the cached font; otherwise the locale is mapped and the
			// font system is asked for a font with the original's weight, with the original passed
			// as the last argument.
			target.font = string.IsNullOrEmpty(locale)
				? originalFont
				: GameApp.Interface.GetSystem<LanguageFontSystem>().GetFont(
					LanguageCodeMapper.FromContentLocale(locale),
					LanguageFontConfig.GetWeight(originalFont),
					originalFont);
		}

		private void Awake()
		{
			BtnWallpaper?.onClick.AddListener(OnClicked);
		}

		public void Bind(TravelLetterSummaryDto letter, bool isSelected, System.Action<string> clickCallback)
		{
			// Runs before mLetterId is overwritten: a different id, including going from a letter
			// to null, resets the motion, while rebinding the same letter only updates selection.
			if (mLetterId != (letter?.LetterId ?? string.Empty))
			{
				mCardMotion.ResetState(isSelected);
			}

			mCardMotion.SetSelected(isSelected);

			mClickCallback = clickCallback;
			mLetterId = letter?.LetterId ?? string.Empty;

			// An empty place display name falls back to CityName; a null letter yields empty text
			// through SetText.
			SetText(TmpCity, string.IsNullOrEmpty(letter?.PlaceDisplayName) ? letter?.CityName : letter.PlaceDisplayName);
			ApplyContentFont(TmpCity, letter?.ContentLocale);
			ApplyContentFont(TmpSimpleInfo, letter?.ContentLocale);
			SetText(TmpDate, letter?.LetterDate);
			SetText(TmpSimpleInfo, letter?.Summary);
			SetText(TmpSealDate, letter?.SealDate);
			SetVisible(ImgSelect, isSelected);
			SetVisible(ImgRead, letter != null && letter.IsRead);
			SetVisible(ImgUnRead, letter != null && !letter.IsRead);

			if (BtnWallpaper != null)
			{
				// Disabled without a usable id; OnClicked repeats this check.
				BtnWallpaper.interactable = letter != null && !string.IsNullOrWhiteSpace(mLetterId);
			}
		}

		private void OnDisable()
		{
			mCardMotion.ResetState();
			// Clearing the id makes the next Bind reset the motion even for the same letter.
			mLetterId = string.Empty;
		}

		private void OnClicked()
		{
			if (string.IsNullOrWhiteSpace(mLetterId))
			{
				return;
			}

			mClickCallback?.Invoke(mLetterId);
		}

		protected override void OnBeforeDestroy()
		{
			BtnWallpaper?.onClick.RemoveListener(OnClicked);
			mClickCallback = null;
		}

		private static void SetText(TMP_Text target, string value)
		{
			if (target != null)
			{
				target.text = value ?? string.Empty;
			}
		}

		private static void SetVisible(Graphic target, bool visible)
		{
			if (target == null)
			{
				return;
			}

			if (target.enabled != visible)
			{
				target.enabled = visible;
			}

			// Both the Graphic and its GameObject are toggled, each only when its state differs.
			var gameObject = target.gameObject;
			if (gameObject.activeSelf != visible)
			{
				gameObject.SetActive(visible);
			}
		}

		/// <summary>
		/// Drops the view references; SetText and SetVisible skip null targets afterwards.
		/// </summary>
		public void Clear()
		{
			ImgSelect = null;
			ImgRead = null;
			ImgUnRead = null;
			TmpCity = null;
			TmpDate = null;
			TmpSimpleInfo = null;
			TmpSealDate = null;
			BtnWallpaper = null;
		}
	}
}
