/*
 * Serializable destination record pairing text ids with plain text, plus sprites, remote image
 * assets and flags; GetLocationDisplayName builds the location label.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QFramework.Example
{
	/// <summary>
	/// 旅行手册的目的地数据。
	/// </summary>
	[Serializable]
	public class TravelHandbookPlaceData
	{
		public string Id;
		public string CountryId;
		public string CityId;
		public string CityName;
		public string ProvinceName;
		public string CountryName;
		public string CityNameId;
		public string ProvinceNameId;
		public string CountryNameId;
		public string TitleId;
		public string DescriptionId;
		public string DetailDescriptionId;
		public string TagId;
		public string Location;
		public string Title;
		public string Description;
		public string DetailDescription;
		public string Tag;
		public string RecommendedMonths;
		public Sprite Landscape;
		public RemoteImageAsset RemoteLandscape;
		public List<RemoteImageAsset> DetailImages;
		public bool IsBookmarked;
		public bool IsCityTips;

		/// <summary>
		/// Without CityName it returns Location, or empty when that is null; otherwise it returns
		/// the formatted city name, with " · " and CountryName appended when the country is not
		/// blank.
		/// </summary>
		public string GetLocationDisplayName()
		{
			if (string.IsNullOrEmpty(CityName))
				return Location ?? string.Empty;
			var cityName = TravelCityNameFormatter.Format(CityName, ProvinceName);
			return string.IsNullOrWhiteSpace(CountryName) ? cityName : cityName + " · " + CountryName;
		}
	}
}
