/*
 * Carries the loading pop-up's option to blur its background, on by default.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
	public class UIPopUpLoadingData : UIPanelData
	{
		/// <summary>
        /// 是否启用背景模糊
        /// </summary>
        public bool EnableBlur;

		public UIPopUpLoadingData(bool enableBlur = true)
		{
			EnableBlur = enableBlur;
		}
	}
}
