/*
 * Panel data holding a UIPanel reference in PreviousPanel.
 */
namespace QFramework.Example
{
	public class UIPanelGameMailData : UIPanelData
	{
		public UIPanel PreviousPanel;
	}
}
