/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_unknown_png
    {
        public const string BundleName = "weather_unknown_png";
        public const string WEATHER_UNKNOWN = "weather_unknown";
    }
}
