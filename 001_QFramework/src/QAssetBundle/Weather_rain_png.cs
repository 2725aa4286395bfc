/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_rain_png
    {
        public const string BundleName = "weather_rain_png";
        public const string WEATHER_RAIN = "weather_rain";
    }
}
