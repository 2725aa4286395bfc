/*
 * Edits a duration as hour, minute and second fields, each with step buttons, plus a guarded start
 * button that invokes the callback passed to Initialize. Every read goes through
 * ReadNormalizedInputs. It parses the three fields, folds them into total seconds clamped to
 * 0..99:59:59, splits that total back into units and writes the results to the fields, so an
 * out-of-range unit carries into higher units or is capped. Step buttons read the normalized
 * values, step them with carry or borrow, and write them back. Initialize and Deinitialize pair as
 * a bind and unbind cycle. All writes use SetTextWithoutNotify, so value-changed listeners are not
 * retriggered.
 */
using System;
using Newtonsoft.Json;
using QFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UIPomodoroPanel_TimerPart : ViewController, IController
    {
        #region Constants

        /// <summary>
        /// This cap also sets the character limit of all three fields to two digits, which fits 59
        /// as well.
        /// </summary>
        private const int MaxHourValue = 99;
        private const int MaxMinuteSecondValue = 59;
        private const int SecondsPerMinute = 60;
        private const int SecondsPerHour = 60 * 60;
        /// <summary>
        /// 99 * 3600 + 59 * 60 + 59 = 356400 + 3540 + 59 = 359999 seconds, which is 99:59:59.
        /// </summary>
        private const int MaxTotalSeconds = 99 * 60 * 60 + 59 * 60 + 59;

        /// <summary>
        /// Used when the minute field is blank or unparseable; blank hour and second fields fall
        /// back to 0.
        /// </summary>
        private const int DefaultTimerMinutes = 25;

        #endregion

        #region Fields

        private Action mStartRequested;
        /// <summary>
        /// Keeps repeat Initialize calls from binding the listeners twice.
        /// </summary>
        private bool mInitialized;

        [SerializeField]
        private global::ButtonClickGuard mBtnTimerStartGuard;

        public TMP_InputField InputTimerHour;
        public Button BtnIncreaseHour;
        public Button BtnDecreaseHour;
        public TMP_InputField InputTimerMinute;
        public Button BtnIncreaseMinute;
        public Button BtnDecreaseMinute;
        public TMP_InputField InputTimerSecond;
        public Button BtnIncreaseSecond;
        public Button BtnDecreaseSecond;
        public Button BtnTimerStart;

        #endregion

        #region Public Methods

        /// <summary>
        /// The callback is replaced on every call, but listeners are bound only on the first call
        /// after construction or after Deinitialize. Every call renormalizes the fields.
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
        /// Each read normalizes and rewrites all three fields. Reading Hours, Minutes and Seconds
        /// one after another repeats that work, but after the first pass the values are already
        /// canonical and do not change.
        /// </summary>
        public int Hours
        {
            get
            {
                ReadNormalizedInputs(out var hours, out _, out _);
                return hours;
            }
        }

        public int Minutes
        {
            get
            {
                ReadNormalizedInputs(out _, out var minutes, out _);
                return minutes;
            }
        }

        public int Seconds
        {
            get
            {
                ReadNormalizedInputs(out _, out _, out var seconds);
                return seconds;
            }
        }

        /// <summary>
        /// Always false; nothing in this class switches it.
        /// </summary>
        public bool CountsUp
        {
            get { return false; }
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
        /// Start clicks come through the guard's OnGuardedClick, not BtnTimerStart.onClick.
        /// Unassigned buttons and fields are skipped.
        /// </summary>
        private void BindEvents()
        {
            mBtnTimerStartGuard?.OnGuardedClick.AddListener(OnStartClicked);
            BtnIncreaseHour?.onClick.AddListener(OnIncreaseHourClicked);
            BtnDecreaseHour?.onClick.AddListener(OnDecreaseHourClicked);
            BtnIncreaseMinute?.onClick.AddListener(OnIncreaseMinuteClicked);
            BtnDecreaseMinute?.onClick.AddListener(OnDecreaseMinuteClicked);
            BtnIncreaseSecond?.onClick.AddListener(OnIncreaseSecondClicked);
            BtnDecreaseSecond?.onClick.AddListener(OnDecreaseSecondClicked);
            BindInputEndEdit(InputTimerHour, OnInputEndEdit);
            BindInputEndEdit(InputTimerMinute, OnInputEndEdit);
            BindInputEndEdit(InputTimerSecond, OnInputEndEdit);
            BindInputChanged(InputTimerHour, OnHourInputChanged);
            BindInputChanged(InputTimerMinute, OnMinuteInputChanged);
            BindInputChanged(InputTimerSecond, OnSecondInputChanged);
        }

        private void UnbindEvents()
        {
            mBtnTimerStartGuard?.OnGuardedClick.RemoveListener(OnStartClicked);
            BtnIncreaseHour?.onClick.RemoveListener(OnIncreaseHourClicked);
            BtnDecreaseHour?.onClick.RemoveListener(OnDecreaseHourClicked);
            BtnIncreaseMinute?.onClick.RemoveListener(OnIncreaseMinuteClicked);
            BtnDecreaseMinute?.onClick.RemoveListener(OnDecreaseMinuteClicked);
            BtnIncreaseSecond?.onClick.RemoveListener(OnIncreaseSecondClicked);
            BtnDecreaseSecond?.onClick.RemoveListener(OnDecreaseSecondClicked);
            UnbindInputEndEdit(InputTimerHour, OnInputEndEdit);
            UnbindInputEndEdit(InputTimerMinute, OnInputEndEdit);
            UnbindInputEndEdit(InputTimerSecond, OnInputEndEdit);
            UnbindInputChanged(InputTimerHour, OnHourInputChanged);
            UnbindInputChanged(InputTimerMinute, OnMinuteInputChanged);
            UnbindInputChanged(InputTimerSecond, OnSecondInputChanged);
        }

        private void OnStartClicked()
        {
            mStartRequested?.Invoke();
        }

        /// <summary>
        /// Normalizes the three fields together, so finishing an edit in one field can change the
        /// others through carrying or clamping.
        /// </summary>
        private void OnInputEndEdit(string text)
        {
            ValidateInputs();
        }

        /// <summary>
        /// Caps typed hours at 99 on each keystroke; minute and second typing is capped at 59.
        /// </summary>
        private void OnHourInputChanged(string text)
        {
            NormalizeEditingInput(InputTimerHour, MaxHourValue);
        }

        private void OnMinuteInputChanged(string text)
        {
            NormalizeEditingInput(InputTimerMinute, MaxMinuteSecondValue);
        }

        private void OnSecondInputChanged(string text)
        {
            NormalizeEditingInput(InputTimerSecond, MaxMinuteSecondValue);
        }

        /// <summary>
        /// Stops at 99 and leaves minutes and seconds untouched, so 99:10:05 stays as it is.
        /// </summary>
        private void OnIncreaseHourClicked()
        {
            ReadNormalizedInputs(out var hours, out var minutes, out var seconds);
            if (hours < MaxHourValue)
            {
                hours++;
            }

            SetTimerInputs(hours, minutes, seconds);
        }

        private void OnDecreaseHourClicked()
        {
            ReadNormalizedInputs(out var hours, out var minutes, out var seconds);
            if (hours > 0)
            {
                hours--;
            }

            SetTimerInputs(hours, minutes, seconds);
        }

        /// <summary>
        /// At 59 minutes the step carries into hours: 00:59:30 becomes 01:00:30. At 99:59 nothing
        /// changes.
        /// </summary>
        private void OnIncreaseMinuteClicked()
        {
            ReadNormalizedInputs(out var hours, out var minutes, out var seconds);
            if (minutes < MaxMinuteSecondValue)
            {
                minutes++;
            }
            else if (hours < MaxHourValue)
            {
                hours++;
                minutes = 0;
            }

            SetTimerInputs(hours, minutes, seconds);
        }

        /// <summary>
        /// At 0 minutes the step borrows an hour: 01:00:10 becomes 00:59:10. At 00:00 nothing
        /// changes.
        /// </summary>
        private void OnDecreaseMinuteClicked()
        {
            ReadNormalizedInputs(out var hours, out var minutes, out var seconds);
            if (minutes > 0)
            {
                minutes--;
            }
            else if (hours > 0)
            {
                hours--;
                minutes = MaxMinuteSecondValue;
            }

            SetTimerInputs(hours, minutes, seconds);
        }

        /// <summary>
        /// Carries through both units: 00:59:59 becomes 01:00:00, while 99:59:59 stays at the
        /// maximum.
        /// </summary>
        private void OnIncreaseSecondClicked()
        {
            ReadNormalizedInputs(out var hours, out var minutes, out var seconds);
            if (seconds < MaxMinuteSecondValue)
            {
                seconds++;
            }
            else if (minutes < MaxMinuteSecondValue)
            {
                minutes++;
                seconds = 0;
            }
            else if (hours < MaxHourValue)
            {
                hours++;
                minutes = 0;
                seconds = 0;
            }

            SetTimerInputs(hours, minutes, seconds);
        }

        /// <summary>
        /// Borrows through both units: 01:00:00 becomes 00:59:59, while 00:00:00 stays at zero.
        /// </summary>
        private void OnDecreaseSecondClicked()
        {
            ReadNormalizedInputs(out var hours, out var minutes, out var seconds);
            if (seconds > 0)
            {
                seconds--;
            }
            else if (minutes > 0)
            {
                minutes--;
                seconds = MaxMinuteSecondValue;
            }
            else if (hours > 0)
            {
                hours--;
                minutes = MaxMinuteSecondValue;
                seconds = MaxMinuteSecondValue;
            }

            SetTimerInputs(hours, minutes, seconds);
        }

        #endregion

        #region TMP Input Helpers

        /// <summary>
        /// Blank fields become 0, 25 and 0 without leading zeros. The read that follows is called
        /// only to normalize and rewrite the fields.
        /// </summary>
        private void ValidateInputs()
        {
            ConfigureIntegerInput(InputTimerHour, 0);
            ConfigureIntegerInput(InputTimerMinute, DefaultTimerMinutes);
            ConfigureIntegerInput(InputTimerSecond, 0);
            ReadNormalizedInputs(out _, out _, out _);
        }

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
        /// Unlike the pomodoro version, the limit here always comes from the hour cap, so every
        /// field takes two digits.
        /// </summary>
        private static void ConfigureIntegerInput(TMP_InputField inputField, int defaultValue)
        {
            if (inputField == null)
            {
                return;
            }

            inputField.contentType = TMP_InputField.ContentType.IntegerNumber;
            inputField.characterLimit = MaxHourValue.ToString().Length;

            if (string.IsNullOrWhiteSpace(inputField.text))
            {
                inputField.SetTextWithoutNotify(defaultValue.ToString());
            }
        }

        /// <summary>
        /// Empty text is left alone so a field can be cleared while typing. Text is rewritten only
        /// when normalizing changed it.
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
        /// Keeps only digits and stops at max once the running value exceeds it. For example, with
        /// max 59, "075" runs 0, 7, 75 and returns "59", and text with no digits returns an empty
        /// string.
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
        /// Splits the clamped total back into units and writes them out. For example, fields "1",
        /// "75" and "0" give 3600 + 4500 = 8100 seconds, which is 2 hours, 15 minutes and 0
        /// seconds.
        /// </summary>
        private void ReadNormalizedInputs(out int hours, out int minutes, out int seconds)
        {
            var totalSeconds = ReadNormalizedTotalSeconds();

            hours = totalSeconds / SecondsPerHour;
            minutes = totalSeconds % SecondsPerHour / SecondsPerMinute;
            seconds = totalSeconds % SecondsPerMinute;

            SetTimerInputs(hours, minutes, seconds);
        }

        /// <summary>
        /// The sum is computed in long so that a large parsed value, such as an hour count near
        /// int.MaxValue times 3600, cannot overflow before clamping. Negative totals become 0, and
        /// anything above 359999 becomes 359999.
        /// </summary>
        private int ReadNormalizedTotalSeconds()
        {
            var hours = ReadInput(InputTimerHour, 0);
            var minutes = ReadInput(InputTimerMinute, DefaultTimerMinutes);
            var seconds = ReadInput(InputTimerSecond, 0);

            var totalSeconds = (long)hours * SecondsPerHour + (long)minutes * SecondsPerMinute + seconds;
            totalSeconds = Math.Max(0, Math.Min(totalSeconds, MaxTotalSeconds));
            return (int)totalSeconds;
        }

        /// <summary>
        /// Each unit is clamped to its own range before writing. Values coming from
        /// ReadNormalizedInputs are already within range, so the clamp only matters for other
        /// callers.
        /// </summary>
        private void SetTimerInputs(int hours, int minutes, int seconds)
        {
            SetInputValue(InputTimerHour, Mathf.Clamp(hours, 0, MaxHourValue));
            SetInputValue(InputTimerMinute, Mathf.Clamp(minutes, 0, MaxMinuteSecondValue));
            SetInputValue(InputTimerSecond, Mathf.Clamp(seconds, 0, MaxMinuteSecondValue));
        }

        /// <summary>
        /// Returns the parsed value without clamping; range limits are applied later to the
        /// combined total.
        /// </summary>
        private static int ReadInput(TMP_InputField inputField, int fallback)
        {
            if (inputField != null && int.TryParse(inputField.text, out var value))
            {
                return value;
            }

            return fallback;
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

        IArchitecture IBelongToArchitecture.GetArchitecture()
        {
            return global::GameApp.Interface;
        }

        #endregion
    }
}
