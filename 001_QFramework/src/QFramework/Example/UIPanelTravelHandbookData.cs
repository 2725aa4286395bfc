/*
 * Carries the data handed to the travel handbook panel: the panel to return to, the country and
 * place arrays, a month and two callbacks.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QFramework.Example
{
	public class UIPanelTravelHandbookData : UIPanelData
	{
		public UIPanel PreviousPanel;
		public TravelHandbookCountry[] Countries;
		public TravelHandbookPlaceData[] Places;
		public bool UseExampleData;
		/// <summary>
		/// Set from the local clock when the instance is created, so it is 1 to 12 unless a caller
		/// overrides it.
		/// </summary>
		public int Month = DateTime.Now.Month;
		public Action<int, string, string> FilterChanged;
		public Action<TravelHandbookPlaceData, bool> BookmarkChanged;
	}
}
