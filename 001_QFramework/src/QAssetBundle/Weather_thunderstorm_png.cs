/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_thunderstorm_png
    {
        public const string BundleName = "weather_thunderstorm_png";
        public const string WEATHER_THUNDERSTORM = "weather_thunderstorm";
    }
}
