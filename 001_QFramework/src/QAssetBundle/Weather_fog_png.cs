/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_fog_png
    {
        public const string BundleName = "weather_fog_png";
        public const string WEATHER_FOG = "weather_fog";
    }
}
