/*
 * Holds the account settings panel's two Inspector-bound buttons; Clear drops both references,
 * while Awake and OnBeforeDestroy do nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
	public class UIPanelSetting_Account : UIElement
	{
		[SerializeField] public Button BtnAccount;
		[SerializeField] public Button BtnClearHistory;

		private void Awake()
		{

		}

		protected override void OnBeforeDestroy()
		{
		}

		public void Clear()
		{
			BtnAccount = null;
			BtnClearHistory = null;
		}

		public override string ComponentName
		{
			get { return "UIPanelSetting_Account";}
		}
	}
}
