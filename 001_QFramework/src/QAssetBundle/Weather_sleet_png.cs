/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_sleet_png
    {
        public const string BundleName = "weather_sleet_png";
        public const string WEATHER_SLEET = "weather_sleet";
    }
}
