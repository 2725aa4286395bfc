/*
 * Holds the Inspector-bound controls of the behaviour settings panel: toggle rows, volume rows and
 * text-switch rows. It adds no listeners and keeps no state of its own; Awake and OnBeforeDestroy
 * are empty. Clear releases every reference so the component stops holding the scene objects.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
	public class UIPanelSetting_Behavior : UIElement
	{
		/// <summary>
		/// Each toggle row is one button plus Off, On and CheckMark images; this class only stores
		/// them and does not switch between them.
		/// </summary>
		[SerializeField] public Button BtnInteractionSound;
		[SerializeField] public Image ImgInteractionSoundOff;
		[SerializeField] public Image ImgInteractionSoundOn;
		[SerializeField] public Image ImgInteractionSoundCheckMark;
		[SerializeField] public Button BtnVoiceOutput;
		[SerializeField] public Image ImgVoiceOutputOff;
		[SerializeField] public Image ImgVoiceOutputOn;
		[SerializeField] public Image ImgVoiceOutputCheckMark;
		[SerializeField] public Button BtnVoiceKWS;
		[SerializeField] public Image ImgVoiceKwsOff;
		[SerializeField] public Image ImgVoiceKwsOn;
		[SerializeField] public Image ImgVoiceKwsCheckMark;
		[SerializeField] public Button BtnWallpaperVoice;
		[SerializeField] public Image ImgWallpaperVoiceOff;
		[SerializeField] public Image ImgWallpaperVoiceOn;
		[SerializeField] public Image ImgWallpaperVoiceCheckMark;
		/// <summary>
		/// Each volume row is a button, a slider and a text readout; nothing here links the slider
		/// value to the text.
		/// </summary>
		[SerializeField] public Button BtnVoiceVolume;
		[SerializeField] public Slider SliderVoiceVolume;
		[SerializeField] public TextMeshProUGUI TmpVoiceVolumeProgress;
		[SerializeField] public Button BtnClickVoiceVolume;
		[SerializeField] public Slider SliderClickVoiceVolume;
		[SerializeField] public TextMeshProUGUI TmpClickVoiceVolumeProgress;
		[SerializeField] public Button BtnRadioVolume;
		[SerializeField] public Slider SliderRadioVolume;
		[SerializeField] public TextMeshProUGUI TmpRadioVolumeProgress;
		/// <summary>
		/// Each picker row is a button plus a label showing the current choice.
		/// </summary>
		[SerializeField] public Button BtnPetLanguage;
		[SerializeField] public TextMeshProUGUI TmpSwitchLanguage;
		[SerializeField] public Button BtnStateSwitch;
		[SerializeField] public TextMeshProUGUI TmpStateSwitch;
		[SerializeField] public Button BtnInterfaceLanguage;
		[SerializeField] public TextMeshProUGUI TmpInterfaceLanguage;

		private void Awake()
		{

		}

		protected override void OnBeforeDestroy()
		{
		}

		/// <summary>
		/// Sets every serialized field to null, grouped by row in a different order from the
		/// declarations. It does not remove listeners or destroy the objects, so anything
		/// subscribed to these controls stays subscribed.
		/// </summary>
		public void Clear()
		{
			BtnInterfaceLanguage = null;
			TmpInterfaceLanguage = null;

			BtnInteractionSound = null;
			ImgInteractionSoundOff = null;
			ImgInteractionSoundOn = null;
			ImgInteractionSoundCheckMark = null;

			BtnVoiceOutput = null;
			ImgVoiceOutputOff = null;
			ImgVoiceOutputOn = null;
			ImgVoiceOutputCheckMark = null;

			BtnVoiceKWS = null;
			ImgVoiceKwsOff = null;
			ImgVoiceKwsOn = null;
			ImgVoiceKwsCheckMark = null;

			BtnWallpaperVoice = null;
			ImgWallpaperVoiceOff = null;
			ImgWallpaperVoiceOn = null;
			ImgWallpaperVoiceCheckMark = null;

			BtnVoiceVolume = null;
			SliderVoiceVolume = null;
			TmpVoiceVolumeProgress = null;

			BtnClickVoiceVolume = null;
			SliderClickVoiceVolume = null;
			TmpClickVoiceVolumeProgress = null;

			BtnRadioVolume = null;
			SliderRadioVolume = null;
			TmpRadioVolumeProgress = null;

			BtnPetLanguage = null;
			TmpSwitchLanguage = null;

			BtnStateSwitch = null;
			TmpStateSwitch = null;
		}

		public override string ComponentName
		{
			get { return "UIPanelSetting_Behavior";}
		}
	}
}
