/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_partly_cloudy_png
    {
        public const string BundleName = "weather_partly_cloudy_png";
        public const string WEATHER_PARTLY_CLOUDY = "weather_partly_cloudy";
    }
}
