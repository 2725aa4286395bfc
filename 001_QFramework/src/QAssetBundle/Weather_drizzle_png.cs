/*
 * Holds one bundle name and its single image asset name as constants.
 */
namespace QAssetBundle
{
    public class Weather_drizzle_png
    {
        public const string BundleName = "weather_drizzle_png";
        public const string WEATHER_DRIZZLE = "weather_drizzle";
    }
}
