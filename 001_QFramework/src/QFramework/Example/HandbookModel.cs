/*
 * Serializable travel-handbook data shapes: a month entry with text and sprites, a city, and a
 * country that holds an array of cities. Most display names have a matching Id string field next
 * to them.
 */
using System;
using UnityEngine;

namespace QFramework.Example
{
	[Serializable]
	public class TravelHandbookMonth
	{
		public string Acronym;
		public string EnglishName;
		public string Description;
		public string DescriptionId;

		public Sprite DescriptionSprite;
		public Sprite SeasonIcon;
	}

	[Serializable]
	public class TravelHandbookCity
	{
		public string Id;
		public string Name;
		public string ProvinceName;
		public string NameId;
		public string ProvinceNameId;
	}

	[Serializable]
	public class TravelHandbookCountry
	{
		public string Id;
		public string Name;
		public string NameId;
		/// <summary>
		/// Starts as an empty array rather than null, so a country built without cities can still
		/// be looped over.
		/// </summary>
		public TravelHandbookCity[] Cities = Array.Empty<TravelHandbookCity>();
	}
}
