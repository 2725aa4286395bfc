/*
 * Converts LanguageType to and from four other code sets: content-service locales, language-table
 * column names, Steam language names, and Unity's SystemLanguage. Unknown input falls back to a
 * default, which is Chinese for content locales and English for the others. The content locale
 * reuses the column name except for Chinese and Brazilian Portuguese.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 语言类型到框架专属代码的唯一转换点，保持界面、内容和平台语言彼此独立。
/// </summary>
public static class LanguageCodeMapper
{
    /// <summary>
    /// The order here is the order in which FromContentLocale tries each type.
    /// </summary>
    private static readonly LanguageType[] SupportedLanguageTypes =
    {
        LanguageType.Chinese,
        LanguageType.English,
        LanguageType.Japanese,
        LanguageType.Korean,
        LanguageType.German,
        LanguageType.French,
        LanguageType.Spanish,
        LanguageType.PortugueseBrazil,
        LanguageType.Russian
    };

    public static IReadOnlyList<LanguageType> GetSupportedLanguageTypes()
    {
        return SupportedLanguageTypes;
    }

    /// <summary>将界面语言转换为内容服务使用的 BCP 47 语言代码。</summary>
    public static string GetContentLocale(LanguageType type)
    {
        // Example: Japanese yields ja through the column name, while Chinese yields zh-CN rather
        // than cn.
        return type switch
        {
            LanguageType.Chinese => "zh-CN",
            LanguageType.PortugueseBrazil => "pt-BR",
            _ => GetConfigFieldName(type)
        };
    }

    /// <summary>解析内容服务 BCP 47 代码；无效时回到游戏默认语言。</summary>
    public static LanguageType FromContentLocale(string locale)
    {
        // Matching ignores case, so ZH-cn yields Chinese; null or any code that matches no
        // supported type returns Chinese.
        foreach(var type in SupportedLanguageTypes)
            if(string.Equals(GetContentLocale(type),locale,StringComparison.OrdinalIgnoreCase))return type;
        return LanguageType.Chinese;
    }

    public static string GetConfigFieldName(LanguageType type)
    {
        // These names must match the LanguageInfoItem field names that GetTextByFieldName reads.
        return type switch
        {
            LanguageType.Chinese => "cn",
            LanguageType.English => "en",
            LanguageType.Japanese => "ja",
            LanguageType.Korean => "ko",
            LanguageType.German => "de",
            LanguageType.French => "fr",
            LanguageType.Spanish => "es",
            LanguageType.PortugueseBrazil => "pt_br",
            LanguageType.Russian => "ru",
            _ => "en"
        };
    }

    public static string GetSteamLanguageCode(LanguageType type)
    {
        return type switch
        {
            LanguageType.Chinese => "schinese",
            LanguageType.English => "english",
            LanguageType.Japanese => "japanese",
            LanguageType.Korean => "koreana",
            LanguageType.German => "german",
            LanguageType.French => "french",
            LanguageType.Spanish => "spanish",
            LanguageType.PortugueseBrazil => "brazilian",
            LanguageType.Russian => "russian",
            _ => "english"
        };
    }

    public static LanguageType FromSteamLanguageCode(string steamLanguageCode)
    {
        if (string.IsNullOrWhiteSpace(steamLanguageCode))
        {
            return LanguageType.English;
        }

        // Input is trimmed and lower-cased first, so " SChinese " maps to Chinese; any unlisted
        // name gives English.
        return steamLanguageCode.Trim().ToLowerInvariant() switch
        {
            "schinese" => LanguageType.Chinese,
            "english" => LanguageType.English,
            "japanese" => LanguageType.Japanese,
            "koreana" => LanguageType.Korean,
            "german" => LanguageType.German,
            "french" => LanguageType.French,
            "spanish" => LanguageType.Spanish,
            "brazilian" => LanguageType.PortugueseBrazil,
            "russian" => LanguageType.Russian,
            _ => LanguageType.English
        };
    }

    public static LanguageType FromSystemLanguage(SystemLanguage systemLanguage)
    {
        // Any Portuguese maps to Brazilian Portuguese; only ChineseSimplified and Chinese are
        // listed, so ChineseTraditional falls through to English.
        return systemLanguage switch
        {
            SystemLanguage.ChineseSimplified => LanguageType.Chinese,
            SystemLanguage.Chinese => LanguageType.Chinese,
            SystemLanguage.English => LanguageType.English,
            SystemLanguage.Japanese => LanguageType.Japanese,
            SystemLanguage.Korean => LanguageType.Korean,
            SystemLanguage.German => LanguageType.German,
            SystemLanguage.French => LanguageType.French,
            SystemLanguage.Spanish => LanguageType.Spanish,
            SystemLanguage.Portuguese => LanguageType.PortugueseBrazil,
            SystemLanguage.Russian => LanguageType.Russian,
            _ => LanguageType.English
        };
    }
}
