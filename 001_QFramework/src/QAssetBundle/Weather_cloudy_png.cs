/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_cloudy_png
    {
        public const string BundleName = "weather_cloudy_png";
        public const string WEATHER_CLOUDY = "weather_cloudy";
    }
}
