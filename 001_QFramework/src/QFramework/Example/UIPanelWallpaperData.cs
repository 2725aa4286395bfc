/*
 * Panel data that holds the previously shown panel.
 */
using QFramework;

namespace QFramework.Example
{
	public class UIPanelWallpaperData : UIPanelData
	{
		public UIPanel PreviousPanel;
	}
}
