/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_haze_png
    {
        public const string BundleName = "weather_haze_png";
        public const string WEATHER_HAZE = "weather_haze";
    }
}
