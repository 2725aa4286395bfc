/*
 * Panel data carrying a reference to the previously shown panel.
 */
namespace QFramework.Example
{
	public class UIPanelFootprintData : UIPanelData
	{
		public UIPanel PreviousPanel;
	}
}
