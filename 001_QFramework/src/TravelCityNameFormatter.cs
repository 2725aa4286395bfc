/*
 * Builds a readable destination label of the form "province · city", or the city name alone (empty
 * if null) when either part is missing.
 */
using System;

/// <summary>
/// 用于形成用户可读的目的地名，当前城市没有省级名字时不补省信息。
/// </summary>
public static class TravelCityNameFormatter
{
    public static string Format(string cityName, string provinceName)
    {
        return string.IsNullOrWhiteSpace(provinceName) || string.IsNullOrEmpty(cityName)
            ? (cityName ?? string.Empty)
            : provinceName.Trim() + " · " + cityName;
    }
}
