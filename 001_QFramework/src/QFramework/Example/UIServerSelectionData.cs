/*
 * Open data holding a callback that receives the selected AIServerEndpointConfig.
 */
using System;

namespace QFramework.Example
{
	public class UIServerSelectionData : UIPanelData
	{
		public Action<AIServerEndpointConfig> OnSelected;
	}
}
