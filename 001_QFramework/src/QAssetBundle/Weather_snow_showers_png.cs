/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_snow_showers_png
    {
        public const string BundleName = "weather_snow_showers_png";
        public const string WEATHER_SNOW_SHOWERS = "weather_snow_showers";
    }
}
