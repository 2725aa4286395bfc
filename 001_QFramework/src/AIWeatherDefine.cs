using System;
using System.Collections.Generic;
using QAssetBundle;

/// <summary>
/// One weather type of the backend weather tool: the text shown for it and its icon.
/// DisplayName is the fallback of the "weather.&lt;Type&gt;" language text.
/// </summary>
public class AIWeatherDefinition
{
    public AIWeatherDefinition(string type, string displayName, string description, string iconBundleName, string iconAssetName)
    {
        Type = type;
        DisplayName = displayName;
        // des holds the description argument.
        des = description;
        IconBundleName = iconBundleName;
        IconAssetName = iconAssetName;
    }

    public string Type { get; }
    public string DisplayName { get; }

    /// <summary>中文描述。</summary>
    public string des { get; }

    public string IconBundleName { get; }
    public string IconAssetName { get; }
}

/// <summary>
/// The weather types that have an icon bundle. Types are matched ignoring case; anything else is
/// shown as unknown.
/// </summary>
public static class AIWeatherDefine
{
    public const string UnknownType = "unknown";

    /// <summary>
    /// Ignoring case, so "Rain" finds "rain".
    /// </summary>
    private static readonly Dictionary<string, AIWeatherDefinition> sDefinitions =
        new Dictionary<string, AIWeatherDefinition>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Field initializers run in textual order before the static constructor, so sDefinitions must
    /// stay declared above this line or Add would find it null.
    /// </summary>
    private static readonly AIWeatherDefinition sUnknown = Add(UnknownType, "未知", "天气未知",
        Weather_unknown_png.BundleName, Weather_unknown_png.WEATHER_UNKNOWN);

    static AIWeatherDefine()
    {
        // clear and clear_night share a display name; only the description and icon tell them
        // apart. The same holds for the partly_cloudy pair.
        Add("clear", "晴", "晴朗",
            Weather_clear_png.BundleName, Weather_clear_png.WEATHER_CLEAR);
        Add("clear_night", "晴", "夜间晴朗",
            Weather_clear_night_png.BundleName, Weather_clear_night_png.WEATHER_CLEAR_NIGHT);
        Add("partly_cloudy", "多云", "晴间多云",
            Weather_partly_cloudy_png.BundleName, Weather_partly_cloudy_png.WEATHER_PARTLY_CLOUDY);
        Add("partly_cloudy_night", "多云", "夜间多云",
            Weather_partly_cloudy_night_png.BundleName, Weather_partly_cloudy_night_png.WEATHER_PARTLY_CLOUDY_NIGHT);
        Add("cloudy", "阴", "阴天",
            Weather_cloudy_png.BundleName, Weather_cloudy_png.WEATHER_CLOUDY);
        Add("fog", "雾", "有雾",
            Weather_fog_png.BundleName, Weather_fog_png.WEATHER_FOG);
        Add("haze", "霾", "有霾",
            Weather_haze_png.BundleName, Weather_haze_png.WEATHER_HAZE);
        Add("dust", "沙尘", "浮尘扬沙",
            Weather_dust_png.BundleName, Weather_dust_png.WEATHER_DUST);
        Add("wind", "大风", "有大风",
            Weather_wind_png.BundleName, Weather_wind_png.WEATHER_WIND);
        Add("drizzle", "毛毛雨", "毛毛细雨",
            Weather_drizzle_png.BundleName, Weather_drizzle_png.WEATHER_DRIZZLE);
        Add("rain", "雨", "下雨",
            Weather_rain_png.BundleName, Weather_rain_png.WEATHER_RAIN);
        Add("rain_showers", "阵雨", "有阵雨",
            Weather_rain_showers_png.BundleName, Weather_rain_showers_png.WEATHER_RAIN_SHOWERS);
        Add("thunderstorm", "雷阵雨", "雷雨",
            Weather_thunderstorm_png.BundleName, Weather_thunderstorm_png.WEATHER_THUNDERSTORM);
        Add("lightning", "雷电", "有雷电",
            Weather_lightning_png.BundleName, Weather_lightning_png.WEATHER_LIGHTNING);
        Add("hail", "冰雹", "有冰雹",
            Weather_hail_png.BundleName, Weather_hail_png.WEATHER_HAIL);
        Add("sleet", "雨夹雪", "雨夹雪",
            Weather_sleet_png.BundleName, Weather_sleet_png.WEATHER_SLEET);
        Add("snow", "雪", "下雪",
            Weather_snow_png.BundleName, Weather_snow_png.WEATHER_SNOW);
        Add("snow_showers", "阵雪", "有阵雪",
            Weather_snow_showers_png.BundleName, Weather_snow_showers_png.WEATHER_SNOW_SHOWERS);
    }

    public static AIWeatherDefinition GetOrUnknown(string weatherType)
    {
        // Null or blank input is unknown. Surrounding spaces are trimmed, so " rain " matches.
        if (!string.IsNullOrWhiteSpace(weatherType)
            && sDefinitions.TryGetValue(weatherType.Trim(), out var definition))
        {
            return definition;
        }

        return sUnknown;
    }

    private static AIWeatherDefinition Add(string type, string displayName, string description, string bundleName, string assetName)
    {
        var definition = new AIWeatherDefinition(type, displayName, description, bundleName, assetName);
        // The indexer overwrites, so a repeated type keeps the last definition instead of
        // throwing.
        sDefinitions[type] = definition;
        return definition;
    }
}
