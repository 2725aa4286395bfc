/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_rain_showers_png
    {
        public const string BundleName = "weather_rain_showers_png";
        public const string WEATHER_RAIN_SHOWERS = "weather_rain_showers";
    }
}
