/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_clear_night_png
    {
        public const string BundleName = "weather_clear_night_png";
        public const string WEATHER_CLEAR_NIGHT = "weather_clear_night";
    }
}
