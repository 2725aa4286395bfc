/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_hail_png
    {
        public const string BundleName = "weather_hail_png";
        public const string WEATHER_HAIL = "weather_hail";
    }
}
