/*
 * Drives one place card in a travel handbook list and turns archive and travel-tips records into
 * the place data the card shows. Bind stores the place and its callbacks, binds the texts through
 * a BusinessTextBindings instance and loads the landscape from a local sprite or a remote image.
 * Button clicks only report the place back through the stored callbacks. LateUpdate resizes the
 * tag and recommended-month badges every frame from the current text widths.
 * TravelArchivePresentation builds countries and place data, packing month lists into ranges with
 * FormatMonths.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
	public class UIPanelTravelHandbookPlaceItem : MonoBehaviour
	{
		[SerializeField] private TMP_Text mLocation;
		[SerializeField] private TMP_Text mTitle;
		[SerializeField] private TMP_Text mDescription;
		[SerializeField] private TMP_Text mTag;
		[SerializeField] private TMP_Text mRecommendedMonths;
		[SerializeField] private TMP_Text mRecommendedLabel;
		[SerializeField] private RectTransform mRecommendedBackground;
		[SerializeField] private RectTransform mTagBackground;
		[SerializeField] private Image mLandscape;
		[SerializeField] private Image mBookmark;
		[SerializeField] private RemoteImageBinder mRemoteImage;
		[SerializeField] private AspectRatioFitter mLandscapeAspect;
		[SerializeField] private Sprite mBookmarked;
		[SerializeField] private Sprite mNotBookmarked;
		[SerializeField] private Button mBookmarkButton;
		[SerializeField] private Button mOpenButton;
		[SerializeField] private ObviTroInteractionMotion mOpenMotion;
		[SerializeField] private ObviTroInteractionMotion mBookmarkMotion;
		[SerializeField] private string mCityTipsTag = "旅行贴士";
		private readonly BusinessTextBindings mBusinessTexts = new BusinessTextBindings();
		/// <summary>
		/// mPlace is compared by reference in Bind to decide whether the motions reset;
		/// mNeutralPlaceholder is created in Awake and destroyed in OnDestroy.
		/// </summary>
		private Action<TravelHandbookPlaceData> mOpenDetail; private TravelHandbookPlaceData mPlace; private Action<TravelHandbookPlaceData, bool> mBookmarkChanged; private bool mCanBookmark; private Sprite mNeutralPlaceholder;
		private void OnDisable() => mBusinessTexts.Disable();
		private void OnEnable() => mBusinessTexts.Enable();
		private void LateUpdate()
		{
			if (mTagBackground != null && mTag != null)
			{
				// The limit is the bookmark button's left edge, minus a 16 unit gap, measured from
				// the tag background's position.
				float maxWidth = mBookmarkButton.transform.localPosition.x + ((RectTransform)mBookmarkButton.transform).rect.xMin - mTagBackground.localPosition.x - 16f;
				// Preferred text width plus 12 padding, kept between 117 and maxWidth; the Max
				// stops the upper bound from dropping below 117 when the button is close. For
				// example, text 80 gives 117, and text 300 with maxWidth 200 gives 200.
				float width = Mathf.Clamp(mTag.GetPreferredValues(mTag.text, float.PositiveInfinity, float.PositiveInfinity).x + 12f, 117f, Mathf.Max(117f, maxWidth));
				mTagBackground.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
				mTag.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width - 12f);
			}
			if (mRecommendedLabel == null || mRecommendedBackground == null)
			{
				return;
			}
			float labelWidth = Mathf.Max(85f, mRecommendedLabel.preferredWidth);
			float monthsWidth = Mathf.Max(119f, mRecommendedMonths.preferredWidth);
			// 26 left padding, label, 8 gap, months, 10 right padding; the minimum widths 85 and
			// 119 give 248.
			float recommendedWidth = 26f + labelWidth + 8f + monthsWidth + 10f;
			RectTransform background = mRecommendedBackground;
			// The right edge is read before resizing so the background can be moved back and grow
			// leftward whatever its pivot.
			float backgroundRight = background.localPosition.x + background.rect.xMax;
			background.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, recommendedWidth);
			Vector3 position = background.localPosition;
			position.x = backgroundRight - background.rect.xMax;
			background.localPosition = position;
			// The label starts 26 in from the new left edge, and the months end 10 in from the
			// fixed right edge.
			PositionRecommendedText(mRecommendedLabel, backgroundRight - recommendedWidth + 26f, labelWidth);
			PositionRecommendedText(mRecommendedMonths, backgroundRight - 10f - monthsWidth, monthsWidth);
		}
		private static void PositionRecommendedText(TMP_Text text, float left, float width)
		{
			RectTransform rect = text.rectTransform;
			rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
			Vector3 position = rect.localPosition;
			// Places the rect's left edge at left, whatever its pivot.
			position.x = left - rect.rect.xMin;
			rect.localPosition = position;
		}
		void Awake()
		{
			mBookmarkButton.onClick.AddListener(ToggleBookmark); mOpenButton.onClick.AddListener(OpenDetail);
			// One gray sprite per item, shown when the bound data has no Landscape sprite.
			Texture2D placeholder = Texture2D.grayTexture;
			mNeutralPlaceholder = Sprite.Create(placeholder, new Rect(0, 0, placeholder.width, placeholder.height), new Vector2(0.5f, 0.5f));
		}
		void OnDestroy()
		{
			mBookmarkButton.onClick.RemoveListener(ToggleBookmark); mOpenButton.onClick.RemoveListener(OpenDetail);
			if (mNeutralPlaceholder != null) Destroy(mNeutralPlaceholder);
		}
		void OpenDetail() { if (mPlace != null) mOpenDetail?.Invoke(mPlace); }
		/// <summary>
		/// The item does not flip IsBookmarked itself; it passes the requested state, and the
		/// caller must update the data and call RefreshBookmark.
		/// </summary>
		void ToggleBookmark() { if (mPlace == null || !mCanBookmark) return; mBookmarkChanged?.Invoke(mPlace, !mPlace.IsBookmarked); }
		public void RefreshBookmark() { if (mPlace != null) mBookmark.sprite = mPlace.IsBookmarked ? mBookmarked : mNotBookmarked; }
		public void Bind(TravelHandbookPlaceData data, Action<TravelHandbookPlaceData, bool> bookmarkChanged = null,
			bool canBookmark = true, Action<TravelHandbookPlaceData> openDetail = null)
		{
			// Motions reset only when a different place object is bound, so rebinding the same
			// instance keeps their state.
			if (!ReferenceEquals(mPlace, data))
			{
				mOpenMotion.ResetState();
				mBookmarkMotion.ResetState();
			}
			mPlace = data; mOpenDetail = openDetail; mBookmarkChanged = bookmarkChanged; mCanBookmark = canBookmark;
			mBookmarkButton.interactable = canBookmark;
			// Rich text is off so data text shows literally instead of being read as tags.
			mLocation.richText = mTitle.richText = mDescription.richText = mTag.richText = mRecommendedMonths.richText = false;
			mBusinessTexts.BindComputed(mLocation, t => {
				// Without a city name or id the raw Location is shown; otherwise the text is city,
				// then " · " and the country when there is one.
				if (string.IsNullOrEmpty(data.CityNameId) && string.IsNullOrEmpty(data.CityName))
				{
					return data.Location ?? string.Empty;
				}
				string city = TravelCityNameFormatter.Format(t.Text(data.CityNameId, data.CityName), t.Text(data.ProvinceNameId, data.ProvinceName));
				string country = t.Text(data.CountryNameId, data.CountryName);
				return string.IsNullOrEmpty(country) ? city : city + " · " + country;
			});
			mBusinessTexts.Bind(mTitle, data.TitleId, data.Title);
			mBusinessTexts.Bind(mDescription, data.DescriptionId, data.Description);
			mBusinessTexts.BindComputed(mTag, t => {
				// City tips use the localized tips label, with mCityTipsTag as the fallback; any
				// leading '#' is stripped and one is added, so "#Beach" and "Beach" both show
				// "#Beach".
				string value = data.IsCityTips ? LanKit.GetLan("travel.tipsTag", mCityTipsTag) : t.Text(data.TagId, data.Tag);
				return string.IsNullOrEmpty(value) ? string.Empty : "#" + value.TrimStart('#');
			});
			mRecommendedMonths.text = data.RecommendedMonths ?? string.Empty;
			RefreshBookmark();
			// Clears the previous remote image before this item shows new data.
			mRemoteImage.Clear();
			Sprite placeholder = data.Landscape != null ? data.Landscape : mNeutralPlaceholder;
			mLandscape.sprite = placeholder;
			mLandscape.enabled = placeholder != null;
			// The placeholder's ratio holds until the remote callback replaces it with the loaded
			// sprite's ratio.
			mLandscapeAspect.aspectRatio = placeholder.rect.width / placeholder.rect.height;
			// A remote load starts only with a non-empty URL; the placeholder stays visible while
			// it loads.
			if (data.RemoteLandscape != null && !string.IsNullOrEmpty(data.RemoteLandscape.url))
			{
				mLandscape.enabled = true;
				mRemoteImage.SetPlaceholderSprites(placeholder);
				mRemoteImage.SetImage(data.RemoteLandscape, sprite =>
				{
					mLandscapeAspect.aspectRatio = sprite.rect.width / sprite.rect.height;
				});
			}
		}
	}
	public static class TravelArchivePresentation
	{
		public static TravelHandbookCountry[] ToCountries(System.Collections.Generic.List<TravelArchiveCountryDto> countries)
		{
			// Maps each country and its cities one to one, keeping their order.
			return countries.ConvertAll(country => new TravelHandbookCountry
			{
				Id = country.CountryId,
				Name = country.CountryName,
				NameId = country.CountryNameId,
				Cities = country.Cities.ConvertAll(city => new TravelHandbookCity
				{
					Id = city.CityId,
					Name = city.CityName,
					ProvinceName = city.ProvinceName,
					NameId = city.CityNameId,
					ProvinceNameId = city.ProvinceNameId
				}).ToArray()
			}).ToArray();
		}
		/// <summary>
		/// Feeling becomes Description and SpotName becomes Tag; months are formatted in the order
		/// given, with no sorting.
		/// </summary>
		public static TravelHandbookPlaceData ToPlace(TravelArchiveSpotDto spot,Sprite placeholder)
		{
			return new TravelHandbookPlaceData
			{
				Id = spot.SpotId, CountryId=spot.CountryId, CityId = spot.CityId, CityNameId=spot.CityNameId,
				ProvinceNameId=spot.ProvinceNameId, CountryNameId=spot.CountryNameId, TitleId=spot.TitleId, DescriptionId=spot.FeelingId,
				DetailDescriptionId=spot.DetailDescriptionId, TagId=spot.SpotNameId, CityName=spot.CityName, ProvinceName=spot.ProvinceName,
				CountryName=spot.CountryName,
				Title = spot.Title, Description = spot.Feeling,
				DetailDescription = spot.DetailDescription ?? string.Empty, Tag = spot.SpotName,
				RecommendedMonths = FormatMonths(spot.RecommendedMonths),
				IsBookmarked = spot.IsPinned, RemoteLandscape = spot.Image, Landscape = placeholder,
				DetailImages = spot.DetailImages
			};
		}
		/// <summary>
		/// Tips cities use the city name as title and set IsCityTips so the card shows the tips
		/// tag.
		/// </summary>
		public static TravelHandbookPlaceData ToPlace(TravelTipsCityDto city, Sprite placeholder)
		{
			// The months are copied before sorting, so the record's own list is not reordered.
			var months = new System.Collections.Generic.List<int>(city.RecommendedMonths);
			months.Sort();
			return new TravelHandbookPlaceData
			{
				Id=city.CityId,CountryId=city.CountryId,CityId=city.CityId,CityName=city.CityName,ProvinceName=city.ProvinceName,CountryName=city.CountryName,
				CityNameId=city.CityNameId,ProvinceNameId=city.ProvinceNameId,CountryNameId=city.CountryNameId,Title=city.CityName,TitleId=city.CityNameId,
				RecommendedMonths=FormatMonths(months),IsBookmarked=city.IsPinned,RemoteLandscape=city.Image,Landscape=placeholder,
				DetailImages=city.DetailImages,IsCityTips=true
			};
		}
		/// <summary>
		/// Empty input gives an empty string.
		/// </summary>
		public static string FormatMonths(System.Collections.Generic.IReadOnlyList<int> months)
		{
			var ranges = new System.Collections.Generic.List<string>();
			for (int index = 0; index < months.Count; index++)
			{
				// Runs of consecutive ascending months become one range: [1,2,3,5,7,8] gives "1—3
				// 5 7—8". Unsorted input splits runs, and [3,3,4] gives "3 3—4".
				int start = months[index], end = start;
				while (index + 1 < months.Count && months[index + 1] == end + 1) end = months[++index];
				ranges.Add(start == end ? start.ToString() : start + "—" + end);
			}
			return string.Join(" ", ranges);
		}
	}
}
