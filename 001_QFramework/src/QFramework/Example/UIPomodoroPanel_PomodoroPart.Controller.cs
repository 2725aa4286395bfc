/*
 * Drives three integer fields (stage count, work minutes and rest minutes), each with plus and
 * minus buttons, plus a guarded start button that invokes the callback passed to Initialize.
 * Initialize adds the listeners only once per initialized period and revalidates the fields on
 * every call. Deinitialize removes the listeners and drops the callback, so the two calls must
 * pair. While the user types, NormalizeEditingInput keeps only digits and caps the value at the
 * field's maximum. Ending an edit, pressing a step button or reading a property clamps each value
 * into its range and writes it back with SetTextWithoutNotify, so the value-changed listeners do
 * not fire again.
 */
using System;
using Newtonsoft.Json;
using QFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UIPomodoroPanel_PomodoroPart : ViewController, IController
    {
        #region Constants

        /// <summary>
        /// ConfigureIntegerInput also uses this cap to set the character limit of the minute fields
        /// to three digits.
        /// </summary>
        private const int MaxMinuteValue = 999;
        /// <summary>
        /// Being a single digit, this cap makes the stage field accept only one character.
        /// </summary>
        private const int MaxStageCount = 9;

        private const int DefaultWorkMinutes = 25;
        private const int DefaultRestMinutes = 5;
        private const int DefaultStageCount = 4;

        #endregion

        #region Fields

        /// <summary>
        /// Replaced on every Initialize call, including repeat calls, and cleared by Deinitialize,
        /// so the latest caller receives start requests.
        /// </summary>
        private Action mStartRequested;
        /// <summary>
        /// Keeps repeat Initialize calls from adding each listener a second time.
        /// </summary>
        private bool mInitialized;

        [SerializeField]
        private global::ButtonClickGuard mBtnPomodoroStartGuard;

        public TMP_InputField InputStageCount;
        public Button BtnDecreaseStage;
        public Button BtnIncreaseStage;
        public TMP_InputField InputWorkTime;
        public Button BtnIncreaseWork;
        public Button BtnDecreaseWork;
        public TMP_InputField InputRestTime;
        public Button BtnIncreaseRest;
        public Button BtnDecreaseRest;
        public Button BtnPomodoroStart;

        #endregion

        #region Public Methods

        /// <summary>
        /// On a repeat call, only the callback and the field values are refreshed. Listeners are
        /// added again only after Deinitialize has reset the flag.
        /// </summary>
        public void Initialize(Action startRequested)
        {
            mStartRequested = startRequested;

            if (mInitialized)
            {
                ValidateInputs();
                return;
            }

            mInitialized = true;
            BindEvents();
            ValidateInputs();
        }

        /// <summary>
        /// Does nothing unless initialized, so extra calls are harmless. A later Initialize binds
        /// everything again.
        /// </summary>
        public void Deinitialize()
        {
            if (!mInitialized)
            {
                return;
            }

            mInitialized = false;
            UnbindEvents();
            mStartRequested = null;
        }

        /// <summary>
        /// Reading has a side effect: the field text is rewritten with the clamped value. For
        /// example, "0" returns 1 and shows "1", and an empty or unparseable field returns 25 and
        /// shows "25".
        /// </summary>
        public int WorkMinutes
        {
            get { return ReadClampedInput(InputWorkTime, DefaultWorkMinutes, 1, MaxMinuteValue); }
        }

        public int RestMinutes
        {
            get { return ReadClampedInput(InputRestTime, DefaultRestMinutes, 1, MaxMinuteValue); }
        }

        public int StageCount
        {
            // Clamped to 1..9. An empty field yields the default of 4, and "0" becomes 1.
            get { return ReadClampedInput(InputStageCount, DefaultStageCount, 1, MaxStageCount); }
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        #endregion

        #region Event Binding

        /// <summary>
        /// Start clicks arrive through the guard's OnGuardedClick; BtnPomodoroStart.onClick gets no
        /// listener here. The null-conditional calls skip any unassigned button.
        /// </summary>
        private void BindEvents()
        {
            mBtnPomodoroStartGuard?.OnGuardedClick.AddListener(OnStartClicked);
            BtnIncreaseStage?.onClick.AddListener(OnIncreaseStageClicked);
            BtnDecreaseStage?.onClick.AddListener(OnDecreaseStageClicked);
            BtnIncreaseWork?.onClick.AddListener(OnIncreaseWorkClicked);
            BtnDecreaseWork?.onClick.AddListener(OnDecreaseWorkClicked);
            BtnIncreaseRest?.onClick.AddListener(OnIncreaseRestClicked);
            BtnDecreaseRest?.onClick.AddListener(OnDecreaseRestClicked);
            BindInputEndEdit(InputWorkTime, OnInputEndEdit);
            BindInputEndEdit(InputRestTime, OnInputEndEdit);
            BindInputEndEdit(InputStageCount, OnInputEndEdit);
            BindInputChanged(InputWorkTime, OnWorkInputChanged);
            BindInputChanged(InputRestTime, OnRestInputChanged);
            BindInputChanged(InputStageCount, OnStageInputChanged);
        }

        /// <summary>
        /// Removes exactly the listeners BindEvents added, field by field, so a later BindEvents
        /// does not stack duplicates.
        /// </summary>
        private void UnbindEvents()
        {
            mBtnPomodoroStartGuard?.OnGuardedClick.RemoveListener(OnStartClicked);
            BtnIncreaseStage?.onClick.RemoveListener(OnIncreaseStageClicked);
            BtnDecreaseStage?.onClick.RemoveListener(OnDecreaseStageClicked);
            BtnIncreaseWork?.onClick.RemoveListener(OnIncreaseWorkClicked);
            BtnDecreaseWork?.onClick.RemoveListener(OnDecreaseWorkClicked);
            BtnIncreaseRest?.onClick.RemoveListener(OnIncreaseRestClicked);
            BtnDecreaseRest?.onClick.RemoveListener(OnDecreaseRestClicked);
            UnbindInputEndEdit(InputWorkTime, OnInputEndEdit);
            UnbindInputEndEdit(InputRestTime, OnInputEndEdit);
            UnbindInputEndEdit(InputStageCount, OnInputEndEdit);
            UnbindInputChanged(InputWorkTime, OnWorkInputChanged);
            UnbindInputChanged(InputRestTime, OnRestInputChanged);
            UnbindInputChanged(InputStageCount, OnStageInputChanged);
        }

        private void OnStartClicked()
        {
            mStartRequested?.Invoke();
        }

        /// <summary>
        /// Revalidates all three fields, not only the one that finished editing.
        /// </summary>
        private void OnInputEndEdit(string text)
        {
            ValidateInputs();
        }

        /// <summary>
        /// Runs on every keystroke and caps the work value at 999 as it is typed.
        /// </summary>
        private void OnWorkInputChanged(string text)
        {
            NormalizeEditingInput(InputWorkTime, MaxMinuteValue);
        }

        private void OnRestInputChanged(string text)
        {
            NormalizeEditingInput(InputRestTime, MaxMinuteValue);
        }

        private void OnStageInputChanged(string text)
        {
            NormalizeEditingInput(InputStageCount, MaxStageCount);
        }

        private void OnIncreaseStageClicked()
        {
            AdjustInput(InputStageCount, 1, DefaultStageCount, 1, MaxStageCount);
        }

        private void OnDecreaseStageClicked()
        {
            AdjustInput(InputStageCount, -1, DefaultStageCount, 1, MaxStageCount);
        }

        private void OnIncreaseWorkClicked()
        {
            AdjustInput(InputWorkTime, 1, DefaultWorkMinutes, 1, MaxMinuteValue);
        }

        private void OnDecreaseWorkClicked()
        {
            AdjustInput(InputWorkTime, -1, DefaultWorkMinutes, 1, MaxMinuteValue);
        }

        private void OnIncreaseRestClicked()
        {
            AdjustInput(InputRestTime, 1, DefaultRestMinutes, 1, MaxMinuteValue);
        }

        private void OnDecreaseRestClicked()
        {
            AdjustInput(InputRestTime, -1, DefaultRestMinutes, 1, MaxMinuteValue);
        }

        #endregion

        #region Input Helpers

        /// <summary>
        /// Configuring comes first, so blank fields receive their defaults before clamping. The
        /// read results are discarded; each read is called only for its side effect of writing
        /// clamped text back into the field.
        /// </summary>
        private void ValidateInputs()
        {
            ConfigureIntegerInput(InputWorkTime, DefaultWorkMinutes, MaxMinuteValue);
            ConfigureIntegerInput(InputRestTime, DefaultRestMinutes, MaxMinuteValue);
            ConfigureIntegerInput(InputStageCount, DefaultStageCount, MaxStageCount);
            ReadClampedInput(InputWorkTime, DefaultWorkMinutes, 1, MaxMinuteValue);
            ReadClampedInput(InputRestTime, DefaultRestMinutes, 1, MaxMinuteValue);
            ReadClampedInput(InputStageCount, DefaultStageCount, 1, MaxStageCount);
        }

        /// <summary>
        /// Starts from the clamped current value, so a bad entry is corrected before stepping. For
        /// example, a stage field holding "9" plus 1 gives Clamp(10, 1, 9) = 9, and an empty stage
        /// field reads as 4 and becomes 5.
        /// </summary>
        private static void AdjustInput(TMP_InputField inputField, int delta, int fallback, int min, int max)
        {
            var current = ReadClampedInput(inputField, fallback, min, max);
            SetInputValue(inputField, Mathf.Clamp(current + delta, min, max));
        }

        /// <summary>
        /// Field-level null checks here mirror the null-conditional button bindings, so partially
        /// wired prefabs still bind what they have.
        /// </summary>
        private static void BindInputEndEdit(TMP_InputField inputField, UnityEngine.Events.UnityAction<string> callback)
        {
            if (inputField != null)
            {
                inputField.onEndEdit.AddListener(callback);
            }
        }

        private static void BindInputChanged(TMP_InputField inputField, UnityEngine.Events.UnityAction<string> callback)
        {
            if (inputField != null)
            {
                inputField.onValueChanged.AddListener(callback);
            }
        }

        private static void UnbindInputEndEdit(TMP_InputField inputField, UnityEngine.Events.UnityAction<string> callback)
        {
            if (inputField != null)
            {
                inputField.onEndEdit.RemoveListener(callback);
            }
        }

        private static void UnbindInputChanged(TMP_InputField inputField, UnityEngine.Events.UnityAction<string> callback)
        {
            if (inputField != null)
            {
                inputField.onValueChanged.RemoveListener(callback);
            }
        }

        /// <summary>
        /// The character limit is the digit count of max: 3 for 999 and 1 for 9. Blank or
        /// whitespace text is filled with the default without firing listeners.
        /// </summary>
        private static void ConfigureIntegerInput(TMP_InputField inputField, int defaultValue, int max)
        {
            if (inputField == null)
            {
                return;
            }

            inputField.contentType = TMP_InputField.ContentType.IntegerNumber;
            inputField.characterLimit = max.ToString().Length;

            if (string.IsNullOrWhiteSpace(inputField.text))
            {
                inputField.SetTextWithoutNotify(defaultValue.ToString());
            }
        }

        /// <summary>
        /// Empty text is left alone so the user can clear a field while typing. The text is
        /// rewritten only when normalizing changed it, which avoids needless writes on each
        /// keystroke.
        /// </summary>
        private static void NormalizeEditingInput(TMP_InputField inputField, int max)
        {
            if (inputField == null || string.IsNullOrEmpty(inputField.text))
            {
                return;
            }

            var normalized = NormalizeInputText(inputField.text, max);
            if (!string.Equals(inputField.text, normalized, StringComparison.Ordinal))
            {
                inputField.SetTextWithoutNotify(normalized);
            }
        }

        /// <summary>
        /// Non-digit characters are skipped and digits are accumulated left to right. Accumulation
        /// stops at max as soon as the value exceeds it, which also keeps the total from
        /// overflowing. For example, with max 999, "1234" runs 1, 12, 123, 1234 and returns "999";
        /// "-5" gives "5"; "007" gives "7"; and text with no digits gives an empty string.
        /// </summary>
        private static string NormalizeInputText(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var total = 0;
            var hasDigit = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c < '0' || c > '9')
                {
                    continue;
                }

                hasDigit = true;
                total = total * 10 + (c - '0');
                if (total > max)
                {
                    total = max;
                    break;
                }
            }

            return hasDigit ? total.ToString() : string.Empty;
        }

        /// <summary>
        /// Unparseable text, including empty text, falls back to the default before clamping. For
        /// example, "-3" parses to -3 and is clamped up to 1. The clamped value is always written
        /// back to a non-null field, so reading also repairs the display.
        /// </summary>
        private static int ReadClampedInput(TMP_InputField inputField, int fallback, int min, int max)
        {
            var value = fallback;

            if (inputField != null && int.TryParse(inputField.text, out var parsed))
            {
                value = parsed;
            }

            value = Mathf.Clamp(value, min, max);

            if (inputField != null)
            {
                inputField.SetTextWithoutNotify(value.ToString());
            }

            return value;
        }

        private static void SetInputValue(TMP_InputField inputField, int value)
        {
            if (inputField != null)
            {
                inputField.SetTextWithoutNotify(value.ToString());
            }
        }

        #endregion

        #region Architecture

        /// <summary>
        /// Ties this controller to the GameApp architecture instance.
        /// </summary>
        IArchitecture IBelongToArchitecture.GetArchitecture()
        {
            return global::GameApp.Interface;
        }

        #endregion
    }
}
