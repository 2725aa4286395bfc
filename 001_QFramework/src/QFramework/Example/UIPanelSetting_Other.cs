/*
 * Holds the three Inspector-bound buttons of the miscellaneous settings panel; Clear nulls them,
 * and no listeners are attached here.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
	public class UIPanelSetting_Other : UIElement
	{
		[SerializeField] public Button BtnFeedBack;
		[SerializeField] public Button BtnLogOut;
		[SerializeField] public Button BtnQuit;

		private void Awake()
		{

		}

		protected override void OnBeforeDestroy()
		{
		}

		public void Clear()
		{
			BtnFeedBack = null;
			BtnLogOut = null;
			BtnQuit = null;
		}

		public override string ComponentName
		{
			get { return "UIPanelSetting_Other";}
		}
	}
}
