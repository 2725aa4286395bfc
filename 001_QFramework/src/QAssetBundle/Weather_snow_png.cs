/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_snow_png
    {
        public const string BundleName = "weather_snow_png";
        public const string WEATHER_SNOW = "weather_snow";
    }
}
