/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_dust_png
    {
        public const string BundleName = "weather_dust_png";
        public const string WEATHER_DUST = "weather_dust";
    }
}
