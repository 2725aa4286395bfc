/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_lightning_png
    {
        public const string BundleName = "weather_lightning_png";
        public const string WEATHER_LIGHTNING = "weather_lightning";
    }
}
