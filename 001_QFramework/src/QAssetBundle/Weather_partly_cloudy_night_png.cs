/*
 * Holds one bundle name and its single image asset name as string constants.
 */
namespace QAssetBundle
{
    public class Weather_partly_cloudy_night_png
    {
        public const string BundleName = "weather_partly_cloudy_night_png";
        public const string WEATHER_PARTLY_CLOUDY_NIGHT = "weather_partly_cloudy_night";
    }
}
