/*
 * Holds the three settings submenu images and the option buttons inside each: pet language, pet
 * state and interface language. Awake and OnBeforeDestroy are empty, so the buttons get no
 * behaviour from this class.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
	public class UIPanelSetting_SubMenus : UIElement
	{
		[SerializeField] public Image SubMenuPetLanguage;
		/// <summary>
		/// The buttons are ButtonClickGuard components rather than plain Buttons, unlike the other
		/// settings panels.
		/// </summary>
		[SerializeField] public ButtonClickGuard BtnPetLanguageCN;
		[SerializeField] public ButtonClickGuard BtnPetLanguageEn;
		[SerializeField] public Image SubMenuPetState;
		[SerializeField] public ButtonClickGuard BtnStateNormal;
		[SerializeField] public ButtonClickGuard BtnStateBusy;
		[SerializeField] public ButtonClickGuard BtnStateInteract;
		[SerializeField] public Image SubMenuInterfaceLanguage;
		[SerializeField] public ButtonClickGuard BtnInterfaceLanguageCN;
		[SerializeField] public ButtonClickGuard BtnInterfaceLanguageEn;
		[SerializeField] public ButtonClickGuard BtnInterfaceLanguageJa;

		private void Awake()
		{

		}

		protected override void OnBeforeDestroy()
		{
		}

		/// <summary>
		/// Nulls each submenu and its buttons, grouped per submenu with interface language first.
		/// It neither removes handlers nor hides the menus.
		/// </summary>
		public void Clear()
		{
			SubMenuInterfaceLanguage = null;
			BtnInterfaceLanguageCN = null;
			BtnInterfaceLanguageEn = null;
			BtnInterfaceLanguageJa = null;

			SubMenuPetLanguage = null;
			BtnPetLanguageCN = null;
			BtnPetLanguageEn = null;

			SubMenuPetState = null;
			BtnStateNormal = null;
			BtnStateBusy = null;
			BtnStateInteract = null;
		}

		public override string ComponentName
		{
			get { return "UIPanelSetting_SubMenus";}
		}
	}
}
