/*
 * Lets the user pick a supported language from a dropdown, preview it with the OK button, and have
 * the preview reverted when the panel closes. OnOpen records the current language. OK sends a
 * PreviewLocalLanguageCommand and snapshots LanguageSystem.SelectionVersion. OnClose sends the
 * recorded language back only when that version is unchanged since the snapshot.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UILanguageTestData : UIPanelData
    {
    }

    /// <summary>
    /// Test panel for previewing a language switch. The previewed language is
    /// restored on close unless another selection happened in the meantime.
    /// </summary>
    public class UILanguageTest : UIPanel
    {
        public const string Name = "UILanguageTest";
        [SerializeField] public TMP_Dropdown DropdownLanguage;
        [SerializeField] public Button BtnOK;

        private UILanguageTestData mPrivateData;

        protected override void OnInit(IUIData uiData = null)
        {
            mData = uiData as UILanguageTestData ?? new UILanguageTestData();
            // The listener is added once in OnInit, not on every open.
            BtnOK?.onClick.AddListener(OnClickBtnOK);
        }

        protected override void OnOpen(IUIData uiData = null)
        {
            mData = uiData as UILanguageTestData ?? mData;
            // The language in effect when the panel opened is the one that OnClose restores.
            mOriginalLanguage = GameApp.Interface.GetModel<SettingModel>().CurrentLanguage.Value;
            // The value stays -1 until OK is pressed, so a close without a preview reverts only if
            // SelectionVersion itself equals -1.
            mPreviewSelectionVersion = -1;
            RefreshLanguageOptions();
        }

        protected override void OnShow()
        {
        }

        protected override void OnHide()
        {
        }

        protected override void OnClose()
        {
            var language = GameApp.Interface.GetSystem<LanguageSystem>();
            // Equal versions mean no other selection came after this panel's last preview, so the
            // preview is reverted. A later selection made elsewhere is left in place.
            if (mPreviewSelectionVersion == language.SelectionVersion)
            {
                GameApp.Interface.SendCommand(new PreviewLocalLanguageCommand
                {
                    Language = mOriginalLanguage,
                    Completed = (ok, error) =>
                    {
                        if (!ok && !string.IsNullOrEmpty(error))
                        {
                            UnityEngine.Debug.LogError("[LanguageTest] Restore failed: " + error);
                        }
                    }
                });
            }
        }

        private void RefreshLanguageOptions()
        {
            // The list is rebuilt on each open and after each preview, and each dropdown index
            // maps to the same index in this list.
            mLanguageTypes.Clear();
            var supportedLanguages = LanguageCodeMapper.GetSupportedLanguageTypes();
            for (int i = 0; i < supportedLanguages.Count; i++)
            {
                mLanguageTypes.Add(supportedLanguages[i]);
            }
            if (DropdownLanguage == null)
            {
                return;
            }

            int currentIndex = mLanguageTypes.IndexOf(GameApp.Interface.GetModel<SettingModel>().CurrentLanguage.Value);
            // If the current language is not in the list, the first entry is selected.
            if (currentIndex < 0)
            {
                currentIndex = 0;
            }

            var options = new List<TMP_Dropdown.OptionData>();
            for (int i = 0; i < mLanguageTypes.Count; i++)
            {
                options.Add(new TMP_Dropdown.OptionData(GetLanguageDisplayName(mLanguageTypes[i])));
            }
            DropdownLanguage.ClearOptions();
            DropdownLanguage.AddOptions(options);
            // Set without notify, so the dropdown raises no value-changed event while it is being
            // filled.
            DropdownLanguage.SetValueWithoutNotify(currentIndex);
            DropdownLanguage.RefreshShownValue();
            if (BtnOK != null)
            {
                // OK is disabled when no language is supported.
                BtnOK.interactable = mLanguageTypes.Count > 0;
            }
        }

        private void OnClickBtnOK()
        {
            if (DropdownLanguage == null || mLanguageTypes.Count == 0)
            {
                return;
            }

            // Clamped into the list range, so with three languages a value of 5 picks index 2.
            int selectedIndex = Mathf.Clamp(DropdownLanguage.value, 0, mLanguageTypes.Count - 1);
            // OK stays disabled until the command's callback runs, so a second preview cannot
            // start in the meantime.
            BtnOK.interactable = false;
            GameApp.Interface.SendCommand(new PreviewLocalLanguageCommand
            {
                Language = mLanguageTypes[selectedIndex],
                Completed = (success, error) =>
                {
                    // The callback can arrive after the panel has been destroyed, and Unity's
                    // overloaded null check on this catches that case.
                    if (this == null)
                    {
                        return;
                    }
                    BtnOK.interactable = true;
                    // Any error text is logged as a warning, whatever the success flag says, and
                    // the options are refreshed either way.
                    if (!string.IsNullOrEmpty(error))
                    {
                        UnityEngine.Debug.LogWarning("[LanguageTest] " + error);
                    }
                    RefreshLanguageOptions();
                }
            });
            // The snapshot is taken after sending, so a version change made while this preview was
            // sent is included and does not cause a revert on close.
            mPreviewSelectionVersion = GameApp.Interface.GetSystem<LanguageSystem>().SelectionVersion;
        }

        private static string GetLanguageDisplayName(LanguageType languageType)
        {
            switch (languageType)
            {
                case LanguageType.Chinese: return "Chinese (cn)";
                case LanguageType.English: return "English (en)";
                case LanguageType.Japanese: return "Japanese (ja)";
                case LanguageType.Korean: return "Korean (ko)";
                case LanguageType.German: return "German (de)";
                case LanguageType.French: return "French (fr)";
                case LanguageType.Spanish: return "Spanish (es)";
                case LanguageType.PortugueseBrazil: return "Portuguese - Brazil (pt_br)";
                case LanguageType.Russian: return "Russian (ru)";
                // Languages without a case here show their enum name.
                default: return languageType.ToString();
            }
        }

        protected override void ClearUIComponents()
        {
            DropdownLanguage = null;
            BtnOK = null;

            mData = null;
        }

        public UILanguageTestData Data => mData;

        private UILanguageTestData mData
        {
            // Never returns null, so reads after ClearUIComponents create fresh empty data.
            get => mPrivateData ??= new UILanguageTestData();
            set
            {
                mUIData = value;
                mPrivateData = value;
            }
        }

        private readonly List<LanguageType> mLanguageTypes = new List<LanguageType>();
        private LanguageType mOriginalLanguage;
        private int mPreviewSelectionVersion = -1;
    }
}
