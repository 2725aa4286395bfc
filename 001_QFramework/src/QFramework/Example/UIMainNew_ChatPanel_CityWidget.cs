/*
 * Shows a date, a localized weekday with its English abbreviation, weather text and icon,
 * temperature and city on a card, with "--" for any blank field. On enable it subscribes to
 * language changes and asks AIWeatherSystem for current weather. A successful result goes through
 * ApplyWeather, which stores the snapshot and its definition; RefreshLabels then rebuilds every
 * label from that stored state, so a language change needs no new request. mRequestVersion and
 * mRequestPending let one request run at a time, and disabling or destroying the element makes
 * late callbacks do nothing.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using QFramework;
using TMPro;

namespace QFramework.Example
{
    public class UIMainNew_ChatPanel_CityWidget : UIElement, IController
    {
        /// <summary>
        /// Bumped by each request and by InvalidateRequest; a callback applies only if the version
        /// it captured still matches.
        /// </summary>
        private int mRequestVersion;
        /// <summary>
        /// Stops overlapping requests; cleared by the matching callback or by InvalidateRequest.
        /// </summary>
        private bool mRequestPending;
        /// <summary>
        /// Created on the first icon load, reused for later loads and recycled in OnBeforeDestroy.
        /// </summary>
        private ResLoader mWeatherIconLoader;
        /// <summary>
        /// Stays null unless both weekday labels are bound, so RefreshLabels applies it with ?. .
        /// </summary>
        private BilingualLabelLayout mWeekLayout;

        [SerializeField]
        public TextMeshProUGUI TmpDate;

        [SerializeField]
        public TextMeshProUGUI TmpWeek;

        [SerializeField]
        public TextMeshProUGUI TmpWeekEn;

        [SerializeField]
        public Image ImgWeatherIcon;

        [SerializeField]
        public TextMeshProUGUI TmpWeather;

        [SerializeField]
        public TextMeshProUGUI TmpTemper;

        [SerializeField]
        public TextMeshProUGUI TmpCity;

        /// <summary>最近一次成功返回的天气数据。</summary>
        public AIWeatherCurrentData CurrentWeather { get; private set; }

        /// <summary>最近一次成功返回的天气类型定义。</summary>
        public AIWeatherDefinition CurrentWeatherDefinition { get; private set; }

        /// <summary>当前天气的中文描述。</summary>
        public string CurrentWeatherDescription =>
            CurrentWeatherDefinition?.des ?? string.Empty;

        /// <summary>当前天气请求仍在等待返回。</summary>
        public bool IsRequestPending => mRequestPending;

        /// <summary>最近一次天气请求失败时的错误文本。</summary>
        public string LastError { get; private set; }

        void Awake()
        {
            if (TmpWeek != null && TmpWeekEn != null)
            {
                mWeekLayout = new BilingualLabelLayout(
                    TmpWeek, TmpWeekEn, true);
            }
            // Starting from null puts every label at "--" and hides the icon until a result
            // arrives.
            ApplyWeather(null);
        }

        void OnEnable()
        {
            // Paired with the UnRegisterEvent in OnDisable, so the handler is only subscribed
            // while enabled.
            this.RegisterEvent<LanguageDisplayChangedEvent>(OnLanguageChanged);
            RefreshLabels();
            RefreshWeather();
        }

        void OnLanguageChanged(LanguageDisplayChangedEvent _)
        {
            RefreshLabels();
        }

        /// <summary>
        /// 请求当前天气，拿到结果后立即应用到板块。
        /// </summary>
        public void RefreshWeather()
        {
            // A call while inactive or already waiting does nothing; it does not queue a second
            // request.
            if (!isActiveAndEnabled || mRequestPending)
            {
                return;
            }

            mRequestPending = true;
            LastError = null;
            var version = ++mRequestVersion;
            this.GetSystem<AIWeatherSystem>().GetCurrentWeather(data =>
            {
                // `this == null` is Unity's destroyed-object check; a mismatched version means the
                // request was invalidated, so its flag and data are left alone.
                if (this == null || !isActiveAndEnabled || version != mRequestVersion)
                {
                    return;
                }

                mRequestPending = false;
                ApplyWeather(data);
            }, error =>
            {
                if (this == null || !isActiveAndEnabled || version != mRequestVersion)
                {
                    return;
                }

                mRequestPending = false;
                // On failure the previous weather stays on screen; only LastError changes.
                LastError = error;
                Debug.LogWarning("[Weather] 天气查询失败：" + error, this);
            });
        }

        /// <summary>把 AI 天气快照应用到板块，缺失的固定字段使用均匀占位。</summary>
        public void ApplyWeather(AIWeatherCurrentData data)
        {
            CurrentWeather = data;
            // Null data clears both the snapshot and its definition, which blanks the labels and
            // hides the icon.
            CurrentWeatherDefinition = data != null
                ? AIWeatherDefine.GetOrUnknown(data.weather)
                : null;

            RefreshLabels();

            if (ImgWeatherIcon == null)
            {
                return;
            }

            var icon = LoadWeatherIcon(CurrentWeatherDefinition);
            ImgWeatherIcon.sprite = icon;
            // The Image is hidden when there is no definition or the load fails, so no old sprite
            // remains.
            ImgWeatherIcon.enabled = icon != null;
        }

        private void RefreshLabels()
        {
            var data = CurrentWeather;
            SetText(TmpDate, data?.monthDay);
            var weekdayLanguageId = WeekdayLanguageId(data);
            SetText(TmpWeek, weekdayLanguageId == null ? null : LanKit.GetLan(weekdayLanguageId));
            // The English name is indexed by the id's last digit: "weather.weekday.3" gives '3' -
            // '0' = 3, which is "Wed". Ids from WeekdayLanguageId always end in one digit from 0
            // to 6.
            SetText(TmpWeekEn, weekdayLanguageId == null
                ? null : CultureInfo.InvariantCulture.DateTimeFormat
                    .AbbreviatedDayNames[weekdayLanguageId[weekdayLanguageId.Length - 1] - '0']);
            // Layout runs after both weekday texts are set, using the current language setting.
            mWeekLayout?.Apply(this.GetModel<SettingModel>().CurrentLanguage.Value);
            SetText(TmpWeather, CurrentWeatherDefinition == null
                ? null : LanKit.GetLan("weather." + CurrentWeatherDefinition.Type, CurrentWeatherDefinition.DisplayName));
            SetText(TmpCity, LanKit.GetCurrentBusinessText(data?.cityNameId, data?.city));
            // "0.#" keeps at most one decimal: 21.46 becomes "21.5℃" and 20.0 becomes "20℃".
            SetText(TmpTemper, data != null && data.temperatureC.HasValue
                ? data.temperatureC.Value.ToString("0.#", LanKit.Culture) + "℃"
                : null);
        }

        /// <summary>
        /// Maps weather data to "weather.weekday.N" with Sunday as 0. The English name is tried
        /// first, ignoring case: "tuesday" gives 2. IsDefined rejects numeric text such as "9",
        /// which TryParse would accept. The fallback needs text starting with 周 or 星期 and looks up
        /// its last character, treating 天 as 日: "星期三" gives 3 and "周天" gives 0. Anything else
        /// returns null.
        /// </summary>
        internal static string WeekdayLanguageId(AIWeatherCurrentData data)
        {
            if (data == null)
            {
                return null;
            }

            if (Enum.TryParse<DayOfWeek>(data.weekdayEnglish, true, out var day)
                && Enum.IsDefined(typeof(DayOfWeek), day))
            {
                return "weather.weekday." + (int)day;
            }

            var weekdayText = data.weekdayText?.Trim();
            if (string.IsNullOrEmpty(weekdayText) ||
                !(weekdayText.StartsWith("周") || weekdayText.StartsWith("星期")))
            {
                return null;
            }

            var suffix = weekdayText[weekdayText.Length - 1];
            var index = "日一二三四五六".IndexOf(suffix == '天' ? '日' : suffix);
            return index >= 0 ? "weather.weekday." + index : null;
        }

        private Sprite LoadWeatherIcon(AIWeatherDefinition definition)
        {
            if (definition == null)
            {
                return null;
            }

            mWeatherIconLoader ??= ResLoader.Allocate();
            // Loads synchronously from the definition's bundle and asset names; a miss is logged
            // and returns null.
            var sprite = mWeatherIconLoader.LoadSync<Sprite>(
                definition.IconBundleName, definition.IconAssetName);
            if (sprite == null)
            {
                Debug.LogWarning("[Weather] 天气图标加载失败："
                    + "type=" + definition.Type
                    + ", bundle=" + definition.IconBundleName
                    + ", asset=" + definition.IconAssetName, this);
            }

            return sprite;
        }

        private static void SetText(TMP_Text label, string value)
        {
            if (label == null)
            {
                return;
            }

            // 卡片宽度固定，这些字段应保持单行。
            label.enableWordWrapping = false;
            // Null, empty or whitespace-only values show as "--".
            label.text = string.IsNullOrWhiteSpace(value) ? "--" : value;
        }

        void OnDisable()
        {
            this.UnRegisterEvent<LanguageDisplayChangedEvent>(OnLanguageChanged);
            // Invalidating drops any response that arrives while disabled and clears the pending
            // flag, so the next OnEnable can request again.
            InvalidateRequest();
        }

        private void InvalidateRequest()
        {
            ++mRequestVersion;
            mRequestPending = false;
        }

        protected override void OnBeforeDestroy()
        {
            InvalidateRequest();
            mWeatherIconLoader?.Recycle2Cache();
            mWeatherIconLoader = null;
        }

        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }

        public void Clear()
        {
            // After clearing, SetText and ApplyWeather skip the missing components instead of
            // failing.
            TmpDate = null;
            TmpWeek = null;
            TmpWeekEn = null;
            ImgWeatherIcon = null;
            TmpWeather = null;
            TmpTemper = null;
            TmpCity = null;
        }

        public override string ComponentName => "UIMainNew_ChatPanel_CityWidget";
    }
}
