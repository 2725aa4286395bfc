/*
 * Fills a dropdown with the displays from PetDisplayModel and sends SelectPetDisplayCommand when
 * the user picks one. OnEnable fetches the model and subscribes to its Changed event and to
 * language changes, and OnDisable undoes both. Each subscription rebuilds the option list through
 * RefreshDisplays. mDisplayIds runs parallel to the dropdown options, so a selected index maps
 * straight to a display id.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
	public class UIPanelSetting_Display : UIElement
	{
		private PetDisplayModel mDisplayModel;
		private IUnRegister mLanguageRegistration;
		/// <summary>
		/// Parallel to the dropdown options: slot 0 holds string.Empty for the first, non-display
		/// option, and each later slot holds the id of the option at the same index.
		/// </summary>
		private readonly List<string> mDisplayIds = new List<string>();

		[SerializeField] public TMP_Dropdown DropdownPetDisplay;
		[SerializeField] public Button BtnSetScale;
		[SerializeField] public Slider SliderSetScale;
		[SerializeField] public TextMeshProUGUI TmpSetScaleProgress;
		[SerializeField] public Button BtnPlayerTop;
		[SerializeField] public Image ImgPlayerTopOff;
		[SerializeField] public Image ImgPlayerTopOn;
		[SerializeField] public Image ImgPlayerTopCheckMark;

		private void Awake()
		{
			// Fails at load when the dropdown is unbound, rather than with a null reference on the
			// first refresh.
			if (DropdownPetDisplay == null)
			{
				throw new System.InvalidOperationException("[Settings] 未绑定宠物显示器选择控件。");
			}

			DropdownPetDisplay.onValueChanged.AddListener(OnDisplaySelected);
		}

		private void OnEnable()
		{
			// In edit mode GameApp is not queried, so the dropdown is left untouched.
			if (!Application.isPlaying)
			{
				return;
			}

			mDisplayModel = GameApp.Interface.GetModel<PetDisplayModel>();
			mDisplayModel.Changed += RefreshDisplays;
			// Both subscriptions come after mDisplayModel is assigned, because RefreshDisplays
			// reads it directly.
			mLanguageRegistration = GameApp.Interface.RegisterEvent<LanguageDisplayChangedEvent>(_ => RefreshDisplays());
			RefreshDisplays();
		}

		private void OnDisable()
		{
			// Removing both subscriptions here means a later OnEnable does not add a second
			// handler.
			mLanguageRegistration?.UnRegister();
			mLanguageRegistration = null;

			if (mDisplayModel != null)
			{
				mDisplayModel.Changed -= RefreshDisplays;
			}
		}

		private void RefreshDisplays()
		{
			// Closes an open list before its options are replaced, and empties the id map so it
			// can be rebuilt in step with the options.
			DropdownPetDisplay.Hide();
			mDisplayIds.Clear();

			var options = new List<string>();
			mDisplayIds.Add(string.Empty);
			options.Add(mDisplayModel.IsSupported
				? LanKit.GetLan("settings.followPrimary")
				: LanKit.GetLan("settings.windowsOnly"));

			int selectedIndex = 0;
			for (var i = 0; i < mDisplayModel.Displays.Count; i++)
			{
				var display = mDisplayModel.Displays[i];
				mDisplayIds.Add(display.Id);
				options.Add(GetDisplayLabel(display.Name, i + 1, display.IsPrimary));
				if (display.Id == mDisplayModel.PreferredId)
				{
					selectedIndex = mDisplayIds.Count - 1;
				}
			}

			// A preferred id that matched no display gets its own entry. Example: PreferredId "B"
			// with Displays [A] leaves selectedIndex 0, so id "B" is appended at index 2 and
			// selected, labelled as a fallback because one display is present.
			if (selectedIndex == 0 && !string.IsNullOrEmpty(mDisplayModel.PreferredId))
			{
				selectedIndex = mDisplayIds.Count;
				mDisplayIds.Add(mDisplayModel.PreferredId);
				options.Add(mDisplayModel.Displays.Count > 0
					? LanKit.GetLan("settings.disconnectedFallback")
					: LanKit.GetLan("settings.disconnectedWaiting"));
			}

			DropdownPetDisplay.ClearOptions();
			DropdownPetDisplay.AddOptions(options);
			// Setting the value without notify keeps a refresh from firing OnDisplaySelected and
			// sending a command.
			DropdownPetDisplay.SetValueWithoutNotify(selectedIndex);
			DropdownPetDisplay.RefreshShownValue();
			// The dropdown only takes input when the platform is supported and at least one
			// display is listed.
			DropdownPetDisplay.interactable = mDisplayModel.IsSupported && mDisplayModel.Displays.Count > 0;
		}

		private static string GetDisplayLabel(string name, int fallbackNumber, bool isPrimary)
		{
			int displayNumber = fallbackNumber;
			// Takes the number from a trailing "(DISPLAYn)" in the name. For "Monitor (DISPLAY2)"
			// the digits between the tag and ')' parse to 2, which is used; with no tag, a
			// non-number or a value of 0 or less, it uses fallbackNumber, the list position plus
			// one.
			int start = string.IsNullOrEmpty(name) ? -1 : name.LastIndexOf("(DISPLAY", System.StringComparison.OrdinalIgnoreCase);
			if (start >= 0)
			{
				start += "(DISPLAY".Length;
				int end = name.IndexOf(')', start);
				if (end > start && int.TryParse(name.Substring(start, end - start), out int parsed) && parsed > 0)
				{
					displayNumber = parsed;
				}
			}

			return LanKit.Format("settings.display", displayNumber)
				+ (isPrimary ? LanKit.GetLan("settings.primarySuffix") : string.Empty);
		}

		private void OnDisplaySelected(int index)
		{
			// Ignores indexes outside the id map, such as the -1 a dropdown may report.
			if (index < 0 || index >= mDisplayIds.Count)
			{
				return;
			}

			GameApp.Interface.SendCommand(new SelectPetDisplayCommand(mDisplayIds[index]));
		}

		protected override void OnBeforeDestroy()
		{
			// Unsubscribing here as well covers destruction without a prior OnDisable; removing a
			// handler that is not attached has no effect.
			if (mDisplayModel != null)
			{
				mDisplayModel.Changed -= RefreshDisplays;
			}
			if (DropdownPetDisplay != null)
			{
				DropdownPetDisplay.onValueChanged.RemoveListener(OnDisplaySelected);
			}
		}

		public void Clear()
		{
			DropdownPetDisplay = null;
			BtnSetScale = null;
			SliderSetScale = null;
			TmpSetScaleProgress = null;
			BtnPlayerTop = null;
			ImgPlayerTopOff = null;
			ImgPlayerTopOn = null;
			ImgPlayerTopCheckMark = null;
		}

		public override string ComponentName => "UIPanelSetting_Display";
	}
}
