/*
 * Panel data holding the panel referenced as PreviousPanel.
 */
using QFramework;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QFramework.Example
{
	// Generate Id:c3687a54-9dae-4917-acf6-0af26a08dfa4
	public class UIPanelSettingData : UIPanelData
	{
		public UIPanel PreviousPanel;
	}
}
