/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_wind_png
    {
        public const string BundleName = "weather_wind_png";
        public const string WEATHER_WIND = "weather_wind";
    }
}
