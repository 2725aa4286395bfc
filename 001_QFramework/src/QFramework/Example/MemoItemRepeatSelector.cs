using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// Memo repeat-type dropdown (Once / Daily / Weekly) with a weekday-toggle row that is
    /// shown only when the Weekly type is chosen.
    ///
    /// Weekday bits: bit 0 = Monday ... bit 6 = Sunday.
    ///
    /// Each owner calls Configure() with a callback that fires after the user changes the type
    /// (including the auto-default weekday) or toggles a weekday, reads RepeatType / Weekdays
    /// to save, and calls ResetDraft() / BindValue() when the bound memo changes.
    /// </summary>
    public sealed class MemoItemRepeatSelector : MonoBehaviour
    {
        [SerializeField] private TMP_Dropdown mTypeDropdown;
        // 7 weekday toggle buttons, Monday first (mask bit = index).
        [SerializeField] private Button[] mWeekdayButtons;
        // Row shown only for Weekly.
        [SerializeField] private GameObject mWeekdaysRow;

        /// <summary>
        /// Kept so OnDestroy can remove the exact delegates added in Configure; a fresh lambda
        /// would not match and could not be removed.
        /// </summary>
        private UnityEngine.Events.UnityAction[] mWeekdayActions;
        /// <summary>
        /// Captured once from the prefab in Configure, because ApplyState later overwrites the
        /// graphic color with transparent for unselected days.
        /// </summary>
        private Color[] mSelectedColors;   // each weekday button's own color
        private Color[] mSelectedTextColors;
        private bool mEditable;
        // int-backed copy of the current repeat type / weekday mask.
        private int mType;
        private int mWeekdays;
        private Action mOnChanged;
        private IUnRegister mLanguageRegistration;

        public MemoRepeatType RepeatType => (MemoRepeatType)mType;
        public int Weekdays => mWeekdays;

        private void OnEnable()
        {
            // Registered on every enable and released in OnDisable, so a disabled selector does
            // not rewrite options in the background.
            mLanguageRegistration = GameApp.Interface.RegisterEvent<LanguageDisplayChangedEvent>(_ => RefreshLanguage());
            RefreshLanguage();
        }

        private void RefreshLanguage()
        {
            // Only a dropdown with exactly the three repeat options is relabelled; any other
            // option count is left untouched.
            if (mTypeDropdown == null || mTypeDropdown.options.Count != 3)
            {
                return;
            }
            // The open option list is closed first, since its labels would not pick up the new
            // text.
            if (mTypeDropdown.IsExpanded)
            {
                mTypeDropdown.Hide();
            }
            mTypeDropdown.options[0].text = "memo.once".GetLan();
            mTypeDropdown.options[1].text = "memo.daily".GetLan();
            mTypeDropdown.options[2].text = "memo.weekly".GetLan();
            mTypeDropdown.RefreshShownValue();
        }

        /// <summary>
        /// Wire the editor callbacks. Safe to call repeatedly (only binds once).
        /// onChanged fires after a user edit of type or weekdays.
        /// </summary>
        public void Configure(Action onChanged)
        {
            mOnChanged = onChanged;
            // Listeners and captured colors are set up only on the first call; later calls just
            // swap the callback.
            if (mWeekdayActions != null)
            {
                return;
            }
            mWeekdayActions = new UnityEngine.Events.UnityAction[mWeekdayButtons.Length];
            var length = mWeekdayButtons.Length;
            mSelectedColors = new Color[length];
            mSelectedTextColors = new Color[length];
            for (int i = 0; i < length; i++)
            {
                Button button = mWeekdayButtons[i];
                // Read before any Refresh has run, so this must stay ahead of the first BindValue
                // or SetEditable that paints the buttons.
                mSelectedColors[i] = button.targetGraphic.color;
                mSelectedTextColors[i] = button.GetComponentInChildren<TMP_Text>(true).color;
            }
            mTypeDropdown.onValueChanged.AddListener(SelectType);
            for (int i = 0; i < mWeekdayButtons.Length; i++)
            {
                int index = i;
                mWeekdayActions[i] = () => ToggleWeekday(index);
                mWeekdayButtons[i].onClick.AddListener(mWeekdayActions[i]);
            }
        }

        private void OnDisable()
        {
            mLanguageRegistration?.UnRegister();
            mLanguageRegistration = null;
            if (mTypeDropdown != null && mTypeDropdown.IsExpanded)
            {
                mTypeDropdown.Hide();
            }
        }

        private void OnDestroy()
        {
            if (mWeekdayActions == null)
            {
                return;
            }
            mTypeDropdown.onValueChanged.RemoveListener(SelectType);
            for (int i = 0; i < mWeekdayButtons.Length; i++)
            {
                mWeekdayButtons[i].onClick.RemoveListener(mWeekdayActions[i]);
            }
            mOnChanged = null;
        }

        private void SelectType(int type)
        {
            // SetValueWithoutNotify in Refresh keeps programmatic changes from reaching here, so
            // this only reacts to real user picks on an editable selector.
            if (!mEditable || mType == type)
            {
                return;
            }
            mType = type;
            // Weekly with no weekday picked yet: default to today.
            if (mType == (int)MemoRepeatType.Weekly && mWeekdays == 0)
            {
                DayOfWeek today = DateTime.Today.DayOfWeek;
                // DayOfWeek counts Sunday as 0, while the mask starts at Monday; shifting by 6
                // modulo 7 maps Sunday 0 to bit 6 and Monday 1 to bit 0, so a Wednesday gives 1 <<
                // 2 = 4.
                mWeekdays = 1 << ((int)today + 6) % 7;
            }
            Refresh();
            mOnChanged?.Invoke();
        }

        private void ToggleWeekday(int index)
        {
            // Toggles are ignored unless the type is Weekly, so a hidden row cannot change the
            // mask.
            if (!mEditable || mType != (int)MemoRepeatType.Weekly)
            {
                return;
            }
            // XOR flips one day; clearing every day leaves a mask of 0 while the type stays
            // Weekly.
            mWeekdays ^= 1 << index;
            Refresh();
            mOnChanged?.Invoke();
        }

        /// <summary>New-item default draft: Once / no weekdays.</summary>
        public void ResetDraft()
        {
            BindValue(MemoRepeatType.Once, 0);
        }

        /// <summary>Bind an existing memo's repeat fields without firing OnChanged.</summary>
        public void BindValue(MemoRepeatType type, int weekdays)
        {
            mType = (int)type;
            // Weekdays are kept even for Once or Daily, so switching back to Weekly restores the
            // saved days instead of defaulting to today.
            mWeekdays = weekdays;
            Refresh();
        }

        public void SetEditable(bool editable)
        {
            mEditable = editable;
            Refresh();
        }

        private void Refresh()
        {
            // Does nothing until Configure has captured the colors that ApplyState indexes.
            if (mWeekdayActions == null)
            {
                return;
            }
            mWeekdaysRow.SetActive(mType == (int)MemoRepeatType.Weekly);
            mTypeDropdown.SetValueWithoutNotify(mType);
            mTypeDropdown.interactable = mEditable;
            if (!mEditable && mTypeDropdown.IsExpanded)
            {
                mTypeDropdown.Hide();
            }
            for (int i = 0; i < mWeekdayButtons.Length; i++)
            {
                ApplyState(mWeekdayButtons[i], (mWeekdays & (1 << i)) != 0, i);
            }
        }

        private void ApplyState(Button button, bool selected, int index)
        {
            button.interactable = mEditable;
            // An unselected day gets a fully transparent background and black text; a selected day
            // gets back the colors captured in Configure.
            button.targetGraphic.color = selected ? mSelectedColors[index] : new Color(1f, 1f, 1f, 0f);
            button.targetGraphic.raycastTarget = mEditable;
            var text = button.GetComponentInChildren<TMP_Text>(true);
            text.color = selected ? mSelectedTextColors[index] : Color.black;
            // The label never takes raycasts, so clicks always reach the button graphic.
            text.raycastTarget = false;
        }
    }
}
